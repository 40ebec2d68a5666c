/*
 * Pass-through state: on entry it triggers the move to Idle, where the player chooses a login
 * path.
 */
using Utility.FSM;

namespace Login
{
    public class ComplateState : IState
    {
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            this.State.Trigger(LoginState.Idle.ToString());
        }

        public void OnExit(string nextState)
        {

        }

        public void OnUpdate()
        {

        }
    }
}
