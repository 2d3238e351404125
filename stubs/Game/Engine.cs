// Stand-in for the Unity engine's object model and frame (UnityEngine): objects, game objects,
// components, transforms, behaviours and the frame loop that runs them (Awake on AddComponent,
// Update, LateUpdate, OnGUI, deferred Destroy with OnDestroy), time, screen, GUI and settings.
// It renders nothing to a screen; EngineLoop.Frame is the stand-in's own entry for a host program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        protected Object() { lock (live) live.Add(this); }

        public static void Destroy(Object obj)
        {
            if (obj != null && !destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        /// <summary>
        /// Instantiate keeps the original's name here, where Unity appends "(Clone)". A component
        /// passed in is copied alone, without its game object, where Unity copies the whole object
        /// and returns the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (live) return live.OfType<T>().Where(o => !o.destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }

        internal virtual Object Clone(Transform parent) => (Object)MemberwiseClone();

        internal virtual void OnDestroyed() { }

        internal static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                Object obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (obj.destroyed) continue;
                obj.destroyed = true;
                lock (live) live.Remove(obj);
                obj.OnDestroyed();
            }
        }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false in this
        /// stub. Unity's Equals treats a destroyed object as equal to null, as its == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true)) behaviour.TryAwake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.TryAwake();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            transform.Collect(includeInactive, found);
            return found.ToArray();
        }

        internal override Object Clone(Transform parent)
        {
            GameObject copy = new GameObject(name) { layer = layer, tag = tag, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component component in components)
            {
                if (component is Transform) continue;
                // Fields of the copied components keep pointing at the original's objects. Unity
                // instead redirects references that point into the cloned hierarchy to the
                // matching clones.
                Component clone = component.CloneComponent();
                clone.Attach(copy);
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Clone(copy.transform);
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.TryAwake();
            return copy;
        }

        internal override void OnDestroyed()
        {
            transform.SetParent(null, true);
            DestroyTree(transform);
        }

        private static void DestroyTree(Transform node)
        {
            foreach (Transform child in node.children.ToArray()) { child.gameObject.destroyed = true; DestroyTree(child); }
            foreach (Component component in node.gameObject.components.ToArray())
            {
                if (component.destroyed) continue;
                component.destroyed = true;
                lock (live) live.Remove(component);
                component.OnDestroyed();
            }
            lock (live) live.Remove(node.gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;

        internal void Attach(GameObject owner) { gameObject = owner; }
        internal virtual Component CloneComponent()
        {
            Component copy = (Component)MemberwiseClone();
            copy.destroyed = false;
            lock (live) live.Add(copy);
            return copy;
        }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) where T : class
        {
            result.Clear();
            transform.Collect(includeInactive, result);
        }
        internal override void OnDestroyed() { gameObject?.components.Remove(this); }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public int childCount => children.Count;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        internal void Collect<T>(bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in children) child.Collect(includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Behaviours get their messages (Awake, Update, LateUpdate, OnGUI, OnDestroy) by name, as in
    /// the engine, whatever their access.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> running = new List<MonoBehaviour>();
        private bool awoken;

        internal void TryAwake()
        {
            if (awoken || destroyed || !gameObject.activeInHierarchy) return;
            awoken = true;
            running.Add(this);
            Send("Awake");
        }

        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy);
            // An exception thrown by a message reaches whatever caused it (AddComponent,
            // SetActive, Instantiate, or Frame for OnDestroy), wrapped in
            // TargetInvocationException. Only Update, LateUpdate and OnGUI go through
            // EngineLoop.Run, which logs it. Unity logs exceptions from any message and carries
            // on.
            if (method != null && method.GetParameters().Length == 0) method.Invoke(this, null);
        }

        internal override Component CloneComponent()
        {
            MonoBehaviour copy = (MonoBehaviour)base.CloneComponent();
            copy.awoken = false;
            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            running.Remove(this);
            if (awoken) Send("OnDestroy");
        }
    }

    /// <summary>
    /// The stand-in's frame: what the engine does once per displayed frame.
    /// </summary>
    public static class EngineLoop
    {
        public static event Action BeforeUpdate;

        /// <summary>
        /// Start, FixedUpdate, OnEnable and OnDisable are never sent in this stub. Unity calls
        /// Start before a behaviour's first Update, and OnEnable and OnDisable when the behaviour
        /// is enabled or disabled.
        /// </summary>
        public static void Frame()
        {
            NativePlugins.Load();
            Time.Advance();
            AsyncGPUReadback.CompletePending();
            BeforeUpdate?.Invoke();
            Run("Update");
            foreach (Animator animator in Object.FindObjectsOfType<Animator>()) animator.Tick();
            Run("LateUpdate");
            GUI.drawn.Clear();
            Run("OnGUI");
            Object.ProcessDestroyQueue();
        }

        private static void Run(string message)
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.running.ToArray())
            {
                if (behaviour.destroyed || !behaviour.isActiveAndEnabled) continue;
                try { behaviour.Send(message); }
                catch (System.Reflection.TargetInvocationException error) { Debug.LogException(error.InnerException); }
            }
        }
    }

    /// <summary>
    /// Native plugins beside the program are loaded at start, as the engine loads its Plugins
    /// folder, so a plugin's imports find them by file name.
    /// </summary>
    internal static class NativePlugins
    {
        [System.Runtime.InteropServices.DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string path, int flags);
        private static bool loaded;

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;
            foreach (string path in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                byte[] head = new byte[4];
                using (var file = System.IO.File.OpenRead(path)) file.Read(head, 0, 4);
                // ELF shared objects only (RTLD_NOW | RTLD_GLOBAL); managed assemblies are not native.
                if (head[0] == 0x7f && head[1] == (byte)'E' && head[2] == (byte)'L' && head[3] == (byte)'F' && dlopen(path, 0x102) == IntPtr.Zero)
                    Debug.Log("Native plugin could not be loaded: " + path);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception error) => Console.WriteLine(error);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double last;
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            unscaledDeltaTime = (float)(frameCount == 0 ? 0d : now - last);
            // deltaTime is not capped here, so a long stall gives one large step. Unity limits it
            // by Time.maximumDeltaTime.
            deltaTime = unscaledDeltaTime * timeScale;
            last = now;
            frameCount++;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size is a fixed, settable default in this stub. Unity's Screen.width and
        /// Screen.height are read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>
    /// Immediate-mode GUI: what was drawn this frame is kept in Drawn, since nothing shows it.
    /// </summary>
    public static class GUI
    {
        internal static readonly List<object> drawn = new List<object>();
        public static IReadOnlyList<object> Drawn => drawn;
        public static void DrawTexture(Rect position, Texture image) => drawn.Add(image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode, bool alphaBlend) => drawn.Add(image);
        public static void Label(Rect position, string text) => drawn.Add(text);
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is always true here, whatever the hardware, where Unity reports whether the device
        /// supports it.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }
}
