/*
 * Handles every failed login. It consumes the error code and override message left in
 * LoginSession, picks a message, resets the login UI and returns the machine to Idle. When the
 * failure came from the quick-login or WebSocket step with no server code and a stored token still
 * exists, it keeps the token and sends the player back to the touch-to-start screen. Otherwise the
 * stored login is cleared, except during server maintenance, and the message is shown either
 * through the CBT canvas event or a message box.
 */
using System;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;

namespace Login
{
    public class FailedState : IState
    {
        public FSState State { get; set; }

        private const string LocKeyInvalidCode = "33106";
        private const string LocKeyNetworkError = "33121";

        private static string LoginFailedMessage => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7013");

        public void OnEnter(string prevState)
        {
            // Both values are read and reset at once so the next failure does not inherit them; a
            // code of Success here means no server code was recorded.
            int errorCode = LoginSession.LastErrorCode;
            LoginSession.LastErrorCode = 0;

            string overrideMessage = LoginSession.LastErrorMessage;
            LoginSession.LastErrorMessage = null;

            AnalyticsLoadingTracker.Retry("login");
            AnalyticsLoadingTracker.Retry("lobby");

            if (IsNetworkFailWithToken(prevState, errorCode, overrideMessage))
            {
                BackToTouchToStart();
                return;
            }

            // 失敗後清掉本地快速登入憑證，避免帳號切換時下次啟動無限 retry。
            // 9001 (ServerMaintaining) 例外：server 維護時保留 token，下次開 app 才能用同一身份進入維護說明 UI。
            if (errorCode != (int)E_ERROR_CODE.ServerMaintaining)
                Singleton<LocalConfig>.Inst.LogOut();

            CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin, LoginEventType.Agree, LoginEventType.Agree);

            // The previous state name is the only sign of a CBT login, so this relies on the move
            // into Failed coming directly from Cbt.
            bool isCbtLogin = prevState == LoginState.Cbt.ToString();

            string errorMessage = string.IsNullOrEmpty(overrideMessage)
                ? ErrorMessage(errorCode, isCbtLogin)
                : overrideMessage;

            if (isCbtLogin && errorCode != (int)E_ERROR_CODE.ServerMaintaining)
            {
                // The saved serial code is cleared only when the server returned a real error
                // code, not when no code was recorded.
                if (errorCode != (int)E_ERROR_CODE.Success)
                    Singleton<LocalConfig>.Inst.UpdateConfig(config => config.ModeToken = string.Empty);

                CanvasLoginEvent.Trigger(CanvasLoginEventType.CbtLoginFailed, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, errorMessage);
            }
            else if (errorMessage != null)
            {
                ShowErrorAsync(errorMessage).Forget();
            }

            this.State.Trigger(LoginState.Idle.ToString());

            SoundEvent.Trigger(SoundEventType.TryPlayBGM, SceneType.CommonScene, SoundStateType.Fail);

            AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas);

            BlockEvent.Trigger(BlockEventType.HideBlock);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
           
        }

        public void OnExit(string nextState)
        {

        }

        public void OnUpdate()
        {

        }

        private static bool IsNetworkFailWithToken(string prevState, int errorCode, string overrideMessage)
        {
            if (errorCode != (int)E_ERROR_CODE.Success || !string.IsNullOrEmpty(overrideMessage))
                return false;

            // 重試僅在 TCP WS 連線失敗 / 遊戲連線失敗時才正確。
            // REST 401/403/1008/9001 等 server 拒絕都不該重試。
            if (prevState != LoginState.Quickly.ToString() &&
                prevState != LoginState.WebSocketConnect.ToString())
                return false;

            // A missing config counts as having no token, through the null-conditional access.
            return !string.IsNullOrEmpty(Singleton<LocalConfig>.Inst.GetData()?.Token);
        }

        /// <summary>
        /// Repeats the UI reset of OnEnter without logging out; TryGetService lets either canvas be
        /// absent.
        /// </summary>
        private void BackToTouchToStart()
        {
            if (MonoSingleton<LoginServiceLocator>.Inst.TryGetService<CanvasLogin>(out var canvasLogin))
                canvasLogin.HideCanvas();

            ShowErrorAsync(FallbackText.Get(LocKeyNetworkError, "網路連線失敗，請稍後再試", "网络连线失败，请稍后再试", "Connection failed. Please try again later.")).Forget();
            this.State.Trigger(LoginState.Idle.ToString());

            if (MonoSingleton<LoginServiceLocator>.Inst.TryGetService<CanvasTouchToStart>(out var canvasTouchToStart))
            {
                canvasTouchToStart.ShowCanvas();
                canvasTouchToStart.EnsureAnimation();
            }

            LoginCanvasEvent.Trigger(LoginCanvasEventType.ShowCanvas);

            SoundEvent.Trigger(SoundEventType.TryPlayBGM, SceneType.CommonScene, SoundStateType.Fail);

            AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas);

            BlockEvent.Trigger(BlockEventType.HideBlock);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        }

        /// <summary>
        /// Order matters: maintenance and 1008 are decided before the CBT check, so they apply to
        /// every login path. Example: a CBT login with code 1003 reaches the switch and uses
        /// SerialRedeemComment, while a guest login with 1003 gets the generic failed text.
        /// </summary>
        private static string ErrorMessage(int errorCode, bool isCbtLogin)
        {
            if (errorCode == (int)E_ERROR_CODE.ServerMaintaining)
                return KickCustomerComment.MaintainMessage(Singleton<ServerSchedule>.Inst.MaintainEndTime);

            if (errorCode == 1008)
                return Singleton<ServerSchedule>.Inst.IsCbtPeriod ? null : LoginFailedMessage;

            if (!isCbtLogin)
                return LoginFailedMessage;

            switch (errorCode)
            {
                case 1001:                                 return FallbackText.Get(LocKeyInvalidCode, "序號無效，請確認後重新輸入", "序号无效，请确认后重新输入", "Invalid code. Please check and try again.");
                case (int)E_ERROR_CODE.Success:            return FallbackText.Get(LocKeyNetworkError, "網路連線失敗，請稍後再試", "网络连线失败，请稍后再试", "Connection failed. Please try again later.");
                case 1002:
                case 1003:
                case 1004:
                case 1005:
                case 1006:                                 return SerialRedeemComment.ErrorMessage(errorCode);
                default:                                   return LoginFailedMessage;
            }
        }

        /// <summary>
        /// Started with Forget and an empty title, so OnEnter carries on without waiting for the
        /// player to press OK.
        /// </summary>
        private async UniTaskVoid ShowErrorAsync(string message)
        {
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowOKWindowResult("", message, false);
        }
    }
}
