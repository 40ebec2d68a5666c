/*
 * Performs a quick login from credentials saved on the device. On entry it hides the login
 * canvases and works out the analytics method name from the stored login mode. It then builds a
 * QuicklyLoginRequestData from LocalConfig and StaticData, sends it through
 * QuicklyLoginRequestEvent and subscribes for the response. A completed response with code 0
 * stores the WebSocket token and the new quick-login token and moves to WebSocketConnect. A
 * nonzero code or a failed event logs the failure under the same method name and moves to Failed.
 */
using Utility.Analytics;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Login
{
    public class QuicklyLoginState : IState, IEventListener<QuicklyLoginResponseEvent>
    {
        /// <summary>
        /// Set on every entry from the saved login mode, so all result logs of one attempt use the
        /// same method name.
        /// </summary>
        private string _analyticsMethod;

        //====================================================================================================
        // Properties
        //====================================================================================================
        public FSState State { get; set; }

        //====================================================================================================
        // Events
        //====================================================================================================
        public void OnEventTrigger(QuicklyLoginResponseEvent events)
        {
            switch (events.Type)
            {
                case QuicklyLoginResponseEventType.OnQuicklyLoginComplete:
                    if (events.QuicklyLoginResponseData.e != 0)
                    {
                        LoginSession.LastErrorCode = events.QuicklyLoginResponseData.e;
                        AnalyticsAccountTracker.LogLoginResult(_analyticsMethod, false,
                            events.QuicklyLoginResponseData.e);
                        State.Trigger(LoginState.Failed.ToString());
                    }
                    else
                    {
                        AnalyticsAccountTracker.LogLoginResult(_analyticsMethod, true, 0);
                        Singleton<CacheData>.Inst.WebSocketToken = events.QuicklyLoginResponseData.WsToken;
                        // Only the token is updated here; unlike the provider states, no login
                        // mode is passed with it.
                        Singleton<LocalConfig>.Inst.SetToken(events.QuicklyLoginResponseData.QuicklyToken);
                        State.Trigger(LoginState.WebSocketConnect.ToString());
                    }

                    break;

                case QuicklyLoginResponseEventType.OnQuicklyLoginFailed:
                    // No server code is available on this path, so 0 is logged and LastErrorCode
                    // is left unchanged.
                    AnalyticsAccountTracker.LogLoginResult(_analyticsMethod, false, 0);
                    State.Trigger(LoginState.Failed.ToString());
                    break;
            }
        }

        //====================================================================================================
        // Public Functions - IState
        //====================================================================================================
        public void OnEnter(string prevState)
        {
            MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasLogin>().HideCanvas();

            // The account, register and forgot-password canvases are hidden only in the TestingUS
            // and TestingEU environments; other environments hide just CanvasLogin.
            switch (Singleton<StaticData>.Inst.Environment)
            {
                case Environment.TestingUS:
                case Environment.TestingEU:
                    MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasAccountLogin>().HideCanvas();
                    MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasRegister>().HideCanvas();
                    MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasForgotPassword>().HideCanvas();
                    break;
            }

            _analyticsMethod = AnalyticsAccountTracker.MethodFromLoginMode(
                Singleton<LocalConfig>.Inst.GetData().LoginMode);

            QuicklyLoginRequestData quicklyLoginReqData = new QuicklyLoginRequestData();
            quicklyLoginReqData.QuicklyLoginMode = Singleton<LocalConfig>.Inst.GetQuicklyLoginMode();
            quicklyLoginReqData.LoginModeToken = Singleton<LocalConfig>.Inst.GetQuicklyLoginModeToken();
            // The mode, the mode token and the quick-login token all come from the locally saved
            // login data, while the OS fields come from StaticData.
            quicklyLoginReqData.QuicklyToken = Singleton<LocalConfig>.Inst.GetData().Token;
            quicklyLoginReqData.OsDevice = Singleton<StaticData>.Inst.OsDevice();
            quicklyLoginReqData.OsVersion = Singleton<StaticData>.Inst.OsVersion();

            QuicklyLoginRequestEvent.Trigger(QuicklyLoginRequestEventType.DoQuicklyLoginAPI, quicklyLoginReqData);
            EventMGR.Subscribe(this);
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
