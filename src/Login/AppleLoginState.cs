/*
 * Waits for the Apple login response event while the machine is in the Apple state and routes the
 * result. OnEnter only subscribes and sends no request itself, so the response event is raised by
 * other code. OnExit unsubscribes, so events arriving after the state is left are not handled
 * here. A success stores the WebSocket token and the quick-login token and moves on to
 * WebSocketConnect, while a server error or the failure event moves to Failed.
 */
using Utility.Analytics;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Login
{
    public class AppleLoginState : IState, IEventListener<AppleLoginResponseEvent>
    {
        //0裝置，3蘋果登入
        private const int LoginModeApple = 3;

        #region == IState ==
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            EventMGR.Subscribe<AppleLoginResponseEvent>(this);
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe<AppleLoginResponseEvent>(this);
        }

        public void OnUpdate()
        {

        }
        #endregion

        #region == Event ==
        public void OnEventTrigger(AppleLoginResponseEvent events)
        {
            switch (events.Type)
            {
                case AppleLoginResponseEventType.OnAppleLoginComplete:
                     // A completed call can still carry a server error code; it is saved in
                     // LoginSession so FailedState can choose the matching message.
                     if (events.AppleLoginResponseData.e != (int)E_ERROR_CODE.Success)
                    {
                        LoginSession.LastErrorCode = events.AppleLoginResponseData.e;
                        AnalyticsAccountTracker.LogLoginResult("apple", false, events.AppleLoginResponseData.e);
                        this.State.Trigger(LoginState.Failed.ToString());
                    }
                    else
                    {
                        CanvasLoginEvent.Trigger(CanvasLoginEventType.IsAppleLogin, LoginEventType.Agree, LoginEventType.Agree);
                        AnalyticsAccountTracker.LogLoginResult("apple", true);

                        Singleton<CacheData>.Inst.WebSocketToken = events.AppleLoginResponseData.WsToken;

                        // Stores the quick-login token together with login mode 3, so the saved
                        // login is tied to the Apple path.
                        Singleton<LocalConfig>.Inst.SetLoginSuccess(events.AppleLoginResponseData.QuicklyToken, LoginModeApple);

                        this.State.Trigger(LoginState.WebSocketConnect.ToString());
                    }
                    break;
                // This event carries no code, so LastErrorCode is left as it is and FailedState
                // works from whatever value it already holds.
                case AppleLoginResponseEventType.OnAppleLoginFailed:
                    AnalyticsAccountTracker.LogLoginResult("apple", false);
                    this.State.Trigger(LoginState.Failed.ToString());
                    break;
            }
        }
        #endregion
    }
}
