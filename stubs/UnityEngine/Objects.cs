// Stand-in for Unity: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject) and the attributes the client puts on its classes. The lifecycle is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in Unity (?? and ?. still see the real reference).
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives only the name, so an object named Cube prints as Cube; Unity's ToString adds the
        /// type in brackets after the name.
        /// </summary>
        public override string ToString() => name;
        internal Object Copy() { var o = (Object)MemberwiseClone(); o.destroyed = false; return o; }

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (!Dead(o)) Engine.DestroyLater(o, Time.time + t); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) Engine.Kill(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // A child object or its component marks its root as kept, so the whole tree survives
            // loads; Unity applies this only to root objects and warns for the others.
            if (go != null) go.transform.Root.gameObject.kept = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return (T)original.Copy();
            var map = new Dictionary<Object, Object>();
            var clone = src.CloneTree(map, parent);
            clone.name = src.name + "(Clone)";
            foreach (var c in clone.GetComponentsInChildren<Component>(true)) Remap(c, map);
            if (worldPositionStays) clone.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            foreach (var c in clone.GetComponentsInChildren<Component>(true)) Engine.Register(c);
            Engine.Refresh(clone);
            return (T)map[original];
        }

        // Like Unity, references inside the copied hierarchy point at the copies afterwards.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            if (c is Transform) return;
            for (var t = c.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array a)
                    {
                        var b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++) if (b.GetValue(i) is Object e && map.TryGetValue(e, out var n)) b.SetValue(n, i);
                        f.SetValue(c, b);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var m = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) m.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                        f.SetValue(c, m);
                    }
                }
        }

        /// <summary>
        /// The sort mode is ignored, so InstanceID gives the same order as None; Unity sorts by
        /// instance id for it.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var list = new List<T>();
            foreach (var go in Engine.All)
            {
                if (go.destroyed || !go.activeInHierarchy || go.tf.Root.gameObject.asset) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { var a = FindObjectsByType<T>(FindObjectsSortMode.None); return a.Length > 0 ? a[0] : null; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tf;
        internal bool active = true, kept, asset;
        internal Scene home;
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, 0)
        {
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        GameObject(string name, int _) { this.name = name; home = Engine.ActiveScene; Engine.All.Add(this); }

        void Attach(Component c)
        {
            c.go = this;
            if (c is Transform t) { tf = t; components.Insert(0, t); } else components.Add(c);
        }

        public Transform transform => tf;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tf.parent == null || tf.parent.gameObject.activeInHierarchy);
        public Scene scene => tf.Root.gameObject.kept ? Engine.KeptScene : tf.Root.gameObject.home;

        public void SetActive(bool v) { if (active == v) return; active = v; Engine.Refresh(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(tf is RectTransform)) ToRect();
                return tf;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Engine.Register(c);
            Engine.Sync(c as Behaviour);
            return c;
        }

        // A UI component on a plain object turns its Transform into a RectTransform, keeping the hierarchy.
        void ToRect()
        {
            var old = tf; var rt = new RectTransform();
            rt.lp = old.lp; rt.lr = old.lr; rt.ls = old.ls; rt.par = old.par; rt.kids.AddRange(old.kids);
            if (old.par != null) old.par.kids[old.par.kids.IndexOf(old)] = rt;
            foreach (var k in rt.kids) k.par = rt;
            components.Remove(old); old.destroyed = true;
            Attach(rt);
        }

        internal Component GetComponent(Type t) { foreach (var c in components) if (t.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }
        internal bool Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (var c in components) if (c is T t) { list.Add(t); if (firstOnly) return true; }
            foreach (var k in tf.kids) if (k.gameObject.Collect(list, includeInactive, firstOnly)) return true;
            return false;
        }

        public static GameObject CreatePrimitive(PrimitiveType t)
        {
            // Only a plain Renderer and a collider are added, with no MeshFilter or mesh; Unity's
            // primitives carry a MeshFilter and a MeshRenderer.
            var go = new GameObject(t.ToString());
            go.AddComponent<Renderer>();
            if (t == PrimitiveType.Sphere) go.AddComponent<SphereCollider>(); else go.AddComponent<CapsuleCollider>();
            return go;
        }

        // Copies this object and its children, components unregistered and without messages yet.
        internal GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var g = new GameObject(name, 0) { layer = layer, active = active };
            map[this] = g;
            foreach (var c in components)
            {
                // MemberwiseClone carries over every field, including private unserialized ones,
                // and Remap later copies only arrays and lists of Object; a list of plain values
                // stays shared with the original, whereas Unity's Instantiate copies only
                // serialized fields, each into its own copy.
                var k = (Component)c.Copy();
                k.ResetCopy();
                g.Attach(k);
                map[c] = k;
            }
            g.tf.par = parent;
            parent?.kids.Add(g.tf);
            foreach (var k in tf.kids.ToArray()) k.gameObject.CloneTree(map, g.tf);
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.tf;
        public override string name { get => go.name; set => go.name = value; }
        internal virtual void ResetCopy() { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() { var l = new List<T>(1); go.Collect(l, false, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, live, started;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; Engine.Sync(this); } }
        public bool isActiveAndEnabled => live;
        internal override void ResetCopy() { awoken = live = started = false; }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public enum FindObjectsSortMode { None, InstanceID }
    /// <summary>
    /// Only two primitives exist here; Unity's enum also has Capsule, Cube, Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere, Cylinder }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Holds one required type; Unity's attribute also has m_Type1 and m_Type2 with
        /// constructors for two or three types.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { loadType = t; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
