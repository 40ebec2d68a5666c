/*
 * Handles a report share reply by settling the round's pending share state. After a shown error,
 * the already-shared code starts a cooldown and any other code releases the pending share. An IsOk
 * of false releases it silently. Success confirms the share and fires ReportShared with the
 * RoundID.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
	[System.Serializable]
	public class SocietiesReportShareInfo
	{
		public int e;
		public string s;
		public int RoundID;
		public bool IsOk;
		public string ErrString = "";
	}

	public class SocietiesReportShareComment: IPacketHandler
	{
		// The round was already shared; start its cooldown.
		private const int AlreadySharedCode = 420305;

		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesReportShareInfo>(data.ToString());
			if(info == null) { return; }

			if(Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "")) {
				if(info.e == AlreadySharedCode) {
					Lobby.SocietiesReportShareState.StartCooldown(info.RoundID);
				}
				else {
					Lobby.SocietiesReportShareState.ReleasePending(info.RoundID);
				}
				return;
			}
			if(!info.IsOk) {
				Lobby.SocietiesReportShareState.ReleasePending(info.RoundID);
				return;
			}

			Lobby.SocietiesReportShareState.ConfirmShared(info.RoundID);
			Lobby.SocietiesNewsEvent.Trigger(Lobby.SocietiesNewsEventType.ReportShared,
				Lobby.SocietiesNewsTab.Chat, null, null, null, null, 0, null, null, info.RoundID, null);
		}
	}
}
