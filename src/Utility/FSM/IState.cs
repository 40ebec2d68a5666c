namespace Utility.FSM
{
    /// <summary>
    /// One state of a FiniteStateMachine. State is the handle the machine gives it on Register;
    /// the state moves on with State.Trigger.
    /// </summary>
    public interface IState
    {
        FSState State { get; set; }

        void OnEnter(string prevState);

        void OnExit(string nextState);

        void OnUpdate();
    }
}
