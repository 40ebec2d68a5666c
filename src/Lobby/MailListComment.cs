/*
 * Handles a mail list response: on success it expands prize packs and merges coins in each mail
 * through MailService, updates the mail red point and, unless the request came from the red-point
 * check, passes the list to the mail UI and opens it. Failures are logged, and a localized popup
 * is shown except for red-point requests.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
  public class MailListComment : IPacketHandler
  {
    public const string RedPointSource = "RedPoint";
    private const string ListFailMessageID = "978";

    public void Process(JObject data)
    {
      var info = JsonUtility.FromJson<MailListInfo>(data.ToString());
      if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
      {
        Debug.LogError($"[MailList] e:{info.e} ErrString:{info.ErrString} s:{info.s}");
        if (info.s != RedPointSource)
        {
          ErrorAsync().Forget();
        }
      }
      else
      {
        info.MailList ??= new List<MailData>();
        foreach (var mail in info.MailList)
        {
          Singleton<MailService>.Inst.ExpandUnnamedPrizePacks(mail.PrizeIDs, mail.Items);
          Singleton<MailService>.Inst.MergeAllGammaCoinsAsPaid(mail.Items);
        }

        // Runs before the RedPoint early return, so both kinds of request refresh the red point.
        RedPointEvent.Trigger(RedPointEventType.Mail_RedPoint, HasAnyActionableMail(info.MailList));

        if (info.s == RedPointSource)
        {
          return;
        }

        MailListEvent.Trigger(MailListEventType.SetMailListInfo, info.MailList, null, null, null, null, info.s == "Reload");
        MailListEvent.Trigger(MailListEventType.OpenMail);

        // A 'Reload' refreshes the list in place; any other source also records the mail view as
        // the current position.
        if (info.s != "Reload")
        {
          Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Mail);
        }
      }
    }

    private async UniTaskVoid ErrorAsync()
    {
      string errorMessage =
        MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(ListFailMessageID);
      await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
        .ShowOKWindowResult("", errorMessage);
    }

    /// <summary>
    /// True once any mail not yet claimed (GetState false) is unread or still has prizes or items;
    /// for example, a read, unclaimed mail with one PrizeIDs entry gives true, while a claimed
    /// unread mail is skipped. Null entries are skipped and a null list gives false.
    /// </summary>
    private bool HasAnyActionableMail(List<MailData> list)
    {
      if (list == null)
      {
        return false;
      }

      for (int i = 0; i < list.Count; i++)
      {
        var item = list[i];
        if (item == null || item.GetState)
        {
          continue;
        }

        if (!item.ReadState)
        {
          return true;
        }

        if (item.PrizeIDs is { Count: > 0 })
        {
          return true;
        }

        if (item.Items is { Count: > 0 })
        {
          return true;
        }
      }

      return false;
    }
  }
}
