/*
 * Runs the Discord login as a chain of asynchronous steps: request an auth state, open the
 * authorization through DiscordAuthLink, then send the returned state to the Discord login API and
 * wait for its response event. A session counter, bumped on every entry and exit, tags each
 * callback so that replies from an earlier visit to this state are dropped. Success saves the
 * WebSocket and quick-login tokens with mode 6 and moves to WebSocketConnect; every failure goes
 * through Fail.
 */
using Utility.Analytics;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Login
{
    public class DiscordLoginState : IState, IEventListener<DiscordLoginResponseEvent>
    {
        public const int LoginModeDiscord = 6;

        /// <summary>
        /// Incremented on both enter and exit; a callback is honoured only if the value it captured
        /// still matches. Example: enter gives 1, exit gives 2, re-entry gives 3, so a late reply
        /// tagged 1 fails IsSessionValid.
        /// </summary>
        private int _session;
        private bool _isActive;

        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            var session = ++this._session;
            this._isActive = true;

            EventMGR.Subscribe<DiscordLoginResponseEvent>(this);
            DiscordAuthLink.RequestState(data => this.OnStateResponse(session, data));
        }

        public void OnExit(string nextState)
        {
            this._session++;
            this._isActive = false;
            DiscordAuthLink.Cancel();
            EventMGR.UnSubscribe<DiscordLoginResponseEvent>(this);
        }

        public void OnUpdate()
        {

        }

        public void OnEventTrigger(DiscordLoginResponseEvent events)
        {
            // The response event carries no session tag, so only the active flag guards it.
            if (!this._isActive)
                return;

            var data = events.DiscordLoginResponseData;
            if (events.Type == DiscordLoginResponseEventType.OnDiscordLoginComplete && data != null && data.e == (int)E_ERROR_CODE.Success)
            {
                CanvasLoginEvent.Trigger(CanvasLoginEventType.IsDiscordLogin, LoginEventType.Agree, LoginEventType.Agree);
                AnalyticsAccountTracker.LogLoginResult("discord", true);

                Singleton<CacheData>.Inst.WebSocketToken = data.WsToken;

                Singleton<LocalConfig>.Inst.UpdateConfig(config =>
                {
                    config.Token = data.QuicklyToken;
                    config.LoginMode = LoginModeDiscord;
                    config.ModeToken = data.LoginToken;
                });

                this.State.Trigger(LoginState.WebSocketConnect.ToString());
            }
            else
            {
                // A null payload or any non-success result goes to Fail; with no payload the code
                // passed is Success, meaning no server code.
                this.Fail(data?.e ?? (int)E_ERROR_CODE.Success);
            }
        }

        private bool IsSessionValid(int session)
        {
            return this._isActive && session == this._session;
        }

        private void OnStateResponse(int session, DiscordStateResponseData data)
        {
            if (!this.IsSessionValid(session))
                return;

            if (data == null || data.e != (int)E_ERROR_CODE.Success)
            {
                this.Fail(data?.e ?? (int)E_ERROR_CODE.Success);
                return;
            }

            DiscordAuthLink.Begin(data.State, data.AuthorizeURL,
                state => this.OnAuthReturn(session, state));
        }

        private void OnAuthReturn(int session, string state)
        {
            if (!this.IsSessionValid(session))
                return;

            // An empty state returned from the auth link is treated as a failure with no server
            // code.
            if (string.IsNullOrEmpty(state))
            {
                this.Fail((int)E_ERROR_CODE.Success);
                return;
            }

            DiscordLoginRequestEvent.Trigger(DiscordLoginRequestEventType.DoDiscordLoginAPI, new DiscordLoginRequestData
            {
                State = state,
                OsDevice = Singleton<StaticData>.Inst.OsDevice(),
                OsVersion = Singleton<StaticData>.Inst.OsVersion()
            });
        }

        private void Fail(int errorCode)
        {
            // Success is the no-code marker and is not written, so an earlier LastErrorCode is
            // kept. A code matched as already bound or canceled sets an override message, which
            // FailedState shows instead of its own text.
            if (errorCode != (int)E_ERROR_CODE.Success)
                LoginSession.LastErrorCode = errorCode;

            if (DiscordAuthText.IsAlreadyBound(errorCode))
                LoginSession.LastErrorMessage = DiscordAuthText.AlreadyBoundMessage;
            else if (DiscordAuthText.IsAuthCanceled(errorCode))
                LoginSession.LastErrorMessage = DiscordAuthText.AuthCanceledMessage;

            AnalyticsAccountTracker.LogLoginResult("discord", false, errorCode);
            this.State.Trigger(LoginState.Failed.ToString());
        }
    }
}
