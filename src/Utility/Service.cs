using UnityEngine;
using Firebase.Messaging;
using System;
using Lobby;

namespace Utility
{
    public class Service : MonoBehaviour
    {
        private DateTime _pauseUtc;
        private const float BACKGROUND_CLOSE_SEC = 60f;
        private const float HEARTBEAT_INTERVAL_SEC = 0.25f;
        private const string PLAYER_ACTIVITY_CLASS = "com.google.firebase.MessagingUnityPlayerActivity";
        private float _nextHeartbeatTime;

        void Update()
        {
            if (Time.unscaledTime < _nextHeartbeatTime) return;
            _nextHeartbeatTime = Time.unscaledTime + HEARTBEAT_INTERVAL_SEC;
            SendHeartbeat();
        }

        private void OnDestroy()
        {
        }

        void Log(string msg)
        {
            Singleton.Singleton<EditLog>.Inst.ErrorLog(string.Format("{0} msg:{1}", GetType().Name, msg));
        }

        private void SendHeartbeat()
        {
    #if UNITY_IOS
            SendIosHeartbeat();
    #elif UNITY_ANDROID && !UNITY_EDITOR
            var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            var activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            if (activity == null ||
                !string.Equals(activity.Call<AndroidJavaObject>("getClass").Call<string>("getName"), PLAYER_ACTIVITY_CLASS, StringComparison.Ordinal))
            {
                return;
            }
            var pluginClass = new AndroidJavaClass(PLAYER_ACTIVITY_CLASS);
            if (pluginClass != null)
            {
                pluginClass.CallStatic("heartbeat", activity);
            }
    #endif
        }

#if UNITY_IOS
        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void UnityFcmIosHeartbeat();

        private void SendIosHeartbeat()
        {
            UnityFcmIosHeartbeat();
        }
#endif

        private void OnApplicationFocus(bool hasFocus) {
            SocietiesDispatchTimer.OnAppFocus(hasFocus);
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            TutorialAnalytics.OnAppPause(pauseStatus);
            if (!pauseStatus)
            {
                Singleton.Singleton<IapManager>.Inst.OnAppResume();
                MetaAppEvents.OnAppResume();
            }

            var state = Singleton.Singleton<CacheData>.Inst.NowState;
            var isOnlineState = state == BaseService.BaseServiceState.Lobby || state == BaseService.BaseServiceState.GameNormal;

            if (pauseStatus)
            {
                OnAppPause(state, isOnlineState);
                return;
            }

            OnAppResumeFromPause(state);
        }

        private void OnApplicationQuit()
        {
            TutorialAnalytics.OnAppQuit();
        }

        /// <summary>
        /// 切背景：記錄 pause 時間；線上狀態排程 60 秒後斷線
        /// </summary>
        private void OnAppPause(BaseService.BaseServiceState state, bool isOnlineState)
        {
            var now = DateTime.UtcNow;

            if (!isOnlineState)
            {
                _pauseUtc = default;
                return;
            }

            _pauseUtc = now;
            Singleton.MonoSingleton<WebSocketService>.Inst.ScheduleBackgroundClose(BACKGROUND_CLOSE_SEC);
        }

        /// <summary>
        /// 回前景：清除 pause 時間並通知 WebSocket 恢復
        /// </summary>
        private void OnAppResumeFromPause(BaseService.BaseServiceState state)
        {
            var now = DateTime.UtcNow;
            var pauseAt = _pauseUtc;
            _pauseUtc = default;

            var elapsed = pauseAt != default ? (now - pauseAt).TotalSeconds : 0;

            Singleton.MonoSingleton<WebSocketService>.Inst.OnAppResume();

            if (state == BaseService.BaseServiceState.Lobby || state == BaseService.BaseServiceState.GameNormal)
            {
                AtlasBindingDiagnostics.ScanAndRepairDelayed("Resume");
            }
        }
    }
}
