/*
 * Handles the guild rank leaderboard reply. On success, the ranking view is built. In its
 * callback, waiting ends, the leaderboard is shown with the whole reply, and the current-rank
 * panel is hidden. On failure, the error is logged, waiting ends, and an OK message box with
 * localized text "7009" is shown without being awaited by Process.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 公會排位排行榜（group.rank.sortlist）
    /// </summary>
    public class GroupRankSortListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            GroupRankSortListInfo info = JsonUtility.FromJson<GroupRankSortListInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Singleton<LobbyCreate>.Inst.CloneRanking(() =>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    // The reply goes in the fourth positional slot, after three null placeholders.
                    Lobby.RankingListEvent.Trigger(Lobby.RankingListEventType.ShowCanvas, null, null, null, info);
                    Lobby.CurrentRankEvent.Trigger(Lobby.CurrentRankEventType.HideCurrentRank);
                });
            }
            else
            {
                Debug.LogError($"[Ranking] groupRank|sortList e:{info.e} ErrString:{info.ErrString}");
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                // Forget lets Process return while the message box stays open.
                KickMessage().Forget();
            }
        }

        /// <summary>
        /// 載入排行榜失敗時跳出提示（csv - 7009）
        /// </summary>
        async UniTaskVoid KickMessage()
        {
            string str = MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(LangSortListFail);
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", str);
        }

        private const string LangSortListFail = "7009";
    }

    [Serializable]
    public class GroupRankSortListInfo
    {
        public int e;
        public string s;

        public int SeasonID;
        public List<GroupRankSortList> List;
        /// <summary>
        /// My is a single entry kept apart from List.
        /// </summary>
        public GroupRankSortList My;
        public string ErrString = "";
    }

    [Serializable]
    public class GroupRankSortList
    {
        public int SortID;
        public string Account;
        public string Nickname;
        public int Icon;
        public int RankScore;
    }
}
