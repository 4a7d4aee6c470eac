// Stand-in for Unity's object model (the engine cannot be had here): game objects, components,
// transforms, the frame clock and input. Lifecycle messages (Awake, OnDestroy) are called by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            var an = IsNull(a);
            var bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => _id;
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        // As in the engine, Destroy takes effect at the end of the frame (EndOfFrame).
        private static readonly List<Object> Doomed = new List<Object>();
        public static void Destroy(Object o) { if (!IsNull(o)) Doomed.Add(o); }
        public static void EndOfFrame()
        {
            while (Doomed.Count > 0)
            {
                var o = Doomed[0];
                Doomed.RemoveAt(0);
                DestroyImmediate(o);
            }
        }
        public static void DestroyImmediate(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c) c.DestroyComponent();
            else o.Destroyed = true;
        }
        /// <summary>
        /// The delay argument is ignored, so the object goes at the end of the current frame; Unity
        /// waits the given number of seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        /// <summary>
        /// Empty in this stub; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// The sort mode is ignored and results come in creation order of the live list; Unity
        /// sorts by instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy && g.InScene).SelectMany(g => g.Components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)(Object)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)(Object)Clone(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)(Object)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Clone(original, null);
            var t = copy is GameObject g ? g.transform : ((Component)copy).transform;
            t.SetPositionAndRotation(position, rotation);
            return (T)(Object)copy;
        }

        private static Object Clone(Object original, Transform parent)
        {
            var root = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<object, object>();
            var copy = root.CloneTree(parent, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Relink(c, map);
            // Awake is sent to every copied behaviour, even on inactive objects, whereas Unity
            // defers Awake until an object is active.
            foreach (var c in map.Values.OfType<MonoBehaviour>().ToList()) c.Send("Awake");
            return original is GameObject ? copy : (Object)map[original];
        }

        // Fields of copied components that point into the copied tree are moved to the copies.
        private static void Relink(Component c, Dictionary<object, object> map)
        {
            for (var type = c.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v != null && map.TryGetValue(v, out var moved)) f.SetValue(c, moved);
                }
        }
    }

    public sealed class GameObject : Object
    {
        public static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = components.Contains(typeof(RectTransform));
            Components.Add(rect ? new RectTransform() : new Transform());
            Components[0].gameObject = this;
            Live.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: no OnEnable or OnDisable messages are sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        // Stand-in only: a prefab holder stays out of the scene, as the engine's assets do, so queries and physics skip it.
        public bool outOfScene;
        internal bool InScene => !outOfScene && (transform.parent == null || transform.parent.gameObject.InScene);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // Awake runs here even when the object is inactive; Unity waits until it becomes
            // active.
            c.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk(includeInactive).SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
        /// <summary>
        /// Inactive parents are searched too, whereas Unity's overload without includeInactive
        /// skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyAll();
            foreach (var c in Components.ToList()) c.Send("OnDestroy");
            foreach (var c in Components) c.Destroyed = true;
            transform.SetParent(null);
            Destroyed = true;
            Live.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<object, object> map)
        {
            // Each copy keeps the exact source name, while Unity appends "(Clone)" to the root of
            // an instantiated copy.
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]) { layer = layer, _active = _active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in Components.Skip(1))
            {
                var clone = (Component)c.Copy();
                clone.gameObject = copy;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in transform.Children.ToList()) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        /// <summary>
        /// Copies every field, sharing lists and other reference values with the original, whereas
        /// Unity copies serialized fields and gives the copy its own lists.
        /// </summary>
        internal object Copy() => MemberwiseClone();

        public void Send(string message)
        {
            for (var type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                var m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        internal void DestroyComponent()
        {
            Send("OnDestroy");
            Destroyed = true;
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        /// <summary>
        /// A root always reports 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public Matrix4x4 localToWorldMatrix => new Matrix4x4
            { c0 = TransformVector(Vector3.right), c1 = TransformVector(Vector3.up), c2 = TransformVector(Vector3.forward), t = position };
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var o = InverseTransformPoint(Vector3.zero);
                return new Matrix4x4 { c0 = InverseTransformPoint(Vector3.right) - o, c1 = InverseTransformPoint(Vector3.up) - o,
                    c2 = InverseTransformPoint(Vector3.forward) - o, t = o };
            }
        }
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is, whereas Unity reorders roots within the scene.
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var local = Quaternion.Inverse(rotation) * v;
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        /// <summary>
        /// Matches only a direct child by exact name; Unity also accepts slash-separated paths to
        /// deeper descendants.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var child in Children.ToList())
                foreach (var t in child.Walk(includeInactive)) yield return t;
        }
    }

    // The frame clock. The host advances it once a frame.
    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static int frameCount;
        /// <summary>
        /// There is no time scale in this stub, so scaled and unscaled time are always equal.
        /// </summary>
        public static float unscaledTime => time;

        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
        }
    }

    public enum KeyCode { None, LeftShift, RightShift, LeftControl, RightControl, Mouse0, Mouse1, LeftAlt, RightAlt }

    // Held keys and buttons, set by the host that drives the input.
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        /// <summary>
        /// Any button other than 0 reads the right button, whereas Unity maps 2 to the middle
        /// button.
        /// </summary>
        public static bool GetMouseButton(int button) => Held.Contains(button == 0 ? KeyCode.Mouse0 : KeyCode.Mouse1);
    }
}
