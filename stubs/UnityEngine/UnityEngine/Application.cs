// Stand-in of Unity's Application: paths, platform, version and the app events; Quit ends the frame loop.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        internal static volatile bool s_QuitRequested;

        public static bool isPlaying { get; internal set; } = true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        /// <summary>UNITY_PLATFORM (a RuntimePlatform name, e.g. OSXPlayer), else the host's player.</summary>
        public static RuntimePlatform platform =>
            Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_PLATFORM"), out RuntimePlatform p) ? p
            : Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        public static string version => Environment.GetEnvironmentVariable("UNITY_APP_VERSION") ?? "1.0.0";
        public static string identifier => Environment.GetEnvironmentVariable("UNITY_APP_IDENTIFIER") ?? "com.program.client";
        /// <summary>
        /// Fixed to English; Unity returns the language of the operating system.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

        /// <summary>Reachable, unless the environment variable UNITY_OFFLINE is set.</summary>
        public static NetworkReachability internetReachability =>
            Environment.GetEnvironmentVariable("UNITY_OFFLINE") != null ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>UNITY_PERSISTENT_DATA_PATH, else "persistent" under the working directory (made on first use).</summary>
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Directory.GetCurrentDirectory(), "persistent");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(persistentDataPath, "cache")).FullName;
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");

        public static event Action<string> deepLinkActivated;
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static event LowMemoryCallback lowMemory;
        public delegate void LowMemoryCallback();

        internal static void RaiseFocusChanged(bool focus) => focusChanged?.Invoke(focus);
        internal static void RaiseDeepLink(string url) => deepLinkActivated?.Invoke(url);

        /// <summary>
        /// Only logs the address; Unity opens it with the system's handler, such as a browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[Application.OpenURL] " + url);

        /// <summary>Ends the frame loop after the current frame.</summary>
        public static void Quit() => s_QuitRequested = true;
        /// <summary>
        /// exitCode is ignored; Unity uses it as the process exit code.
        /// </summary>
        public static void Quit(int exitCode) => s_QuitRequested = true;

        internal static void DoQuit()
        {
            EngineRuntime.Broadcast("OnApplicationQuit", null);
            quitting?.Invoke();
            SceneManagement.SceneManager.UnloadAll();   // OnDisable/OnDestroy of every object, as at shutdown
            PlayerPrefs.Save();
            isPlaying = false;
        }
    }
}
