// Stand-in for the Unity engine's object model (UnityEngine): objects that read as null once
// destroyed, GameObjects with their components, the Transform hierarchy, MonoBehaviour messages
// and coroutines, and the frame loop that the host drives through EngineLoop. Not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        /// <summary>
        /// Only a GameObject can be cloned here, since a component fails the cast, whereas Unity
        /// clones the component's whole GameObject and returns the copy's matching component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)(Object)((GameObject)(Object)original).Clone(parent, worldPositionStays);

        /// <summary>
        /// Destroys at once, so the object reads as null on the very next line, whereas Unity's
        /// Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.Destroyed(); }
        internal virtual void Destroyed() => destroyed = true;

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.scene.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Just constructs the object, whereas Unity's CreateInstance also sends Awake and OnEnable
        /// to it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        // Every GameObject of the scene; prefabs loaded from an AssetBundle are not in it.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (inScene) scene.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => activeSelf && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { activeSelf = value; RefreshTree(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Refresh();
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Inactive GameObjects are searched too, whereas Unity's GetComponentInParent without
        /// includeInactive returns components only from active ones.
        /// </summary>
        public T GetComponentInParent<T>() => Enumerable.Repeat(transform, 1).Concat(transform.Ancestors())
            .SelectMany(t => t.gameObject.components.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree() =>
            Enumerable.Repeat(this, 1).Concat(transform.children.ToArray().SelectMany(c => c.gameObject.Tree()));
        internal void RefreshTree() { foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.Refresh(); }

        internal GameObject Clone(Transform parent, bool worldPositionStays)
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            foreach (var component in components.Where(c => !(c is Transform)))
            {
                var clone = component.Copy();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var child in transform.children.ToArray()) child.gameObject.Clone(copy.transform, false);
            copy.transform.SetParent(parent, false);
            if (worldPositionStays) copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
            return copy;
        }

        internal override void Destroyed()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Destroyed();
            foreach (var component in components.Where(c => !(c is Transform)).ToArray()) component.Destroyed();
            transform.SetParent(null, true);
            scene.Remove(this);
            destroyed = transform.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// A field-by-field copy, so references to objects inside the original hierarchy still
        /// point at the originals, whereas Unity's Instantiate remaps them to the matching copies.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();
        internal override void Destroyed() { destroyed = true; gameObject.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set { on = value; (this as MonoBehaviour)?.Refresh(); } }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        readonly List<Routine> routines = new List<Routine>();
        internal bool awoken, notified, started;

        internal bool IsOn => this && enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// Starts even on an inactive GameObject and runs the first step at once, whereas Unity
        /// refuses to start a coroutine there and logs an error.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var running = new Routine(routine);
            if (running.Step()) routines.Add(running);
        }
        internal void StepCoroutines()
        {
            // An inactive GameObject only pauses its coroutines here, and they resume once it is
            // active again, whereas Unity stops them for good when the GameObject is deactivated.
            if (gameObject.activeInHierarchy) foreach (var r in routines.ToArray()) if (this && !r.Step()) routines.Remove(r);
        }

        // Awake when the object first becomes active, then OnEnable or OnDisable on each change.
        internal void Refresh()
        {
            bool active = !destroyed && gameObject.activeInHierarchy;
            if (active && !awoken) { awoken = true; Send("Awake"); }
            bool on = active && enabled;
            if (awoken && on != notified) { notified = on; Send(on ? "OnEnable" : "OnDisable"); }
        }
        internal override void Destroyed()
        {
            base.Destroyed();
            Refresh();
            routines.Clear();
            if (awoken) Send("OnDestroy");
        }

        // Calls a message by name, as Unity does; an exception is logged and the frame goes on.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + GetType().Name + "." + message + ": " + e.InnerException); }
        }

        sealed class Routine
        {
            readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            object waiting;
            internal Routine(IEnumerator routine) => stack.Push(routine);
            internal bool Step()
            {
                if (waiting is AsyncOperation operation && !operation.isDone) return true;
                while (stack.Count > 0)
                {
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    waiting = stack.Peek().Current;
                    if (waiting is IEnumerator inner) { stack.Push(inner); continue; }
                    return true;
                }
                return false;
            }
        }
    }

    public class AsyncOperation
    {
        public bool isDone => Poll();
        internal virtual bool Poll() => true;
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition; rotation = worldRotation;
                Vector3 parentScale = newParent ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
            gameObject.RefreshTree();
        }
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { position = newPosition; rotation = newRotation; }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform ? parentTransform.TransformPoint(inParent) : inParent;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform) point = parentTransform.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
        internal IEnumerable<Transform> Ancestors() { for (var t = parentTransform; t; t = t.parentTransform) yield return t; }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        internal static int frameCount;
        internal static void Advance(float deltaTime) { unscaledTime += deltaTime; unscaledDeltaTime = deltaTime; frameCount++; }
    }

    /// <summary>The host's part of Unity's player loop: one call is one frame.</summary>
    public static class EngineLoop
    {
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            var behaviours = GameObject.scene.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var b in behaviours) if (!b.started && b.IsOn) { b.started = true; b.Send("Start"); }
            foreach (var b in behaviours) if (b.started && b.IsOn) b.Send("Update");
            foreach (var b in behaviours) if (b) b.StepCoroutines();
            foreach (var b in behaviours) if (b.started && b.IsOn) b.Send("LateUpdate");
        }

        public static void Run(float seconds, float deltaTime = 1f / 30)
        {
            for (float elapsed = 0; elapsed < seconds - deltaTime / 2; elapsed += deltaTime) Step(deltaTime);
        }
    }
}
