/*
 * Sends the serial-code login request as soon as the Cbt state is entered and handles the reply.
 * The code and a verify-only flag are taken from LoginSession on entry. A normal login stores the
 * quick-login token, hides the login canvas, saves the WebSocket token and moves to
 * WebSocketConnect. A verify-only run stores the same token and code but only signals activation
 * and returns to Idle. Errors record their code and move to Failed.
 */
using Utility.Analytics;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Login
{
    public class CbtLoginState : IState, IEventListener<CbtLoginResponseEvent>
    {
        /// <summary>
        /// The code and flag are captured in OnEnter and read later by the response handler,
        /// because the copies in LoginSession are cleared straight away.
        /// </summary>
        private string _code;
        private bool _isVerifyOnly;

        #region == IState ==       

        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            EventMGR.Subscribe<CbtLoginResponseEvent>(this);

            // Each pending value is read and then reset, so a later entry into this state without
            // a new request neither resends the old code nor stays in verify-only mode.
            this._code = LoginSession.PendingActivationCode;
            LoginSession.PendingActivationCode = null;

            this._isVerifyOnly = LoginSession.PendingCbtVerifyOnly;
            LoginSession.PendingCbtVerifyOnly = false;

            CbtLoginRequestData data = new CbtLoginRequestData
            {
                DeviceID = this._code,    //兌換碼
                DeviceToken = this._code, //兌換碼
                OsDevice = Singleton<StaticData>.Inst.OsDevice(),
                OsVersion = Singleton<StaticData>.Inst.OsVersion()
            };

            CbtLoginRequestEvent.Trigger(CbtLoginRequestEventType.DoCbtLoginAPI, data);
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe<CbtLoginResponseEvent>(this);
        }

        public void OnUpdate()
        {

        }
        #endregion

        #region == event ==
        public void OnEventTrigger(CbtLoginResponseEvent events)
        {
            switch (events.Type)
            {
                case CbtLoginResponseEventType.OnCbtLoginComplete:
                    if (events.CbtLoginResponseData.e != (int)E_ERROR_CODE.Success)
                    {
                        LoginSession.LastErrorCode = events.CbtLoginResponseData.e;
                        // Verify-only runs are kept out of login analytics, on both the error path
                        // and the failure-event path.
                        if (!this._isVerifyOnly)
                            AnalyticsAccountTracker.LogLoginResult("cbt", false, events.CbtLoginResponseData.e);
                        this.State.Trigger(LoginState.Failed.ToString());
                    }
                    else
                    {
                        //快速登入的
                        Singleton<LocalConfig>.Inst.UpdateConfig(config =>
                        {
                            config.Token = events.CbtLoginResponseData.QuicklyToken;
                            config.LoginMode = ServerSchedule.LoginModeCbt;
                            // The code itself is kept as ModeToken; FailedState clears it again
                            // after a CBT failure that carries a real server code.
                            config.ModeToken = this._code;
                        });

                        // Verify-only ends here: it raises the activation event and returns to
                        // Idle instead of connecting.
                        if (this._isVerifyOnly)
                        {
                            CanvasLoginEvent.Trigger(CanvasLoginEventType.CbtActivated, LoginEventType.Agree, LoginEventType.Agree);
                            this.State.Trigger(LoginState.Idle.ToString());
                        }
                        else
                        {
                            //關閉CanvasLogin
                            MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasLogin>().HideCanvas();
                            AnalyticsAccountTracker.LogLoginResult("cbt", true);

                            Singleton<CacheData>.Inst.WebSocketToken = events.CbtLoginResponseData.WsToken;

                            this.State.Trigger(LoginState.WebSocketConnect.ToString());
                        }
                    }
                    break;

                case CbtLoginResponseEventType.OnCbtLoginFailed:
                    // Success doubles as the no-server-code marker; for a CBT login, FailedState
                    // turns it into the connection-failed message.
                    LoginSession.LastErrorCode = (int)E_ERROR_CODE.Success; // no code from REST
                    if (!this._isVerifyOnly)
                        AnalyticsAccountTracker.LogLoginResult("cbt", false);
                    this.State.Trigger(LoginState.Failed.ToString());
                    break;
            }
        }
        #endregion
    }
}
