/*
 * Routes player result-statistics replies by their context string. Invite-notify lookups are
 * handled first, with their own success and failure calls, so they never reach the generic error
 * path. Other successful replies go to the friend-detail view, to the user profile when the
 * account is the player's own, or to the friend list otherwise. Any other failure ends the waiting
 * mask and shows a load-failed tip.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class ResultStatisticsComment:IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = UnityEngine.JsonUtility.FromJson<ResultStatisticsInfo>(data.ToString());
            if (info.s == "SocietiesInviteNotify")
            {
                if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
                    Lobby.SocietiesInviteNotifyFlow.SetInviter(info);
                else
                {
                    UnityEngine.Debug.LogWarning(
                        $"[ResultStatistics] 社團邀請查邀請人失敗 e={info.e} ErrString={info.ErrString}");
                    Lobby.SocietiesInviteNotifyFlow.SetInviterFailed();
                }

                return;
            }

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                switch (info.s)
                {
                     // FriendDetail passes an extra true flag that the ranking and member contexts
                     // leave out. Both put info in the result-statistics slot of
                     // FriendDetailEvent.
                     case"FriendDetail":
                        Lobby.FriendDetailEvent.Trigger(Lobby.FriendDetailEventType.FriendResultStatistics,
                            null, info, null, true);
                        break;
                     case "RankingList":
                     case "OverallRanking":
                     case "SocietiesMember":
                        Lobby.FriendDetailEvent.Trigger(Lobby.FriendDetailEventType.FriendResultStatistics,
                            null, info);
                        break;
                    default:
                    {
                        // Own-account replies update the profile and all others update the friend
                        // list. The two checks are opposites, so exactly one event fires.
                        if (info.PlayerAccount == Singleton<CacheData>.Inst.SelfInfo.Account)
                            Lobby.UserProfileEvent.Trigger(Lobby.UserProfileEventType.SetResultStatistics, null, info);
                    }
                        if (info.PlayerAccount != Singleton<CacheData>.Inst.SelfInfo.Account)
                            Lobby.FriendListEvent.Trigger(Lobby.FriendListEventType.SetResultStatistics, null, info);
                        break;
                }
            }
            else
            {
                UnityEngine.Debug.LogError($"[ResultStatistics] error e={info.e} ErrString={info.ErrString}");
                // 載入失敗退出等待遮罩
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                TipEvent.Trigger(TipEventType.Fade, Lobby.AcademyText.LoadFailed);
            }
        }
    }

    [System.Serializable]
    public class ResultStatisticsInfo
    {
        /// <summary>
        /// s is the requesting context used for routing. e must be 0 and ErrString empty for the
        /// reply to count as a success.
        /// </summary>
        public int e;
        public string s;
        public string PlayerAccount;
        public string PlayerNickname;
        public int PlayerIcon;
        public int Wins;
        public int TotalGames;
        public int HighestWinStreak;
        public int MostUseCharacterID;
        public string RankType;
        public int RankScore;
        public int HaveSkillCount;
        public string ErrString = "";
    }
}
