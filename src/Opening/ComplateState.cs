using Utility;
using Utility.FSM;

namespace Opening
{
    /// <summary>
    /// The opening checks are done: AddressablesService starts the asset update and the top FSM
    /// moves on to Launch on this event.
    /// </summary>
    //---------------------------------------------------------
    public class ComplateState : IState
    //---------------------------------------------------------
    {
        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            LaunchEvent.Trigger( LaunchEventType.AddressablesService );
            State.Trigger( OpeningState.UnInstall.ToString() );
        }
        public void OnExit( string nextState ) {}
        public void OnUpdate() {}
    }
}
