using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace Opening
{
    /// <summary>
    /// Registers the three opening APIs (UnInstallState drops them again) and points them at the
    /// domain, then moves on to Permissions.
    /// </summary>
    //---------------------------------------------------------
    public class RegisterServiceState : IState
    //---------------------------------------------------------
    {
        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            MonoSingleton<OpeningServiceLocator>.Inst.Register<SystemInfoAPI>( null, true );
            MonoSingleton<OpeningServiceLocator>.Inst.Register<GameVersionAPI>( null, true );
            MonoSingleton<OpeningServiceLocator>.Inst.Register<SpecListAPI>( null, true );

            InitWebRequestAPIHost();

            State.Trigger( OpeningState.Permissions.ToString() );
        }
        public void OnExit( string nextState ) {}
        public void OnUpdate() {}

        //    Private Methods
        void InitWebRequestAPIHost()
        {
            foreach( IGameService service in MonoSingleton<OpeningServiceLocator>.Inst.GetServiceDic().Values )
            {
                if( service is IConfigSetting configSetting )
                    configSetting.SetAPIHostName( Singleton<StaticData>.Inst.Domain );
            }
        }
    }
}
