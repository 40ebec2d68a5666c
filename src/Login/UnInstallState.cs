/*
 * Defines a state of the login state machine with no behaviour: entering, leaving and updating do
 * nothing, and it subscribes to no events. Once the machine is here, it stays until something
 * outside this class triggers a transition.
 */
using Utility.FSM;


namespace Login
{
    public class UnInstallState : IState
    {
        //====================================================================================================
        // Properties
        //====================================================================================================
        public FSState State { get; set; }

        //====================================================================================================
        // Public Functions - IState
        //====================================================================================================
        public void OnEnter(string prevState)
        {
        }

        public void OnExit(string nextState)
        {
        }

        public void OnUpdate()
        {
        }
    }
}
