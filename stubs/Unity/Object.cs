// Stand-in for Unity's object model (UnityEngine): objects that compare equal to null once
// destroyed, game objects with components and a transform tree, Instantiate as a deep copy, and
// the messages Awake, Start, Update and OnDestroy sent by reflection. Frame is the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destruction happens at once here, and any OnDestroy is sent before this returns; Unity's
        /// Destroy waits until the current frame's update loop has finished and only then destroys
        /// the object.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.Destroyed(); }
        internal virtual void Destroyed() => destroyed = true;

        public static GameObject Instantiate(GameObject original) => Copy(original, null, null, null);
        /// <summary>
        /// worldPositionStays is ignored, so the copy keeps the original's local position, rotation
        /// and scale under the new parent; in Unity, true keeps the world pose instead.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false) => Copy(original, parent, null, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Copy(original, null, position, rotation);

        private static GameObject Copy(GameObject original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(original, map);
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, pair.Value, map);
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            // The copy stays inactive while it is built, so nothing wakes before it is complete.
            foreach (var pair in map)
                if (pair.Key is GameObject source) ((GameObject)pair.Value).activeSelf = source.activeSelf;
            clone.Wake();
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, activeSelf = false };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Skip(1))
            {
                var target = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(target);
                map[component] = target;
            }
            foreach (Transform child in source.transform)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Public and [SerializeField] fields are copied; references into the copied tree point at
        // their copies, while meshes, materials and prefabs outside it stay shared.
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
        }

        /// <summary>
        /// A List field is not copied: List lives in the same assembly as object, so the clone
        /// shares the source's list, while Unity's Instantiate gives the clone its own serialized
        /// list.
        /// </summary>
        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object unityObject) return map.TryGetValue(unityObject, out var copy) ? copy : value;
            if (value is Array array)
            {
                var copied = (Array)array.Clone();
                for (int i = 0; i < copied.Length; i++) copied.SetValue(CopyValue(array.GetValue(i), map), i);
                return copied;
            }
            // Serializable classes of the game are copied by value, as the engine serializes them.
            if (value == null || !value.GetType().IsClass || !value.GetType().IsDefined(typeof(SerializableAttribute), false) ||
                value.GetType().Assembly == typeof(object).Assembly) return value;
            object clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(value.GetType());
            foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(clone, CopyValue(field.GetValue(value), map));
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        internal void Attach(Component component)
        {
            component.go = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform)
                foreach (var descendant in child.gameObject.Tree(includeInactive)) yield return descendant;
        }

        // Awake reaches every behaviour that is now active in the hierarchy and has not woken yet.
        internal void Wake()
        {
            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>()) behaviour.Awaken();
        }

        internal override void Destroyed()
        {
            foreach (Transform child in transform) child.gameObject.Destroyed();
            foreach (var component in components.Skip(1).ToArray()) component.Destroyed();
            transform.SetParent(null, false);
            transform.destroyed = destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        internal override void Destroyed()
        {
            go.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool awoken;
        internal bool started;

        internal void Awaken()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Live.Add(this);
            Send("Awake");
        }

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (Type type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException exception) { Console.WriteLine("[Error  : Unity] " + exception.InnerException); }
        }

        internal override void Destroyed()
        {
            if (awoken) { Live.Remove(this); Send("OnDestroy"); }
            base.Destroyed();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>
        /// worldPositionStays is ignored and the local values are kept, so the world position moves
        /// with the new parent; in Unity, true changes the local values to keep the world pose.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            gameObject.Wake();
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent is null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (_parent is not null) point = _parent.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRotation) * (point - localPosition), localScale);
        }

        /// <summary>
        /// Only direct children are searched, by exact name; Unity's Find also takes a path such as
        /// "a/b" to reach deeper descendants.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // Stand-in only, the host's part: one frame of the player loop.
    public static class Frame
    {
        public static void Step(float deltaTime = 0.1f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in MonoBehaviour.Live.ToArray())
            {
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                if (!behaviour.started) { behaviour.started = true; behaviour.Send("Start"); }
                if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send("Update");
            }
        }
    }
}
