// Stand-in for KSP's parts, part modules, their fields, events and resources,
// written for this plug-in; not KSP's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName, guiUnits;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, active = true;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, Flight, EditorAny, TrackingStation }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum KSPActionType { Activate, Deactivate, Toggle }

public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute { }

public class UI_FloatRange : UI_Control
{
    public float minValue, maxValue = 1f, stepIncrement = .1f;
}

public class UI_Toggle : UI_Control
{
    public string disabledText = "Off", enabledText = "On";
}

public class BaseEvent
{
    readonly Action invoke;
    public readonly string name;
    public bool active, guiActive;
    public string guiName;

    internal BaseEvent(string name, KSPEvent attribute, Action invoke)
    {
        this.name = name;
        this.invoke = invoke;
        active = attribute.active;
        guiActive = attribute.guiActive;
        guiName = attribute.guiName;
    }

    /// <summary>What KSP does when the player clicks the event in the part menu.</summary>
    public void Invoke() => invoke();
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    readonly List<BaseEvent> events = new List<BaseEvent>();

    internal BaseEventList(PartModule module)
    {
        foreach (MethodInfo method in module.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            KSPEvent attribute = method.GetCustomAttribute<KSPEvent>();
            if (attribute != null)
                events.Add(new BaseEvent(method.Name, attribute, (Action)Delegate.CreateDelegate(typeof(Action), module, method)));
        }
    }

    public BaseEvent this[string name] => events.Find(e => e.name == name);
    public IEnumerator<BaseEvent> GetEnumerator() => events.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BaseField
{
    readonly FieldInfo info;
    public readonly string name;
    public bool guiActive, isPersistant;
    public string guiName, guiUnits;
    public UI_Control uiControlFlight, uiControlEditor;

    internal BaseField(FieldInfo field, KSPField attribute)
    {
        info = field;
        name = field.Name;
        guiActive = attribute.guiActive;
        isPersistant = attribute.isPersistant;
        guiName = attribute.guiName;
        guiUnits = attribute.guiUnits;
        // The attribute is copied so each module's menu range is its own.
        UI_Control control = field.GetCustomAttribute<UI_Control>();
        if (control != null) uiControlFlight = uiControlEditor = (UI_Control)control.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, null);
    }

    public object GetValue(object host) => info.GetValue(host);
    public void SetValue(object value, object host) => info.SetValue(host, Convert.ChangeType(value, info.FieldType, CultureInfo.InvariantCulture));

    internal string Text(object host) => Convert.ToString(info.GetValue(host), CultureInfo.InvariantCulture);

    internal void Read(string text, object host)
    {
        if (info.FieldType == typeof(string)) info.SetValue(host, text);
        else if (info.FieldType.IsEnum) info.SetValue(host, Enum.Parse(info.FieldType, text));
        else SetValue(text, host);
    }
}

public class BaseFieldList : IEnumerable<BaseField>
{
    readonly List<BaseField> fields = new List<BaseField>();

    internal BaseFieldList(object host)
    {
        foreach (FieldInfo field in host.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            KSPField attribute = field.GetCustomAttribute<KSPField>();
            if (attribute != null) fields.Add(new BaseField(field, attribute));
        }
    }

    public BaseField this[string name] => fields.Find(f => f.name == name);
    public IEnumerator<BaseField> GetEnumerator() => fields.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public BaseEventList Events { get; private set; }
    public BaseFieldList Fields { get; private set; }
    public string moduleName => GetType().Name;
    public Vessel vessel => part == null ? null : part.vessel;

    public PartModule()
    {
        Events = new BaseEventList(this);
        Fields = new BaseFieldList(this);
    }

    public virtual void OnStart(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }

    /// <summary>What KSP does on loading a module: its node's field values, then OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField field in Fields)
            if (node.HasValue(field.name)) field.Read(node.GetValue(field.name), this);
        OnLoad(node);
    }

    /// <summary>What KSP does on saving a module: its persistent fields, then OnSave.</summary>
    public void Save(ConfigNode node)
    {
        node.SetValue("name", moduleName);
        foreach (BaseField field in Fields)
            if (field.isPersistant) node.SetValue(field.name, field.Text(this));
        OnSave(node);
    }
}

public class PartModuleList : IEnumerable<PartModule>
{
    internal readonly List<PartModule> modules = new List<PartModule>();
    public PartModule this[string name] => modules.Find(m => m.moduleName == name);
    public IEnumerator<PartModule> GetEnumerator() => modules.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum ResourceTransferMode { NONE, PUMP }
public enum ResourceFlowMode { NO_FLOW, ALL_VESSEL, STAGE_PRIORITY_FLOW, STACK_PRIORITY_SEARCH }

public class PartResourceDefinition
{
    public string name, displayName;
    public float density;
    public ResourceTransferMode resourceTransferMode = ResourceTransferMode.PUMP;
    public ResourceFlowMode resourceFlowMode = ResourceFlowMode.ALL_VESSEL;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; } = new PartResourceLibrary();
    public readonly Dictionary<string, PartResourceDefinition> resourceDefinitions = new Dictionary<string, PartResourceDefinition>();
    public PartResourceDefinition GetDefinition(string name) => name != null && resourceDefinitions.TryGetValue(name, out PartResourceDefinition definition) ? definition : null;

