// Stand-in for Unity's object model (UnityEngine): objects, components, behaviours, transforms and
// a plain frame driver that the example and the tests step in place of the engine's player loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;
        internal bool destroyed;

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public static void DontDestroyOnLoad(Object target)
        {
            // The stand-in has no scenes to unload, so every object already survives.
        }

        /// <summary>
        /// Destroys at once here, OnDestroy calls included; Unity only marks the object and
        /// destroys it after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        public static void Destroy(Object obj, float t) => FrameDriver.DestroyLater(obj, Time.time + t);

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.Live.ToArray())
                foreach (Component c in go.components)
                    if (c is T match && !c.destroyed) found.Add(match);
            return found.ToArray();
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;

        /// <summary>
        /// Like the engine, this runs Awake at once; Start waits for the next frame.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true)!;
            Attach(component);
            if (component is MonoBehaviour behaviour) FrameDriver.Register(behaviour);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            // The name is copied once, so a later rename of the game object doesn't reach its
            // components, whereas in Unity a component's name is always its game object's.
            component.name = name;
            components.Add(component);
            component.OnAttached();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T match && !c.destroyed) return match;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            foreach (Component c in t.gameObject.components)
                if (c is T match && !c.destroyed) found.Add(match);
            foreach (Transform child in t.children.ToArray()) Collect(child, found);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null, true);
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void OnAttached()
        {
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour behaviour) FrameDriver.Send(behaviour, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Turning this off only stops the frame calls; Unity would also call OnDisable, and
        /// OnEnable when it is turned back on.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent { get; private set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        /// <summary>
        /// World position: a child sits at its parent's position plus its local offset.
        /// </summary>
        public Vector3 position
        {
            // Parent rotation and scale are ignored, unlike Unity, where a child's local position
            // is rotated and scaled by its parents.
            get => parent != null ? parent.position + _localPosition : _localPosition;
            set => _localPosition = parent != null ? value - parent.position : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    /// <summary>
    /// Plays the engine's part each frame: Start once, then FixedUpdate, physics, Update and OnGUI
    /// of every live behaviour, then timed destroys; the frame's key presses and click end with it.
    /// </summary>
    public static class FrameDriver
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float at)> PendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            // Only Awake is sent; Unity follows it with OnEnable.
            Send(behaviour, "Awake");
        }

        internal static void DestroyLater(Object target, float at) => PendingDestroys.Add((target, at));

        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            foreach (MonoBehaviour b in Live())
            {
                // Start is sent even to a disabled behaviour here; Unity holds it back until the
                // behaviour is first enabled.
                if (b.started || b.destroyed) continue;
                b.started = true;
                Send(b, "Start");
            }

            // FixedUpdate runs exactly once per step whatever the delta, and the step moves each
            // body only by velocity times delta; Unity runs FixedUpdate zero or more times on its
            // fixed timestep, and also LateUpdate after Update, which is absent here.
            Broadcast("FixedUpdate");
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
                body.transform.position += body.velocity * deltaTime;
            Broadcast("Update");

            GUI.BeginFrame();
            Broadcast("OnGUI");
            GUI.EndFrame();

            foreach (var pending in PendingDestroys.ToArray())
            {
                if (pending.at > Time.time) continue;
                PendingDestroys.Remove(pending);
                Object.Destroy(pending.target);
            }

            Input.EndFrame();
        }

        /// <summary>
        /// The application quits: every live behaviour hears OnApplicationQuit.
        /// </summary>
        public static void Quit() => Broadcast("OnApplicationQuit");

        private static List<MonoBehaviour> Live()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            return new List<MonoBehaviour>(Behaviours);
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Live())
                if (!b.destroyed && b.enabled && b.started) Send(b, message);
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                // The engine logs an exception thrown by a behaviour and carries on with the frame.
                Console.WriteLine($"[Error  : Unity] {type.Name}.{message}: {ex.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);

        public static Vector3 onUnitSphere
        {
            get
            {
                // Normalising a point from the cube doesn't give Unity's even spread over the
                // sphere.
                var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.up;
            }
        }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>
        /// The key goes down in the next frame that FrameDriver steps.
        /// </summary>
        public static void PressKey(KeyCode key) => Pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        internal static void EndFrame()
        {
            Pressed.Clear();
            GUI.ClearPending();
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        /// <summary>
        /// Starts hidden and locked here; in Unity the cursor starts visible and unlocked.
        /// </summary>
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
