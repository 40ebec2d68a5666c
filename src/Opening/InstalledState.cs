/*
 * Moves the opening straight on to Register as soon as it is entered; it does no work of its own,
 * so exit and update stay empty.
 */
using Utility.FSM;

namespace Opening
{
    //---------------------------------------------------------
    public class InstalledState : IState
    //---------------------------------------------------------
    {
        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            State.Trigger( OpeningState.Register.ToString() );
        }
        public void OnExit( string nextState ) {}
        public void OnUpdate() {}
    }
}
