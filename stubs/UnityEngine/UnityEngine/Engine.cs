// Host API of the engine stand-in (not a Unity type): starts the engine, runs the frame loop, registers scenes.
//
//   Engine.RegisterScene("Login", () => { /* make the scene's objects */ });   // what each scene holds
//   Engine.Run(() => { /* make the first scene's objects */ }, "BaseService");  // blocks until Application.Quit()
//
// Tests drive frames by hand on their own thread, with no loop thread:
//   Engine.Initialize();           // optional: the first Tick does it
//   Engine.Tick();                 // one frame, real elapsed time (or Tick(1/60f) for a fixed step)
//   Engine.ResetWorld();           // between tests: no scene, no object left
//   Engine.RunFrames(10);          // ten frames of 1/60 s each, back to back
//   Engine.RunUntil(() => done);   // real-time frames until done (awaited I/O can finish), 600 at most
//
// Engine.OnFrame hooks run once per frame on the main thread, early in the frame (EarlyUpdate), after the pending Start
// calls of new scripts: the input pump of the EventSystems stand-in reads its standard-input lines there. Engine.Post
// queues work to the main thread from any thread. Engine.BuildAsset makes template objects (prefabs) that belong to no
// scene and get no messages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly MainThreadContext Context = new MainThreadContext();
        static bool s_Initialized;
        static bool s_InFrame;
        static readonly Stopwatch s_FrameClock = new Stopwatch();
        static readonly List<Action> s_OnFrame = new List<Action>();

        /// <summary>Frames per second of Run (Application.targetFrameRate overrides it when positive).</summary>
        public const int DefaultFrameRate = 60;

        public static int MainThreadId => Context.MainThreadId;
        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == Context.MainThreadId;

        /// <summary>Hooks run at the start of each frame on the main thread.</summary>
        public static event Action OnFrame { add { lock (s_OnFrame) s_OnFrame.Add(value); } remove { lock (s_OnFrame) s_OnFrame.Remove(value); } }

        internal static void RaiseOnFrame()
        {
            Action[] hooks;
            lock (s_OnFrame) hooks = s_OnFrame.ToArray();
            foreach (Action a in hooks)
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Queues work to run on the main thread during the next frame.</summary>
        public static void Post(Action action) => Context.Post(_ => action(), null);

        /// <summary>Makes the calling thread the main thread, installs the SynchronizationContext and calls the
        /// [RuntimeInitializeOnLoadMethod(BeforeSceneLoad)] methods. Idempotent.</summary>
        public static void Initialize()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            if (s_Initialized) return;
            s_Initialized = true;
            Context.MainThreadId = Thread.CurrentThread.ManagedThreadId;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        /// <summary>Calls the [RuntimeInitializeOnLoadMethod(AfterSceneLoad)] methods (Run does it after the first scene).</summary>
        public static void AfterFirstSceneLoaded() => RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);

        static void RunInitializers(params RuntimeInitializeLoadType[] types)
        {
            foreach (RuntimeInitializeLoadType when in types)
                foreach (MethodInfo m in FindInitializers())
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethod>().loadType == when)
                    {
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
        }

        static List<MethodInfo> s_Initializers;

        static List<MethodInfo> FindInitializers()
        {
            if (s_Initializers != null) return s_Initializers;
            var list = new List<MethodInfo>();
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            if (Assembly.GetEntryAssembly() != null) queue.Enqueue(Assembly.GetEntryAssembly());
            while (queue.Count > 0)
            {
                Assembly a = queue.Dequeue();
                string n = a.GetName().Name;
                if (!seen.Add(n) || a.IsDynamic || IsFramework(n)) continue;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                    if (!seen.Contains(r.Name) && !IsFramework(r.Name))
                        try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                {
                    try
                    {
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethod), false) && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                                list.Add(m);
                    }
                    catch (Exception) { }   // a type whose members cannot load has no initializer we can call
                }
            }
            return s_Initializers = list;
        }

        static bool IsFramework(string n) =>
            n.StartsWith("System", StringComparison.Ordinal) || n.StartsWith("Microsoft", StringComparison.Ordinal) ||
            n == "mscorlib" || n == "netstandard" || n.StartsWith("xunit", StringComparison.Ordinal) ||
            n.StartsWith("Newtonsoft", StringComparison.Ordinal) || n.StartsWith("testhost", StringComparison.Ordinal);

        // ---- frames ----

        /// <summary>Runs one frame with the real time elapsed since the last frame.</summary>
        public static void Tick()
        {
            float dt = s_FrameClock.IsRunning ? (float)s_FrameClock.Elapsed.TotalSeconds : 1f / DefaultFrameRate;
            Tick(dt);
        }

        /// <summary>Runs one frame of the given length: time, then the player loop (hooks, Start/Update, coroutines,
        /// posted tasks, LateUpdate, end of frame and pending Destroy calls).</summary>
        public static void Tick(float deltaTime)
        {
            Initialize();
            if (s_InFrame) return;
            s_InFrame = true;
            try
            {
                s_FrameClock.Restart();
                Time.Advance(deltaTime);
                LowLevel.PlayerLoop.RunOnce();
            }
            finally { s_InFrame = false; }
        }

        public static void RunFrames(int count, float deltaTime = 1f / DefaultFrameRate)
        {
            for (int i = 0; i < count; i++) Tick(deltaTime);
        }

        /// <summary>Runs frames in real time (about 60 a second, so awaited I/O can finish) until the condition holds
        /// or maxFrames have run; returns the condition.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames && !condition(); i++)
            {
                Thread.Sleep(1000 / DefaultFrameRate);
                Tick();
            }
            return condition();
        }

        /// <summary>Starts the engine on the calling thread: makes the first scene with the given builder, then runs
        /// frames at the target frame rate until Application.Quit is called.</summary>
        public static void Run(Action firstScene, string firstSceneName = "BaseService")
        {
            Initialize();
            Context.MainThreadId = Thread.CurrentThread.ManagedThreadId;   // even when Initialize ran on another thread
            SynchronizationContext.SetSynchronizationContext(Context);
            if (firstScene != null) RegisterScene(firstSceneName, firstScene);
            SceneManager.LoadSceneNow(firstSceneName, LoadSceneMode.Single);
            AfterFirstSceneLoaded();
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!Application.s_QuitRequested)
            {
                Tick();
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : DefaultFrameRate;
                next += 1.0 / fps;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else next = clock.Elapsed.TotalSeconds;
            }
            Application.DoQuit();
        }

        // ---- scenes and assets ----

        /// <summary>Registers what a scene holds: the builder makes its objects when the scene is loaded. Their scripts
        /// get Awake/OnEnable after the builder returns, so the builder may set their fields first (as a scene file would).</summary>
        public static void RegisterScene(string sceneName, Action build) => SceneManager.RegisterBuilder(sceneName, build);

        /// <summary>Loads a scene now (Single unloads the others, keeping DontDestroyOnLoad objects).</summary>
        public static Scene LoadScene(string sceneName, LoadSceneMode mode) => SceneManager.LoadSceneNow(sceneName, mode);

        /// <summary>Makes template objects: everything created inside build belongs to no scene and gets no messages;
        /// Instantiate of such an object makes a live copy.</summary>
        public static T BuildAsset<T>(Func<T> build)
        {
            EngineRuntime.BeginAssets();
            try { return build(); }
            finally { EngineRuntime.EndAssets(); }
        }

        /// <summary>For tests: destroys every object of every scene (DontDestroyOnLoad ones too) and unloads the scenes.</summary>
        public static void ResetWorld()
        {
            SceneManager.UnloadAll();
            EngineRuntime.RunPendingDestroys(true);
            Application.s_QuitRequested = false;
        }

        /// <summary>Broadcasts OnApplicationPause(paused) to every script, as when the app goes to the background.</summary>
        public static void SetPaused(bool paused) => EngineRuntime.Broadcast("OnApplicationPause", paused);

        /// <summary>Broadcasts OnApplicationFocus(focus) and raises Application.focusChanged.</summary>
        public static void SetFocus(bool focus)
        {
            EngineRuntime.Broadcast("OnApplicationFocus", focus);
            Application.RaiseFocusChanged(focus);
        }

        /// <summary>Delivers a deep link as the OS would (Application.deepLinkActivated).</summary>
        public static void OpenDeepLink(string url) => Application.RaiseDeepLink(url);

        static int s_CancelSignIn;

        /// <summary>The player will dismiss the next sign-in sheet of a platform SDK (Google, Apple, Facebook).</summary>
        public static void CancelNextSignIn() => Interlocked.Exchange(ref s_CancelSignIn, 1);

        /// <summary>For the SDK stand-ins: whether this sign-in is the one the player dismisses (once).</summary>
        public static bool TakeSignInCancel() => Interlocked.Exchange(ref s_CancelSignIn, 0) == 1;
    }
}
