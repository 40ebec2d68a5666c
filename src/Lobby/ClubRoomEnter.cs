/*
 * Records the joined club in CacheData, clears the invite cache and asks ClientSend to open the
 * club room; IDs of zero or less are ignored.
 */
using Utility;
using Utility.Singleton;

namespace Lobby
{
	internal static class ClubRoomEnter
	{
		public static void Enter(long clubID)
		{
			if (clubID <= 0)
			{
				return;
			}

			Singleton<CacheData>.Inst.MyClubID = clubID;
			if (Singleton<CacheData>.Inst.SelfInfo != null)
			{
				Singleton<CacheData>.Inst.SelfInfo.ClubID = clubID;
			}
			SocietiesCache.ClearInviteList();
			Singleton<ClientSend>.Inst.ClubRoomObs(clubID);
		}
	}
}
