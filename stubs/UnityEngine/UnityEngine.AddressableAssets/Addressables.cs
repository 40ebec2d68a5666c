// Stand-in of Unity's Addressables (AddressableAssets): loads from Assets/ and from what the start program registered.
// Every operation completes on the main thread at the next frame (a scene load a frame later; WaitForCompletion: at once).
//   - Scenes: the start registers what each scene key holds with Addressables.RegisterScene(key, build) (stand-in only;
//     the same registry as Engine.RegisterScene, under the key's file name as the scene name). LoadSceneAsync(key, mode)
//     makes that scene (Single first unloads the others; DontDestroyOnLoad objects stay); an unregistered key loads an
//     empty scene with a warning.
//   - InstantiateAsync(key, parent) clones the view of Assets/Views/<key>.json (see ViewLoader), or a plain GameObject
//     with a RectTransform named after the key; ReleaseInstance destroys such an instance.
//   - LoadAssetAsync/LoadAssetsAsync give the view template for GameObjects, a ScriptableObject read from
//     Assets/Views/<key>.json when that file exists, else a blank placeholder of the type.
//   - Catalogs: one local catalog with nothing to update; nothing is downloaded (download size 0).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public enum MergeMode
        {
            None = 0,
            UseFirst = 0,
            Union = 1,
            Intersection = 2
        }

        private static readonly ResourceManager s_ResourceManager = new ResourceManager();
        private static readonly ResourceLocationMap s_Locator = new ResourceLocationMap("AddressablesMainContentCatalog");
        private static readonly Dictionary<string, string> s_Scenes = new Dictionary<string, string>();
        private static readonly Dictionary<GameObject, IAsyncOperation> s_Instances = new Dictionary<GameObject, IAsyncOperation>();

        public static ResourceManager ResourceManager => s_ResourceManager;
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { s_Locator };

        internal static ICollection<string> SceneKeys => s_Scenes.Keys;

        // Stand-in only: what the scene of an Addressables key holds; build makes its objects when it is loaded.
        public static void RegisterScene(string key, Action build)
        {
            string sceneName = Path.GetFileNameWithoutExtension(key);
            s_Scenes[key] = sceneName;
            Engine.RegisterScene(sceneName, build);
        }

        private static string KeyOf(object key) => key is IResourceLocation l ? l.PrimaryKey : key?.ToString();

        private static IResourceLocation Locate(string key, Type type)
        {
            s_Locator.Locate(key, type, out var locations);
            return locations.Count > 0 ? locations[0] : null;
        }

        // ---- initialization and catalogs ----

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync() => InitializeAsync(false);

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync(bool autoReleaseHandle) =>
            AsyncOperationBase<IResourceLocator>.Start("InitializationOperation", () => s_Locator, autoReleaseHandle);

        public static AsyncOperationHandle<List<string>> CheckForCatalogUpdates(bool autoReleaseHandle = true) =>
            AsyncOperationBase<List<string>>.Start("CheckCatalogsOperation", () => new List<string>(), autoReleaseHandle);

        public static AsyncOperationHandle<List<IResourceLocator>> UpdateCatalogs(IEnumerable<string> catalogs = null, bool autoReleaseHandle = true) =>
            AsyncOperationBase<List<IResourceLocator>>.Start("UpdateCatalogsOperation", () => new List<IResourceLocator>(), autoReleaseHandle);

        // ---- locations and downloads ----

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) =>
            AsyncOperationBase<IList<IResourceLocation>>.Start("LoadResourceLocations " + KeyOf(key), () =>
            {
                s_Locator.Locate(key, type, out var locations);
                return locations;
            });

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(IEnumerable keys) =>
            AsyncOperationBase<long>.Start("GetDownloadSize", () => 0L);

        public static AsyncOperationHandle DownloadDependenciesAsync(IEnumerable keys, MergeMode mode, bool autoReleaseHandle = false) =>
            AsyncOperationBase<object>.Start("DownloadDependencies", () => null, autoReleaseHandle);

        // ---- assets ----

        private static TObject LoadAsset<TObject>(object key)
        {
            string k = KeyOf(key);
            if (string.IsNullOrEmpty(k)) throw new InvalidKeyException(key, typeof(TObject));
            s_Locator.Remember(k);
            var location = key as IResourceLocation ?? Locate(k, typeof(TObject));
            // A view is read from its location's id, after ResourceManager.InternalIdTransformFunc.
            string id = s_ResourceManager.TransformInternalId(location);
            if (typeof(TObject) == typeof(GameObject) && id.StartsWith("Assets/", StringComparison.Ordinal) && id.EndsWith(".json", StringComparison.Ordinal))
            {
                return (TObject)(object)ViewLoader.Template(k, Path.Combine(ViewLoader.AssetsRoot, id.Substring("Assets/".Length)));
            }
            // A ScriptableObject with a file Assets/Views/<key>.json gets that file's fields (JsonUtility).
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(TObject)) && ViewLoader.Exists(k))
            {
                var asset = ScriptableObject.CreateInstance(typeof(TObject));
                JsonUtility.FromJsonOverwrite(File.ReadAllText(ViewLoader.PathOf(k)), asset);
                return (TObject)(object)asset;
            }
            return (TObject)AssetPlaceholder.Create(typeof(TObject), k);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            AsyncOperationBase<TObject>.Start("LoadAsset " + KeyOf(key), () => LoadAsset<TObject>(key));

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback) =>
            LoadAssetsAsync(new[] { key }, callback, MergeMode.Union);

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IEnumerable keys, Action<TObject> callback, MergeMode mode, bool releaseDependenciesOnFailure = true) =>
            AsyncOperationBase<IList<TObject>>.Start("LoadAssets", () =>
            {
                var list = new List<TObject>();
                foreach (var key in keys)
                {
                    var asset = LoadAsset<TObject>(key);
                    list.Add(asset);
                    callback?.Invoke(asset);
                }
                return list;
            });

        // ---- instances ----

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            AsyncOperationBase<GameObject> op = null;
            op = new AsyncOperationBase<GameObject>("Instantiate " + KeyOf(key), () =>
            {
                var template = LoadAsset<GameObject>(key);
                var instance = Object.Instantiate(template, parent, instantiateInWorldSpace);
                s_Instances[instance] = op;
                return instance;
            });
            return new AsyncOperationHandle<GameObject>(op);
        }

        // Destroys an instance that InstantiateAsync made; false (nothing done) for any other object.
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !s_Instances.Remove(instance, out var op)) return false;
            op.Release();
            Object.Destroy(instance);
            return true;
        }

        public static bool ReleaseInstance(AsyncOperationHandle handle)
        {
            if (!handle.IsValid()) return false;
            if (handle.Result is GameObject go) return ReleaseInstance(go);
            handle.InternalOp.Release();
            return true;
        }

        public static bool ReleaseInstance(AsyncOperationHandle<GameObject> handle) => ReleaseInstance((AsyncOperationHandle)handle);

        // ---- release ----

        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid()) return;
            if (handle.Result is GameObject go && s_Instances.ContainsKey(go))
            {
                ReleaseInstance(go);
                return;
            }
            handle.InternalOp.Release();
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        // ---- scenes ----

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true,
            int priority = 100, SceneReleaseMode releaseMode = SceneReleaseMode.ReleaseSceneWhenSceneUnloaded)
        {
            string k = KeyOf(key);
            return AsyncOperationBase<SceneInstance>.Start("LoadScene " + k, () =>
            {
                if (string.IsNullOrEmpty(k)) throw new InvalidKeyException(key, typeof(SceneInstance));
                string sceneName = s_Scenes.TryGetValue(k, out var n) ? n : Path.GetFileNameWithoutExtension(k);
                return new SceneInstance(SceneManager.LoadSceneNow(sceneName, loadMode));
            }, completeNextFrame: true);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true) =>
            AsyncOperationBase<SceneInstance>.Start("UnloadScene " + scene.Scene.name, () =>
            {
                SceneManager.UnloadNow(scene.Scene);
                return scene;
            }, autoReleaseHandle);

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle handle, bool autoReleaseHandle = true)
        {
            var scene = handle.Result is SceneInstance s ? s : default;
            var op = UnloadSceneAsync(scene, autoReleaseHandle);
            if (handle.IsValid()) handle.InternalOp.Release();
            return op;
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true) =>
            UnloadSceneAsync((AsyncOperationHandle)handle, autoReleaseHandle);
    }
}
