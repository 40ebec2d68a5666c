/*
 * Waits for a login choice from the login canvas and routes it to the matching state. It
 * subscribes to CanvasLoginEvent only while active, so button events are ignored in other states.
 * Each recognised event type triggers one transition, and types without a case do nothing. For the
 * CBT choice it first saves the activation code and the verify-only flag into LoginSession,
 * because the Cbt state reads them from there rather than from the event.
 */
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;


namespace Login
{
    public class IdleState : IState, IEventListener<CanvasLoginEvent>
    {
        #region Implementation of IState

        //====================================================================================================
        // Properties
        //====================================================================================================
        public FSState State { get; set; }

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

        #endregion

        #region Events

        //====================================================================================================
        // Events
        //====================================================================================================
        public void OnEventTrigger(CanvasLoginEvent events)
        {
            // Each case only triggers a transition; leaving Idle runs OnExit, which unsubscribes
            // this listener.
            switch (events.Type)
            {
                case CanvasLoginEventType.DoFacebookLogin:
                    State.Trigger(LoginState.FB.ToString());
                    break;

                case CanvasLoginEventType.DoGoogleLogin:
                    State.Trigger(LoginState.Google.ToString());
                    break;

                case CanvasLoginEventType.DoDiscordLogin:
                    State.Trigger(LoginState.Discord.ToString());
                    break;

                case CanvasLoginEventType.DoGuestLogin:
                    // Guest login maps to LoginState.Divice.
                    State.Trigger(LoginState.Divice.ToString());
                    break;

                case CanvasLoginEventType.DoAppleLogin:
                    State.Trigger(LoginState.Apple.ToString());
                    break;

                case CanvasLoginEventType.DoEmailLogin:
                    State.Trigger(LoginState.Email.ToString());
                    break;

                case CanvasLoginEventType.DoQuickly:
                    State.Trigger(LoginState.Quickly.ToString());
                    break;

                case CanvasLoginEventType.DoCbtLogin:
                    // 先把 activation code 與 verify-only 旗標存起來，下個 state 處理網路呼叫。
                    LoginSession.PendingActivationCode = LoginSession.NormalizeCode(events.ActivationCode);
                    LoginSession.PendingCbtVerifyOnly = events.CbtVerifyOnly;
                    // The transition comes last so that both pending values are already set when
                    // the Cbt state starts.
                    State.Trigger(LoginState.Cbt.ToString());
                    break;
            }
        }

        #endregion
    }
}
