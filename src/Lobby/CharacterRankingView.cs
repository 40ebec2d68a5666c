/*
 * Shows a per-character leaderboard. A horizontal strip of character targets picks which
 * character's ranking to request. SetData splits the returned list so ranks 1 to 3 go to the
 * podium and every other entry goes to the scrolling list, with the caller's own entry shown in a
 * separate row. Initialize must run before any other method, because every other method uses the
 * child components it resolves from rootCache. Requests go out through OnRequestRanking when a
 * handler is set, and straight to the server otherwise.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using UnityEngine;

namespace Lobby
{
    public class CharacterRankingView : MonoBehaviour
    {
        private CharacterListRankingLoopScroll _rankScroll;
        private CharacterTargetRankingLoopScroll _targetScroll;
        private CharacterRankingItemActor _selfItem;
        private GameObject _noData;
        private OverallRankingPodium _podium;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Entries below the podium, in the order handed to the list scroll, so ScrollToSelf can
        /// turn a ranking into a scroll index.
        /// </summary>
        private readonly List<OverallRankItemInfo> _listItems = new List<OverallRankItemInfo>();

        public Action<int> OnRequestRanking;

        /// <summary>
        /// Rank of the caller's own entry from the latest SetData, or 0 when there is none.
        /// </summary>
        public int SelfRanking { get; private set; }

        public void Initialize(Dictionary<string, GameObject> rootCache)
        {
            _canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();

            _rankScroll = Utility.Other.Utilities.Select(rootCache, transform, "CharacterListLoopScroll")
                .GetOrAddComponent<CharacterListRankingLoopScroll>();
            _rankScroll.Initialize();

            _targetScroll = Utility.Other.Utilities.Select(rootCache, transform, "CharacterTargetLoopScroll")
                .GetOrAddComponent<CharacterTargetRankingLoopScroll>();
            _targetScroll.Initialize();
            // A tab click in the strip both highlights the tab and issues the ranking request.
            _targetScroll.OnCharacterSelected = OnCharacterTabSelected;

            _selfItem = Utility.Other.Utilities.Select(rootCache, transform, "SelfCharacterRankingItem")
                .GetOrAddComponent<CharacterRankingItemActor>();
            _noData = Utility.Other.Utilities.Select(rootCache, transform, "txt_NoData_Character");
            _noData.SetActive(false);

            _podium = Utility.Other.Utilities.Select(rootCache, transform, "CharacterPodium")
                .GetOrAddComponent<OverallRankingPodium>();
            // Character rankings show the score icon carried on each entry, looked up from
            // ScoreTable in SetData, instead of the account score icon.
            _podium.UseAccountScoreIcon = false;
            _podium.Initialize();
        }

        public void SetupCharacterTabs()
        {
            _targetScroll.SetCharactersFromTable();
        }

        public int GetSelectedCharacterID()
        {
            // -1 means nothing can be requested; the strip also reports -1 when it holds no
            // characters.
            if (_targetScroll == null) return -1;
            return _targetScroll.SelectedID;
        }

        public void RequestSelectedCharacter()
        {
            int characterID = GetSelectedCharacterID();
            if (characterID < 0) return;
            OnCharacterTabSelected(characterID);
        }

        public void SetData(CharacterRankSortListInfo info)
        {
            // An empty or missing list clears every part of the view, including the self row, so
            // nothing from an earlier character stays on screen.
            if (info.List == null || info.List.Count == 0)
            {
                _noData.SetActive(true);
                _listItems.Clear();
                _rankScroll.SetData(new List<OverallRankItemInfo>());
                _podium.SetData(null);
                SetSelfItem(null);
                return;
            }

            _noData.SetActive(false);

            List<OverallRankItemInfo> all = new List<OverallRankItemInfo>(info.List.Count);
            foreach (CharacterRankSortList item in info.List)
            {
                // RankIcon is left empty when no score band matches the score.
                ScoreClass scoreData = ScoreTable.Inst.FindDataByScore(item.CharacterScore);
                all.Add(new OverallRankItemInfo
                {
                    Ranking = item.SortID,
                    Account = item.Account,
                    NickName = item.Nickname,
                    Icon = item.Icon,
                    Score = item.CharacterScore,
                    RankIcon = scoreData != null ? scoreData.SCORE_ICON : string.Empty,
                    GuildName = item.GuildName,
                    CharacterID = item.CharacterID
                });
            }

            List<OverallRankItemInfo> topCards = new List<OverallRankItemInfo>(3);
            _listItems.Clear();
            foreach (OverallRankItemInfo item in all)
            {
                // Entries are sorted by the server's rank, not by their position in the list. An
                // entry with Ranking 2 goes to the podium even if it arrives last, and one with
                // Ranking 0 stays in the list.
                if (item.Ranking >= 1 && item.Ranking <= 3)
                    topCards.Add(item);
                else
                    _listItems.Add(item);
            }

            _podium.SetData(topCards);
            // A copy is handed over so the scroll and _listItems do not share one list.
            _rankScroll.SetData(new List<OverallRankItemInfo>(_listItems));

            OverallRankItemInfo selfInfo = null;
            if (info.My != null)
            {
                ScoreClass scoreData = ScoreTable.Inst.FindDataByScore(info.My.CharacterScore);
                // When My.SortID is not positive, the rank is looked up by account in the full
                // list, podium entries included.
                selfInfo = new OverallRankItemInfo
                {
                    Ranking = OverallRankingFormat.ResolveSelfRanking(info.My.SortID, info.My.Account, all),
                    Account = info.My.Account,
                    NickName = info.My.Nickname,
                    Icon = info.My.Icon,
                    Score = info.My.CharacterScore,
                    RankIcon = scoreData != null ? scoreData.SCORE_ICON : string.Empty,
                    GuildName = info.My.GuildName,
                    CharacterID = info.My.CharacterID
                };
            }
            // Passing null here hides the self row and resets SelfRanking to 0.
            SetSelfItem(selfInfo);
        }

        public void ScrollToSelf(int ranking)
        {
            // The index is into _listItems, so ranks 1 to 3 (on the podium) and ranks not in the
            // list leave the scroll where it is. For example, with list ranks 4, 5, 6, ranking 5
            // gives index 1.
            int index = _listItems.FindIndex(item => item.Ranking == ranking);
            if (ranking <= 0 || index < 0) return;
            _rankScroll.ScrollToIndex(index);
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
            // Hiding empties the scroll but keeps _listItems, so ScrollToSelf still resolves after
            // Show until the next SetData.
            _rankScroll.SetData(new List<OverallRankItemInfo>());
        }

        private void OnCharacterTabSelected(int characterID)
        {
            _targetScroll.SetSelected(characterID);
            if (OnRequestRanking != null)
                OnRequestRanking(characterID);
            else
            {
                // With no handler set, this view shows the waiting indicator and sends the request
                // itself.
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                ClientSend.Inst.CharacterScoreRankSortList(characterID);
            }
        }

        private void SetSelfItem(OverallRankItemInfo selfInfo)
        {
            SelfRanking = selfInfo != null ? selfInfo.Ranking : 0;
            if (selfInfo != null)
            {
                _selfItem.gameObject.SetActive(true);
                _selfItem.ConfigureCell(selfInfo, selfInfo.Ranking);
            }
            else
                _selfItem.gameObject.SetActive(false);
        }
    }
}
