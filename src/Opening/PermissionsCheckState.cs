using Utility.FSM;

namespace Opening
{
    /// <summary>
    /// The device permission prompts run later, in Launch (StartupPermissionFlow, started by
    /// AddressablesService), so this step only moves on to Pipe.
    /// </summary>
    //---------------------------------------------------------
    public class PermissionsCheckState : IState
    //---------------------------------------------------------
    {
        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            State.Trigger( OpeningState.Pipe.ToString() );
        }
        public void OnExit( string nextState ) {}
        public void OnUpdate() {}
    }
}
