/*
 * First state of the login flow: on entry it starts the "login" loading analytics and immediately
 * triggers Register.
 */
using Utility;
using Utility.FSM;

namespace Login
{
    public class InstalledState : IState
    {
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            AnalyticsLoadingTracker.Start("login");
            this.State.Trigger(LoginState.Register.ToString());
        }

        public void OnExit(string nextState)
        {

        }

        public void OnUpdate()
        {

        }
    }
}
