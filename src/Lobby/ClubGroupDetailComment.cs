/*
 * Handles a club detail reply for two kinds of caller. When SocietiesInviteNotifyFlow is waiting
 * on that club, the detail goes to the invite flow and failures are dropped without any error UI.
 * Otherwise the reply goes through the usual error handling and raises ShowDetail.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupDetailComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupDetailInfo>(data.ToString());
			if (info == null)
			{
				return;
			}

			// The top-level ClubID is used when positive, then the nested Info.ClubID, then 0.
			long targetClubID = info.ClubID > 0 ? info.ClubID : info.Info?.ClubID ?? 0;
			if (SocietiesInviteNotifyFlow.IsWaitingDetail(targetClubID))
			{
				if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString) || info.Info == null)
				{
					return;
				}
				SocietiesInfo inviteNotifyClub = info.Info.ToSocietiesInfo();
				inviteNotifyClub.Intro = info.Intro;
				SocietiesInviteNotifyFlow.SetClub(inviteNotifyClub);
				return;
			}

			if (ClubGroupError.Handle(info, ClubGroupPacket.Detail))
			{
				return;
			}

			if (info.Info == null)
			{
				return;
			}

			SocietiesInfo society = info.Info.ToSocietiesInfo();
			society.Intro = info.Intro;
			SocietiesEvent.Trigger(SocietiesEventType.ShowDetail, null, society, null, null, null, null, null, null, 0, 0, "", 0, false, false, 0, null, ClubGroupPacket.Detail);
		}
	}
}
