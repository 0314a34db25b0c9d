// Stand-in for what KSP itself does to run a plug-in, written for this plug-in;
// not KSP's code: it loads GameData (part configs, plug-in assemblies), builds
// parts and vessels, starts the flight scene with the [KSPAddon(Flight)] classes,
// and plays frames: FixedUpdate, the rigidbody step, Update, LateUpdate, the
// flight camera's callbacks and OnGUI per input event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;

namespace KSPStandIn
{
    public sealed partial class Game
    {
        // KSP's stock resources that the scenes use (GameData/Squad in the real game).
        const string StockResources = @"
RESOURCE_DEFINITION
{
	name = ElectricCharge
	displayName = Electric Charge
	density = 0
	transfer = PUMP
}
RESOURCE_DEFINITION
{
	name = LiquidFuel
	displayName = Liquid Fuel
	density = 0.005
	transfer = PUMP
}
RESOURCE_DEFINITION
{
	name = Oxidizer
	displayName = Oxidizer
	density = 0.005
	transfer = PUMP
}
RESOURCE_DEFINITION
{
	name = MonoPropellant
	displayName = Monopropellant
	density = 0.004
	transfer = PUMP
}
RESOURCE_DEFINITION
{
	name = Ore
	displayName = Ore
	density = 0.01
	transfer = PUMP
}
RESOURCE_DEFINITION
{
	name = IntakeAir
	displayName = Intake Air
	density = 0.005
	transfer = NONE
}
";

        readonly Dictionary<string, ConfigNode> partConfigs = new Dictionary<string, ConfigNode>();
        readonly Dictionary<string, Type> moduleTypes = new Dictionary<string, Type>();
        readonly List<Type> flightAddons = new List<Type>();
        readonly List<UnityEngine.Event> pendingGui = new List<UnityEngine.Event>();
        readonly Dictionary<Vessel, Vector3> lastVelocity = new Dictionary<Vessel, Vector3>();
        public readonly CelestialBody Body;
        public Camera Camera { get; private set; }
        Vector3 cameraOffset = new Vector3(0f, 0f, -30f);
        public GameObject Ground { get; private set; }

