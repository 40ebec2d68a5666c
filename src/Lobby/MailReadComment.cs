/*
 * Handles a mail read response: success raises MailStateEvent with Read; a failure is logged and,
 * except for error 602, shown with localized message '978', the same ID the mail list uses.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
  public class MailReadComment : IPacketHandler
  {
    private const int ErrMailAlreadyRead = 602;

    public void Process(JObject data)
    {
      var info = JsonUtility.FromJson<MailReadInfo>(data.ToString());
      if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
      {
        Debug.LogError($"[MailRead] e:{info.e} ErrString:{info.ErrString}");
        // Error 602 is only logged: no popup and no Read state event.
        if (info.e != ErrMailAlreadyRead)
        {
          ErrorAsync(info).Forget();
        }
      }
      else
      {
        MailStateEvent.Trigger(MailStateType.Read);
      }
    }

    private async UniTaskVoid ErrorAsync(MailReadInfo info)
    {
      string errorMessage =
        MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("978");
      await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
        .ShowOKWindowResult("", errorMessage);
    }
  }
}
