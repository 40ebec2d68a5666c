/*
 * Handles the mail delete reply: a failure logs the values and starts a localized OK box without
 * waiting for it, and success raises MailStateEvent Delete.
 */
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Lobby
{
	public class MailDeleteComment : IPacketHandler
	{
		private const string DeleteFailMessageID = "361";

		public void Process(JObject data)
		{
			MailDeleteInfo msg = JsonUtility.FromJson<MailDeleteInfo>(data.ToString());

			if (msg.e != 0 || !string.IsNullOrEmpty(msg.ErrString))
			{
				Debug.LogError($"[MailDelete] e:{msg.e} ErrString:{msg.ErrString}");
				ErrorAsync().Forget();
			}
			else
			{
				MailStateEvent.Trigger(MailStateType.Delete);
			}

			// EndWaiting fires on both paths, and on failure it fires before the box closes
			// because ErrorAsync is not awaited.
			WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
		}

		private async UniTaskVoid ErrorAsync()
		{
			string localizedMsg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(DeleteFailMessageID);
			await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", localizedMsg);
		}
	}
}
