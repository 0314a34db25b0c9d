// Stand-in for the Unity engine's object model (Object, GameObject, Component,
// Behaviour, MonoBehaviour), written for this plug-in; not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name = "";

        public int GetInstanceID() => id;

        /// <summary>
        /// Destruction happens at once here, children and components included, whereas Unity defers
        /// Destroy until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target != null) target.OnDestroyed();
        }

        internal virtual void OnDestroyed() => destroyed = true;

        static bool Alive(Object value) => (object)value != null && !value.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) && !Alive(b)) return true;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable, and Awake on first
        /// activation, while this stub sends Awake only from AddComponent on an active object.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Unity also sends OnEnable after Awake, but this stub never sends OnEnable or
            // OnDisable.
            if (component is MonoBehaviour behaviour) PlayerLoop.Register(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
                if (!component.destroyed && component is T found) return found;
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(Transform at, bool includeInactive, List<T> result) where T : class
        {
            if (at.destroyed || !includeInactive && !at.gameObject.activeInHierarchy) return;
            foreach (Component component in at.gameObject.components)
                if (!component.destroyed && component is T found) result.Add(found);
            foreach (Transform child in at.children) Collect(child, includeInactive, result);
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components.ToArray()) component.OnDestroyed();
            transform.SetParent(null, true);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => owner.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => owner.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            base.OnDestroyed();
            if (owner != null && !(this is Transform)) owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here; in Unity, changing enabled sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            // OnDestroy is sent here even if the object never was active, whereas Unity sends it
            // only to objects that have been active.
            PlayerLoop.Send(this, "OnDestroy");
            base.OnDestroyed();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    /// <summary>
    /// The stand-in's player loop: Awake on AddComponent, Start before the first
    /// update, then FixedUpdate, the physics step, Update, LateUpdate over all
    /// behaviours in [DefaultExecutionOrder] order.
    /// </summary>
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) Send(behaviour, "Awake");
        }

        public static void Clear()
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour != null) Object.Destroy(behaviour.gameObject);
            behaviours.Clear();
        }

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; at != null && method == null && at != typeof(MonoBehaviour); at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static int Order(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            if (!orders.TryGetValue(type, out int value))
            {
                DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
                orders[type] = value = order == null ? 0 : order.order;
            }
            return value;
        }

        internal static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b == null);
            // A stable sort keeps creation order inside one execution order.
            List<(int, int, MonoBehaviour)> keyed = new List<(int, int, MonoBehaviour)>();
            for (int i = 0; i < behaviours.Count; i++) keyed.Add((Order(behaviours[i]), i, behaviours[i]));
            keyed.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            return keyed.ConvertAll(k => k.Item3);
        }

        static bool Running(MonoBehaviour behaviour) => behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        /// <summary>Sends a message to every running behaviour, starting those not yet started.</summary>
        public static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in Live())
            {
                if (!Running(behaviour)) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                    if (!Running(behaviour)) continue;
                }
                Send(behaviour, message);
            }
        }
    }
}
