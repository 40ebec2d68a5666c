/*
 * Runs the Facebook login step of the login state machine. On entry it subscribes to
 * FBLoginResponseEvent and then starts Facebook sign-in through the CanvasLogin service, so the
 * response is handled here. A completed response with code 0 stores the WebSocket token and the
 * quick-login token under login mode 1 and moves to WebSocketConnect. A nonzero code or a failed
 * event logs the failure and moves to Failed.
 */
using Utility.Analytics;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;


namespace Login
{
    public class FBLoginState : IState, IEventListener<FBLoginResponseEvent>
    {
        private const int LoginModeFB = 1;

        //====================================================================================================
        // Properties
        //====================================================================================================
        public FSState State { get; set; }

        //====================================================================================================
        // Events
        //====================================================================================================
        public void OnEventTrigger(FBLoginResponseEvent events)
        {
            switch (events.Type)
            {
                case FBLoginResponseEventType.OnFBLoginComplete:
                    if (events.FBLoginResponseData.e != 0)
                    {
                        // Only a completed response with an error sets LastErrorCode; the failed
                        // event below leaves the previous value in place.
                        LoginSession.LastErrorCode = events.FBLoginResponseData.e;
                        AnalyticsAccountTracker.LogLoginResult("facebook", false, events.FBLoginResponseData.e);
                        State.Trigger(LoginState.Failed.ToString());
                    }
                    else
                    {
                        AnalyticsAccountTracker.LogLoginResult("facebook", true, 0);
                        // Stored before the transition because WebSocketConnectState connects with
                        // this token on entry.
                        Singleton<CacheData>.Inst.WebSocketToken = events.FBLoginResponseData.WsToken;

                        //記錄登入數據=>ShowAccount or Token or Device
                        Singleton<LocalConfig>.Inst.SetLoginSuccess(events.FBLoginResponseData.QuicklyToken, LoginModeFB);

                        State.Trigger(LoginState.WebSocketConnect.ToString());
                    }

                    break;

                case FBLoginResponseEventType.OnFBLoginFailed:
                    // This path carries no server code, so analytics receives 0.
                    AnalyticsAccountTracker.LogLoginResult("facebook", false, 0);
                    State.Trigger(LoginState.Failed.ToString());
                    break;
            }
        }

        //====================================================================================================
        // Public Functions - IState
        //====================================================================================================
        public void OnEnter(string prevState)
        {
            // Subscribing comes before sign-in starts, so a response raised during
            // StartFacebookSignIn still reaches this listener.
            EventMGR.Subscribe(this);
            MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasLogin>().StartFacebookSignIn();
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
