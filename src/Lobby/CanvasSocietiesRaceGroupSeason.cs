/*
 * A non-modal popup for a club race group season, with a tab for the current season (0) and one
 * for the previous season (1). Each tab shows a point and rank summary, a list of rounds that can
 * be expanded, and a leaderboard. Open clones the canvas and fires OpenSeason, which clears all
 * caches and requests rank info for tab 0. Replies and failures arrive as season events and fill
 * per-tab and per-round caches or failure flags, and each change calls Render to rebuild the view.
 * Full round results are fetched only when a settled round is expanded, and they carry
 * SeasonPacketTag so replies with any other tag are ignored.
 */
using Utility.Singleton;

namespace Lobby
{
    public class CanvasSocietiesRaceGroupSeason : SocietiesRaceGroupPopupBase
    {
        /// <summary>
        /// Template names passed to Kit.Spawn for one round row and one leaderboard row.
        /// </summary>
        private const string TplRoundRow = "tpl_RoundRow";
        private const string TplBoardRow = "tpl_BoardRow";
        private const string ArrowClosed = "▶";
        private const string ArrowOpen = "▼";
        /// <summary>
        /// Font size used by EmptyNoteText for the summary placeholder note.
        /// </summary>
        private const int SumNoteFontSize = 32;
        /// <summary>
        /// Sent with every round result request, and required on SetRoundResult and
        /// RoundResultFailed events before they are handled.
        /// </summary>
        private const string SeasonPacketTag = "RaceGroupSeasonExpand";
        /// <summary>
        /// Values of SocietiesRaceGroupSeasonRound.State. Any other value is shown as either
        /// unregistered or not started.
        /// </summary>
        private const int RoundStateInProgress = 1;
        private const int RoundStateSettled = 2;

        private UnityEngine.UI.Text _pageTitle;
        private UnityEngine.GameObject _tabCurrentOn;
        private UnityEngine.GameObject _tabPreviousOn;
        private UnityEngine.UI.Text _tabCurrentLabel;
        private UnityEngine.UI.Text _tabPreviousLabel;
        private UnityEngine.UI.Text _sumPointLabel;
        private UnityEngine.UI.Text _sumPointValue;
        private UnityEngine.UI.Text _sumRankLabel;
        private UnityEngine.UI.Text _sumRankValue;
        /// <summary>
        /// Selected tab: 0 is the current season and 1 is the previous one. It indexes _ranks and
        /// _rankFailed and is sent, as a number and as an echo string, with the rank request.
        /// </summary>
        private int _which;
        /// <summary>
        /// Round number of the single expanded round row. 0 means no row is expanded, and
        /// SwitchWhich resets it to 0.
        /// </summary>
        private int _expandedRound;
        /// <summary>
        /// Key of the latest round result request. A RoundResultFailed event does not say which
        /// round failed, so the failure is charged to this key.
        /// </summary>
        private string _roundRequestKey;

        /// <summary>
        /// Rank info for each tab, null until that tab's reply arrives. Nothing clears it except
        /// OpenSeason.
        /// </summary>
        private readonly SocietiesRaceGroupSeasonRankInfo[] _ranks = new SocietiesRaceGroupSeasonRankInfo[2];
        /// <summary>
        /// Full round results keyed by RoundKey. The cache is kept across tab switches and cleared
        /// only when the popup is opened again.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, SocietiesRaceGroupRoundResultInfo> _roundCache = new System.Collections.Generic.Dictionary<string, SocietiesRaceGroupRoundResultInfo>();
        private readonly bool[] _rankFailed = new bool[2];
        private readonly System.Collections.Generic.HashSet<string> _roundFailed = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// True between ShowCanvas and HideCanvas. Data and failure events that arrive while it is
        /// false are dropped.
        /// </summary>
        public static bool IsOpened { get; private set; }

        public static void Open()
        {
            // Setup is left to the OpenSeason event handler, which runs once the clone is ready.
            Singleton<Utility.LobbyCreate>.Inst.CloneSocietiesRaceGroupSeason(() => SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.OpenSeason));
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
        }

        protected override bool IsModal { get { return false; } }

