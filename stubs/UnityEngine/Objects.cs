// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform), with the engine's message sending that the host drives.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("KSP")]

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && destroyed; }
        public override int GetHashCode() { return RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        /// <summary>
        /// Destruction happens at once here: OnDisable and OnDestroy are sent during the call, and
        /// the object compares equal to null straight after. Unity only marks the object here and
        /// destroys it later in the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing here, whereas Unity
        /// also returns GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Component c in Engine.Live())
                if (c is T t && c.gameObject.activeInHierarchy) found.Add(t);
            return found.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (Component c in Engine.Live())
                if (type.IsInstanceOfType(c) && c.gameObject.activeInHierarchy) found.Add(c);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        private bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            // The component keeps a copy of its GameObject's name, taken when it is attached. In
            // Unity a component's name is its GameObject's name, so renaming one renames both
            // there, but not here.
            c.name = name;
            components.Add(c);
            Engine.components.Add(c);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return null;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (Component c in components.ToArray()) c.DestroyComponent();
            transform.SetParent(null, false);
            destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }

        internal virtual void DestroyComponent()
        {
            destroyed = true;
            Engine.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && b.awake && gameObject.activeInHierarchy)
                    Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal bool addon;

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Engine.Send(this, "Awake");
            if (enabled && !destroyed) Engine.Send(this, "OnEnable");
        }

        internal override void DestroyComponent()
        {
            if (destroyed) return;
            if (awake && enabled && gameObject.activeInHierarchy) Engine.Send(this, "OnDisable");
            if (awake) Engine.Send(this, "OnDestroy");
            base.DestroyComponent();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        public Transform root => parent == null ? this : parent.root;

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 lossyScale
        {
            get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); }
        }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public int childCount => children.Count;
        public Transform GetChild(int i) { return children[i]; }
    }

    /// <summary>
    /// The engine's side of the player loop: every live object and component, and Unity's
    /// messages sent by name. The host runs the frames through it.
    /// </summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static Component[] Live() { return components.ToArray(); }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.GetComponentsInChildren())
            {
                if (!(c is MonoBehaviour b) || c.destroyed) continue;
                if (nowActive && !b.awake) b.Wake();
                else if (b.awake && b.enabled) Send(b, nowActive ? "OnEnable" : "OnDisable");
            }
        }

        private static List<Component> GetComponentsInChildren(this GameObject go)
        {
            var all = new List<Component>(go.components);
            foreach (Transform t in go.transform.children) all.AddRange(t.gameObject.GetComponentsInChildren());
            return all;
        }

        /// <summary>
        /// Calls a message method by name, as Unity does: any access, no parameters. An exception is
        /// logged, as the engine logs it, and the loop goes on.
        /// </summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m;
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e)
            {
                Exception x = e.InnerException;
                string at = (x.StackTrace ?? "").Split('\n')[0].Trim();
                Debug.LogError(x.GetType().Name + ": " + x.Message + " (" + type.Name + "." + message + ", " + at + ")");
            }
        }
    }
}
