/*
 * Handles the reply to accepting or declining a club invite. It first works out which club and
 * choice the reply refers to, preferring the pending reply held in SocietiesCache, then clears
 * that record. Error codes with a known tip show it and drop the invite locally, and other errors
 * go to ClubGroupError.Handle. A successful join enters the club; any other success removes the
 * invite and raises InviteReplyDone.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
	public class ClubGroupInviteReplyComment : IPacketHandler
	{
		private const string LocKeyExpired = "843";
		private const string LocKeyAlreadyJoined = "844";
		private const string LocKeyClubFull = "845";
		private const string LocKeyJoined = "841";
		private const string LocKeyDeclined = "842";
		private const int ErrorAlreadyJoined = 420105;
		private const int ErrorMemberFull = 420106;
		private const int ErrorInviteMissing = 420207;

		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupInviteReplyInfo>(data.ToString());
			if (info == null)
			{
				return;
			}

			long repliedClubID = info.ClubID > 0 ? info.ClubID : SocietiesCache.PendingInviteReplyClubID;
			// The cached choice applies only when the cached club matches: with pending club 12, a
			// reply ClubID of 0 resolves to 12 and uses the cached Accept, while a reply ClubID of
			// 15 uses info.Accept.
			bool repliedAccept = SocietiesCache.PendingInviteReplyClubID == repliedClubID ? SocietiesCache.PendingInviteReplyAccept : info.Accept;
			// Cleared before any branch, so a later reply, failed or not, cannot reuse this
			// pending record.
			SocietiesCache.ClearPendingInviteReply();

			if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
			{
				WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
				if (!ShowInviteError(info.e))
				{
					ClubGroupError.Handle(info, ClubGroupPacket.InviteReply);
				}
				else
				{
					RemoveInviteAndRefreshRedDot(repliedClubID);
					SocietiesEvent.Trigger(SocietiesEventType.InviteReplyDone, null, null, null, null, null, null, null, null, repliedClubID);
				}
				return;
			}

			WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
			if (info.Joined)
			{
				string toast = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyJoined);
				if (!string.IsNullOrEmpty(toast))
				{
					string clubName = SocietiesCache.FindInviteClubName(repliedClubID);
					if (toast.Contains("{0}"))
					{
						toast = string.Format(toast, clubName ?? string.Empty);
					}
					TipEvent.Trigger(TipEventType.Fade, toast);
				}
				SocietiesCache.ClearInviteList();
				ClubRoomEnter.Enter(repliedClubID);
				SocietiesEvent.Trigger(SocietiesEventType.JoinSuccess, null, null, null, null, null, null, null, null, repliedClubID);
			}
			else
			{
				// The declined tip appears only for a refusal; an accepted reply that did not join
				// just removes the invite without a tip.
				if (!repliedAccept)
				{
					TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyDeclined));
				}
				RemoveInviteAndRefreshRedDot(repliedClubID);
				SocietiesEvent.Trigger(SocietiesEventType.InviteReplyDone, null, null, null, null, null, null, null, null, repliedClubID);
			}
		}

		private static void RemoveInviteAndRefreshRedDot(long clubID)
		{
			SocietiesCache.RemoveInvite(clubID);
			SocietiesRoom.RefreshLobbyRedDot();
		}

		/// <summary>
		/// Returns true after showing a localized tip when the code has one; any other code returns
		/// false and shows nothing, leaving the generic PacketError path to the caller.
		/// </summary>
		private static bool ShowInviteError(int errorCode)
		{
			string key;
			switch (errorCode)
			{
			case ClubGroupError.NotFound:
			case ErrorInviteMissing:
				key = LocKeyExpired;
				break;
			case ErrorAlreadyJoined:
				key = LocKeyAlreadyJoined;
				break;
			case ErrorMemberFull:
				key = LocKeyClubFull;
				break;
			default:
				return false;
			}
			TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key));
			return true;
		}
	}
}
