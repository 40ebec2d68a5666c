/*
 * Registers the lobby services in LobbyServiceLocator on Awake, then gives every registered
 * service that implements IConfigSetting the API host from StaticData.Domain, and removes its own
 * GameObject on Start.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
  public class LobbyInitializer : MonoBehaviour
  {
    private void Awake()
    {
      RegisterService();
    }

    private void Start()
    {
      Destroy(gameObject);
    }

    private void RegisterService()
    {
      MonoSingleton<LobbyServiceLocator>.Inst.RegisterMono<LobbySystem>();
      MonoSingleton<LobbyServiceLocator>.Inst.Register<EmailCreateAPI>();
      MonoSingleton<LobbyServiceLocator>.Inst.Register<EmailVerifyAPI>();
      MonoSingleton<LobbyServiceLocator>.Inst.Register<DiscordStateAPI>();
      // Runs after the registrations so the newly added API services also get the host; it walks
      // the whole service dictionary, not only the services added here.
      InitWebRequestAPIHost();
    }

    private void InitWebRequestAPIHost()
    {
      var gameServices = MonoSingleton<LobbyServiceLocator>.Inst.GetServiceDic();
      foreach (var service in gameServices.Values)
      {
        if (service is IConfigSetting configSetting)
        {
          configSetting.SetAPIHostName(Singleton<StaticData>.Inst.Domain);
        }
      }
    }
  }
}
