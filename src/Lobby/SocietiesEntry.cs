/*
 * Routes the lobby into the club feature: a positive cached club ID opens the club info screen,
 * and any other value opens the create-or-join screen. Both paths start the club music and fire
 * their open event once the screen has been cloned.
 */
using Utility;
using Utility.Singleton;

namespace Lobby {
    public static class SocietiesEntry {

        public static void Open() {
            long clubID = SocietiesDefine.MyClubID;
            if (clubID > 0) {
                OpenInfo(clubID);
                return;
            }
            OpenInit();
        }

        public static void OpenInfo(long clubID) {
            SocietiesBgm.Play();
            if (clubID > 0) {
                // A zero or negative ID leaves the cached club ID as it was.
                Singleton<CacheData>.Inst.MyClubID = clubID;
            }
            SocietiesNotifyRedDot.Clear();
            SocietiesRoom.RefreshLobbyRedDot();
            // The open event and the prize flow run in the clone callback, so they start only
            // after the info screen exists.
            Singleton<LobbyCreate>.Inst.CloneSocietiesInfo(delegate {
                SocietiesEvent.Trigger(SocietiesEventType.OpenInfo);
                SocietiesEntryPrize.Run();
            });
        }

        public static void OpenInit() {
            SocietiesBgm.Play();
            Singleton<LobbyCreate>.Inst.CloneSocietiesInit(delegate {
                SocietiesEvent.Trigger(SocietiesEventType.OpenInit);
            });
        }

    }
}
