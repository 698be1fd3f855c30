/*
 * Stand-in for the core of the Unity engine (UnityEngine.CoreModule): objects, game objects,
 * components, MonoBehaviour messages, coroutines, Time, Application and Debug. There is no engine
 * here; EngineLoop.Frame is pumped by the host and calls Awake, Start, Update, LateUpdate and
 * OnGUI in Unity's order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj) { if (obj is not null) EngineLoop.DestroyLater(obj); }
        /// <summary>
        /// The delay t is ignored: the object is queued like Destroy(obj) and goes at the end of
        /// the current frame, whereas Unity waits t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) { Destroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj is not null) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// Does nothing here, while Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// This is the runtime's identity hash, which two live objects can share, unlike Unity's
        /// instance IDs, which are unique.
        /// </summary>
        public int GetInstanceID() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name ?? GetType().Name; }
        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other is null && destroyed); }
        public override int GetHashCode() { return GetInstanceID(); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object exists) { return exists is not null && !exists.destroyed; }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf_ = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable or OnDisable reaches the behaviours of
        /// this object or its children.
        /// </summary>
        public void SetActive(bool value) { activeSelf_ = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            components.Add(component);
            EngineLoop.Added(component);
            return component;
        }
        public T GetComponent<T>() { return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
    }

    public partial class Component : Object
    {
        private GameObject gameObject_;
        internal void Attach(GameObject owner) { gameObject_ = owner; name = owner.name; }
        public GameObject gameObject => gameObject_;
        public Transform transform => gameObject_?.transform;
        public string tag { get => gameObject_.tag; set => gameObject_.tag = value; }
        public T GetComponent<T>() { return gameObject_.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject_.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject_.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return gameObject_.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject_.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject_.GetComponentInParent<T>(); }
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// A plain property: setting it sends no OnEnable or OnDisable, as Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            // Unity runs a coroutine up to its first yield at once.
            coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var coroutine in coroutines) coroutine.done = true; }
        public static void print(object message) { Debug.Log(message); }
    }

    public class YieldInstruction
    {
        // True while a coroutine that yielded this must keep waiting.
        internal virtual bool Waiting => false;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        private readonly float until;
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
        internal override bool Waiting => Time.time < until;
    }

    /// <summary>
    /// Never waits: the coroutine resumes in the next frame's coroutine step after Update, not at
    /// the end of the current frame as in Unity.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour owner;
        private object waitingOn;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal override bool Waiting => !done;

        // Advances the routine by one frame: a nested IEnumerator runs inside it, a yield
        // instruction or another coroutine is waited for, anything else waits for the next frame.
        internal void Step()
        {
            if (done) return;
            if (waitingOn is YieldInstruction instruction && instruction.Waiting) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                var yielded = top.Current;
                if (yielded is IEnumerator nested) { stack.Push(nested); continue; }
                if (yielded is YieldInstruction wait) { waitingOn = wait; if (!wait.Waiting) { waitingOn = null; } }
                return;
            }
            done = true;
        }
    }

    public static partial class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)EngineLoop.Clock.Elapsed.TotalSeconds;
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, OSXEditor = 0 }

    public static partial class Application
    {
        private static string version_;

        // The stand-in game's version: the build's AicGameVersion unless the host sets another.
        public static string version
        {
            get => version_ ??= typeof(Application).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "GameVersion")?.Value;
            set => version_ = value;
        }
        /// <summary>
        /// Gives only player values by operating system, never the editor values Unity reports in
        /// the editor.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static bool isQuitting { get; private set; }
        public static string dataPath { get; set; }

        /// <summary>
        /// Only logs the address; unlike Unity, nothing is opened.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
        public static void Quit() { Quit(0); }
        /// <summary>
        /// Logs and raises isQuitting but neither ends the process nor sends OnApplicationQuit,
        /// unlike Unity.
        /// </summary>
        public static void Quit(int exitCode) { Debug.Log("Application.Quit(" + exitCode + ")"); isQuitting = true; }
    }

    public static partial class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Unity] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Unity Warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Unity Error] " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("[Unity Exception] " + exception); }
    }

    /// <summary>
    /// The stand-in's player loop. The host calls Frame once a frame; components added during a
    /// frame get Start before their first Update.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Raised after LateUpdate, once a frame; the IMGUI stand-in hooks it.</summary>
        public static event Action GuiPass;

        internal static void Added(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviours.Add(behaviour);
                Send(behaviour, "Awake");
                // Awake and OnEnable are sent at once even when the game object is inactive; Unity
                // holds both until it becomes active.
                if (behaviour.enabled) Send(behaviour, "OnEnable");
            }
        }

        internal static void DestroyLater(Object obj) { pendingDestroy.Add(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.ToList()) DestroyNow(component);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                // OnDisable is sent even to a disabled behaviour or one on an inactive object;
                // Unity sends it only to one that was enabled and active.
                Send(behaviour, "OnDisable");
                Send(behaviour, "OnDestroy");
                behaviours.Remove(behaviour);
            }
            obj.destroyed = true;
        }

        /// <summary>Every live behaviour of type T.</summary>
        public static IEnumerable<T> Behaviours<T>() { return behaviours.Where(b => !b.destroyed).OfType<T>().ToList(); }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in Live())
            {
                if (!behaviour.started && behaviour.enabled) { behaviour.started = true; Send(behaviour, "Start"); }
            }
            foreach (var behaviour in Live()) if (behaviour.started) Send(behaviour, "Update");
            // Coroutines step for behaviours on inactive objects too; Unity stops a behaviour's
            // coroutines when its game object is deactivated.
            foreach (var behaviour in behaviours.ToList())
            {
                foreach (var coroutine in behaviour.coroutines.ToList()) coroutine.Step();
                behaviour.coroutines.RemoveAll(c => c.done);
            }
            foreach (var behaviour in Live()) if (behaviour.started) Send(behaviour, "LateUpdate");
            GuiPass?.Invoke();
            foreach (var obj in pendingDestroy.ToList()) DestroyNow(obj);
            pendingDestroy.Clear();
        }

        /// <summary>Calls OnGUI on each live, enabled behaviour that has one.</summary>
        public static void SendOnGUI()
        {
            foreach (var behaviour in Live()) Send(behaviour, "OnGUI");
        }

        private static List<MonoBehaviour> Live()
        {
            return behaviours.Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy).ToList();
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }
    }
}
