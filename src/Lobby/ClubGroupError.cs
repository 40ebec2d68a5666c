/*
 * Shared helpers for the club packet handlers. Handle is the common gate that ends the waiting
 * indicator and reports failures, and the Convert methods map server item lists to SocietiesInfo
 * for the UI.
 */
using System.Collections.Generic;
using Utility;

namespace Lobby
{
	public static class ClubGroupError
	{
		public const int NotFound = 420102;

		/// <summary>
		/// Returns true when the caller should stop: on a null reply, or on a nonzero e or a
		/// non-empty ErrString, which also raises PacketError tagged with the source packet.
		/// EndWaiting fires first in every case, success included.
		/// </summary>
		public static bool Handle(ClubGroupResponseBase info, ClubGroupPacket source = ClubGroupPacket.Unknown)
		{
			WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);

			if (info == null)
			{
				return true;
			}

			if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
			{
				return false;
			}

			SocietiesEvent.Trigger(SocietiesEventType.PacketError, null, null, null, null, null, null, null, null, 0, info.e, info.ErrString, 0, false, false, 0, null, source);
			return true;
		}

		/// <summary>
		/// Each converter returns an empty list for null input and skips null entries, so callers
		/// always get a non-null list.
		/// </summary>
		public static List<SocietiesInfo> Convert(List<ClubListInfo> list)
		{
			List<SocietiesInfo> result = new List<SocietiesInfo>();
			if (list == null)
			{
				return result;
			}

			for (int i = 0; i < list.Count; i++)
			{
				if (list[i] != null)
				{
					result.Add(list[i].ToSocietiesInfo());
				}
			}
			return result;
		}

		public static List<SocietiesInfo> ConvertApplies(List<ClubApplyItemInfo> list)
		{
			List<SocietiesInfo> result = new List<SocietiesInfo>();
			if (list == null)
			{
				return result;
			}

			for (int i = 0; i < list.Count; i++)
			{
				if (list[i] != null)
				{
					result.Add(list[i].ToMyApplyInfo());
				}
			}
			return result;
		}

		public static List<SocietiesInfo> ConvertInvites(List<ClubInviteItemInfo> list)
		{
			List<SocietiesInfo> result = new List<SocietiesInfo>();
			if (list == null)
			{
				return result;
			}

			for (int i = 0; i < list.Count; i++)
			{
				if (list[i] != null)
				{
					result.Add(list[i].ToMyInviteInfo());
				}
			}
			return result;
		}
	}
}
