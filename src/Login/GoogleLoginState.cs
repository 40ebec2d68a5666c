/*
 * Runs the Google login step of the login state machine in the same way as the Facebook step.
 * Entry subscribes to GoogleLoginResponseEvent before starting Google sign-in through the
 * CanvasLogin service. A completed response with code 0 raises an IsGoogleLogin canvas event,
 * stores the WebSocket token and the quick-login token under login mode 2, and moves to
 * WebSocketConnect. A nonzero code or a failed event logs the failure and moves to Failed.
 */
using Utility.Analytics;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;


namespace Login
{
    public class GoogleLoginState : IState, IEventListener<GoogleLoginResponseEvent>
    {
        /// <summary>
        /// Login mode stored with the quick-login token on success.
        /// </summary>
        private const int LoginModeGoogle = 2;

        //====================================================================================================
        // Properties
        //====================================================================================================
        public FSState State { get; set; }

        //====================================================================================================
        // Events
        //====================================================================================================
        public void OnEventTrigger(GoogleLoginResponseEvent events)
        {
            switch (events.Type)
            {
                case GoogleLoginResponseEventType.OnGoogleLoginComplete:
                    if (events.GoogleLoginResponseData.e != 0)
                    {
                        // LastErrorCode is set only here; the OnGoogleLoginFailed path keeps
                        // whatever value an earlier attempt left.
                        LoginSession.LastErrorCode = events.GoogleLoginResponseData.e;
                        AnalyticsAccountTracker.LogLoginResult("google", false, events.GoogleLoginResponseData.e);
                        State.Trigger(LoginState.Failed.ToString());
                    }
                    else
                    {
                        // Raised only on success and before the state change; this is the one step
                        // the Facebook flow does not have.
                        CanvasLoginEvent.Trigger(CanvasLoginEventType.IsGoogleLogin, LoginEventType.Agree,
                            LoginEventType.Agree);
                        AnalyticsAccountTracker.LogLoginResult("google", true, 0);
                        Singleton<CacheData>.Inst.WebSocketToken = events.GoogleLoginResponseData.WsToken;

                        //記錄登入數據=>ShowAccount or Token or Device
                        Singleton<LocalConfig>.Inst.SetLoginSuccess(events.GoogleLoginResponseData.QuicklyToken,
                            LoginModeGoogle);

                        State.Trigger(LoginState.WebSocketConnect.ToString());
                    }

                    break;

                case GoogleLoginResponseEventType.OnGoogleLoginFailed:
                    // Analytics gets 0 because this event carries no server code.
                    AnalyticsAccountTracker.LogLoginResult("google", false, 0);
                    State.Trigger(LoginState.Failed.ToString());
                    break;
            }
        }

        //====================================================================================================
        // Public Functions - IState
        //====================================================================================================
        public void OnEnter(string prevState)
        {
            // Subscription comes before StartGoogleSignIn, so a response raised during that call
            // still reaches this listener.
            EventMGR.Subscribe(this);
            MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasLogin>().StartGoogleSignIn();
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe(this);
        }

        public void OnUpdate()
        {
        }
    }
}
