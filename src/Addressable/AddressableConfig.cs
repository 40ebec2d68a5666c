using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using Utility.Singleton;

namespace Addressable
{
    /// <summary>
    /// Addressables settings: the scene keys and the handles of the loaded scenes, the remote base
    /// URL and path of the bundles, and the keys downloaded at launch.
    /// </summary>
    public class AddressableConfig : MonoSingleton<AddressableConfig>
    {
        /// <summary>Remote ids under "/{BasePath}/" load from BaseURL.</summary>
        public static string BaseURL { get; private set; } = string.Empty;

        public static string BasePath { get; } = "b";

        public string Opening = "Opening";
        public string Launch = "Launch";
        public string Login = "Login";
        public string Lobby = "Lobby";
        public string GameNormal = "GameNormal";

        public AsyncOperationHandle<SceneInstance> SceneHandleOpening;
        public AsyncOperationHandle<SceneInstance> SceneHandleLaunch;
        public AsyncOperationHandle<SceneInstance> SceneHandleLogin;
        public AsyncOperationHandle<SceneInstance> SceneHandleLobby;
        public AsyncOperationHandle<SceneInstance> SceneHandleGameNormal;

        public List<string> AddressableKeys = new List<string>();

        public Utility.Environment Environment { get; private set; }

        public void SetEnvironment(Utility.Environment environment)
        {
            Environment = environment;
        }

        public void SetBaseURL(string url)
        {
            BaseURL = url ?? string.Empty;
        }

        /// <summary>The launch download covers the scenes.</summary>
        public void Initialize()
        {
            AddressableKeys = new List<string> { Opening, Launch, Login, Lobby, GameNormal };
        }

        /// <summary>Unloads a loaded scene; a handle that was never set or is released is ignored.</summary>
        public void UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle)
        {
            if (handle.IsValid())
                Addressables.UnloadSceneAsync(handle);
        }
    }
}
