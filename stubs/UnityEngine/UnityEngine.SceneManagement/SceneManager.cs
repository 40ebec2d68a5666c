// Stand-in of Unity's SceneManager: the list of loaded scenes, which objects belong to which, and scene loading
// from builders registered by the host (see UnityEngine.Engine.RegisterScene).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public bool IsLoaded = true;
            public readonly List<GameObject> Roots = new List<GameObject>();
        }

        static readonly List<SceneData> s_Scenes = new List<SceneData>();
        static SceneData s_DontDestroy;
        static SceneData s_Active;
        static SceneData s_Loading;   // scene whose builder is running: new roots go there
        static int s_NextHandle = 1;
        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        internal static SceneData GetData(int handle)
        {
            if (handle == 0) return null;
            if (s_DontDestroy != null && s_DontDestroy.Handle == handle) return s_DontDestroy;
            foreach (SceneData d in s_Scenes) if (d.Handle == handle) return d;
            return null;
        }

        public static int sceneCount => s_Scenes.Count;

        public static Scene GetSceneAt(int index) => new Scene(s_Scenes[index].Handle);

        public static Scene GetActiveScene()
        {
            if (s_Active == null) CreateScene("SampleScene");
            return new Scene(s_Active.Handle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = GetData(scene.m_Handle);
            if (d == null || d == s_DontDestroy) return false;
            s_Active = d;
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in s_Scenes) if (d.Name == name) return new Scene(d.Handle);
            return default;
        }

        /// <summary>
        /// Duplicate or empty names are accepted here, whereas Unity's CreateScene throws
        /// ArgumentException for them.
        /// </summary>
        public static Scene CreateScene(string sceneName)
        {
            var d = new SceneData { Handle = s_NextHandle++, Name = sceneName };
            s_Scenes.Add(d);
            if (s_Active == null) s_Active = d;
            return new Scene(d.Handle);
        }

        /// <summary>
        /// A null object, a child object or an invalid scene is silently ignored here, whereas
        /// Unity throws ArgumentException.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData d = GetData(scene.m_Handle);
            if (go == null || d == null || go.m_IsAsset || !ReferenceEquals(go.transform.m_Parent, null)) return;
            RemoveRoot(go);
            go.m_Scene = scene;
            d.Roots.Add(go);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (root.m_IsAsset) return;
            if (s_DontDestroy == null) s_DontDestroy = new SceneData { Handle = s_NextHandle++, Name = "DontDestroyOnLoad" };
            if (root.m_Scene.m_Handle == s_DontDestroy.Handle) return;
            RemoveRoot(root);
            root.m_Scene = new Scene(s_DontDestroy.Handle);
            s_DontDestroy.Roots.Add(root);
        }

        // ---- roots (used by GameObject and Transform) ----

        internal static void AddRoot(GameObject go) => AddRoot(go, default);

        internal static void AddRoot(GameObject go, Scene scene)
        {
            if (go.m_IsAsset) return;
            SceneData d = GetData(scene.m_Handle) ?? s_Loading ?? GetData(GetActiveScene().m_Handle);
            go.m_Scene = new Scene(d.Handle);
            d.Roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            GetData(go.m_Scene.m_Handle)?.Roots.Remove(go);
        }

        internal static int RootIndex(GameObject go) => GetData(go.m_Scene.m_Handle)?.Roots.IndexOf(go) ?? 0;

        static IEnumerable<SceneData> AllScenes()
        {
            foreach (SceneData d in s_Scenes.ToArray()) yield return d;
            if (s_DontDestroy != null) yield return s_DontDestroy;
        }

        internal static IEnumerable<GameObject> AllRootGameObjects()
        {
            foreach (SceneData d in AllScenes())
                foreach (GameObject go in d.Roots.ToArray()) yield return go;
        }

        internal static IEnumerable<GameObject> AllSceneGameObjects()
        {
            foreach (GameObject root in AllRootGameObjects())
                foreach (GameObject go in Walk(root.transform)) yield return go;
        }

        static IEnumerable<GameObject> Walk(Transform t)
        {
            if (t.m_Destroyed) yield break;
            yield return t.gameObject;
            foreach (Transform c in t.m_Children.ToArray())
                foreach (GameObject g in Walk(c)) yield return g;
        }

        // ---- loading ----

        internal static void RegisterBuilder(string name, Action build) => s_Builders[name] = build;

        /// <summary>
        /// Loads a scene now: Single unloads every other scene (the DontDestroyOnLoad objects stay); then a new scene
        /// is made and its registered builder (if any) makes its objects, which get Awake/OnEnable once the builder has
        /// returned (as a loaded scene's objects do, after their fields are set); then sceneLoaded is raised.
        /// The Addressables stand-in calls this for LoadSceneAsync.
        /// </summary>
        internal static Scene LoadSceneNow(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData d in s_Scenes.ToArray()) UnloadNow(new Scene(d.Handle));
            Scene scene = CreateScene(name);
            SceneData data = GetData(scene.m_Handle);
            if (mode == LoadSceneMode.Single) SetActiveScene(scene);
            SceneData before = s_Loading;
            s_Loading = data;
            EngineRuntime.BeginDeferAwake();
            try
            {
                // An unknown name still makes an empty scene and only warns, whereas Unity logs an
                // error and loads nothing for a scene missing from the build.
                if (s_Builders.TryGetValue(name, out Action build)) build();
                else Debug.LogWarning($"Scene '{name}' has no registered builder; it is loaded empty.");
            }
            finally
            {
                s_Loading = before;
                EngineRuntime.EndDeferAwake();
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        /// <summary>Unloads a scene now: destroys its objects and raises sceneUnloaded.</summary>
        internal static bool UnloadNow(Scene scene)
        {
            SceneData d = GetData(scene.m_Handle);
            if (d == null || d == s_DontDestroy) return false;
            foreach (GameObject go in d.Roots.ToArray()) EngineRuntime.DestroyNow(go);
            d.IsLoaded = false;
            s_Scenes.Remove(d);
            if (s_Active == d) s_Active = s_Scenes.Count > 0 ? s_Scenes[0] : null;
            sceneUnloaded?.Invoke(scene);
            return true;
        }

        internal static void UnloadAll()
        {
            foreach (SceneData d in s_Scenes.ToArray()) UnloadNow(new Scene(d.Handle));
            if (s_DontDestroy != null)
                foreach (GameObject go in s_DontDestroy.Roots.ToArray()) EngineRuntime.DestroyNow(go);
        }

        /// <summary>
        /// The scene loads at once, inside the call, whereas Unity's LoadScene finishes the load on
        /// the next frame.
        /// </summary>
        public static void LoadScene(string sceneName) => LoadSceneNow(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneNow(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Engine.Post(() => { LoadSceneNow(sceneName, mode); op.Complete(); });
            return op;
        }

        /// <summary>
        /// An invalid scene or the last loaded scene still gets an operation here, whereas Unity
        /// returns null for these and unloads nothing.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            Engine.Post(() => { UnloadNow(scene); op.Complete(); });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
    }
}
