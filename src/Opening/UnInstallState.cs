/*
 * Final opening state. On entry it removes the SystemInfoAPI, GameVersionAPI and SpecListAPI
 * services from the opening locator by type. On exit it clears every service the locator still
 * holds.
 */
using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace Opening
{
    //---------------------------------------------------------
    public class UnInstallState : IState
    //---------------------------------------------------------
    {
        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            MonoSingleton<OpeningServiceLocator>.Inst.UnregisterSafe( typeof( SystemInfoAPI ) );
            MonoSingleton<OpeningServiceLocator>.Inst.UnregisterSafe( typeof( GameVersionAPI ) );
            MonoSingleton<OpeningServiceLocator>.Inst.UnregisterSafe( typeof( SpecListAPI ) );
        }
        public void OnExit( string nextState ) {
            // UnregisterAll covers whatever the three calls in OnEnter left behind, including
            // OpeningSystem itself.
            MonoSingleton<OpeningServiceLocator>.Inst.UnregisterAll();
        }
        public void OnUpdate() {}
    }
}