    /// <summary>Reads a RESOURCE_DEFINITION node as KSP does from GameData.</summary>
    public void Add(ConfigNode node)
    {
        PartResourceDefinition definition = new PartResourceDefinition { name = node.GetValue("name") };
        definition.displayName = node.GetValue("displayName") ?? definition.name;
        float.TryParse(node.GetValue("density"), NumberStyles.Float, CultureInfo.InvariantCulture, out definition.density);
        if (node.HasValue("transfer")) definition.resourceTransferMode = (ResourceTransferMode)Enum.Parse(typeof(ResourceTransferMode), node.GetValue("transfer"));
        if (node.HasValue("flowMode")) definition.resourceFlowMode = (ResourceFlowMode)Enum.Parse(typeof(ResourceFlowMode), node.GetValue("flowMode"));
        resourceDefinitions[definition.name] = definition;
    }
}

public class PartResource
{
    public enum FlowMode { None, Out, In, Both }
    public Part part;
    public PartResourceDefinition info;
    public string resourceName;
    public double amount, maxAmount;
    public bool flowState = true, simulationResource;
    public FlowMode flowMode = FlowMode.Both;
}

public class PartResourceList : IEnumerable<PartResource>
{
    internal readonly List<PartResource> resources = new List<PartResource>();
    public PartResource this[string name] => resources.Find(r => r.resourceName == name);
    public IEnumerator<PartResource> GetEnumerator() => resources.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Part : MonoBehaviour
{
    static uint nextFlightId = 1000;
    public Vessel vessel;
    public uint flightID = nextFlightId++;
    public string partName;
    public bool PermanentGroundContact;
    public Rigidbody servoRb;
    public readonly PartModuleList Modules = new PartModuleList();
    public readonly PartResourceList Resources = new PartResourceList();

    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    public Transform FindModelTransform(string childName) => Find(transform, childName);

    static Transform Find(Transform at, string childName)
    {
        foreach (Transform child in at.children)
        {
            if (child.GetComponent<Part>() != null) continue;
            if (child.name == childName) return child;
            Transform found = Find(child, childName);
            if (found != null) return found;
        }
        return null;
    }

    public List<T> FindModelComponents<T>() where T : Component =>
        new List<T>(GetComponentsInChildren<T>(true)).FindAll(c => c.GetComponentInParent<Part>() == this);

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule module in Modules)
            if (module is T found) return found;
        return null;
    }

    public PartResource AddResource(ConfigNode node)
    {
        string resourceName = node.GetValue("name");
        PartResource resource = new PartResource
        {
            part = this, resourceName = resourceName,
            info = PartResourceLibrary.Instance.GetDefinition(resourceName),
            amount = double.Parse(node.GetValue("amount") ?? "0", CultureInfo.InvariantCulture),
            maxAmount = double.Parse(node.GetValue("maxAmount") ?? "0", CultureInfo.InvariantCulture)
        };
        Resources.resources.Add(resource);
        return resource;
    }

    /// <summary>Draws (or, negative, stores) a resource across the vessel's flowing tanks; returns the amount moved.</summary>
    public double RequestResource(string resourceName, double demand)
    {
        double remaining = demand;
        List<Part> parts = vessel != null ? vessel.Parts : new List<Part> { this };
        // Unlike KSP, which follows each resource's flow mode (a NO_FLOW resource is drawn only
        // from the requesting part), this stub draws from every part of the vessel in list order.
        // It checks only the name and flowState, ignoring resourceFlowMode and each tank's
        // flowMode; asking 5 from tanks holding 3 and 10 moves 3, then 2.
        foreach (Part source in parts)
            foreach (PartResource resource in source.Resources)
            {
                if (resource.resourceName != resourceName || !resource.flowState || Math.Abs(remaining) <= 0.0) continue;
                double moved = remaining > 0.0 ? Math.Min(remaining, resource.amount) : Math.Max(remaining, resource.amount - resource.maxAmount);
                resource.amount -= moved;
                remaining -= moved;
            }
        return demand - remaining;
    }

    /// <summary>Adds amount to one resource of this part, within its capacity.</summary>
    public double TransferResource(PartResource resource, double amount, Part other)
    {
        double before = resource.amount;
        resource.amount = Math.Max(0.0, Math.Min(resource.maxAmount, resource.amount + amount));
        return resource.amount - before;
    }
}

public class PartPointer : MonoBehaviour
{
    public Part PartReference;
}

public class InternalModel : MonoBehaviour { }

public class ModuleSpaceObjectInfo : PartModule
{
    [KSPField(isPersistant = true)] public double currentMassVal;
    [KSPField(isPersistant = true)] public double massThresholdVal;

    // The part's mass follows the object's current mass, as KSP's mass modifier does.
    void FixedUpdate()
    {
        if (part != null && part.Rigidbody != null && currentMassVal > 0.0) part.Rigidbody.mass = (float)currentMassVal;
    }
}

public class ModuleSpaceObjectResource : PartModule
{
    [KSPField(isPersistant = true)] public string resourceName = "";
    [KSPField(isPersistant = true)] public float abundance;
}
