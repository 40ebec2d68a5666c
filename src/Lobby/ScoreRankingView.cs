/*
 * Turns a server score-ranking response into display entries and splits them. Ranks 1–3 go to a
 * podium, every other entry goes to a scrolling list, and the player's own entry goes to a
 * separate row. Initialize must run first; it looks up the child objects by name through rootCache
 * and sets up the scroller and podium. Show and Hide switch visibility through a CanvasGroup
 * instead of deactivating the object. SelfRanking keeps the player's resolved rank so a caller can
 * pass it to ScrollToSelf.
 */
using Utility.Other;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Extensions;
using Utility.Singleton;

namespace Lobby
{
    public class ScoreRankingView : MonoBehaviour
    {
        private ScoreRankingLoopScroll _scroll;
        private ScoreRankingItemActor _selfItem;
        private GameObject _noData;
        private OverallRankingPodium _podium;
        private CanvasGroup _canvasGroup;
        private readonly List<OverallRankItemInfo> _listItems = new List<OverallRankItemInfo>();

        public int SelfRanking { get; private set; }

        public void Initialize(Dictionary<string, GameObject> rootCache)
        {
            _canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            _scroll = rootCache.Select(transform, "ScoreLoopScroll").GetOrAddComponent<ScoreRankingLoopScroll>();
            _scroll.Initialize();

            _selfItem = rootCache.Select(transform, "SelfScoreRankingItem").GetOrAddComponent<ScoreRankingItemActor>();

            _noData = rootCache.Select(transform, "txt_NoData_Score");
            _noData.SetActive(false);

            _podium = rootCache.Select(transform, "ScorePodium").GetOrAddComponent<OverallRankingPodium>();
            // The icon flag is set before the podium's Initialize runs.
            _podium.UseAccountScoreIcon = true;
            _podium.Initialize();
        }

        public void SetData(ScoreRankSortListInfo info)
        {
            // A null response, a null list and an empty list are all handled the same way: the
            // no-data text shows, and the podium, list and self row are cleared, which resets
            // SelfRanking to 0.
            if (info == null || info.List == null || info.List.Count == 0)
            {
                _noData.SetActive(true);
                _listItems.Clear();
                _scroll.SetData(new List<OverallRankItemInfo>());
                _podium.SetData(null);
                SetSelfItem(null);
                return;
            }

            _noData.SetActive(false);
            List<OverallRankItemInfo> allItems = new List<OverallRankItemInfo>(info.List.Count);
            foreach (ScoreRankSortList wsData in info.List)
            {
                // The rank icon comes from the score table by total score. If no row matches, it
                // is an empty string.
                ScoreClass mydata = ScoreTable.Inst.FindDataByScore(wsData.TotalScore);
                allItems.Add(new OverallRankItemInfo
                {
                    Ranking = wsData.SortID,
                    Account = wsData.Account,
                    NickName = wsData.Nickname,
                    Icon = wsData.Icon,
                    Score = wsData.TotalScore,
                    RankIcon = mydata != null ? mydata.SCORE_ICON : string.Empty,
                    GuildName = wsData.GuildName,
                    CharacterID = 0
                });
            }

            List<OverallRankItemInfo> podiumItems = new List<OverallRankItemInfo>(3);
            _listItems.Clear();
            foreach (OverallRankItemInfo item in allItems)
            {
                // Example: SortIDs 1,2,3,4,5 give three podium entries and a list of two, where
                // list index 0 is rank 4. Rankings of 0 or below also land in the list.
                if (item.Ranking >= 1 && item.Ranking <= 3)
                    podiumItems.Add(item);
                else
                    _listItems.Add(item);
            }

            _podium.SetData(podiumItems);
            // The scroller gets a copy, so clearing _listItems on the next call does not change
            // the scroller's data behind its back.
            _scroll.SetData(new List<OverallRankItemInfo>(_listItems));

            OverallRankItemInfo selfInfo = null;
            if (info.My != null)
            {
                ScoreClass mydata = ScoreTable.Inst.FindDataByScore(info.My.TotalScore);
                selfInfo = new OverallRankItemInfo
                {
                    Ranking = OverallRankingFormat.ResolveSelfRanking(info.My.SortID, info.My.Account, allItems),
                    Account = info.My.Account,
                    NickName = info.My.Nickname,
                    Icon = info.My.Icon,
                    Score = info.My.TotalScore,
                    RankIcon = mydata != null ? mydata.SCORE_ICON : string.Empty,
                    GuildName = info.My.GuildName
                };
            }

            SetSelfItem(selfInfo);
        }

        public void ScrollToSelf(int ranking)
        {
            // Only list entries are searched, so ranks 1–3 and rank 0 never scroll. Example: list
            // ranks 4,5,6 and ranking 5 give index 1.
            int index = _listItems.FindIndex(item => item.Ranking == ranking);
            if (ranking <= 0 || index < 0)
                return;

            _scroll.ScrollToIndex(index);
        }

        public void Show()
        {
            _canvasGroup.alpha = 1f;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        }

        public void Hide()
        {
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
            // Hide empties the scroller but keeps _listItems. After Show, the list stays empty
            // until SetData is called again, and ScrollToSelf then does nothing because
            // ScrollToIndex rejects every index on the empty list.
            _scroll.SetData(new List<OverallRankItemInfo>());
        }

        private void SetSelfItem(OverallRankItemInfo selfInfo)
        {
            // Without a self entry, SelfRanking is 0, which ScrollToSelf ignores.
            SelfRanking = selfInfo != null ? selfInfo.Ranking : 0;
            if (selfInfo != null)
            {
                _selfItem.gameObject.SetActive(true);
                _selfItem.ConfigureCell(selfInfo, selfInfo.Ranking);
            }
            else
            {
                _selfItem.gameObject.SetActive(false);
            }
        }
    }
}
