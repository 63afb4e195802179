// Stand-in for the Unity engine (Unity can't run here and is not rebuilt): only the members Vellevan/src calls.
// This file: objects, GameObject/Transform, MonoBehaviour messages and coroutines, the frame driver (Engine), Time,
// Application, Screen, PlayerPrefs, Debug, IMGUI, the player loop, GC and profiler. Nothing is drawn anywhere.
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The engine's own loop, which a headless run calls. Build the scene inside <see cref="Scene"/> (Awake and OnEnable
    /// wait until it ends, then run in [DefaultExecutionOrder] order, as a loaded scene does), then call
    /// <see cref="Frame"/> once per frame until it returns false (Application.Quit was called). Scene and Frame make the calling
    /// thread the main thread: awaits in scripts resume there, inside Frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> live = new();
        static readonly List<Object> doomed = new();
        static bool loading;
        static long lastFrame = Stopwatch.GetTimestamp();
        /// <summary>Set by Application.Quit.</summary>
        public static bool Quitting { get; internal set; }
        public static int ExitCode { get; internal set; }
        static readonly MainThread mainThread = new();

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of <paramref name="game"/>, builds the scene, wakes it.</summary>
        public static void Scene(Assembly game, Action build)
        {
            SynchronizationContext.SetSynchronizationContext(mainThread);
            Initialize(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (Quitting) return;
            loading = true;
            try { build(); } finally { loading = false; }
            foreach (var m in Ordered()) Wake(m);
            Initialize(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void Initialize(Assembly game, RuntimeInitializeLoadType when)
        {
            foreach (var t in game.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == when && !Quitting) m.Invoke(null, null);
        }

        /// <summary>One frame: advances Time by <paramref name="deltaTime"/> seconds (below zero: the real time since the last
        /// frame), then runs the player loop: input, Start and Update, coroutines, awaited continuations, LateUpdate, rendering events
        /// (cameras and videos), Destroy. Returns false once Application.Quit was called.</summary>
        public static bool Frame(float deltaTime = -1)
        {
            if (Quitting) return false;
            if (SynchronizationContext.Current != mainThread) SynchronizationContext.SetSynchronizationContext(mainThread);
            long now = Stopwatch.GetTimestamp();
            if (deltaTime < 0) deltaTime = MathF.Min((float)Stopwatch.GetElapsedTime(lastFrame, now).TotalSeconds, 1 / 3f);
            lastFrame = now;
            Time.Advance(deltaTime);
            foreach (var phase in PlayerLoop.GetCurrentPlayerLoop().subSystemList ?? [])
                foreach (var step in phase.subSystemList ?? []) step.updateDelegate?.Invoke();
            return !Quitting;
        }

        sealed class EarlyUpdate { } sealed class Update { } sealed class PreLateUpdate { } sealed class PostLateUpdate { }
        sealed class InputUpdate { } sealed class ScriptRunBehaviourUpdate { } sealed class ScriptRunDelayedDynamicFrameRate { }
        sealed class ScriptRunDelayedTasks { } sealed class ScriptRunBehaviourLateUpdate { } sealed class FinishFrameRendering { } sealed class DestroyObjects { }
        static PlayerLoopSystem Step<T>(PlayerLoopSystem.UpdateFunction f) => new() { type = typeof(T), updateDelegate = f };
        static PlayerLoopSystem Phase<T>(params PlayerLoopSystem[] steps) => new() { type = typeof(T), subSystemList = steps };
        /// <summary>
        /// The default loop has only these four phases and few steps, and its marker types are
        /// private to Engine. Unity's loop has many more systems, and their types are public in
        /// UnityEngine.PlayerLoop, so code here that looks for a system by one of those types finds
        /// nothing.
        /// </summary>
        internal static PlayerLoopSystem DefaultLoop() => new()
        {
            subSystemList = [
                Phase<EarlyUpdate>(Step<InputUpdate>(InputSystem.InputSystem.Update)),
                Phase<Update>(Step<ScriptRunBehaviourUpdate>(RunUpdate), Step<ScriptRunDelayedDynamicFrameRate>(RunCoroutines), Step<ScriptRunDelayedTasks>(mainThread.Run)),
                Phase<PreLateUpdate>(Step<ScriptRunBehaviourLateUpdate>(() => { foreach (var m in Ordered()) if (m.lit && m.started) Call(m, "LateUpdate"); })),
                Phase<PostLateUpdate>(Step<FinishFrameRendering>(Render), Step<DestroyObjects>(Bury))],
        };

        static void RunUpdate()
        {
            var all = Ordered();
            foreach (var m in all) if (m.lit && !m.started) { m.started = true; Call(m, "Start"); }
            foreach (var m in all) if (m.lit && m.started) Call(m, "Update");
        }

        static void RunCoroutines()
        {
            foreach (var m in Ordered())
                foreach (var c in m.routines.ToArray())
                    if (!m.dead && m.gameObject.activeInHierarchy && !c.done) { Guard(c.Step); if (c.done) m.routines.Remove(c); }
        }

        static void Render()
        {
            var cameras = live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToList();
            var context = new ScriptableRenderContext();
            Guard(() => RenderPipelineManager.beginContextRendering?.Invoke(context, cameras));
            foreach (var c in cameras) c.Render();
            foreach (var v in live.OfType<Video.VideoPlayer>().ToList()) Guard(v.Tick);
            Guard(() => RenderPipelineManager.endContextRendering?.Invoke(context, cameras));
        }

        /// <summary>As the engine's own context: an await in a script goes on inside Engine.Frame, after the coroutines.</summary>
        sealed class MainThread : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> queue = new();
            public override SynchronizationContext CreateCopy() => this;
            public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue((d, state)); }
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }
            internal void Run()
            {
                (SendOrPostCallback, object)[] now;
                lock (queue) { now = queue.ToArray(); queue.Clear(); }
                foreach (var (d, state) in now) Guard(() => d(state));
            }
        }

        static void Bury() { var all = doomed.ToArray(); doomed.Clear(); foreach (var o in all) Kill(o); }

        static readonly Dictionary<Type, int> orders = new();
        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        /// <summary>Live behaviours by [DefaultExecutionOrder], then in the order they were made.</summary>
        internal static List<MonoBehaviour> Ordered() => live.OfType<MonoBehaviour>().OrderBy(m => Order(m.GetType())).ToList();

        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static void Call(MonoBehaviour m, string name)
        {
            if (m.dead) return;
            var key = (m.GetType(), name);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = m.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[key] = method;
            }
            if (method == null) return;
            Guard(() => { if (method.Invoke(m, null) is IEnumerator e) m.StartCoroutine(e); });
        }

        /// <summary>As the engine does, an exception in a message is logged and the frame goes on.</summary>
        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException { InnerException: { } inner } ? inner : e); }
        }

        internal static void Wake(GameObject g) { foreach (var b in g.GetComponentsInChildren<MonoBehaviour>(true)) Wake(b); }
        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour m || loading || m.dead) return;
            bool active = m.gameObject.activeInHierarchy;
            if (active && !m.awake) { m.awake = true; Call(m, "Awake"); }
            bool on = active && m.enabled && m.awake && !m.dead;
            if (on != m.lit) { m.lit = on; Call(m, on ? "OnEnable" : "OnDisable"); }
            if (!active) m.routines.Clear();
        }

        internal static void Doom(Object o) { if (o && !doomed.Contains(o)) doomed.Add(o); }
        internal static void Kill(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject g:
                    foreach (var child in g.transform.kids.ToArray()) Kill(child.gameObject);
                    var behaviours = g.components.OfType<MonoBehaviour>().ToList();
                    foreach (var b in behaviours) if (b.lit) { b.lit = false; Call(b, "OnDisable"); }
                    foreach (var b in behaviours) if (b.awake) Call(b, "OnDestroy");
                    foreach (var c in g.components) { c.dead = true; live.Remove(c); }
                    g.transform.p?.kids.Remove(g.transform);
                    g.dead = true;
                    break;
                case Transform: Debug.LogWarning("Destroying the transform component is not permitted."); break;
                case Component c:
                    if (c is MonoBehaviour m) { if (m.lit) { m.lit = false; Call(m, "OnDisable"); } if (m.awake) Call(m, "OnDestroy"); m.routines.Clear(); }
                    c.gameObject.components.Remove(c); live.Remove(c); c.dead = true;
                    break;
                default: o.dead = true; break;
            }
        }
    }

    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Cube }

    public class Object
    {
        static int ids;
        readonly int id = Interlocked.Increment(ref ids);
        internal bool dead;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        static bool Alive(Object o) => o is not null && !o.dead;
        /// <summary>A destroyed object is false and equals null, as in the engine.</summary>
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && !Alive(this);
        public override int GetHashCode() => id;

        /// <summary>Destroyed at the end of the frame (after LateUpdate).</summary>
        public static void Destroy(Object o) => Engine.Doom(o);
        public static void DestroyImmediate(Object o) => Engine.Kill(o);
        /// <summary>
        /// Empty in this stub. In Unity it moves the object to a scene that is kept when other
        /// scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        static IEnumerable<Component> Found() => Engine.live.Where(c => !c.dead && c.gameObject.activeInHierarchy);
        public static T FindFirstObjectByType<T>() where T : Object => Found().OfType<T>().FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Found().OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (var t in components) AddComponent(t);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => !dead && active && (transform.p is not { } p || p.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; Engine.Wake(this); }

        void Attach(Component c) { c.gameObject = this; components.Add(c); Engine.live.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!GetComponent(r.m_Type0)) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; result.AddRange(g.components.OfType<T>()); foreach (var k in g.transform.kids) Walk(k.gameObject); }
            Walk(this);
        }

        /// <summary>A placeholder mesh with a renderer and a collider, as the engine's primitives have.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            g.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : typeof(BoxCollider));
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform p;
        internal readonly List<Transform> kids = new();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        internal Transform() { }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
        public bool IsChildOf(Transform t) => this == t || (p && p.IsChildOf(t));
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == p || (parent && parent.IsChildOf(this))) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 wp = position, scale = lossyScale; Quaternion wr = rotation;
            p?.kids.Remove(this);
            p = parent ? parent : null;
            p?.kids.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                ls = p ? new Vector3(Div(scale.x, p.lossyScale.x), Div(scale.y, p.lossyScale.y), Div(scale.z, p.lossyScale.z)) : scale;
            }
            if (was != gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;
        public Matrix4x4 localToWorldMatrix => (p ? p.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position { get => p ? p.TransformPoint(lp) : lp; set => lp = p ? p.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => p ? p.rotation * lr : lr; set => lr = p ? Quaternion.Inverse(p.rotation) * value : value; }
        public Vector3 lossyScale => p ? Vector3.Scale(p.lossyScale, ls) : ls;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.LookRotation(Vector3.Cross(value, Vector3.up), Vector3.Cross(Vector3.forward, value)); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.right, value), value); }
        public Vector3 TransformPoint(Vector3 v) => localToWorldMatrix.MultiplyPoint3x4(v);
        public Vector3 InverseTransformPoint(Vector3 v) => worldToLocalMatrix.MultiplyPoint3x4(v);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Turn(Quaternion.Euler(eulers), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Turn(Quaternion.AngleAxis(angle, axis), relativeTo);
        void Turn(Quaternion q, Space s) { if (s == Space.Self) lr *= q; else rotation = q * rotation; }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation) { lp = position; lr = rotation; }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set { if (on == value) return; on = value; Engine.Wake(this); } }
        public bool isActiveAndEnabled => !dead && on && gameObject.activeInHierarchy;
    }

    /// <summary>Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy are called by <see cref="Engine"/>.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awake, lit, started;
        internal readonly List<Coroutine> routines = new();
        /// <summary>
        /// The first step runs at once, even when the GameObject is inactive. Unity logs an error
        /// instead and does not start a coroutine on an inactive GameObject.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            routines.Add(c);
            c.Step();
            if (c.done) routines.Remove(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
    }

    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } = true; }

    /// <summary>A running IEnumerator: yield null waits a frame, a Coroutine or an
    /// AsyncOperation until done; a yielded IEnumerator runs nested.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new();
        object waiting;
        internal bool done;
        internal Coroutine(IEnumerator e) { stack.Push(e); }
        /// <summary>
        /// Any yielded value other than a Coroutine, an AsyncOperation or an IEnumerator resumes on
        /// the next frame. In Unity, instructions such as WaitForSeconds or WaitForEndOfFrame set
        /// their own resume point.
        /// </summary>
        bool Ready() => waiting switch { Coroutine c => c.done, AsyncOperation a => a.isDone, _ => true };
        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                if (!Ready()) return;
                waiting = null;
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { stack.Push(inner); continue; }
                waiting = top.Current;
                return;
            }
            done = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public class UnityException : Exception { }

    /// <summary>Advanced by Engine.Frame; the runner may also set the values.</summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double timeAsDouble { get; set; }
        public static double unscaledTimeAsDouble { get; set; }
        public static float time { get => (float)timeAsDouble; set => timeAsDouble = value; }
        public static float unscaledTime { get => (float)unscaledTimeAsDouble; set => unscaledTimeAsDouble = value; }
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt)
        {
            frameCount++;
            // There is no timeScale, so deltaTime always equals unscaledDeltaTime and time
            // advances as fast as unscaledTime. In Unity, deltaTime and time are scaled by
            // Time.timeScale.
            unscaledDeltaTime = deltaTime = dt;
            unscaledTimeAsDouble += dt; timeAsDouble += deltaTime;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        static string streaming;
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Vellevan_Data");
        public static string streamingAssetsPath { get => streaming ?? Path.Combine(dataPath, "StreamingAssets"); set => streaming = value; }
        public static string persistentDataPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Vellevan", "Vellevan");
        public static string productName { get; set; } = "Vellevan";
        public static bool isBatchMode { get; set; } = true;
        public static bool isEditor { get; set; }
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform { get; set; } = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static event Action quitting;
        /// <summary>Raises quitting; Engine.Frame returns false from then on.</summary>
        public static void Quit(int exitCode = 0)
        {
            if (Engine.Quitting) return;
            Engine.Quitting = true; Engine.ExitCode = exitCode;
            quitting?.Invoke();
        }
    }

    public enum LogType { Warning, Log, Exception }
    public static class Debug
    {
        static void Say(LogType type, object message) => (type == LogType.Log ? Console.Out : Console.Error).WriteLine(message);
        public static void Log(object message) => Say(LogType.Log, message);
        public static void LogWarning(object message) => Say(LogType.Warning, message);
        /// <summary>
        /// Only the type name and the message are written, with no stack trace and no inner
        /// exception. Unity logs the whole exception with its stack trace.
        /// </summary>
        internal static void LogException(Exception e) => Say(LogType.Exception, e.GetType().Name + ": " + e.Message);
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new();
        /// <summary>Where Save writes and the first use reads (one "i|s key value" line each); null keeps them in memory.</summary>
        public static string File { get; set; }
        static bool read;
        static Dictionary<string, object> Values
        {
            get
            {
                if (!read && File != null && System.IO.File.Exists(File))
                    foreach (var line in System.IO.File.ReadAllLines(File))
                    {
                        var p = line.Split(' ', 3);
                        if (p.Length < 3) continue;
                        string key = Uri.UnescapeDataString(p[1]), v = Uri.UnescapeDataString(p[2]);
                        values[key] = p[0] == "i" ? int.Parse(v) : v;
                    }
                read = true;
                return values;
            }
        }
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static int GetInt(string key, int fallback = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : fallback;
        public static string GetString(string key, string fallback = "") => Values.TryGetValue(key, out var v) && v is string s ? s : fallback;
        public static void SetInt(string key, int v) => Values[key] = v;
        public static void SetString(string key, string v) => Values[key] = v;
        public static void Save()
        {
            if (File == null) return;
            System.IO.File.WriteAllLines(File, Values.Select(kv => (kv.Value is int ? "i " : "s ") + Uri.EscapeDataString(kv.Key) + " "
                + Uri.EscapeDataString(Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture))));
        }
    }

    public enum FullScreenMode { FullScreenWindow, Windowed }
    public struct Resolution { public int width, height; }
    public struct DisplayInfo { public int width, height; public string name; }

    /// <summary>A window that isn't there: the size is whatever the runner sets (1920 x 1080 at first).</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new() { width = width, height = height };
        public static Resolution[] resolutions => [currentResolution];
        public static DisplayInfo mainWindowDisplayInfo => new() { width = width, height = height, name = "stand-in" };
        public static Vector2Int mainWindowPosition { get; private set; }
        public static void GetDisplayLayout(List<DisplayInfo> displays) { displays.Clear(); displays.Add(mainWindowDisplayInfo); }
        /// <summary>
        /// The display argument is ignored and no window moves. The returned operation is already
        /// done. In Unity the move happens asynchronously on the chosen display.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position) { mainWindowPosition = position; return new AsyncOperation(); }
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; }
    }

    public enum KeyCode { Return = 13, KeypadEnter = 271 }
    public enum CursorLockMode { None, Locked }
    public static class Cursor { public static CursorLockMode lockState { get; set; } }

    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>
        /// This stub returns true for every format and dimension. Unity answers from the graphics
        /// device.
        /// </summary>
        public static bool SupportsVertexAttributeFormat(VertexAttributeFormat format, int dimension) => true;
    }

    // IMGUI: styles keep their values; nothing is drawn (the engine's OnGUI isn't called).
    public enum EventType { Repaint = 7, Layout = 8 }
    /// <summary>
    /// Event.current is never null here, and its type stays Repaint unless it is set. In Unity,
    /// Event.current is null outside OnGUI and changes with each GUI event.
    /// </summary>
    public sealed class Event { public static Event current { get; set; } = new(); public EventType type { get; set; } = EventType.Repaint; }
    /// <summary>
    /// The numbers differ from Unity's TextAnchor, where UpperCenter is 1 and UpperRight is 2, so a
    /// cast to or from int gives other anchors here.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    /// <summary>
    /// This enum has only Bold, and its value is 0, so a new GUIStyle's fontStyle is Bold here. In
    /// Unity, Normal is 0 and Bold is 1, so a new GUIStyle's fontStyle is Normal.
    /// </summary>
    public enum FontStyle { Bold }
    public enum ScaleMode { ScaleToFit }
    public class RectOffset { public int left, right, top, bottom; public RectOffset() { } public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }
    public class GUIStyleState { public Color textColor = Color.black; }
    public class GUIStyle
    {
        public TextAnchor alignment; public int fontSize; public FontStyle fontStyle; public bool wordWrap;
        public GUIStyleState normal = new(); public RectOffset padding = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; normal = new() { textColor = other.normal.textColor }; padding = new(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom); }
    }
    public class GUISkin : ScriptableObject { public GUIStyle label = new(), box = new(); }
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new();
        public static Color color { get; set; } = Color.white;
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    /// <summary>The loop Engine.Frame runs: each phase's steps in turn. A changed loop set here is the one run.</summary>
    public static class PlayerLoop
    {
        static PlayerLoopSystem current = Engine.DefaultLoop();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }
        public static Mode GCMode { get; set; } = Mode.Enabled;
        /// <summary>Always finishes in one go.</summary>
        public static bool CollectIncremental(ulong nanoseconds = 0) { GC.Collect(); return false; }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string name;
        ProfilerCategory(string name) { this.name = name; }
        public static ProfilerCategory Render => new("Render");
        public override string ToString() => name;
    }
    /// <summary>No engine counters here: never Valid, LastValue 0.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1) => default;
        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}
