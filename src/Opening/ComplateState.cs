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
            State.Trigger( OpeningState.UnInstall.ToString() );
            LaunchEvent.Trigger( LaunchEventType.AddressablesService );
        }
        public void OnExit( string nextState ) {}
        public void OnUpdate() {}
    }
}
