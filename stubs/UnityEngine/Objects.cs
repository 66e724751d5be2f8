// Plain stand-in for the Unity engine (not rebuilt): objects, game objects, components and the frame loop,
// with only the members this project calls. Instantiate copies components and their serialized data; Awake runs at once, Start on the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        private string _name;
        /// A component's name is its object's name, as in Unity.
        public string name
        {
            get => this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject._name : _name;
            set { if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject._name = value; else _name = value; }
        }
        public HideFlags hideFlags;
        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var o = (T)Clone(original, null);
            Transform t = (o as GameObject)?.transform ?? (o as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return o;
        }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Instantiate<GameObject>(original, position, rotation);

        private static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) { var copy = go.Copy(parent); copy.name = go.name + "(Clone)"; copy.Wake(); return copy; }
            if (original is Component c) { var copy = c.gameObject.Copy(parent); copy.name = c.gameObject.name + "(Clone)"; copy.Wake(); return copy.GetComponent(c.GetType()); }
            var o = (Object)original.MemberwiseClone();
            o.Renew();
            GameObject.CopyData(o, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            return o;
        }
        internal void Renew() { typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, ++_nextId); }

        /// Destroy takes effect at the end of the frame, as in Unity.
        internal static readonly List<Object> doomed = new List<Object>();
        public static void Destroy(Object o) { if (!ReferenceEquals(o, null)) doomed.Add(o); }
        /// <summary>
        /// The delay is ignored and the object goes at the end of the current frame, while Unity
        /// waits the given seconds.
        /// </summary>
        public static void Destroy(Object o, float delay) { Destroy(o); }
        internal static void DestroyDoomed() { var l = doomed.ToList(); doomed.Clear(); foreach (var o in l) DestroyImmediate(o); }
        public static void DestroyImmediate(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var ch in go.transform.children.ToList()) DestroyImmediate(ch.gameObject);
                foreach (var c in go.components.ToList()) DestroyImmediate(c);
                go.destroyed = true;
                GameObject.live.Remove(go);
                go.transform.SetParent(null);
            }
            else if (o is Component c)
            {
                // Only OnDestroy is sent, while Unity first sends OnDisable to an enabled
                // component that is being destroyed.
                if (c is Behaviour) Loop.Send(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else o.destroyed = true;
        }
        /// <summary>
        /// This does nothing here, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.live.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool awake;
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer;
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            live.Add(this);
            awake = true;
            foreach (var t in types) if (t != typeof(RectTransform)) AddComponent(t);
        }
        public GameObject gameObject => this;
        private void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            Attach(c);
            if (awake && activeInHierarchy) Loop.Start(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        private static void Collect<T>(GameObject g, List<T> list, bool inactive)
        {
            if (!inactive && !g.activeSelf) return;
            list.AddRange(g.components.OfType<T>());
            foreach (var ch in g.transform.children) Collect(ch.gameObject, list, inactive);
        }
        /// <summary>
        /// Activating sends no OnEnable to behaviours that are already awake, and deactivating
        /// sends no OnDisable, unlike Unity. Only behaviours not yet woken get Awake, OnEnable and
        /// a queued Start.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) Wake();
        }

        /// Copies this object and its children; each component is a member-wise copy that owns its
        /// serialized data, and whose references to parts of the source point at the copy's parts.
        internal GameObject Copy(Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(this, parent, map);
            foreach (var c in map.Values.OfType<Component>().ToList()) CopyData(c, map);
            return copy;
        }
        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name) { activeSelf = src.activeSelf, layer = src.layer, tag = src.tag, awake = false };
            map[src] = g;
            g.components.Clear();
            foreach (var c in src.components)
            {
                var cc = (Component)c.CloneRaw();
                cc.gameObject = g;
                if (cc is Transform t) { t.children = new List<Transform>(); t.parentT = null; g.transform = t; }
                g.components.Add(cc);
                map[c] = cc;
            }
            g.transform.SetParent(parent);
            foreach (var ch in src.transform.children) CopyTree(ch.gameObject, g.transform, map);
            return g;
        }
        /// As Unity's Instantiate: each copy gets its own lists, arrays, dictionaries and [Serializable]
        /// objects; references to engine objects stay shared unless they are parts of the copied tree.
        internal static void CopyData(object o, Dictionary<object, object> map)
        {
            for (var t = o.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.Name == "gameObject" || f.Name == "parentT" || f.Name == "children") continue;
                    var v = f.GetValue(o);
                    var nv = CopyValue(v, map);
                    if (!ReferenceEquals(v, nv)) f.SetValue(o, nv);
                }
        }
        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            if (v is Array a)
            {
                var arr = (Array)a.Clone(); map[v] = arr;
                for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                return arr;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(v.GetType()); map[v] = nl;
                foreach (var e in l) nl.Add(CopyValue(e, map));
                return nl;
            }
            if (v is IDictionary d && v.GetType().IsGenericType)
            {
                var nd = (IDictionary)Activator.CreateInstance(v.GetType()); map[v] = nd;
                foreach (DictionaryEntry e in d) nd[e.Key] = CopyValue(e.Value, map);
                return nd;
            }
            if (v is IEnumerable || !v.GetType().IsDefined(typeof(SerializableAttribute), false)) return v;
            var n = v.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null); map[v] = n;
            CopyData(n, map);
            return n;
        }
        /// Runs Awake on the not yet awake, active objects of this tree and queues their Start.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            if (!awake)
            {
                awake = true;
                foreach (var c in components.ToList()) Loop.Start(c);
            }
            else foreach (var c in components.OfType<MonoBehaviour>().Where(c => !c.woken).ToList()) Loop.Start(c);
            foreach (var ch in transform.children.ToList()) ch.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public string tag => gameObject?.tag;
        internal object CloneRaw()
        {
            var o = (Component)MemberwiseClone();
            o.Renew();
            if (o is MonoBehaviour mb) mb.Reset();
            return o;
        }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    /// <summary>
    /// enabled is a plain field here, so setting it sends neither OnEnable nor OnDisable as it does
    /// in Unity. It only keeps behaviours out of the frame loop.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy; }

    public class MonoBehaviour : Behaviour
    {
        internal List<IEnumerator> routines = new List<IEnumerator>();
        internal void Reset() { routines = new List<IEnumerator>(); started = woken = false; }
        internal bool started, woken;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (Loop.Step(routine)) routines.Add(routine);
            return new Coroutine();
        }
        public void StopAllCoroutines() { routines.Clear(); }
        /// <summary>
        /// The delay is ignored and the method runs at once, while Unity calls it after delay
        /// seconds.
        /// </summary>
        public void Invoke(string method, float delay) { Loop.Send(this, method); }
    }

    public sealed class Coroutine { }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float until; public WaitForSeconds(float s) { until = Time.time + s; } }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentT;
        public Vector3 position, localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;
        /// <summary>
        /// localPosition is the world position itself, so a parent's position, rotation and scale
        /// never move a child, unlike Unity.
        /// </summary>
        public Vector3 localPosition { get => position; set => position = value; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// worldPositionStays is ignored; reparenting moves nothing, because positions here never
        /// depend on the parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Rect rect;
    }

    /// The frame loop the host drives: Awake on creation, Start before an object's first frame, then
    /// Update, LateUpdate and coroutines each frame, OnGUI for the GUI. Not a Unity API.
    public static class Loop
    {
        private static readonly List<MonoBehaviour> pending = new List<MonoBehaviour>();
        internal static void Start(Component c)
        {
            if (c is Camera cam) Camera.all.Add(cam);
            if (!(c is MonoBehaviour mb) || mb.woken) return;
            mb.woken = true;
            Send(c, "Awake");
            if (!mb.destroyed) { Send(c, "OnEnable"); pending.Add(mb); }
        }
        internal static void Send(object target, string message)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
        internal static bool Step(IEnumerator r)
        {
            // Only WaitForSeconds delays a step. Any other yielded value, including a nested
            // IEnumerator or Coroutine, waits just one frame, while Unity first runs a yielded
            // coroutine to its end.
            if (r.Current is WaitForSeconds w && Time.time < w.until) return true;
            try { return r.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }
        private static IEnumerable<MonoBehaviour> Behaviours()
            => GameObject.live.ToList().Where(g => g.activeInHierarchy && g.awake).SelectMany(g => g.components.OfType<MonoBehaviour>().ToList())
                .Where(b => b.enabled && !b.destroyed);
        /// Runs pending Starts, then one frame of Update, coroutines and LateUpdate, and advances Time.
        public static void Frame(float dt = 0.02f)
        {
            RunStarts();
            foreach (var b in Behaviours()) if (b.started) Send(b, "Update");
            foreach (var b in Behaviours())
                for (int i = b.routines.Count - 1; i >= 0; i--) if (i < b.routines.Count && !Step(b.routines[i])) b.routines.RemoveAt(i);
            foreach (var b in Behaviours()) if (b.started) Send(b, "LateUpdate");
            Object.DestroyDoomed();
            Time.Advance(dt);
            Input.EndFrame();
        }
        public static void RunStarts()
        {
            while (pending.Count > 0)
            {
                var list = pending.ToList();
                pending.Clear();
                foreach (var b in list) if (!b.destroyed && !b.started) { b.started = true; Send(b, "Start"); }
            }
        }
        /// One GUI pass: OnGUI of every started behaviour.
        public static void Gui()
        {
            foreach (var b in Behaviours()) if (b.started) Send(b, "OnGUI");
            GUI.EndPass();
        }
    }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static void Log(object m) { Lines.Add(m?.ToString()); }
        public static void LogWarning(object m) { Lines.Add("WARN " + m); }
        public static void LogError(object m) { Lines.Add("ERROR " + m); Console.Error.WriteLine("[Error  : Unity] " + m); }
        public static void LogException(Exception e) { LogError(e); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This is plain construction: unlike Unity, no Awake or OnEnable is sent to the new
        /// object, and T must have a parameterless constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
