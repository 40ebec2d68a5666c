/*
 * Handles the outcome of an email login while the login state machine is in this state; the
 * request itself is not sent from this class. Entering subscribes to EmailLoginResponseEvent and
 * exiting unsubscribes, so responses are handled only here. Success stores the WebSocket token and
 * the quick-login token, then moves to WebSocketConnect. Maintenance or not-for-CBT errors record
 * LastErrorCode and move to Failed, while other failures only show a fading tip and leave the
 * machine in this state.
 */
using Utility.Analytics;
using System;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;

namespace Login
{
    public class EmailLoginState : IState, IEventListener<EmailLoginResponseEvent>
    {
        /// <summary>
        /// Server code that selects the invalid-credentials tip instead of the generic one.
        /// </summary>
        private const int ErrLoginFailed = 11;
        /// <summary>
        /// Login mode passed to SetLoginSuccess for email logins; the Facebook and Google states
        /// pass 1 and 2.
        /// </summary>
        private const int LoginModeEmail = 4;

        //====================================================================================================
        // Fields
        //====================================================================================================
        private static string TipInvalidCredentials =>
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("406");

        /// <summary>
        /// Both tip texts are fetched from LocalizationMGR on each access rather than cached.
        /// </summary>
        private static string TipSystemProcessing =>
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7005");

        //====================================================================================================
        // Properties
        //====================================================================================================
        public FSState State { get; set; }

        //====================================================================================================
        // Events
        //====================================================================================================
        public void OnEventTrigger(EmailLoginResponseEvent events)
        {
            switch (events.Type)
            {
                case EmailLoginResponseEventType.OnEmailLoginComplete:
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    OnEmailLoginComplete(events.EmailLoginResponseData);
                    break;

                case EmailLoginResponseEventType.OnEmailLoginFailed:
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    // A missing response payload gives code 0, which matches none of the special
                    // codes and so shows the generic system tip.
                    OnEmailLoginFailed(events.EmailLoginResponseData?.e ?? 0);
                    break;

                case EmailLoginResponseEventType.DoLogin:
                    // Returning to Idle runs OnExit here, which unsubscribes this listener.
                    State.Trigger(LoginState.Idle.ToString());
                    break;
            }
        }

        //====================================================================================================
        // Public Functions - IState
        //====================================================================================================
        public void OnEnter(string prevState)
        {
            EventMGR.Subscribe(this);
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe(this);
        }

        public void OnUpdate()
        {
        }

        //====================================================================================================
        // Private Functions
        //====================================================================================================
        private void OnEmailLoginFailed(int emailVerifyCode)
        {
            AnalyticsAccountTracker.LogLoginResult("email", false, emailVerifyCode);

            // Only these two codes end the attempt: for example, 9001 is stored in LastErrorCode
            // for the Failed state and the machine leaves Email.
            if (emailVerifyCode == LoginSession.ErrorMaintain || emailVerifyCode == LoginSession.ErrorNotCbt)
            {
                LoginSession.LastErrorCode = emailVerifyCode;
                State.Trigger(LoginState.Failed.ToString());
                return;
            }

            // Failed credentials and any other code both keep the machine in this state; they
            // differ only in the tip shown.
            if (emailVerifyCode == ErrLoginFailed)
            {
                TipEvent.Trigger(TipEventType.Fade, TipInvalidCredentials);
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, TipSystemProcessing);
        }

        private void OnEmailLoginComplete(EmailLoginResponseData emailLoginResponseData)
        {
            // Unlike the failed event, a completed response with any nonzero code goes to Failed
            // whatever its value.
            if (emailLoginResponseData.e != 0)
            {
                AnalyticsAccountTracker.LogLoginResult("email", false, emailLoginResponseData.e);
                LoginSession.LastErrorCode = emailLoginResponseData.e;
                State.Trigger(LoginState.Failed.ToString());
                return;
            }

            AnalyticsAccountTracker.LogLoginResult("email", true, 0);
            // The token is stored before the transition because WebSocketConnectState reads it on
            // entry and goes to Failed if it is null.
            Singleton<CacheData>.Inst.WebSocketToken = emailLoginResponseData.WsToken;

            //記錄登入數據=>ShowAccount or Token or Device
            Singleton<LocalConfig>.Inst.SetLoginSuccess(emailLoginResponseData.QuicklyToken, LoginModeEmail);

            State.Trigger(LoginState.WebSocketConnect.ToString());
        }
    }
}
