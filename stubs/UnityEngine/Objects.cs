// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, MonoBehaviour) and its frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: GameObjects register with Engine when built, and Destroy
    /// queues objects until Engine.FlushDestroyed. Once destroyed, an object compares equal to
    /// null, as it does in Unity. Unlike Unity, only Awake, Update, LateUpdate and OnDestroy are
    /// ever sent. Start, OnEnable, OnDisable and FixedUpdate never run.
    /// </summary>
    public class Object
    {
        private static int _nextId;
        internal bool _destroyed;
        private readonly int _id = ++_nextId;
        public virtual string name { get; set; } = "";

        /// <summary>Marks the object for destruction at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.QueueDestroy(obj); }
        /// <summary>
        /// Does nothing in this stub, while Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void DestroyNow() { _destroyed = true; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Register(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag here, while Unity also sends OnEnable or OnDisable to the object's
        /// behaviours when their active state changes.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            Engine.CallMessage(c, "Awake");
            return c;
        }

        private void Attach(Component c) { c.gameObject = this; _components.Add(c); }
        internal void Detach(Component c) { _components.Remove(c); }
        internal IEnumerable<Component> Components => _components.Where(c => c);

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => Components.FirstOrDefault(c => TypeChain(c.GetType()).Contains(type));
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        private static IEnumerable<string> TypeChain(Type t) { for (; t != null; t = t.BaseType) yield return t.Name; }

        /// <summary>A primitive with a mesh, a renderer and a collider, as Unity builds it.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<Collider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in _components.ToList()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null);
            base.DestroyNow();
            transform.DestroyNow();
            Engine.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // A Transform here is just marked destroyed, while Unity refuses to destroy a
            // Transform and logs an error.
            if (this is Transform) { base.DestroyNow(); return; }
            // Unity sends OnDisable before OnDestroy to an enabled, active behaviour, but this
            // stub sends only OnDestroy.
            Engine.CallMessage(this, "OnDestroy");
            base.DestroyNow();
            gameObject.Detach(this);
        }

        public override string ToString() => (gameObject != null ? gameObject.name : "") + " (" + GetType().FullName + ")";
    }

    public class Collider : Component { }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        internal IEnumerable<Transform> Children => _children;

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        private Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 local = Inverse(_parent.rotation) * (value - _parent.position);
                Vector3 s = _parent.lossyScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    /// <summary>
    /// The engine's frame loop, which the host drives: each frame advances <see cref="Time"/>,
    /// calls Update then LateUpdate on every enabled MonoBehaviour of an active GameObject, and
    /// applies Object.Destroy at the end of the frame.
    /// </summary>
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Object> _doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Raised once a frame after LateUpdate, before destroys are applied (the game's own systems hook here).</summary>
        public static event Action FrameEnded;

        internal static void Register(GameObject go) { _objects.Add(go); }
        internal static void Unregister(GameObject go) { _objects.Remove(go); }
        internal static void QueueDestroy(Object o) { if (!_doomed.Contains(o)) _doomed.Add(o); }

        public static IEnumerable<GameObject> Objects => _objects.ToList();

        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var b in LiveBehaviours()) if (b && b.enabled && b.gameObject.activeInHierarchy) CallMessage(b, message);
            FrameEnded?.Invoke();
            FlushDestroyed();
            Input.EndFrame();
        }

        /// <summary>Runs frames for the given game seconds.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Destroys every object at once (the game closing), keeping the clock running.</summary>
        public static void Shutdown()
        {
            foreach (GameObject go in _objects.ToList()) if (go.transform.parent == null) go.DestroyNow();
            _objects.Clear();
            _doomed.Clear();
            FrameEnded = null;
        }

        public static void FlushDestroyed()
        {
            while (_doomed.Count > 0)
            {
                var batch = _doomed.ToList();
                _doomed.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }

        private static List<MonoBehaviour> LiveBehaviours() =>
            _objects.ToList().SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();

        internal static void CallMessage(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!_messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = m;
            }
            m?.Invoke(c, null);
        }

        public static T[] FindObjectsOfType<T>() where T : class =>
            _objects.ToList().SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Advances only with Engine frames here, unlike Unity, where it follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        /// <summary>
        /// Each frame this is FrameSeconds times timeScale, while Unity's value varies with the
        /// real frame time.
        /// </summary>
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            deltaTime = seconds * timeScale;
            time += deltaTime;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, LeftControl = 306, LeftAlt = 308 }

    /// <summary>The keyboard: a key pressed is down (and held) for one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static void Press(KeyCode key) { _down.Add(key); }
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        /// <summary>
        /// Same as GetKeyDown in this stub: true only in the frame of Press, while Unity's GetKey
        /// stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => _down.Contains(key);
        internal static void EndFrame() { _down.Clear(); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, while Unity's CreateInstance also sends Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every live loaded object of that type: the components of the scene and the assets loaded from bundles.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.FindObjectsOfType<T>().Concat(AssetBundle.LoadedAssets.OfType<T>()).Where(o => o).ToArray();
    }
}
