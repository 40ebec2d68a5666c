/*
 * Registers the REST API services and the login packet handler with LoginServiceLocator, points
 * every registered service that implements IConfigSetting at the domain from StaticData, and then
 * triggers Addressable.
 */
using Utility;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;

namespace Login
{
    public class RegisterServiceState : IState
    {
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            MonoSingleton<LoginServiceLocator>.Inst.Register<DeviceLoginAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<CbtLoginAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<GoogleLoginAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<DiscordStateAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<DiscordLoginAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<FBLoginAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<AppleLoginAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<EmailCreateAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<EmailVerifyAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<EmailLoginAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<LoginPacketHandler>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<EmailForgotPasswordAPI>(null, true);
            MonoSingleton<LoginServiceLocator>.Inst.Register<EmailForgotPasswordVerifyAPI>(null, true);

            // Must follow the registrations so the services just added receive the host name.
            this.InitWebRequestAPIHost();

            // Triggered last, so the API services already have their host before any later state
            // sends a request.
            this.State.Trigger(LoginState.Addressable.ToString());
        }

        public void OnExit(string nextState)
        {

        }

        public void OnUpdate()
        {

        }

        private void InitWebRequestAPIHost()
        {
            // Walks every service held by the locator, not only those registered above; services
            // without IConfigSetting are skipped.
            foreach (IGameService service in MonoSingleton<LoginServiceLocator>.Inst.GetServiceDic().Values)
            {
                IConfigSetting iConfigSetting = service as IConfigSetting;
                if (iConfigSetting != null)
                {
                    iConfigSetting.SetAPIHostName(Singleton<StaticData>.Inst.Domain);
                }
            }
        }
    }
}
