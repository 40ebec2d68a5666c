/*
 * Draws a two-line on-screen readout of frame rate, frame time, thermal state and memory, shown
 * only when a saved preference is on. AutoCreate, SetEnabled and Spawn keep at most one persistent
 * instance through the static _instance field. Update counts frames and, every half second of
 * unscaled time, refreshes the cached figures. OnGUI then draws those figures each GUI pass with a
 * drop shadow and a color chosen by the frame rate.
 */
using UnityEngine;
using UnityEngine.Profiling;
using Utility;
using Utility.Singleton;

namespace BaseService {
    public class FpsDisplay : MonoBehaviour {
        const float UPDATE_INTERVAL = 0.5f;
        float _accumTime;
        int   _frames;
        float _fps;
        float _ms;
        float _gcHeapMB;
        float _appPssMB;
        // iOS thermalState：0=Nominal 1=Fair 2=Serious 3=Critical；非 iOS 為 -1
        int   _thermalStatus = -1;

        GUIStyle _style;
        Rect     _rect;
        const string PREFS_ENABLED = "QA_FpsDisplayEnabled";
        static FpsDisplay _instance;

        /// <summary>
        /// The flag is read fresh on each call, and a missing key counts as 0, so the display stays
        /// off until SetEnabled(true) runs.
        /// </summary>
        public static bool IsEnabled => PlayerPrefs.GetInt(PREFS_ENABLED, 0) == 1;

        /// <summary>
        /// Runs before the first scene loads, so a display enabled in an earlier session comes back
        /// at startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AutoCreate() { Spawn(); }

        public static void SetEnabled(bool enabled) {
            PlayerPrefs.SetInt(PREFS_ENABLED, enabled ? 1 : 0);
            PlayerPrefs.Save();
            // Enabling spawns the display at once. Disabling destroys the live object and clears
            // _instance so that a later Spawn can build a new one.
            if (enabled) { Spawn(); }
            else if (_instance != null) { 
                Destroy(_instance.gameObject); 
                _instance = null;
            }
        }

        public static void Spawn() {
            // Outside the editor, nothing is created when the environment is Online, whatever the
            // preference says.
            if (!Application.isEditor && StaticData.Inst.Environment == Environment.Online) { return; }
            if (!IsEnabled) { return; }
            if (_instance != null) { return; }
            var go = new GameObject("[FpsDisplay]");
            _instance = go.AddComponent<FpsDisplay>();
            DontDestroyOnLoad(go);
        }

        void Awake() { }

        void Update() {
            _accumTime += Time.unscaledDeltaTime;
            _frames++;

            if (_accumTime >= UPDATE_INTERVAL) {
                // Example: 30 frames over 0.5 s gives 60 FPS and an average frame time of 16.7 ms.
                _fps = _frames / _accumTime;
                _ms = 1000f * _accumTime / _frames;
                _accumTime = 0f;
                _frames = 0;

                // 每次更新時順便讀取 thermalState（Native 呼叫，頻率與 FPS 一致）
                UpdateThermalStatus();

                _gcHeapMB = Profiler.GetMonoUsedSizeLong() / 1048576f;
                _appPssMB = ReadAppMemoryMB();
            }
        }

        float ReadAppMemoryMB() {
            try {
                long bytes = NativeFpsBridge.GetMemoryFootprintBytes();
                // A negative native result, or any exception, falls back to Unity's total
                // allocated memory, so the RAM figure can come from either source.
                if (bytes < 0) {
                    return Profiler.GetTotalAllocatedMemoryLong() / 1048576f;
                }
                return bytes / 1048576f;
            } catch {
                return Profiler.GetTotalAllocatedMemoryLong() / 1048576f;
            }
        }
        void UpdateThermalStatus() {
            try {
                _thermalStatus = NativeFpsBridge.GetThermalState();
            } catch {
                // Any failure maps to -1, which ThermalLabel shows as N/A.
                _thermalStatus = -1;
            }
        }

        static string ThermalLabel(int status) {
            switch (status) {
                case 0:
                    return "NOMINAL";
                case 1:
                    return "FAIR";
                case 2:
                    return "SERIOUS";
                case 3: 
                    return "CRITICAL";
                default: 
                    return "N/A";
            }
        }
        void OnGUI() {
            if (_style == null) {
                // Integer division, then a floor of 16: a 2400-pixel-high screen gets 28, and a
                // 1080-pixel one gets 12, raised to 16. The style and rect are built only on the
                // first OnGUI call.
                int fontSize = Mathf.Max(16, Screen.height / 85);
                _style = new GUIStyle {
                    fontSize  = fontSize,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperCenter,
                    wordWrap  = true,
                };
                // Screen.safeArea is bottom-origin, so this is the inset above the safe area. GUI
                // y grows downward, so the label starts 12 pixels below that inset.
                float safeBottom = Screen.height - (Screen.safeArea.y + Screen.safeArea.height);
                _rect = new Rect(0, safeBottom + 12f, Screen.width, (fontSize + 6f) * 2);
            }



            // 50 FPS or more is green, 30 up to 50 is yellow, and below 30 is red; for example, 45
            // FPS is yellow.
            _style.normal.textColor = _fps >= 50f ? Color.green
                                     : _fps >= 30f ? Color.yellow
                                                 : Color.red;

            // 陰影另外建一個 GUIStyle 並用獨立的 Rect 繪製，不能共用 _rect。
            var shadowRect = _rect;
            shadowRect.x += 1.5f;
            shadowRect.y += 1.5f;

            var shadowStyle = new GUIStyle(_style);
            shadowStyle.normal.textColor = Color.black;

            var label = $"{_fps:0.} FPS  {_ms:0.0} ms  {ThermalLabel(_thermalStatus)}\nRAM {_appPssMB:0} MB  (GC {_gcHeapMB:0.0} MB)";

            // The black copy is offset 1.5 pixels and drawn first, so the colored text lands on
            // top of it.
            GUI.Label(shadowRect, label, shadowStyle);
            GUI.Label(_rect, label, _style);
        }
    }
}
