/*
 * Handles the invite list reply for both background polling and player-requested loads, told apart
 * by passing s to SocietiesDefine.IsBackgroundRefresh.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Utility;

namespace Lobby
{
	public class ClubGroupInviteListComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupInviteListInfo>(data.ToString());
			if (info == null)
			{
				return;
			}

			if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
			{
				// 輪詢錯誤靜默略過、不 UI。
				if (SocietiesDefine.IsBackgroundRefresh(info.s))
				{
					return;
				}
				ClubGroupError.Handle(info, ClubGroupPacket.InviteList);
				return;
			}

			// Only foreground replies end the waiting indicator; the cache and red dot are updated
			// for both kinds, but only foreground replies push SetMyInviteList to the UI.
			if (!SocietiesDefine.IsBackgroundRefresh(info.s))
			{
				WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
			}

			List<SocietiesInfo> invites = ClubGroupError.ConvertInvites(info.List);
			SocietiesCache.SetInviteList(invites);
			SocietiesRoom.RefreshLobbyRedDot();
			if (SocietiesDefine.IsBackgroundRefresh(info.s))
			{
				return;
			}
			SocietiesEvent.Trigger(SocietiesEventType.SetMyInviteList, invites);
		}
	}
}
