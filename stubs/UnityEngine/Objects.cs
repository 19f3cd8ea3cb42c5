// Stand-in for Unity's scene graph: Object (with Instantiate), GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject, Time and DefaultExecutionOrder, plus Frames, the host's frame call. Written from
// the plugin's calls, not from Unity's code. Objects loaded from assets, and whatever is put under them, are assets:
// they get no Awake and no frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // true for a live object, as `if (renderer)` reads it
        public static implicit operator bool(Object o) => !(o is null);

        // Copies a GameObject hierarchy and every component by type, with its public fields and settable properties;
        // a reference into the copied hierarchy (also inside arrays, lists and structs) points at the copy. Then
        // Awake runs on the copies.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unity's Instantiate also takes a component or any other object, and for a component
            // it copies the whole GameObject and returns the copy's component; this stub throws
            // for anything but a GameObject.
            if (!(original is GameObject source))
                throw new NotSupportedException("only GameObjects are instantiated here");
            var map = new Dictionary<Object, Object>();
            var copies = new List<(Component from, Component to)>();
            var root = Clone(source, null, map, copies);
            foreach (var (from, to) in copies)
                CopyMembers(from, to, map);
            root.WakeAll();
            return (T)(Object)root;
        }

        static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> copies)
        {
            // The copy keeps the source's name here, while Unity appends "(Clone)" to the name of
            // the root copy.
            var go = new GameObject(source.name) { activeSelf = source.activeSelf };
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            map[source] = go;
            map[source.transform] = t;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var copy = go.AddComponent(c.GetType(), false);
                map[c] = copy;
                copies.Add((c, copy));
            }
            foreach (var child in source.transform.children)
                Clone(child.gameObject, t, map, copies);
            return go;
        }

        static void CopyMembers(object from, object to, Dictionary<Object, Object> map)
        {
            // Unity copies serialized fields, private ones marked [SerializeField] included, and
            // no properties. This stub copies public fields and public settable properties
            // instead, so private fields keep what the constructor gave them.
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(flags))
                    if (!f.IsInitOnly)
                        f.SetValue(to, Remap(f.GetValue(from), map));
                foreach (var p in type.GetProperties(flags))
                    if (p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && p.Name != "name")
                        p.SetValue(to, Remap(p.GetValue(from), map));
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < array.Length; i++)
                        array.SetValue(Remap(a.GetValue(i), map), i);
                    return array;
                case IList list when list.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var e in list)
                        newList.Add(Remap(e, map));
                    return newList;
            }
            var type = value.GetType();
            // `value` is a boxed copy already: its fields are remapped in place
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
                foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    f.SetValue(value, Remap(f.GetValue(value), map));
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // set on the roots of loaded assets
        internal bool asset;
        internal bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        internal bool IsAsset => asset || (transform.parent != null && transform.parent.gameObject.IsAsset);
        internal bool ActiveInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.ActiveInHierarchy);
        internal bool InScene => !IsAsset && ActiveInHierarchy;

        /// <summary>
        /// Unity calls OnEnable and OnDisable as objects turn on and off; here activating only runs
        /// Awake on behaviours that have not yet had it.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            WakeAll();
        }

        internal void WakeAll()
        {
            if (InScene)
                foreach (var b in GetComponentsInChildren<MonoBehaviour>(false))
                    b.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T), true);

        internal Component AddComponent(Type type, bool wake)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (wake && c is MonoBehaviour b && InScene)
                b.Wake();
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // depth first, a node before its children, starting with this one
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf)
                    return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children)
                    Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null)
                    return c;
            }
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        public Transform parent => parentTransform;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays)
                return;
            rotation = rot;
            position = pos;
            var ps = newParent != null ? newParent.lossyScale : new Vector3(1, 1, 1);
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        Matrix4x4 LocalToWorld => parent == null
            ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : parent.LocalToWorld * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 position
        {
            get => LocalToWorld.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                for (var p = parent; p != null; p = p.parent)
                    s = new Vector3(s.x * p.localScale.x, s.y * p.localScale.y, s.z * p.localScale.z);
                return s;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => LocalToWorld.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => LocalToWorld.MultiplyVector(v);
        public Vector3 InverseTransformPoint(Vector3 p) => LocalToWorld.inverse.MultiplyPoint3x4(p);

        // a path of child names separated by '/'
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null)
                    return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the value; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // every MonoBehaviour made, in creation order
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        bool awake;

        public MonoBehaviour() => all.Add(this);

        internal bool Live => enabled && gameObject.InScene;

        internal void Wake()
        {
            if (awake)
                return;
            awake = true;
            Call("Awake");
        }

        // private methods count, as in Unity; an exception is logged and the frame goes on
        internal void Call(string method)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null)
                    continue;
                try
                {
                    m.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException);
                }
                return;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake on a new ScriptableObject; this stub only constructs it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    // The host's frame (the engine's player loop): Update, then LateUpdate, on every enabled MonoBehaviour of the
    // active scene objects, ordered by [DefaultExecutionOrder], then by creation.
    public static class Frames
    {
        /// <summary>
        /// Unity also calls Start before a behaviour's first Update; this loop calls only Update
        /// and LateUpdate.
        /// </summary>
        public static void Run(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var live = MonoBehaviour.all.Where(b => b.Live)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (var b in live)
                if (b.Live)
                    b.Call("Update");
            foreach (var b in live)
                if (b.Live)
                    b.Call("LateUpdate");
        }
    }
}
