/*
 * Handles score-rank statistics replies. Errors are only logged. FriendDetail replies go to the
 * friend-detail view in its score-rank slot, and every other context goes to the score-rank
 * statistics view.
 */
using Newtonsoft.Json.Linq;
using Utility;

namespace Utility
{
    public class ScoreRankStatisticsComment:IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = UnityEngine.JsonUtility.FromJson<ScoreRankStatisticsInfo>(data.ToString());
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                UnityEngine.Debug.LogError($"[ScoreRankStatistics] error e={info.e} ErrString={info.ErrString}");
                return;
            }
            // FriendDetailEvent takes result statistics in its second data slot and score-rank
            // statistics in its third, so info sits after two nulls here.
            if (info.s == "FriendDetail")
                Lobby.FriendDetailEvent.Trigger(Lobby.FriendDetailEventType.FriendScoreRankStatistics,
                    null, null, info, true);
            else
                Lobby.ScoreRankStatisticsEvent.Trigger(Lobby.ScoreRankStatisticsEventType.SetStatistics, info);
        }
    }

    [System.Serializable]
    public class ScoreRankStatisticsInfo
    {
        public int e;
        public string s;
        public string PlayerAccount;
        public int PlayerID;
        public string PlayerNickname;
        public int PlayerIcon;
        /// <summary>
        /// One entry per card room type, each with its own win, game, streak and score figures.
        /// </summary>
        public ScoreRankStatisticsItem[] Statistics;
        public string ErrString = "";
    }

    [System.Serializable]
    public class ScoreRankStatisticsItem
    {
        public int CardRoomType;
        public int Wins;
        public int TotalGames;
        public int HighestWinStreak;
        public int Score;
        public int ScoreMax;
    }
}
