// Stand-in for UnityEngine.dll, the Unity engine that hosts H3VR: objects, components, time and
// scenes with only the members that AmbientMuter, the example and the tests use, and EngineLoop,
// the small player loop that the example and the tests drive in place of the engine's own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // Immediate, where Unity waits for the end of the frame.
        public static void Destroy(Object obj) { (obj as GameObject)?.DestroyNow(); }

        /// <summary>
        /// Only a GameObject can be kept: a component throws InvalidCastException here, where Unity
        /// keeps the component's whole object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { ((GameObject)target).kept = true; }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are searched, so FindObjectsOfType<GameObject>() is always empty
            // here, unlike Unity, which returns the active GameObjects.
            lock (GameObject.All) return GameObject.All.SelectMany(g => g.components).OfType<T>().ToArray();
        }

        // As in Unity, a destroyed object compares equal to null.
        private static bool Dead(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        private readonly string _sceneName;

        /// <summary>Stands in for transform.parent.</summary>
        public GameObject parent;

        public GameObject(string name)
        {
            this.name = name;
            _sceneName = SceneManager.current;
            lock (All) All.Add(this);
        }

        internal bool Kept { get { return kept || (parent != null && parent.Kept); } }

        public Scene scene { get { return new Scene(Kept ? "DontDestroyOnLoad" : _sceneName); } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            lock (All) components.Add(c);
            // Only Awake is called; Unity also calls OnEnable right after it on an enabled
            // behaviour of an active object.
            EngineLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() { lock (All) return components.OfType<T>().FirstOrDefault(); }

        public Component GetComponent(Type type) { lock (All) return components.FirstOrDefault(type.IsInstanceOfType); }

        public T GetComponentInParent<T>()
        {
            for (var g = this; g != null; g = g.parent)
            {
                T c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            GameObject[] children;
            Component[] own;
            lock (All)
            {
                children = All.Where(g => g.parent == this).ToArray();
                own = components.ToArray();
            }
            foreach (var child in children) child.DestroyNow();
            // No OnDisable comes before OnDestroy here, whereas Unity sends it to enabled
            // behaviours.
            foreach (var c in own) EngineLoop.Call(c, "OnDestroy");
            lock (All)
            {
                All.Remove(this);
                destroyed = true;
                foreach (var c in own) c.destroyed = true;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && !destroyed; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Calls the named method of this behaviour after time seconds of game time.</summary>
        public void Invoke(string methodName, float time) { EngineLoop.Schedule(this, methodName, time); }
    }

    public static class Time
    {
        internal static float time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime { get { return timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime; } }
    }

    public static class Mathf
    {
        public static float Log(float f) { return (float)Math.Log(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator /(Vector3 v, float d) { return new Vector3(v.x / d, v.y / d, v.z / d); }
    }

    /// <summary>
    /// The player loop of this stand-in: loads scenes, runs frames and quits, calling the
    /// behaviours' messages by name as Unity does.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<(MonoBehaviour target, string method, float due)> Invokes =
            new List<(MonoBehaviour, string, float)>();

        /// <summary>Destroys what is not kept, builds the new scene, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName, Action build)
        {
            GameObject[] roots;
            lock (GameObject.All) roots = GameObject.All.Where(g => g.parent == null && !g.Kept).ToArray();
            foreach (var g in roots) g.DestroyNow();
            SceneManager.current = sceneName;
            build?.Invoke();
            SceneManager.RaiseLoaded(new Scene(sceneName), LoadSceneMode.Single);
        }

        /// <summary>One frame of realSeconds: Start, Update, then the Invokes that fell due.</summary>
        public static void Frame(float realSeconds)
        {
            AudioOutput.EnsureStarted();
            Time.frameCount++;
            Time.unscaledTime += realSeconds;
            // Not capped, where Unity limits deltaTime to Time.maximumDeltaTime.
            Time.deltaTime = realSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            var behaviours = Behaviours();
            foreach (var b in behaviours)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
            // No FixedUpdate or LateUpdate is called in a frame, unlike Unity's player loop.
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) Call(b, "Update");
            var due = Invokes.Where(i => i.due <= Time.time).ToArray();
            Invokes.RemoveAll(i => i.due <= Time.time);
            foreach (var i in due)
                if (i.target) Call(i.target, i.method);
        }

        /// <summary>OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var b in Behaviours()) Call(b, "OnApplicationQuit");
            GameObject[] all;
            lock (GameObject.All) all = GameObject.All.ToArray();
            foreach (var g in all) g.DestroyNow();
            AudioOutput.Stop();
        }

        internal static void Schedule(MonoBehaviour target, string method, float delay)
        {
            Invokes.Add((target, method, Time.time + delay));
        }

        private static MonoBehaviour[] Behaviours()
        {
            lock (GameObject.All) return GameObject.All.SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
        }

        /// <summary>Calls a message by name; as in Unity, an exception is logged and the loop goes on.</summary>
        internal static void Call(Component c, string method, params object[] args)
        {
            var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, args.Select(a => a.GetType()).ToArray(), null);
            try { m?.Invoke(c, args); }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("Exception in " + c.GetType().Name + "." + method + ": " + e.InnerException);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static string current = "";
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) { sceneLoaded?.Invoke(scene, mode); }
    }
}
