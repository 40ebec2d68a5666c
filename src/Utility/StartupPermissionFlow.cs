using Cysharp.Threading.Tasks;
using Unity.Notifications.iOS;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// App 啟動初始化後的系統授權（ATT + iOS 推播）。
    ///
    /// 流程：ATT → Meta SDK → 推播。
    /// </summary>
    public static class StartupPermissionFlow
    {
        private static bool _hasRun = false;
        private static bool _isNotificationResultLogged = false;

        private const AuthorizationOption IosAuthorizationOptions =
            AuthorizationOption.Alert |
            AuthorizationOption.Badge;

        /// <summary>
        /// 執行系統授權（此次 session 只做一次）。
        /// 流程：ATT → Meta SDK → 推播。
        /// </summary>
        public static async UniTask RunAsync()
        {
            if (_hasRun) return;
            _hasRun = true;

            // ── ATT ───────────────────────────────────────────────────────────
            bool isAttPrompted = IsAttAvailable() && NativeAttBridge.GetStatus() == NativeAttBridge.AttStatus.NotDetermined;
            NativeAttBridge.AttStatus attStatus = await NativeAttBridge.RequestAsync();
            Debug.Log($"[StartupPermissionFlow] ATT status = {attStatus}");
            if (isAttPrompted)
            {
                LogAttPromptResult(attStatus);
            }

            // ── Meta SDK（ATT 完成，現在 IDFA 可用）────────────────────────────
            MetaAppEvents.Initialize(attStatus);

            // ── 推播 ─────────────────────────────────────────────────────────
            RequestNotificationAuthorization();
        }

        // ══ 推播授權 ═══════════════════════════════════════════════════════════

        private static void RequestNotificationAuthorization()
        {
            RequestIosAuthorizationAsync().Forget();
        }

        private static void LogNotificationPermissionResult(bool granted)
        {
            try
            {
                if (_isNotificationResultLogged)
                {
                    return;
                }

                _isNotificationResultLogged = true;

                if (!GeneralServiceLocator.Inst.TryGetService(out AnalyticsService analyticsService))
                {
                    return;
                }

                analyticsService.Log("notification_permission_result", ("granted", granted));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[StartupPermissionFlow] notification_permission_result 送出失敗: {e.Message}");
            }
        }

        private static bool IsAttAvailable()
        {
#if UNITY_IOS && !UNITY_EDITOR
            return true;
#else
            return false;
#endif
        }

        private static void LogAttPromptResult(NativeAttBridge.AttStatus status)
        {
            try
            {
                if (!GeneralServiceLocator.Inst.TryGetService(out AnalyticsService analyticsService))
                {
                    return;
                }

                analyticsService.Log("att_prompt_result", ("status", ToAnalyticsAttStatus(status)));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[StartupPermissionFlow] att_prompt_result 送出失敗: {e.Message}");
            }
        }

        private static string ToAnalyticsAttStatus(NativeAttBridge.AttStatus status)
        {
            switch (status)
            {
                case NativeAttBridge.AttStatus.Authorized:
                    return "authorized";
                case NativeAttBridge.AttStatus.Denied:
                    return "denied";
                case NativeAttBridge.AttStatus.Restricted:
                    return "restricted";
                default:
                    return "not_determined";
            }
        }

        private static async UniTaskVoid RequestIosAuthorizationAsync()
        {
            try
            {
                bool isPrompted = iOSNotificationCenter.GetNotificationSettings().AuthorizationStatus == AuthorizationStatus.NotDetermined;
                using var req = new AuthorizationRequest(IosAuthorizationOptions, registerForRemoteNotifications: true);
                while (!req.IsFinished)
                    await UniTask.Yield(PlayerLoopTiming.Update);

                Debug.Log($"[StartupPermissionFlow] 推播授權 granted={req.Granted} error={req.Error} " +
                          $"deviceToken={req.DeviceToken}");

                if (isPrompted)
                {
                    LogNotificationPermissionResult(req.Granted);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[StartupPermissionFlow] 推播授權請求失敗: {e.Message}");
            }
        }

    }
}
