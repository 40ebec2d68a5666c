/*
 * Drives the personal milestone panel for the weekly club boss: it shows the player's damage for
 * the current or a past week, the reward tier list, the next unreached tier and the gap to it, the
 * settle countdown and the 1.5x bonus tip. Data arrives through EventMGR events; week info flows
 * through ApplyWeek, which builds the week list, applies the bonus variant to index 0 and hands
 * the list to ApplyWeeks, AutoPickWeek and finally ApplyView. OpenWithInfo resets the view to the
 * current week, requests fresh rank snapshots and shows the canvas before applying data, because
 * ApplyView does nothing while the canvas is hidden. The shared state is _weeks, _viewIndex,
 * _targetCleared and _prevMemberRank. The countdown is a one-second async loop owned by _clockCts,
 * and it is stopped whenever the settle text is rebuilt or the canvas hides.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public class CanvasSocietiesMilestone : BaseUIController,
        IEventListener<SocietiesMilestoneEvent>,
        IEventListener<SocietiesBossEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<SocietiesWeekBossRankEvent>,
		IEventListener<LobbyEvent>
    {
        #region ===== NodeRef =====
        private Text _txtTitle;
        private Text _txtMine;
        /// <summary>
        /// Font size read from the mine text at init. A value of 0 means the node was not found,
        /// and SetMine then never changes the font size.
        /// </summary>
        private int _mineFontSize;
        private Text _txtMineLabel;
        private Text _txtSettle;
        private Text _txtNote;
        /// <summary>
        /// Bound in InitializeUI to the current-week and past-week labels; ApplyView refreshes it
        /// with true whenever a past week is shown.
        /// </summary>
        private readonly SocietiesWeekToggle _weekToggle = new SocietiesWeekToggle();
        private Text _txtBonusTip;
        private GameObject _bonusTipRoot;
        private Text _txtNext;
        private Text _txtGap;
        private Text _txtNoteSub;
        private Text _txtCloseHint;
        #endregion

        #region ===== 共用碎片源：圖示依鎖定狀態切換 =====
        private Image _imgBoostChip;
        private Text _txtBoostChip;
        /// <summary>
        /// Chosen in ApplyBonusTip: the locked sprite while the bonus is incomplete, the active one
        /// once it is complete. An unassigned sprite leaves the image unchanged.
        /// </summary>
        [SerializeField] private Sprite _boostLocked;
        [SerializeField] private Sprite _boostActive;
        #endregion

        #region ===== Variables =====
        /// <summary>
        /// Static so other code can check whether the panel is open without holding a reference;
        /// ShowCanvas and HideCanvas keep it in step.
        /// </summary>
        public static bool IsOpened { get; private set; }
        private GameObject _btnPrevWeek;
        private GameObject _btnNextWeek;
        private GameObject _btnRedeemAll;
        private SocietiesMilestoneLoopScrollInitialize _scroll;
        private SocietiesMyInfo _myInfo;
        private SocietiesWeekBossInfo _week;
		/// <summary>
		/// Index 0 is treated as the current week (the variant is applied to it and auto-pick scans
		/// from 1); higher indices are past weeks.
		/// </summary>
		private List<SocietiesMilestoneWeekInfo> _weeks = new List<SocietiesMilestoneWeekInfo>();
		/// <summary>
		/// Index into _weeks; CurrentWeek returns null when it is out of range, so the view falls
		/// back to the empty layout.
		/// </summary>
		private int _viewIndex;
        /// <summary>
        /// Set on every open and cleared after the first auto-pick attempt or any manual week move,
        /// so auto-pick never overrides a player's choice.
        /// </summary>
        private bool _autoPickPending;
		/// <summary>本週公會快照的討伐目標達成旗標；null = 尚未收到快照。</summary>
		private bool? _targetCleared;
        /// <summary>
        /// Last-week personal snapshot, used by MineText when week data lacks damage. It is cleared
        /// on open before the fresh request so an old snapshot is never shown.
        /// </summary>
        private SocietiesWeekBossRankListInfo _prevMemberRank;
        /// <summary>
        /// Owns the running countdown loop; null when no countdown is active.
        /// </summary>
        private CancellationTokenSource _clockCts;
        private const int MsgTitle = 31075;
        private const int MsgNotSettled = 31147;
        private const int MsgNote = 31361;
        private const int MsgNoteSub = 31362;
        private const int MsgMineLabel = 31151;
        private const int MsgMineLabelPast = 31079;
        /// <summary>
        /// Shown as the mine value when neither the week data nor a matching personal snapshot
        /// supplies damage.
        /// </summary>
        private const string NoDamageText = "—";
        /// <summary>
        /// Smaller font used when the mine text shows the not-in-club note instead of a number.
        /// </summary>
        private const int MineEmptyFontSize = 36;
        /// <summary>
        /// Used by FormatOne when the localized next-tier format throws FormatException.
        /// </summary>
        private const string NextTierFallback = "下一階：{0}";
        private const string GapFallback = "差 {0}";
        private const string InfoMark = " ⓘ";
        private const string BonusTipLineBreak = "\n";
        #endregion

        #region ===== MessageEvent =====
        public void OnEventTrigger(SocietiesMilestoneEvent events)
        {
            switch (events.Type)
            {
                case SocietiesMilestoneEventType.OpenMilestone:
                    OpenWithInfo(events.MyInfo, events.Week);
                    break;
                case SocietiesMilestoneEventType.CloseMilestone:
                    HideCanvas();
                    break;
                case SocietiesMilestoneEventType.RecordUpdated:
					/// <summary>記錄更新（待領狀態等）→ IsShow 時即時重繪當前檢視</summary>
					if (IsShow && _week != null)
					{
						// Rebuilds the whole list from the cached week instead of patching single
						// tiers; skipped while hidden or before any week has arrived.
						ApplyWeek(_week);
					}
					break;
			}
        }

        public void OnEventTrigger(SocietiesBossEvent events)
        {
            // Only SetWeekInfo with a non-null week is used. It is applied even while hidden:
            // ApplyWeek stores the data, and ApplyView skips drawing until the panel is shown.
            if (events.Type != SocietiesBossEventType.SetWeekInfo)
            {
                return;
			}

			if (events.Week == null)
			{
                return;
			}

			ApplyWeek(events.Week);
		}

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.CloseInfo:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetMyInfo:
                    if (events.MyInfo != null)
                    {
                        // A null MyInfo is ignored, so the previous info is kept.
                        _myInfo = events.MyInfo;
                    }
                    break;
            }
        }

        /// <summary>週排名快照。
        /// ClubRank（RankType=1, WeekOffset=0）→ 更新討伐目標達成旗標並重套里程碑變體；
        /// MemberRank（RankType=0, WeekOffset=1）→ 保存上週個人快照並重繪。</summary>
        public void OnEventTrigger(SocietiesWeekBossRankEvent events)
        {
            if (events.Type != SocietiesWeekBossRankEventType.SetWeekBossRank)
            {
                return;
            }

            SocietiesWeekBossRankListInfo snapshot = events.Snapshot;
            // Snapshots are routed by RankType and WeekOffset: personal last week (0, 1) or club
            // current week (1, 0). Any other combination is dropped.
            if (IsMemberPreviousWeek(snapshot))
            {
                /// <summary>個人快照：上週個人傷害由快照提供。</summary>
                _prevMemberRank = snapshot;
                // Redraw so MineText can use the new snapshot as its damage fallback.
                ApplyView();
                return;
            }

            if (!IsClubCurrentWeek(snapshot))
            {
                return;
            }

            /// <summary>重算里程碑變體目標值；變體切換時即時重繪。</summary>
            bool? prev = _targetCleared;
            bool cleansed = snapshot.MyTargetCleared;
            // A nullable compared with a bool: the first snapshot after a null flag always passes,
            // since null equals neither true nor false. An unchanged flag returns without a
            // redraw.
            if (prev == cleansed)
            {
                return;
            }

            // The flag is stored first, then ApplyWeek rebuilds the list so ApplyVariant uses the
            // new value.
            _targetCleared = snapshot.MyTargetCleared;
            if (_week != null)
            {
                ApplyWeek(_week);
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.InitializeStarted)
            {
                // Closes the panel when the lobby starts initializing again.
                HideCanvas();
            }
        }
        #endregion

        #region ===== UI Function =====
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
            // Pushed on show and popped on hide with the same text, so the close hint stack stays
            // balanced.
            SocietiesCloseHintStack.Push(_txtCloseHint);
		}

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
            SocietiesCloseHintStack.Pop(_txtCloseHint);
            // Stops the countdown so no loop keeps writing to a hidden panel.
            StopClock();
		}
        #endregion

        #region ===== Override Function =====
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _txtTitle = SelectText("txt_Title");
            _txtMine = SelectText("txt_MilestoneMine");
            // Capture the prefab font size before SetMine ever changes it.
            _mineFontSize = _txtMine != null ? _txtMine.fontSize : 0;
            _txtMineLabel = SelectText("txt_MilestoneMineLabel");
            _txtSettle = SelectText("txt_MilestoneSettle");
            _txtNote = SelectText("txt_MilestoneNote");
            _txtBonusTip = SelectText("txt_MilestoneBonusTip");
            _bonusTipRoot = Select("img_MilestoneBonusTip");
            _txtNext = SelectText("txt_MilestoneNext");
            _txtGap = SelectText("txt_MilestoneGap");
            _txtNoteSub = SelectText("txt_MilestoneNoteSub");
            _txtCloseHint = SelectText("txt_CloseHint");
            _imgBoostChip = Select("img_MilestoneBoostChip")?.GetComponent<Image>();
            _txtBoostChip = SelectText("txt_MilestoneBoostChip");
            _btnPrevWeek = Select("btn_MilestonePrevWeek");
            _btnNextWeek = Select("btn_MilestoneNextWeek");
            _weekToggle.Bind(SelectText("txt_MilestoneWeekCur"), SelectText("txt_MilestoneWeekPast"));
            _btnRedeemAll = Select("btn_MilestoneRedeemAll");
            _scroll = Select("LoopVerticalScroll")?.GetComponent<SocietiesMilestoneLoopScrollInitialize>();
            // The loop scroll is initialized once here; ApplyView later only fills it through
            // SetListBank.
            _scroll?.Initialize();
            // The redeem-all button starts hidden, and ApplyView hides it on every redraw.
            SetActive(_btnRedeemAll, false);
		}

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            BindClick("img_MilestoneBonusTip", () =>
            {
                // The bonus explanation opens only for the current week or when no week is loaded.
                if (CurrentWeek == null || CurrentWeek.IsCurrentWeek)
                {
                    ShowTip(_txtBonusTip, BonusInfoText);
				}
			}, SoundType.ButtonClick);

            BindClick("txt_MilestoneNote", () =>
            {
                CanvasSocietiesTip.ShowInfo(RulesTitle, NoteText, true);
            }, SoundType.ButtonClick);
            // The step -_viewIndex always lands on index 0; when already at 0 the step is 0 and
            // MoveWeek ignores it.
            BindClick("txt_MilestoneWeekCur", () => { MoveWeek(-_viewIndex); }, SoundType.ButtonClick);
            // Lands on index 1 from any position, for example from 3 with a step of -2. From 1 the
            // step is 0 and is ignored.
            BindClick("txt_MilestoneWeekPast", () => { MoveWeek(1 - _viewIndex); }, SoundType.ButtonClick);
            BindClick("btn_MilestonePrevWeek", () => { MoveWeek(1); }, SoundType.ButtonClick);
            BindClick("btn_MilestoneNextWeek", () => { MoveWeek(-1); }, SoundType.ButtonClick);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Each subscription is matched by an UnSubscribe in UnregisterEvent.
            EventMGR.Subscribe<SocietiesMilestoneEvent>(this);
            EventMGR.Subscribe<SocietiesBossEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<SocietiesWeekBossRankEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesMilestoneEvent>(this);
            EventMGR.UnSubscribe<SocietiesBossEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<SocietiesWeekBossRankEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
		{
			base.InitializeData();
			// ApplyView returns early unless the canvas is shown; HideCanvas then leaves the panel
			// closed until an OpenMilestone event arrives.
			ApplyView();
			HideCanvas();
		}
        #endregion

        #region ===== Event Handling =====
        /// <summary>開啟檢視：重置到本週；有週資料時立即套用。</summary>
        private void OpenWithInfo(SocietiesMyInfo info, SocietiesWeekBossInfo week)
        {
            if (info != null)
            {
				_myInfo = info;
			}

			// Every open starts on the current week, with one auto-pick allowed.
			_viewIndex = 0;
			_autoPickPending = true;
			/// <summary>以快取中的本週公會快照取得討伐目標達成旗標；無則為 null。</summary>
			SocietiesWeekBossRankListInfo weekRank = SocietiesCache.WeekBossRank;
			// Seeds the bonus flag from the cached club snapshot only when it is the current-week
			// club snapshot; otherwise it stays null until the fresh reply arrives.
			_targetCleared = IsClubCurrentWeek(weekRank) ? (bool?)weekRank.MyTargetCleared : null;
			// The reply comes back as a SocietiesWeekBossRankEvent and may re-apply the variant.
			ClientSend.Inst.ClubWeekBossClubRank();
			_prevMemberRank = null;
			ClientSend.Inst.ClubWeekBossPersonalRank();
			// The prize record refresh is skipped while SocietiesEntryPrize.IsRunning is true.
			if (!SocietiesEntryPrize.IsRunning)
			{
				SocietiesRefresh.WeekBossPrizeGetRecord("");
			}

			// Shown before any apply call, because ApplyView returns early when the canvas is
			// hidden.
			ShowCanvas();
			// Preference order: the week passed with the event, then the cached week, then the
			// empty view.
			if (week != null)
			{
				ApplyWeek(week);
			}
			else if (_week != null)
			{
				ApplyWeek(_week);
			}
			else
			{
				ApplyView();
			}
		}

        /// <summary>以週記錄重建本週 + 過去週列表。</summary>
        private void ApplyWeek(SocietiesWeekBossInfo week)
        {
            if (week == null)
            {
                return;
            }

            _week = week;
            // A build that returns no weeks skips ApplyVariant, and ApplyWeeks then stores the
            // empty list.
            List<SocietiesMilestoneWeekInfo> weeks = SocietiesMilestoneDefine.BuildWeeks(week);
            if (weeks.Count > 0)
            {
                // A null flag (no snapshot yet) falls back to the week's own IsComplete. A
                // snapshot value wins even when it disagrees with IsComplete.
                SocietiesMilestoneDefine.ApplyVariant(weeks[0], _targetCleared ?? weeks[0].IsComplete);
            }

            ApplyWeeks(weeks);
        }

        private static bool IsClubCurrentWeek(SocietiesWeekBossRankListInfo snapshot)
        {
            return snapshot != null && snapshot.RankType == 1 && snapshot.WeekOffset == 0;
        }

        /// <summary>社員個人上週 = WeekOffset 1 + RankType 0（公會 = RankType 1）</summary>
        private static bool IsMemberPreviousWeek(SocietiesWeekBossRankListInfo snapshot)
        {
            return snapshot != null && snapshot.RankType == 0 && snapshot.WeekOffset == 1;
        }

        /// <summary>以 weeks 取代顯示週列表。</summary>
        private void ApplyWeeks(List<SocietiesMilestoneWeekInfo> weeks)
        {
            if (weeks == null)
            {
                return;
            }

            _weeks = weeks;
            // A list that has shrunk resets the view: viewing index 2 with a new list of 2 weeks
            // goes back to 0.
            if (_viewIndex >= _weeks.Count)
            {
                _viewIndex = 0;
            }

            // Auto-pick runs before ApplyView so the first draw already shows the chosen week.
            AutoPickWeek();
            ApplyView();
        }

        /// <summary>開啟後第一次列表可知時：若過去週有可領獎勵自動切上去；之後靠玩家切換（僅生效一次）。</summary>
        private void AutoPickWeek()
        {
            // Needs at least one past week; with only the current week there is nothing to pick.
            if (!_autoPickPending || _weeks.Count <= 1)
            {
                return;
            }

            // The first past week in list order with a redeemable reward wins: for [current, w1
            // none, w2 redeemable, w3 redeemable] the view goes to 2.
            for (int i = 1; i < _weeks.Count; i++)
            {
                SocietiesMilestoneWeekInfo candidate = _weeks[i];
                if (candidate != null && candidate.HasRedeemable)
                {
                    _viewIndex = i;
                    break;
                }
            }

            // Cleared even when nothing was found, so later list updates never move the view.
            _autoPickPending = false;
        }

        /// <summary>切換檢視週（step -1 本週 / +1 過去週）。</summary>
        private void MoveWeek(int step)
        {
            int next = _viewIndex + step;
            // For example, with 3 weeks at index 2 a step of +1 gives 3, which is out of range and
            // ignored.
            if (step == 0 || next < 0 || next >= _weeks.Count)
            {
                return;
            }

            _viewIndex = next;
            _autoPickPending = false;
            ApplyView();
        }

        private void ApplyView()
        {
            if (!IsShow)
            {
                return;
            }

            SocietiesMilestoneWeekInfo view = CurrentWeek;
            // A missing week is drawn with the current-week labels.
            bool isCurrentWeek = view == null || view.IsCurrentWeek;
            SetText(_txtTitle, TitleOf(_viewIndex, isCurrentWeek));
            SetText(_txtMineLabel, isCurrentWeek ? MineLabelText : MineLabelPastText);
            // The sub note is hidden once the week is settled or for any past week.
            bool compactNote = view != null && (view.Settled || !view.IsCurrentWeek);
            SetText(_txtNote, RulesEntryText);
            SetActive(_txtNoteSub != null ? _txtNoteSub.gameObject : null, !compactNote);
            SetText(_txtNoteSub, NoteSubText);
            SetText(_txtCloseHint, CloseHintText);
            // The arrow buttons are always hidden; week switching goes through the toggle labels.
            SetActive(_btnPrevWeek, false);
            SetActive(_btnNextWeek, false);
            _weekToggle.Refresh(!isCurrentWeek);

            SetActive(_btnRedeemAll, false);

            // Empty layout: zero damage, not-settled text, no next tier and an empty tier list.
            if (view == null)
            {
                ApplyBonusTip(false, true);
                SetMine(SocietiesBossDefine.DamageText(0L), false);
                StopClock();
                SetText(_txtSettle, NotSettledText);
                ApplyNextTier(null);
                _scroll?.SetListBank(new List<SocietiesMilestoneInfo>());
                return;
            }

            ApplyBonusTip(view.IsComplete, isCurrentWeek);
			// No damage recorded and a join after the week's end shows the not-in-club note at the
			// smaller font instead of a damage value.
			bool notInClubLastWeek = !view.HasMyDamage && SocietiesWeekBossRankDefine.JoinedAfterWeek(view.EndTime);
			SetMine(notInClubLastWeek ? SocietiesWeekBossRankDefine.NotInClubLastWeekText : MineText(view), notInClubLastWeek);
            ApplySettleText(view);
            /// <summary>下一目標列僅對當週資料顯示（過去週一律不顯示「下一階：… + 差 …」）。</summary>
            SetActive(_txtNext != null ? _txtNext.gameObject : null, view.IsCurrentWeek);
            if (view.IsCurrentWeek)
            {
            ApplyNextTier(view);
            }
            else
            {
                SetActive(_txtGap != null ? _txtGap.gameObject : null, false);
            }

            if (_scroll != null)
            {
                // The damage, tier count and pending-settle values are assigned before
                // SetListBank, the call that refills the list. Pending-settle is true only for an
                // unsettled current week.
                _scroll.MyDamage = view.MyDamage;
                _scroll.HasMyDamage = view.HasMyDamage;
                _scroll.TierCount = view.Tiers?.Count ?? 0;
                _scroll.PendingSettle = view.IsCurrentWeek && !view.Settled;
                _scroll.SetListBank(view.Tiers);
            }
        }

        private void SetMine(string text, bool isNote)
        {
            if (_txtMine != null && _mineFontSize > 0)
            {
                // Note text uses the smaller size; numbers restore the captured prefab size.
                _txtMine.fontSize = isNote ? MineEmptyFontSize : _mineFontSize;
            }

            SetText(_txtMine, text);
        }

        /// <summary>個人傷害；週資料無 MyDamage 時以上週個人快照作 fallback。</summary>
        private string MineText(SocietiesMilestoneWeekInfo view)
        {
            // Order of sources: the week's own damage, then a last-week snapshot with the same
            // positive WeekID, then the dash. A WeekID of 0 never matches.
            if (view.HasMyDamage)
            {
                return SocietiesBossDefine.DamageText(view.MyDamage);
            }

            if (_prevMemberRank != null && view.WeekID > 0 && _prevMemberRank.WeekID == view.WeekID)
            {
                return SocietiesBossDefine.DamageText(_prevMemberRank.MyDamage);
            }

            return NoDamageText;
        }

        private void ApplySettleText(SocietiesMilestoneWeekInfo view)
        {
            // Always stops the previous loop first, so at most one countdown writes to the settle
            // text.
            StopClock();
            if (view == null)
            {
                SetText(_txtSettle, NotSettledText);
                return;
            }

            // Settled and past weeks show the static settled text, the same string as the sub
            // note.
            if (view.Settled || !view.IsCurrentWeek)
            {
                SetText(_txtSettle, SettledText);
                return;
            }

            // An unknown end time or server clock shows the static not-settled text instead of a
            // countdown.
            if (view.EndTime <= 0 || ServerNowMs() <= 0)
            {
                SetText(_txtSettle, NotSettledText);
                return;
            }

            // The linked token ends the loop either on StopClock or when the object's destroy
            // token fires.
            _clockCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            ClockAsync(view.EndTime, _clockCts.Token).Forget();
        }

        private void ApplyBonusTip(bool complete, bool isCurrentWeek)
        {
            // Non-short-circuit OR of two bools: the tip root is hidden only for an incomplete
            // past week.
            SetActive(_bonusTipRoot, isCurrentWeek | complete);
            string tip;
            if (_imgBoostChip != null)
            {
                Sprite sprite = complete ? _boostActive : _boostLocked;
                if (sprite != null)
                {
                    _imgBoostChip.sprite = sprite;
                }
            }

            SetText(_txtBoostChip, BoostChipText);
            if (!isCurrentWeek)
            {
				// Past weeks show only the completion description, without the target line.
				SetText(_txtBonusTip, BonusCompleteDescText);
				return;
            }

            tip = BonusTargetText + InfoMark;
            // Current week: the target line plus the info mark, with the completion description on
            // a new line once the bonus is complete.
            SetText(_txtBonusTip, complete ? tip + BonusTipLineBreak + BonusCompleteDescText : tip);
        }

        private static void ShowTip(Text anchor, string content)
        {
            if (anchor != null)
            {
                CanvasSocietiesTip.Show(anchor.rectTransform, content);
            }
        }

        private void ApplyNextTier(SocietiesMilestoneWeekInfo view)
        {
            SocietiesMilestoneInfo target = null;
            if (view?.Tiers != null)
            {
                // The target is the first unreached tier in list order; null entries are skipped.
                for (int i = 0; i < view.Tiers.Count; i++)
                {
                    if (view.Tiers[i] != null && !view.Tiers[i].Reached)
                    {
                        target = view.Tiers[i];
                        break;
                    }
                }
            }

            if (target == null)
            {
                /// <summary>全部台階已達成（或無週）隱藏差值列。</summary>
                SetText(_txtNext, view == null ? string.Empty : AllReachedText);
                SetActive(_txtGap != null ? _txtGap.gameObject : null, false);
                return;
            }

            SetText(_txtNext, FormatOne(NextTierFormat, NextTierFallback, SocietiesBossDefine.DamageText(target.TargetDamage)));
            // Example: target 5000 and MyDamage 3200 give a gap of 1800, which is shown. Without
            // HasMyDamage, or with a gap of 0 or less, the row is hidden.
            long gap = target.TargetDamage - view.MyDamage;
            bool showGap = view.HasMyDamage && target.TargetDamage > 0 && gap > 0;
            SetActive(_txtGap != null ? _txtGap.gameObject : null, showGap);
            if (showGap)
            {
                SetText(_txtGap, FormatOne(GapFormat, GapFallback, SocietiesBossDefine.DamageText(gap)));
            }
        }

        private static string FormatOne(string format, string fallback, string value)
        {
            try
            {
                // A localized format with a bad placeholder throws FormatException, and the
                // built-in fallback format is used instead.
                return string.Format(format, value);
            }
            catch (FormatException)
            {
                return string.Format(fallback, value);
            }
        }

        private void StopClock()
        {
            if (_clockCts == null)
            {
                return;
            }

            // Cancel, then dispose, then null, so a second StopClock call is a no-op.
            _clockCts.Cancel();
            _clockCts.Dispose();
            _clockCts = null;
        }

        private async UniTaskVoid ClockAsync(long endTime, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // The remaining time is clamped at 0 and written before the zero check, so the
                // last text shows a zero clock before the loop ends.
                long remain = endTime - ServerNowMs();
                if (remain < 0)
                {
                    remain = 0;
                }

                SetText(_txtSettle, string.Format(SettleCountdownFormat, SocietiesBossDefine.DayClockText(remain)));
                if (remain <= 0)
                {
                    break;
                }

                // With ignoreTimeScale false the one-second wait follows scaled time on the Update
                // loop; SuppressCancellationThrow turns cancellation into a true result instead of
                // an exception.
                bool canceled = await UniTask.Delay(TimeSpan.FromSeconds(1), false,
                    PlayerLoopTiming.Update, token).SuppressCancellationThrow();
                if (canceled)
                {
                    break;
                }
            }
        }

        private static long ServerNowMs()
        {
            return SocietiesBossDefine.ServerNowMs();
        }

        /// <summary>固定標題（txt_Title「個人里程碑」）；週標籤只顯示在週切換列。</summary>
        private static string TitleOf(int index, bool isCurrentWeek)
        {
            // Returns the fixed title whatever index and week flag are passed.
            return TxtTitle;
        }

        /// <summary>目前檢視週；列表不可用則 null。</summary>
        private SocietiesMilestoneWeekInfo CurrentWeek
        {
            get
            {
                // Guards against an empty list or a stale index.
                if (_viewIndex < 0 || _viewIndex >= _weeks.Count)
                {
                    return null;
                }

                return _weeks[_viewIndex];
            }
        }

        private GameObject Select(string node) => Utilities.Select(RootTransformCache, transform, node);

        private Text SelectText(string node) => Select(node)?.GetComponent<Text>();

        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject go = Select(node);
            if (go == null)
            {
                return;
            }

            // GetOrAddComponent reuses an existing component, so binding the same node again
            // replaces its callback and sound.
            ClickEventWithSound button = go.GetOrAddComponent<ClickEventWithSound>();
            button.SoundType = soundType;
            button.OnClickCall = call;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Each getter calls SocietiesBossDefine.Msg with a message id and a built-in default
        /// string on every access.
        /// </summary>
        private static string TxtTitle { get { return SocietiesBossDefine.Msg(MsgTitle, "個人里程碑"); } }
        private static string NotSettledText { get { return SocietiesBossDefine.Msg(MsgNotSettled, "週一結算後可逐階領取"); } }
        private static string SettleCountdownFormat { get { return SocietiesBossDefine.Msg(31099, "本週結算 {0}"); } }
        /// <summary>
        /// The settled state reuses the sub-note string.
        /// </summary>
        private static string SettledText { get { return NoteSubText; } }
        private static string NoteText { get { return SocietiesBossDefine.Msg(MsgNote, "每個已達成階段均可獲得一份獎勵"); } }
        private static string NoteSubText { get { return SocietiesBossDefine.Msg(MsgNoteSub, "結算後系統自動發放"); } }
        private static string MineLabelText { get { return SocietiesBossDefine.Msg(MsgMineLabel, "本週你對首領的總傷害"); } }
        private static string MineLabelPastText { get { return SocietiesBossDefine.Msg(MsgMineLabelPast, "上週你對首領的總傷害"); } }
        private static string BoostChipText { get { return SocietiesBossDefine.Msg(31187, "1.5 倍"); } }
        private static string CloseHintText { get { return SocietiesBossDefine.Msg(825, "點擊空白處關閉"); } }
        private static string NextTierFormat { get { return SocietiesBossDefine.Msg(31419, NextTierFallback); } }
        private static string GapFormat { get { return SocietiesBossDefine.Msg(31084, GapFallback); } }
        private static string AllReachedText { get { return SocietiesBossDefine.Msg(780, "已達成"); } }
        /// <summary>
        /// The target level comes from the club settings, or 0 when they are missing; a bad
        /// localized format falls back to the built-in string.
        /// </summary>
        private static string BonusTargetText { get { int lv = ClubSettingTable.Inst?.Setting?.KING_TARGET_LV ?? 0; try { return string.Format(SocietiesBossDefine.Msg(31192, "討伐目標 Lv.{0}｜達標後碎片獎勵 ×1.5"), lv); } catch (FormatException) { return string.Format("討伐目標 Lv.{0}｜達標後碎片獎勵 ×1.5", lv); } } }
        private static string BonusInfoText { get { return SocietiesBossDefine.Msg(31193, "社團完成指定討伐目標後，個人里程碑的碎片獎勵提升至1.5倍。"); } }
        private static string RulesTitle { get { return SocietiesBossDefine.Msg(31542, "領獎規則"); } }
        /// <summary>
        /// Built from the info mark without its leading space, the rules title and a trailing
        /// chevron.
        /// </summary>
        private static string RulesEntryText { get { return InfoMark.TrimStart() + " " + RulesTitle + " ›"; } }
        private static string BonusCompleteDescText { get { return SocietiesBossDefine.Msg(31082, "下列獎勵已含 1.5 倍加成"); } }
        #endregion
    }
}