        /// <summary>A new game over GameData, its origin at the given altitude above the body.</summary>
        public Game(string gameData, double altitude = 100000.0)
        {
            PlayerLoop.Clear();
            for (int button = 0; button < 3; button++) Input.SetMouseButton(button, false);
            Input.EndFrame();
            // A new scene: objects no behaviour owns (the last ground) go too.
            foreach (Collider collider in Physics.colliders.ToArray()) UnityEngine.Object.Destroy(collider.gameObject);
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ready = false;
            FlightGlobals.ActiveVessel = null;
            HighLogic.LoadedScene = GameScenes.LOADING;
            ScreenMessages.Posted.Clear();
            InputLockManager.lockStack.Clear();
            MapView.MapIsEnabled = false;
            TimeWarp.SetRate(TimeWarp.Modes.HIGH, 1f);
            Krakensbane.frameVelocity = Vector3d.zero;
            GameDatabase.Instance.root = gameData;
            foreach (ConfigNode resource in ConfigNode.Parse(StockResources).GetNodes("RESOURCE_DEFINITION"))
                PartResourceLibrary.Instance.Add(resource);
            foreach (string folder in Directory.GetDirectories(gameData))
            {
                // KSP loads each mod's Plugins; here the plug-in named after its folder.
                try { Assembly.Load(new AssemblyName(Path.GetFileName(folder))); }
                catch (IOException) { }
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException) { continue; }
                foreach (Type type in types)
                {
                    if (type.IsSubclassOf(typeof(PartModule))) moduleTypes[type.Name] = type;
                    KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                    if (addon != null && addon.startup == KSPAddon.Startup.Flight) flightAddons.Add(type);
                }
            }
            foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories))
            {
                ConfigNode root = ConfigNode.Load(file);
                foreach (ConfigNode part in root.GetNodes("PART")) partConfigs[part.GetValue("name")] = part;
                foreach (ConfigNode resource in root.GetNodes("RESOURCE_DEFINITION")) PartResourceLibrary.Instance.Add(resource);
            }
            Body = new GameObject("Kerbin").AddComponent<CelestialBody>();
            Body.position = new Vector3d(0.0, -(Body.Radius + altitude), 0.0);
            Body.transform.position = (Vector3)Body.position;
        }

        public ConfigNode PartConfig(string name) => partConfigs[name];

        /// <summary>Flat ground (a collider of no part) at the given height of the scene.</summary>
        public GameObject AddGround(float height)
        {
            // A flat box stands for the ground here; in KSP the ground is the body's terrain.
            Ground = new GameObject("Ground");
            BoxCollider box = Ground.AddComponent<BoxCollider>();
            box.size = new Vector3(20000f, 10f, 20000f);
            Ground.transform.position = new Vector3(0f, height - 5f, 0f);
            return Ground;
        }

        /// <summary>A part from a PART node: a box model (collider, mesh), rigidbody, resources and modules.</summary>
        public Part CreatePart(ConfigNode config, Vector3 size)
        {
            GameObject gameObject = new GameObject(config.GetValue("name"));
            Part part = gameObject.AddComponent<Part>();
            part.partName = gameObject.name;
            GameObject model = new GameObject("model");
            model.transform.SetParent(gameObject.transform, false);
            // The model here is always a box of the given size; KSP builds the model that the part
            // config names.
            model.AddComponent<BoxCollider>().size = size;
            model.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size);
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
            Rigidbody body = gameObject.AddComponent<Rigidbody>();
            body.mass = float.Parse(config.GetValue("mass") ?? "1", System.Globalization.CultureInfo.InvariantCulture);
            body.inertiaTensor = body.mass / 12f * new Vector3(size.y * size.y + size.z * size.z,
                size.x * size.x + size.z * size.z, size.x * size.x + size.y * size.y);
            foreach (ConfigNode resource in config.GetNodes("RESOURCE")) part.AddResource(resource);
            foreach (ConfigNode node in config.GetNodes("MODULE"))
            {
                PartModule module = (PartModule)gameObject.AddComponent(moduleTypes[node.GetValue("name")]);
                module.part = part;
                part.Modules.modules.Add(module);
                module.Load(node);
            }
            return part;
        }

        public Part CreatePart(string name, Vector3 size) => CreatePart(PartConfig(name), size);

        static Mesh BoxMesh(Vector3 size)
        {
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            Vector3 half = size * .5f;
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 normal = Vector3.zero;
                    normal[axis] = sign;
                    Vector3 u = Vector3.zero, v = Vector3.zero;
                    u[(axis + 1) % 3] = 1f;
                    v[(axis + 2) % 3] = 1f;
                    int start = vertices.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 point = normal + u * ((corner & 1) == 0 ? -1 : 1) + v * ((corner & 2) == 0 ? -1 : 1);
                        vertices.Add(Vector3.Scale(point, half));
                        normals.Add(normal);
                    }
                    triangles.AddRange(sign > 0 ? new[] { start, start + 2, start + 1, start + 1, start + 2, start + 3 }
                        : new[] { start, start + 1, start + 2, start + 1, start + 3, start + 2 });
                }
            Mesh mesh = new Mesh { name = "box" };
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A vessel of parts: the first is the root, placed at the pose; the others keep their local offsets from it.</summary>
        public Vessel CreateVessel(string name, Vector3 position, Quaternion rotation, params Part[] parts)
        {
            Part root = parts[0];
            root.transform.position = position;
            root.transform.rotation = rotation;
            Vessel vessel = root.gameObject.AddComponent<Vessel>();
            vessel.vesselName = name;
            vessel.rootPart = root;
            vessel.mainBody = Body;
            foreach (Part part in parts)
            {
                if (part != root) part.transform.SetParent(root.transform, false);
                part.vessel = vessel;
                vessel.Parts.Add(part);
            }
            FlightGlobals.Vessels.Add(vessel);
            UpdateVessel(vessel, 0f);
            return vessel;
        }

        /// <summary>Starts the flight scene: its add-ons, then each vessel's part modules.</summary>
        public void StartFlight(Vessel active)
        {
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            FlightGlobals.ActiveVessel = active;
            GameObject cameraObject = new GameObject("FlightCamera");
            FlightCamera.fetch = cameraObject.AddComponent<FlightCamera>();
            Camera = cameraObject.AddComponent<Camera>();
            FlightCamera.fetch.mainCamera = Camera;
            FlightCamera.fetch.cameras = new[] { Camera };
            CameraManager.Instance = cameraObject.AddComponent<CameraManager>();
            UIMasterController.Instance = new GameObject("UIMaster").AddComponent<UIMasterController>();
            ApplicationLauncher.Instance = new GameObject("AppLauncher").AddComponent<ApplicationLauncher>();
            ApplicationLauncher.Ready = true;
            foreach (Type addon in flightAddons) new GameObject(addon.Name).AddComponent(addon);
            FlightGlobals.ready = true;
            GameEvents.OnFlightGlobalsReady.Fire(true);
            foreach (Vessel vessel in FlightGlobals.Vessels.ToArray())
                StartModules(vessel);
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        void StartModules(Vessel vessel)
        {
            // Every module starts with StartState.Orbital here, whatever the vessel's situation;
            // KSP passes a state that matches it, such as Landed or Flying.
            foreach (Part part in vessel.Parts)
                foreach (PartModule module in part.Modules)
                    module.OnStart(PartModule.StartState.Orbital);
        }

        /// <summary>Places the flight camera at a point, looking at another.</summary>
        public void LookAt(Vector3 from, Vector3 at)
        {
            cameraOffset = from - FlightGlobals.ActiveVessel.vesselTransform.position;
            Camera.transform.position = from;
            Camera.transform.rotation = Quaternion.LookRotation(at - from, Vector3.up);
        }

        public Vector2 ScreenPoint(Vector3 world)
        {
            Vector3 point = Camera.WorldToScreenPoint(world);
            return new Vector2(point.x, point.y);
        }

        static Vector2 GuiPoint(Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y);

        /// <summary>Moves the mouse (screen pixels, origin bottom-left); a held button drags.</summary>
        public void MouseAt(Vector2 screen)
        {
            Input.mousePosition = screen;
            bool held = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
            if (held) pendingGui.Add(new UnityEngine.Event { type = EventType.MouseDrag, mousePosition = GuiPoint(screen), button = Input.GetMouseButton(0) ? 0 : 1 });
        }

        public void Press(int button = 0)
        {
            Input.SetMouseButton(button, true);
            pendingGui.Add(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = GuiPoint(Input.mousePosition), button = button });
        }

        public void Release(int button = 0)
        {
            Input.SetMouseButton(button, false);
            pendingGui.Add(new UnityEngine.Event { type = EventType.MouseUp, mousePosition = GuiPoint(Input.mousePosition), button = button });
        }

        /// <summary>Presses and releases a button over two frames at a screen point.</summary>
        public void Click(Vector2 screen, int button = 0)
        {
            MouseAt(screen);
            Press(button);
            Frame();
            Release(button);
            Frame();
        }

        public void Key(KeyCode key, char character = '\0') =>
            pendingGui.Add(new UnityEngine.Event { type = EventType.KeyDown, keyCode = key, character = character, mousePosition = GuiPoint(Input.mousePosition) });

        public void Type(string text) { foreach (char c in text) Key(KeyCode.None, c); }

        public ApplicationLauncherButton ToolbarButton => ApplicationLauncher.Instance.Buttons.Count > 0 ? ApplicationLauncher.Instance.Buttons[0] : null;

        /// <summary>Switches the active vessel as the player's vessel switch does.</summary>
        public void SwitchTo(Vessel next)
        {
            Vessel previous = FlightGlobals.ActiveVessel;
            GameEvents.onVesselSwitching.Fire(previous, next);
            FlightGlobals.ActiveVessel = next;
            GameEvents.onVesselChange.Fire(next);
        }

        /// <summary>Destroys a vessel as KSP does: the event first, then its objects.</summary>
        public void DestroyVessel(Vessel vessel)
        {
            GameEvents.onVesselDestroy.Fire(vessel);
            FlightGlobals.Vessels.Remove(vessel);
            UnityEngine.Object.Destroy(vessel.gameObject);
        }

        /// <summary>One frame: FixedUpdate and the rigidbody step (per physics-warp step), Update, LateUpdate, cameras, OnGUI.</summary>
        public void Frame()
        {
            // Each frame here advances exactly one fixed step, or more under low warp; in Unity a
            // frame can run zero or several FixedUpdate steps, depending on how long the frame
            // took.
            float dt = Time.fixedDeltaTime;
            Time.Advance(dt);
            int steps = TimeWarp.WarpMode == TimeWarp.Modes.LOW ? Math.Max(1, (int)Math.Round(TimeWarp.CurrentRate)) : 1;
            for (int step = 0; step < steps; step++)
            {
                Planetarium.universalTime += dt * (TimeWarp.WarpMode == TimeWarp.Modes.HIGH ? TimeWarp.CurrentRate : 1f);
                MoveOnRails();
                foreach (Vessel vessel in FlightGlobals.Vessels)
                    if (vessel != null && vessel.loaded && !vessel.packed)
                        foreach (Part part in vessel.Parts)
                            if (part != null && part.Rigidbody != null) part.Rigidbody.AddForce((Vector3)vessel.graviticAcceleration, ForceMode.Acceleration);
                PlayerLoop.Broadcast("FixedUpdate");
                Physics.Simulate(dt);
                foreach (Vessel vessel in FlightGlobals.Vessels.ToArray())
                    if (vessel != null) UpdateVessel(vessel, dt);
            }
            // The flight camera keeps its place relative to the active vessel.
            if (Camera != null && FlightGlobals.ActiveVessel != null)
                Camera.transform.position = FlightGlobals.ActiveVessel.vesselTransform.position + cameraOffset;
            PlayerLoop.Broadcast("Update");
            PlayerLoop.Broadcast("LateUpdate");
            if (Camera != null) Camera.Render();
            foreach (UnityEngine.Event e in pendingGui) GUI.Dispatch(e, () => PlayerLoop.Broadcast("OnGUI"));
            pendingGui.Clear();
            GUI.Dispatch(new UnityEngine.Event { type = EventType.Repaint, mousePosition = GuiPoint(Input.mousePosition) }, () => PlayerLoop.Broadcast("OnGUI"));
            Input.EndFrame();
        }

        // Packed vessels follow their orbits (time warp, in Warp.cs when present).
        partial void MoveOnRails();

        public void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += Time.fixedDeltaTime) Frame();
        }

        /// <summary>What KSP's vessel keeps current each physics step: centre of mass, altitudes, gravity, velocity, acceleration.</summary>
        void UpdateVessel(Vessel vessel, float dt)
        {
            if (!vessel.loaded || vessel.rootPart == null) return;
            float mass = 0f;
            Vector3 center = Vector3.zero, velocity = Vector3.zero;
            foreach (Part part in vessel.Parts)
            {
                Rigidbody body = part == null ? null : part.Rigidbody;
                if (body == null) continue;
                mass += body.mass;
                center += body.worldCenterOfMass * body.mass;
                velocity += body.velocity * body.mass;
            }
            if (mass <= 0f) return;
            center /= mass;
            velocity /= mass;
            vessel.CoM = center;
            vessel.localCoM = vessel.vesselTransform.InverseTransformPoint(center);
            Vector3d radial = (Vector3d)center - vessel.mainBody.position;
            vessel.altitude = radial.magnitude - vessel.mainBody.Radius;
            vessel.upAxis = radial.normalized;
            vessel.graviticAcceleration = radial.normalized * (-vessel.mainBody.gravParameter / radial.sqrMagnitude);
            vessel.obt_velocity = (Vector3d)velocity + Krakensbane.GetFrameVelocity();
            // Off rails KSP's OrbitDriver keeps the orbit current from the vessel's state.
            if (!vessel.packed) vessel.orbit.UpdateFromStateVectors(radial.xzy, vessel.obt_velocity.xzy, vessel.mainBody, Planetarium.universalTime);
            if (dt > 0f && !vessel.packed && lastVelocity.TryGetValue(vessel, out Vector3 last))
                vessel.acceleration = (Vector3d)((velocity - last) / dt);
            lastVelocity[vessel] = velocity;
            vessel.radarAltitude = vessel.altitude;
            vessel.heightFromTerrain = -1f;
            if (Ground != null)
            {
                foreach (RaycastHit hit in Physics.RaycastAll(new Ray(center, -(Vector3)vessel.upAxis), (float)vessel.altitude + 10f))
                    if (hit.collider.GetComponentInParent<Part>() == null)
                    {
                        vessel.radarAltitude = Math.Min(vessel.altitude, hit.distance);
                        vessel.heightFromTerrain = hit.distance;
                        break;
                    }
                vessel.UpdateLandedSplashed();
            }
        }
    }
}
