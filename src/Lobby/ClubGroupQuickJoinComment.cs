/*
 * Handles a quick-join reply: on success it enters the joined club, shows a localized toast with
 * the club name and raises JoinSuccess.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
	public class ClubGroupQuickJoinComment : IPacketHandler
	{
		private const string LocKeyJoined = "776";
		private const string LocKeyNoTarget = "746";

		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupQuickJoinInfo>(data.ToString());
			if (info == null)
			{
				return;
			}

			// ClubGroupError.NotFound is caught before Handle so it shows the no-target tip
			// instead of a PacketError, and it must end the waiting indicator itself because
			// Handle is skipped.
			if (info.e == ClubGroupError.NotFound)
			{
				WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
				TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyNoTarget));
				return;
			}

			if (ClubGroupError.Handle(info, ClubGroupPacket.QuickJoin))
			{
				return;
			}

			ClubRoomEnter.Enter(info.ClubID);

			string toast = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyJoined);
			if (!string.IsNullOrEmpty(toast))
			{
				// The name is inserted only when the text has a {0} placeholder; text without one
				// is shown as it is.
				if (toast.Contains("{0}"))
				{
					toast = string.Format(toast, info.Name);
				}
				TipEvent.Trigger(TipEventType.Fade, toast);
			}
			SocietiesEvent.Trigger(SocietiesEventType.JoinSuccess, null, null, null, null, null, null, null, null, info.ClubID);
		}
	}
}