        /// <summary>
        /// Looks up named children and hides those this page does not use. A missing child leaves
        /// its field null, which SetText and ApplyStatic tolerate.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _pageTitle = Select("txt_SeasonTitle")?.GetComponent<UnityEngine.UI.Text>();
            Select("txt_SubTitle")?.SetActive(false);
            Select("txt_Medal")?.SetActive(false);
            Select("img_SeasonWallet")?.SetActive(false);
            _tabCurrentOn = Select("img_TabCurrentOn");
            _tabPreviousOn = Select("img_TabPreviousOn");
            _tabCurrentLabel = Select("txt_TabCurrent")?.GetComponent<UnityEngine.UI.Text>();
            _tabPreviousLabel = Select("txt_TabPrevious")?.GetComponent<UnityEngine.UI.Text>();
            _sumPointLabel = Select("txt_SumLeftLabel")?.GetComponent<UnityEngine.UI.Text>();
            _sumPointValue = Select("txt_SumLeftValue")?.GetComponent<UnityEngine.UI.Text>();
            _sumRankLabel = Select("txt_SumRightLabel")?.GetComponent<UnityEngine.UI.Text>();
            _sumRankValue = Select("txt_SumRightValue")?.GetComponent<UnityEngine.UI.Text>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_TabCurrent", () => OnClickTab(0), Utility.UI.SoundType.ButtonClick);
            BindClick("btn_TabPrevious", () => OnClickTab(1), Utility.UI.SoundType.ButtonClick);
        }

        protected override void OnSeasonEvent(SocietiesRaceGroupSeasonEvent events)
        {
            switch (events.Type)
            {
                // Clears everything left from an earlier opening so no stale season data is shown.
                // SwitchWhich(0) then renders the loading state and requests tab 0 before the
                // canvas is shown.
                case SocietiesRaceGroupSeasonEventType.OpenSeason:
                    _roundCache.Clear();
                    _ranks[0] = null;
                    _ranks[1] = null;
                    _rankFailed[0] = false;
                    _rankFailed[1] = false;
                    _roundFailed.Clear();
                    _roundRequestKey = null;
                    SwitchWhich(0);
                    ShowCanvas();
                    break;
                case SocietiesRaceGroupSeasonEventType.CloseSeason:
                    HideCanvas();
                    break;
                case SocietiesRaceGroupSeasonEventType.SetSeasonRank:
                    if (!IsOpened || events.SeasonRank == null)
                        return;

                    // The reply's s echoes the string sent in RequestSeasonRank, so "1" maps back
                    // to tab 1. A non-numeric echo is charged to the visible tab, and an index
                    // outside 0..1 is dropped.
                    int rankWhich;
                    if (!int.TryParse(events.SeasonRank.s, out rankWhich))
                        rankWhich = _which;
                    if (rankWhich < 0 || rankWhich >= _ranks.Length)
                        return;

                    _ranks[rankWhich] = events.SeasonRank;
                    _rankFailed[rankWhich] = false;
                    // Data for the hidden tab is only cached. It is drawn when the user switches
                    // to that tab.
                    if (rankWhich == _which)
                        Render(false);
                    break;
                case SocietiesRaceGroupSeasonEventType.SeasonRankFailed:
                    if (!IsOpened)
                        return;

                    int failWhich;
                    // A failure without a parseable echo is charged to the visible tab.
                    if (events.SeasonRank == null || !int.TryParse(events.SeasonRank.s, out failWhich))
                        failWhich = _which;
                    if (failWhich < 0 || failWhich >= _rankFailed.Length)
                        return;

                    _rankFailed[failWhich] = true;
                    if (failWhich == _which)
                        Render(false);
                    break;
                case SocietiesRaceGroupSeasonEventType.SetRoundResult:
                    SocietiesRaceGroupRoundResultInfo info = events.RoundResult;
                    if (!IsOpened || info == null || info.s != SeasonPacketTag)
                        return;

                    // Render runs unconditionally because the matching round may be expanded on
                    // screen. Storing the result also clears any earlier failure for that key.
                    string key = RoundKey(info.SeasonID, info.Round);
                    _roundCache[key] = info;
                    _roundFailed.Remove(key);
                    Render(false);
                    break;
                case SocietiesRaceGroupSeasonEventType.RoundResultFailed:
                    // A failure reply whose tag does not match, or one that arrives before any
                    // round request, is ignored.
                    if (IsOpened && events.RoundResult?.s == SeasonPacketTag && !string.IsNullOrEmpty(_roundRequestKey))
                    {
                        _roundFailed.Add(_roundRequestKey);
                        Render(false);
                    }
                    break;
            }
        }

        private void OnClickTab(int which)
        {
            // Clicking the active tab does nothing, so it does not trigger a refetch.
            if (which != _which)
                SwitchWhich(which);
        }

        /// <summary>
        /// Collapses any expanded round and redraws scrolled to the top from cached data or a
        /// loading note. It then always requests fresh rank data, even when the tab is cached.
        /// </summary>
        private void SwitchWhich(int which)
        {
            _which = which;
            _expandedRound = 0;
            Render(true);
            RequestSeasonRank(which);
        }

        private void RequestSeasonRank(int which)
        {
            // Clearing the flag first makes Build show the loading note instead of the retry note
            // while the request is pending.
            _rankFailed[which] = false;
            Singleton<Utility.ClientSend>.Inst.ClubRaceGroupSeasonRank(which, which.ToString());
        }

        /// <summary>
        /// Render runs before the request so the retry note is replaced by the loading note
        /// straight away.
        /// </summary>
        private void OnClickRetrySeasonRank()
        {
            int which = _which;
            _rankFailed[which] = false;
            Render(false);
            RequestSeasonRank(which);
        }

        private void RequestRoundResult(long seasonID, int round)
        {
            // Recorded before sending so that a failure event can be charged to this round.
            _roundRequestKey = RoundKey(seasonID, round);
            _roundFailed.Remove(_roundRequestKey);
            Singleton<Utility.ClientSend>.Inst.ClubRaceGroupRoundResult(seasonID, round, SeasonPacketTag);
        }

        private void OnClickRetryRoundResult(long seasonID, int round)
        {
            _roundFailed.Remove(RoundKey(seasonID, round));
            Render(false);
            RequestRoundResult(seasonID, round);
        }

        /// <summary>
        /// Adds a warning note that calls retry when clicked. If Kit returns no note, SetClick
        /// receives a null object.
        /// </summary>
        private void AddLoadFailedNote(System.Action retry)
        {
            // 실패 표시 누르면 재시도. 알림 행은 히트 영역이라 버튼 대용
            var txt = Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonLoadFailed.Get(), SocietiesRaceGroupUiKit.ColorWarn);
            SocietiesRaceGroupUiKit.SetClick(txt != null ? txt.gameObject : null, null, retry);
        }

        /// <summary>
        /// Toggles the row. Clicking the expanded round collapses it, and clicking any other round
        /// expands that one and collapses the previous one. Render runs first so a loading note
        /// shows while the request is pending.
        /// </summary>
        private void OnClickRound(long seasonID, int round, bool settled)
        {
            if (_expandedRound == round)
            {
                _expandedRound = 0;
                Render(false);
                return;
            }

            _expandedRound = round;
            Render(false);

            // 정산 회차 최초 펼칠 때만 요청, 재펼침 시 캐시 재사용
            if (settled && !_roundCache.ContainsKey(RoundKey(seasonID, round)))
                RequestRoundResult(seasonID, round);
        }

        /// <summary>
        /// Header texts are set directly, while the scroll content is rebuilt by Redraw through
        /// Build.
        /// </summary>
        private void Render(bool scrollToTop)
        {
            ApplyStatic();
            Redraw(Build, scrollToTop);
        }

        private void ApplyStatic()
        {
            // Labels depend on the tab. The summary counts as played when a point total or rank
            // exists; for example, 120 points with rank 0 shows the points and EmptyValue for the
            // rank.
            bool current = _which == 0;
            SetText(_pageTitle, SocietiesRaceGroupSeasonDefine.SeasonPageTitle.Get());
            SocietiesRaceGroupUiKit.FitOneLine(_pageTitle);
            SetText(_tabCurrentLabel, SocietiesRaceGroupSeasonDefine.SeasonTabCurrent.Get());
            SetText(_tabPreviousLabel, SocietiesRaceGroupSeasonDefine.SeasonTabPrevious.Get());
            if (_tabCurrentOn != null) _tabCurrentOn.SetActive(current);
            if (_tabPreviousOn != null) _tabPreviousOn.SetActive(!current);
            SetText(_sumPointLabel, current ? SocietiesRaceGroupSeasonDefine.SeasonSumPoint.Get() : SocietiesRaceGroupSeasonDefine.SeasonSumPrevPoint.Get());
            SetText(_sumRankLabel, current ? SocietiesRaceGroupSeasonDefine.SeasonSumRank.Get() : SocietiesRaceGroupSeasonDefine.SeasonSumPrevRank.Get());

            SocietiesRaceGroupSeasonRankInfo info = _ranks[_which];
            bool played = info != null && (info.TotalPoint > 0 || info.SeasonRank > 0);
            // When nothing is played, including while info is still null, both summary values show
            // the same placeholder. That is the muted note from SummaryEmptyNote if it returns
            // one, and EmptyValue otherwise.
            var note = SocietiesRaceGroupSeasonDefine.SummaryEmptyNote(info, !current);
            string emptyText = note.HasValue ? EmptyNoteText(note.Value.Get()) : SocietiesRaceGroupSeasonDefine.EmptyValue.Get();
            SetText(_sumPointValue, played ? SocietiesRaceGroupSeasonDefine.PointFormat.Format(info.TotalPoint) : emptyText);
            SetText(_sumRankValue, played && info.SeasonRank > 0 ? SocietiesRaceGroupSeasonDefine.RankFormat.Format(info.SeasonRank) : (played ? SocietiesRaceGroupSeasonDefine.EmptyValue.Get() : emptyText));
        }

        private static string EmptyNoteText(string note)
        {
            // Wraps the note in Unity rich-text size and color tags. The color is written as six
            // hex digits, without alpha.
            return string.Format("<size={0}><color=#{1}>{2}</color></size>", SumNoteFontSize, UnityEngine.ColorUtility.ToHtmlStringRGB(SocietiesRaceGroupUiKit.ColorMuted), note);
        }

        /// <summary>
        /// Without rank info it shows a loading or retry note. If both rounds and board are empty,
        /// a single empty note replaces both sections.
        /// </summary>
        private void Build()
        {
            SocietiesRaceGroupSeasonRankInfo info = _ranks[_which];
            if (info == null)
            {
                if (_rankFailed[_which])
                    AddLoadFailedNote(OnClickRetrySeasonRank);
                else
                    Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonLoading.Get());
                return;
            }

            if ((info.Rounds == null || info.Rounds.Count == 0) && (info.Board == null || info.Board.Count == 0))
            {
                Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonEmpty.Get());
                return;
            }

            BuildRounds(info);
            BuildBoard(info);
        }

        private void BuildRounds(SocietiesRaceGroupSeasonRankInfo info)
        {
            Kit.AddHeader(SocietiesRaceGroupSeasonDefine.SeasonRoundsHead.Get());
            // The header is still added when Rounds is null, so a season with only a board shows
            // an empty rounds section.
            if (info.Rounds == null) return;

            for (int i = 0; i < info.Rounds.Count; i++)
            {
                SocietiesRaceGroupSeasonRound r = info.Rounds[i];
                if (r == null) continue;
                UnityEngine.GameObject go = Kit.Spawn(TplRoundRow);
                if (go == null) continue;

                bool settled = r.State == RoundStateSettled;
                bool expanded = _expandedRound == r.Round;
                // Per-iteration copies, so that each row's click lambda captures its own season,
                // round and settled state.
                long seasonID = info.SeasonID;
                int round = r.Round;

                // 회차 상태 라벨
                string rank;
                bool unregistered = false;
                // Checks run in order: a settled result, then in progress, then unregistered for a
                // past round, and finally not started.
                if (settled)
                {
                    rank = SocietiesRaceGroupSeasonDefine.RankText(r.Rank, r.IsAbsent);
                }
                else if (r.State == RoundStateInProgress)
                {
                    rank = SocietiesRaceGroupSeasonDefine.RoundStateInProgress.Get();
                }
                else if (SocietiesRaceGroupSeasonDefine.IsPastUnregistered(info.Rounds, i, _which == 1))
                {
                    // 미등록
                    unregistered = true;
                    rank = SocietiesRaceGroupDefine.PhaseUnregistered.Get();
                }
                else
                {
                    rank = SocietiesRaceGroupSeasonDefine.RoundStateNotStarted.Get();
                }

                // 미정산은 회색 톤, 점수 비움
                SocietiesRaceGroupUiKit.SetTint(go, settled ? SocietiesRaceGroupUiKit.TintNormal : SocietiesRaceGroupUiKit.TintPending);
                SocietiesRaceGroupUiKit.SetText(go, "t_RoundNo", "R" + r.Round);
                SocietiesRaceGroupUiKit.SetText(go, "t_RoundRank", rank);
                // A settled round where the player was absent shows 0 points whatever r.Point
                // holds.
                SocietiesRaceGroupUiKit.SetText(go, "t_RoundPoint", settled ? SocietiesRaceGroupSeasonDefine.PointFormat.Format(r.IsAbsent ? 0 : r.Point) : SocietiesRaceGroupSeasonDefine.EmptyValue.Get());
                SocietiesRaceGroupUiKit.SetText(go, "t_RoundArrow", expanded ? ArrowOpen : ArrowClosed);
                SocietiesRaceGroupUiKit.SetClick(go, "t_RoundHead", () => OnClickRound(seasonID, round, settled));

                if (!expanded) continue;

                // 펼침 영역
                UnityEngine.Transform detail = SocietiesRaceGroupUiKit.Find(go, "t_RoundDetail");
                if (detail == null) continue;
                // The detail area is made a temporary parent so that the notes and rows built
                // below go inside this row. Every PushParent is matched by the PopParent after the
                // branch.
                detail.gameObject.SetActive(true);
                Kit.PushParent(detail);
                if (settled)
                {
                    BuildExpanded(seasonID, r);
                }
                else
                {
                    Kit.AddNote(unregistered ? SocietiesRaceGroupSeasonDefine.SeasonRoundUnregisteredNote.Get() : SocietiesRaceGroupSeasonDefine.SeasonRoundNotSettledNote.Get());
                }
                Kit.PopParent();
            }
        }

        /// <summary>
        /// Shows the player's own distance and points unless they were absent, joined with an
        /// ideographic space and a dot. Below that come the cached full results, a retry note or a
        /// loading note.
        /// </summary>
        private void BuildExpanded(long seasonID, SocietiesRaceGroupSeasonRound brief)
        {
            int round = brief.Round;
            if (!brief.IsAbsent)
                Kit.AddNote(SocietiesRaceGroupDefine.MyRoundMHead.Get() + "\u3000" + SocietiesRaceGroupDefine.Meters(brief.RoundM) + "・" + SocietiesRaceGroupSeasonDefine.PointFormat.Format(brief.Point));

            SocietiesRaceGroupRoundResultInfo full;
            if (_roundCache.TryGetValue(RoundKey(seasonID, round), out full))
            {
                // The last argument is whether the brief round state is settled.
                CanvasSocietiesRaceGroupRound.BuildResultRows(Kit, full, true, brief.State == RoundStateSettled);
            }
            else if (_roundFailed.Contains(RoundKey(seasonID, round)))
            {
                AddLoadFailedNote(() => OnClickRetryRoundResult(seasonID, round));
            }
            else
            {
                Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonLoading.Get());
            }
        }

        /// <summary>
        /// rowCount counts only rows that were actually spawned. A board of three entries with one
        /// null gives 2 rows, and if none are spawned the empty note is added.
        /// </summary>
        private void BuildBoard(SocietiesRaceGroupSeasonRankInfo info)
        {
            Kit.AddHeader(SocietiesRaceGroupSeasonDefine.SeasonBoardHead.Get());
            var rows = info.Board;
            int rowCount = 0;
            int len = rows != null ? rows.Count : 0;
            for (int i = 0; i < len; i++)
            {
                SocietiesRaceGroupBoardRow row = rows[i];
                if (row == null) continue;
                UnityEngine.GameObject go = Kit.Spawn(TplBoardRow);
                if (go == null) continue;
                rowCount++;

                // 본인 강조, 순위/닉네임/총점
                SocietiesRaceGroupUiKit.SetTint(go, row.IsMine ? SocietiesRaceGroupUiKit.TintMine : SocietiesRaceGroupUiKit.TintNormal);
                // A rank of 0 or below is shown as EmptyValue.
                SocietiesRaceGroupUiKit.SetText(go, "t_BoardRank", row.Rank > 0 ? row.Rank.ToString() : SocietiesRaceGroupSeasonDefine.EmptyValue.Get());
                SocietiesRaceGroupUiKit.SetText(go, "t_BoardName", row.Name);
                // 부문명 행 숨김
                SocietiesRaceGroupUiKit.SetActive(go, "t_BoardSub", false);
                SocietiesRaceGroupUiKit.SetText(go, "t_BoardTotal", SocietiesRaceGroupSeasonDefine.PointFormat.Format(row.TotalPoint));
                // Each row gets its own flag helper, bound to the row's image and glyph text and
                // given the index that SocietiesFlagDefine finds for the badge.
                var flag = new SocietiesFlagImage();
                flag.Bind(SocietiesRaceGroupUiKit.Find(go, "t_BoardFlag")?.GetComponent<UnityEngine.UI.Image>(), SocietiesRaceGroupUiKit.FindText(go, "t_BoardGlyph"));
                flag.Apply(SocietiesFlagDefine.IndexOf(row.Badge));
            }
            if (rowCount == 0)
                Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonBoardEmpty.Get());
        }

        private static void SetText(UnityEngine.UI.Text target, string value)
        {
            // A null target is skipped, and a null value is written as an empty string.
            if (target != null) target.text = value ?? string.Empty;
        }

        private static string RoundKey(long seasonID, int round)
        {
            // For example, season 12 and round 3 give "12_3". The same key is used by the cache,
            // the failure set and _roundRequestKey.
            return seasonID + "_" + round;
        }
    }
}
