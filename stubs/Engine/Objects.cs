// Stand-in for the engine's object model: scene objects, components, transforms and the
// behaviour lifecycle, driven frame by frame by World.Step from the host program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        public override string ToString() => name;
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => id;
        /// <summary>
        /// Destroys at once and sends OnDestroy inside this call, while Unity defers destruction to
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (Alive(o)) World.Destroy(o); }
        public static Object[] FindObjectsOfType(Type type) => World.Components().Where(type.IsInstanceOfType).Cast<Object>().ToArray();
        internal static T[] FindObjectsOfType<T>() where T : Object => World.Components().OfType<T>().ToArray();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; AddComponent<Transform>(); World.Objects.Add(this); World.Version++; }
        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// No OnEnable or OnDisable is sent here when activity changes, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; World.Version++; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this; components.Add(c); World.Added(c); return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>(bool all = false) => transform.GetComponentsInChildren<T>(all);
        // A simple shape with the matching collider; the renderer parts are plain records.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else g.AddComponent<CapsuleCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>(); Collect(transform, typeof(T), includeInactive, list); return list.ToArray();
        }
        internal Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>(); Collect(transform, type, includeInactive, list); return list.ToArray();
        }
        private static void Collect<T>(Transform t, Type type, bool all, List<T> list)
        {
            if (!all && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && type.IsInstanceOfType(c)) list.Add((T)(object)c);
            foreach (var child in t.children) Collect(child, type, all, list);
        }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type)
        {
            // Searches inactive parents too, while Unity's GetComponentInParent without
            // includeInactive skips components on inactive game objects.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { internal bool started; }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public void SetParent(Transform p, bool keepWorld)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentTransform?.children.Remove(this); parentTransform = p; p?.children.Add(this); World.Version++;
            if (keepWorld) { position = pos; rotation = rot; }
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent) if (t == p) return true; return false; }
        internal Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => parent == null ? localRotation : Quaternion.Mul(parent.rotation, localRotation);
            set => localRotation = parent == null ? value : Quaternion.Mul(Quaternion.Inverse(parent.rotation), value);
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => Quaternion.Rotate(rotation, Vector3.forward);
        public Vector3 right => Quaternion.Rotate(rotation, Vector3.right);
        public Vector3 TransformPoint(Vector3 p) => position + Quaternion.Rotate(rotation, Vector3.Scale(lossyScale, p));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var l = Quaternion.Rotate(Quaternion.Inverse(rotation), p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => Quaternion.Rotate(rotation, d);
    }

    /// <summary>
    /// The frame loop: Awake on add, Start before the first update, then per step FixedUpdate,
    /// the physics step, Update, LateUpdate and OnGUI for every live behaviour.
    /// </summary>
    public static class World
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        /// <summary>Bumped by every change to which components are live, so the list is rebuilt only then.</summary>
        internal static int Version;
        private static int listed = -1;
        private static List<Component> live;
        internal static IEnumerable<Component> Components()
        {
            if (listed != Version) { live = Objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components).Where(c => !c.destroyed).ToList(); listed = Version; }
            return live;
        }
        internal static void Added(Component c)
        {
            Version++;
            // Awake runs as soon as the component is added, even on an inactive object, while
            // Unity waits until the object first becomes active; OnEnable is never sent here.
            if (c is MonoBehaviour m) Call(m, "Awake");
        }
        internal static void Destroy(Object o)
        {
            Version++;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var c in g.components) { c.destroyed = true; if (c is MonoBehaviour m) Call(m, "OnDestroy"); }
                g.destroyed = true; g.transform.parent = null; Objects.Remove(g);
            }
            else if (o is Transform t) Destroy(t.gameObject);
            else if (o is Component c) { c.destroyed = true; c.owner.components.Remove(c); if (c is MonoBehaviour m) Call(m, "OnDestroy"); }
            else o.destroyed = true;
            Version++;
        }
        private static void Call(object target, string method, params object[] args)
        {
            var info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args.Select(a => a.GetType()).ToArray(), null);
            info?.Invoke(target, args);
        }
        private static List<MonoBehaviour> Behaviours() => Components().OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToList();
        /// <summary>
        /// FixedUpdate and the physics step run once per Step with the given dt, while Unity runs
        /// them on a fixed timestep, possibly several times or not at all per frame; OnGUI also
        /// runs once here rather than once per GUI event.
        /// </summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            foreach (var m in Behaviours()) if (!m.started) { m.started = true; Call(m, "Start"); }
            foreach (var m in Behaviours()) Call(m, "FixedUpdate");
            Physics.Simulate(dt);
            foreach (var m in Behaviours()) Call(m, "Update");
            foreach (var m in Behaviours()) Call(m, "LateUpdate");
            GUI.BeginFrame();
            foreach (var m in Behaviours()) Call(m, "OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
        }
    }
}
