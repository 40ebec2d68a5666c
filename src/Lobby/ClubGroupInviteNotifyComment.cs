/*
 * Handles a pushed club invite: it calls SocietiesRefresh.InviteList with "Notify" and starts
 * SocietiesInviteNotifyFlow for the inviting club, and a nonzero e drops it.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupInviteNotifyComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupInviteNotifyInfo>(data.ToString());
			if (info == null)
			{
				return;
			}

			if (info.e != 0)
			{
				// 通知失敗略過。
				return;
			}

			SocietiesRefresh.InviteList("Notify");
			SocietiesInviteNotifyFlow.Begin(info.ClubID, info.InviterID, info.InviterAccount);
		}
	}
}
