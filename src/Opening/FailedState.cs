using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace Opening
{
    /// <summary>
    /// End of a failed opening. The state that failed has already shown its message (and quits
    /// after it), so this only records where the opening stopped.
    /// </summary>
    //---------------------------------------------------------
    public class FailedState : IState
    //---------------------------------------------------------
    {
        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            Singleton<EditLog>.Inst.Log( $"[Opening] Failed after {prevState}" );
        }
        public void OnExit( string nextState ) {}
        public void OnUpdate() {}
    }
}
