/*
 * Drives the quick-jump controls of the battle pass reward list on top of the LoopScrollRect
 * exposed by BattlePassScrollInitialize. Initialize finds or builds the control nodes and wires
 * their clicks; SetData caches the player's current level and row; Refresh then decides what each
 * control shows by checking which live cells overlap the viewport. When a milestone button exists
 * it replaces the anchor button, and the two never show together. Every jump goes through
 * ScrollToIndex, which animates the list and schedules two later refreshes. Initialize must run
 * before SetData or Refresh, or both return without effect.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 战令列表快速跳转：锚点按钮、底部里程碑跳转、Back to current。
    /// 不修改原滚动控制，只负责跳转目标选择、动画和按钮状态。
    /// </summary>
    public class BattlePassScrollNavigator
    {
        /// <summary>
        /// Nodes are matched by exact GameObject name through FindNode's depth-first search. The
        /// placeholder builders reuse these same names, so later lookups find nodes they created.
        /// </summary>
        private const string NodeBtnAnchor = "btn_RewardAnchor";
        private const string NodeImgAnchorIcon = "img_RewardAnchorIcon";
        private const string NodeImgArrowUp = "img_ArrowUp";
        private const string NodeImgArrowDown = "img_ArrowDown";
        private const string NodeBtnBackToCurrent = "btn_BackToCurrentProgress";
        private const string NodeTxtBackToCurrent = "txt_BackToCurrentProgress";
        private const string NodeImgBackToCurrentOn = "img_BackToCurrentOn";
        private const string NodeImgBackToCurrentOff = "img_BackToCurrentOff";
        private const string NodePassBoard = "img_PassBoardDowin";
        private const string NodeFrame = "Frame";

        /// <summary>
        /// MilestoneAward builds its child names by combining the Free and Paid side names with
        /// fixed prefixes and suffixes.
        /// </summary>
        private const string NodeBtnMilestone = "btn_MilestoneJump";
        private const string NodeImgMilestoneBadgeOn = "img_MilestoneBadgeOn";
        private const string NodeImgMilestoneBadgeOff = "img_MilestoneBadgeOff";
        private const string NodeTxtMilestoneLevel = "txt_MilestoneLevel";
        private const string NodeTxtMilestoneLV = "txt_MilestoneLV";
        private const string NodeMilestoneFree = "Free";
        private const string NodeMilestonePaid = "Paid";
        /// <summary>
        /// These keys are passed to MilestoneAward.Set and become the label text of the free and
        /// paid reward slots.
        /// </summary>
        private const string LocalizationKeyMilestoneFree = "183";
        private const string LocalizationKeyMilestonePaid = "185";
        /// <summary>
        /// Used both to round the milestone level up to a multiple of ten and to test whether the
        /// first visible row sits exactly on a multiple.
        /// </summary>
        private const int MilestoneLevelStep = 10;
        /// <summary>
        /// A distance in the viewport's local units that IsCellTopPassed subtracts from the
        /// viewport's top edge.
        /// </summary>
        private const float MilestonePassedOffset = 40f;
        private const float ScrollSettlePadding = 0.1f;
        /// <summary>
        /// The hex strings are parsed on every ApplyMilestone call. The Reached pair applies when
        /// the milestone level is at most _currentLevel, and the Future pair applies otherwise.
        /// </summary>
        private const string ColorMilestoneReached = "#353535";
        private const string ColorMilestoneFuture = "#F2F2F2";
        private const string ColorMilestoneLVReached = "#7B6538";
        private const string ColorMilestoneLVFuture = "#D3D9DC";

        private const string LocalizationKeyBackToCurrentProgress = "8266";

        // 当前奖励锚点图标，优先复用战令章节里的奖励箱图标资源。
        private const string AnchorIconName = "system_item_treasure1";

        // 跳转滚动时长，以及目标行停靠在 viewport 不同分数位置。
        private const float ScrollDuration = 0.35f;
        /// <summary>
        /// ScrollToIndex multiplies this by the viewport height. For example, 0.5 in an 800-unit
        /// viewport gives an offset of 400.
        /// </summary>
        private const float AnchorStopViewportFraction = 0.5f;
        private const float BackToCurrentCenterFraction = 0.5f;

        // 到达锚点后的 scale pop：0.06 的振幅，0.24s 一个周期。
        private const float AnchorBouncePeakScale = 1.06f;
        private const float AnchorBounceDuration = 0.24f;
        private const int AnchorBounceSettleMs = 60;

        // RefreshDeferred 会把显隐延迟几帧，避免 LoopScrollRect Content 还在移动时按钮频繁闪烁。
        private const int RefreshDeferredFrames = 2;

        // 占位锚点：右侧、按高度比例锚定。
        private const float PlaceholderAnchorSize = 200f;
        /// <summary>
        /// The anchor's right edge sits this far in from the parent's right edge.
        /// </summary>
        private const float PlaceholderAnchorEdgeMargin = 20f;
        private const float PlaceholderAnchorHeightRatio = 0.3f;

        // BackToCurrent 占位按钮尺寸与距底部的距离。
        private const float PlaceholderButtonWidth = 302.4313f;
        private const float PlaceholderButtonHeight = 92.2371f;
        private const float PlaceholderBottomInset = 120f;

        /// <summary>
        /// The search root for every FindNode lookup and the fallback parent for a placeholder
        /// BackToCurrent button.
        /// </summary>
        private readonly Transform _root;
        /// <summary>
        /// Supplies the LoopScrollRect, level-to-row lookup (IndexOfLevel), row data (GetData), the
        /// currently instantiated cells (LiveCells) and the BeginDrag event.
        /// </summary>
        private readonly BattlePassScrollInitialize _scroll;

        // 搜索 root 时找到的明确跳转锚点节点。
        private RectTransform _anchorButton;

        // 大箭头表现节点：img_ArrowUp = 指向上（目标在上方），img_ArrowDown = 向下。
        private GameObject _imgArrowUp;
        private GameObject _imgArrowDown;

        // 当前箭头朝向（true = 向上）。取不到可见范围时保持上次朝向。
        private bool _anchorArrowUp;

        // 锚点到达弹跳动画的取消 token。
        private CancellationTokenSource _bounceCts;

        // BackToCurrent 表现状态节点（Initialize 阶段从 prefab 搜索一次）。
        private GameObject _backToCurrentButton;
        private GameObject _backToCurrentOn;
        private GameObject _backToCurrentOff;
        private Text _txtBackToCurrent;

        // 底部里程碑跳转表现节点（Initialize 阶段从 prefab 搜索一次）。
        private GameObject _milestoneButton;
        private GameObject _milestoneBadgeOn;
        private GameObject _milestoneBadgeOff;
        private Text _txtMilestoneLevel;
        private Text _txtMilestoneLV;
        private MilestoneAward _milestoneFree;
        private MilestoneAward _milestonePaid;

        /// <summary>
        /// Returns null while _scroll is null, so callers test this single value before using the
        /// list.
        /// </summary>
        private LoopScrollRect ScrollRect => _scroll == null ? null : _scroll.LoopScrollRect;

        // SetData() 后缓存的等级/行号：
        // BackToCurrent 用：当前玩家真实等级对应的行，进度距离当前位置较远时出现。
        private int _currentLevel;
        /// <summary>
        /// Stays -1 when IndexOfLevel cannot find the current level. RefreshBackToCurrent then
        /// keeps the Back button off.
        /// </summary>
        private int _currentIndex = -1;

        // 里程碑按钮当前显示的等级。
        private int _milestoneLevel = -1;
        // OnClickMilestone 跳转的等级；小于等于 0 表示未点击过。
        private int _milestoneJumpedLevel = -1;

        // BackToCurrent 当前状态，避免未确定目标时仍可点击。
        private bool _isBackToCurrentClickable;
        /// <summary>
        /// Set before any node lookup, so nodes that are missing on the first call are not searched
        /// for again.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// A four-corner buffer shared by IsRectVisibleInViewport and IsCellTopPassed so that
        /// visibility checks allocate nothing. Each use overwrites it.
        /// </summary>
        private readonly Vector3[] _visibilityCorners = new Vector3[4];

        /// <summary>
        /// Only stores its references. Nodes are resolved and clicks are bound later in Initialize.
        /// </summary>
        public BattlePassScrollNavigator(Transform root, BattlePassScrollInitialize scroll)
        {
            _root = root;
            _scroll = scroll;
        }

        /// <summary>只执行一次：补齐/查找节点，缓存 Text 节点，绑定点击回调并刷新按钮文本。</summary>
        public void Initialize(Text fontSource)
        {
            if (_isInitialized)
            {
                return;
            }

            // Anchor nodes are resolved first, then BackToCurrent nodes, then milestone nodes.
            // Click bindings below only attach to nodes that were found or created.
            _isInitialized = true;
            EnsureAnchorNodes();
            EnsureBackToCurrentNodes(fontSource);
            BindMilestoneNodes();

            if (_anchorButton != null)
            {
                _anchorButton.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAnchor;
            }

            if (_backToCurrentButton != null)
            {
                _backToCurrentButton.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBackToCurrent;
            }

            // A present milestone button switches Refresh into milestone mode. The drag
            // subscription exists only in this mode because only the milestone jump memory needs
            // clearing on drag.
            if (_milestoneButton != null)
            {
                _milestoneButton.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickMilestone;
                _milestoneButton.SetActive(false);
                _scroll.BeginDrag += OnScrollBeginDrag;
            }

            // Everything starts hidden or off until SetData supplies a level and a refresh runs.
            SetAnchorActive(false);
            SetBackToCurrentState(false);
            ApplyBackToCurrentText();
        }

        /// <summary>SetData 后记录当前位置并刷新按钮，只读，不触发滚动。</summary>
        public void SetData(int currentLevel)
        {
            if (!_isInitialized || _scroll == null)
            {
                return;
            }

            // The Back label's localized string is read again on each SetData, not only once in
            // Initialize.
            ApplyBackToCurrentText();

            // 上一个数据生命周期的锚点弹跳不要残留。
            CancelAnchorBounce();

            _currentLevel = currentLevel;
            // May be negative when the level has no row, which disables BackToCurrent.
            _currentIndex = _scroll.IndexOfLevel(currentLevel);
            // Resetting _milestoneLevel to -1 makes the next RefreshMilestone differ from the
            // cached level, so ApplyMilestone rewrites the rewards for the new data.
            _milestoneLevel = -1;
            _milestoneJumpedLevel = -1;
            Refresh();
            // The immediate Refresh can see stale cell positions, so a second pass runs after the
            // list has had frames to lay out.
            RefreshDeferredAsync().Forget();
        }

        /// <summary>刷新锚点/里程碑与 BackToCurrent 的显隐状态。</summary>
        public void Refresh()
        {
            if (!_isInitialized)
            {
                return;
            }

            // Milestone mode hides the anchor unconditionally. Anchor mode shows the anchor only
            // when ResolveAnchorIndex finds a row.
            if (_milestoneButton != null)
            {
                SetAnchorActive(false);
                RefreshMilestone();
            }
            else
            {
                int anchorIndex = ResolveAnchorIndex();
                SetAnchorActive(anchorIndex >= 0);

                if (anchorIndex >= 0)
                {
                    ApplyAnchorArrow(anchorIndex);
                }
            }

            RefreshBackToCurrent();
        }

        /// <summary>根据目标行在 viewport 中的位置，切换箭头朝向（上/下）。</summary>
        private void ApplyAnchorArrow(int targetIndex)
        {
            // 能取到可见范围时按目标在可见区上方/下方更新朝向，否则保持上个状态。
            bool canDetermine = TryGetVisibleIndexRange(out int firstVisible, out int lastVisible);
            if (canDetermine)
            {
                if (targetIndex > lastVisible)
                {
                    _anchorArrowUp = false;
                }
                else if (targetIndex < firstVisible)
                {
                    _anchorArrowUp = true;
                }
            }

            // The up and down images are kept opposite to each other. SetActive is only called
            // when a state actually changes.
            if (_imgArrowUp != null && _imgArrowUp.activeSelf != _anchorArrowUp)
            {
                _imgArrowUp.SetActive(_anchorArrowUp);
            }

            if (_imgArrowDown != null && _imgArrowDown.activeSelf == _anchorArrowUp)
            {
                _imgArrowDown.SetActive(!_anchorArrowUp);
            }
        }

        /// <summary>
        /// 以 index 行居中重新填充列表：先从 index 填充以取得行高，
        /// 再按 viewport 高度算出新首行（保底 0）与偏移后重新填充。
        /// </summary>
        public void RefillAtCenter(int index)
        {
            LoopScrollRect scrollRect = ScrollRect;
            // An out-of-range or negative index, or a missing list, leaves the list untouched.
            if (scrollRect == null || index < 0 || index >= scrollRect.totalCount)
            {
                return;
            }

            RectTransform viewport = scrollRect.viewport != null
                ? scrollRect.viewport
                : scrollRect.transform as RectTransform;

            // The first fill starts at the target row with zero offset, so that the target row
            // becomes a live cell whose height can be measured.
            scrollRect.RefillCells(index, 0f);

            if (!_scroll.LiveCells.TryGetValue(index, out Transform indexCell) || indexCell == null)
            {
                return;
            }

            // Every row is assumed to have the height of the target row, plus the layout group's
            // spacing when one is present.
            float cellHeight = ((RectTransform)indexCell).rect.height;
            HorizontalOrVerticalLayoutGroup layoutGroup = scrollRect.content != null
                ? scrollRect.content.GetComponent<HorizontalOrVerticalLayoutGroup>()
                : null;
            float step = cellHeight + (layoutGroup != null ? layoutGroup.spacing : 0f);
            if (step <= 0f)
            {
                return;
            }

            // Example: a 1000-unit viewport with a 200-unit row gives topPad 400. A non-positive
            // value means the row is as tall as the viewport or taller, and the first fill is
            // kept.
            float topPad = (viewport.rect.height - cellHeight) * 0.5f;
            if (topPad <= 0f)
            {
                return;
            }

            // Continuing the example with 20 spacing gives step 220 and ceil(400/220) = 2 rows
            // above the target.
            int topSpareCount = Mathf.CeilToInt(topPad / step);
            int newFirst = index - topSpareCount;
            // For index 1, newFirst is -1, so the list fills from the top and the target cannot be
            // centred.
            if (newFirst <= 0)
            {
                scrollRect.RefillCells(0, 0f);
                return;
            }

            // Starting two rows above the target, the offset 2×220 − 400 = 40 moves the content so
            // that the target's top lands 400 units below the viewport top.
            scrollRect.RefillCells(newFirst, topSpareCount * step - topPad);
        }

        /// <summary>
        /// Can be called any number of times. It does nothing when no bounce is pending.
        /// </summary>
        public void CancelAnchorBounce()
        {
            if (_bounceCts == null)
            {
                return;
            }

            // Cancellation ends the pending delay or yield in PlayAnchorBounceAsync, and its
            // finally block restores the cell's scale. Clearing the field lets JumpToAnchor create
            // a fresh source.
            _bounceCts.Cancel();
            _bounceCts.Dispose();
            _bounceCts = null;
        }

        private async UniTaskVoid RefreshDeferredAsync()
        {
            // Waits RefreshDeferredFrames rendered frames, not a fixed time.
            await UniTask.DelayFrame(RefreshDeferredFrames);
            if (_scroll == null)
            {
                return;
            }

            Refresh();
        }

        private async UniTaskVoid RefreshAfterScrollAsync()
        {
            // 等 ScrollToCell 的 0.35s 滚动动画结束后再刷新一次。
            await UniTask.Delay(450, ignoreTimeScale: true);
            if (_scroll == null)
            {
                return;
            }

            Refresh();
        }

        /// <summary>
        /// 等级驱动的锚点：优先返回第一个在视口下方（或取不到视口时）的未领完锚点，
        /// 其次返回第一个未领完锚点；所有锚点都领完时返回最后一个锚点行。
        /// </summary>
        private int ResolveAnchorIndex()
        {
            if (_scroll == null)
            {
                return -1;
            }

            // Without a visible range, the first pending anchor is returned straight away in the
            // loop below.
            bool hasViewport = TryGetVisibleIndexRange(out int minIndex, out int maxIndex);

            int firstPendingIndex = -1;
            // AnchorLevels is ascending, so the first match is the lowest qualifying level.
            for (int i = 0; i < AnchorLevels.Length; i++)
            {
                int level = AnchorLevels[i];
                if (IsAnchorFinished(level))
                {
                    continue;
                }

                int index = _scroll.IndexOfLevel(level);
                if (index < 0)
                {
                    continue;
                }

                if (firstPendingIndex < 0)
                {
                    firstPendingIndex = index;
                }

                // Example: with rows 3–8 visible and pending anchors at rows 5 and 12, row 5 is
                // remembered as the first pending row and row 12 is returned because it lies below
                // the viewport.
                if (!hasViewport || index > maxIndex)
                {
                    return index;
                }
            }

            // Reached when every pending anchor is at or above the viewport's last row; the jump
            // then goes to the lowest pending one.
            if (firstPendingIndex >= 0)
            {
                return firstPendingIndex;
            }

            // 所有里程碑都领完时固定停留最后一个。
            return FindLastAnchorIndex();
        }

        /// <summary>返回最后一个锚点等级对应的行；全部都没在列表中时退回 -1。</summary>
        private int FindLastAnchorIndex()
        {
            for (int i = AnchorLevels.Length - 1; i >= 0; i--)
            {
                int index = _scroll.IndexOfLevel(AnchorLevels[i]);
                if (index >= 0)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// 判断某级锚点是否已经被玩家领完。
        /// 未达到等级，或免费/已解锁付费奖励有未领取的，视为未完成。
        /// 数据完全拿不到时按“已完成”处理，避免锚点卡死。
        /// </summary>
        private bool IsAnchorFinished(int level)
        {
            // Levels without a row, or rows without data, count as finished so that the search
            // skips them.
            int index = _scroll.IndexOfLevel(level);
            if (index < 0)
            {
                return true;
            }

            BattlePassItemInfo item = _scroll.GetData(index);
            if (item == null)
            {
                return true;
            }

            // Levels above the player's current level always count as pending.
            if (level > _currentLevel)
            {
                return false;
            }

            // Tracks whether the row has any claimable reward at all. The loops return early on
            // the first unclaimed reward.
            bool hasReward = false;
            if (item.FreeGitItemInfo != null)
            {
                hasReward = true;
                if (!item.FreeGitItemInfo.IsReceived)
                {
                    return false;
                }
            }

            if (item.BuyGitItemInfos != null)
            {
                for (int i = 0; i < item.BuyGitItemInfos.Count; i++)
                {
                    BattlePassAwardItemInfo info = item.BuyGitItemInfos[i];
                    // Paid rewards that are not licensed are ignored, so locked premium rewards
                    // never keep an anchor pending.
                    if (info == null || !info.IsLicense)
                    {
                        continue;
                    }

                    hasReward = true;
                    if (!info.IsReceived)
                    {
                        return false;
                    }
                }
            }

            // A reached row with neither a free reward nor a licensed paid reward returns false
            // here.
            return hasReward;
        }

        /// <summary>当前进度行不在视口内时 Back 按钮可点击。</summary>
        private void RefreshBackToCurrent()
        {
            if (_backToCurrentButton == null)
            {
                return;
            }

            // Without a current row there is nothing to return to, so the button stays off.
            if (_currentIndex < 0)
            {
                SetBackToCurrentState(false);
                return;
            }

            // 当前进度整行还在视口内时不需要 Back，避免常驻造成误点。
            SetBackToCurrentState(!IsIndexVisible(_currentIndex));
        }

        /// <summary>
        /// The sentinels MaxValue and MinValue only cross over when at least one visible cell
        /// updates them, which makes the return value false for an empty result.
        /// </summary>
        private bool TryGetVisibleIndexRange(out int minIndex, out int maxIndex)
        {
            minIndex = int.MaxValue;
            maxIndex = int.MinValue;

            LoopScrollRect scrollRect = ScrollRect;
            if (scrollRect == null || scrollRect.viewport == null)
            {
                return false;
            }

            foreach (KeyValuePair<int, Transform> pair in _scroll.LiveCells)
            {
                Transform cell = pair.Value;
                // Inactive cells are skipped so that hidden pooled objects do not widen the range.
                if (cell == null || !cell.gameObject.activeSelf)
                {
                    continue;
                }

                if (!IsRectVisibleInViewport(cell as RectTransform, scrollRect.viewport))
                {
                    continue;
                }

                if (pair.Key < minIndex)
                {
                    minIndex = pair.Key;
                }

                if (pair.Key > maxIndex)
                {
                    maxIndex = pair.Key;
                }
            }

            return minIndex <= maxIndex;
        }

        /// <summary>
        /// A row that is not a live cell counts as not visible, even if it should be inside the
        /// viewport.
        /// </summary>
        private bool IsIndexVisible(int index)
        {
            LoopScrollRect scrollRect = ScrollRect;
            if (scrollRect == null || scrollRect.viewport == null)
            {
                return false;
            }

            if (!_scroll.LiveCells.TryGetValue(index, out Transform cell) || cell == null)
            {
                return false;
            }

            return IsRectVisibleInViewport(cell as RectTransform, scrollRect.viewport);
        }

        /// <summary>
        /// Checks vertical overlap only, and any partial overlap counts. A cell 10 units inside the
        /// viewport's bottom edge is visible.
        /// </summary>
        private bool IsRectVisibleInViewport(RectTransform target, RectTransform viewport)
        {
            if (target == null || viewport == null)
            {
                return false;
            }

            target.GetWorldCorners(_visibilityCorners);

            float minLocalY = float.MaxValue;
            float maxLocalY = float.MinValue;
            for (int i = 0; i < _visibilityCorners.Length; i++)
            {
                // Corners are converted into the viewport's local space so they can be compared
                // directly with viewport.rect.
                float localY = viewport.InverseTransformPoint(_visibilityCorners[i]).y;
                if (localY < minLocalY)
                {
                    minLocalY = localY;
                }

                if (localY > maxLocalY)
                {
                    maxLocalY = localY;
                }
            }

            Rect viewportRect = viewport.rect;
            // The comparisons are strict, so a cell that only touches an edge is not visible.
            return maxLocalY > viewportRect.yMin && minLocalY < viewportRect.yMax;
        }

        private void SetAnchorActive(bool active)
        {
            if (_anchorButton == null)
            {
                return;
            }

            // 大箭头节点结构由策划/美术维护，这里只切换显隐，不改局部位置/方向。
            if (_anchorButton.gameObject.activeSelf != active)
            {
                _anchorButton.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// The flag is stored even when the On and Off nodes are missing, because
        /// OnClickBackToCurrent reads the flag, not the nodes.
        /// </summary>
        private void SetBackToCurrentState(bool isClickable)
        {
            _isBackToCurrentClickable = isClickable;

            if (_backToCurrentOn != null && _backToCurrentOn.activeSelf != isClickable)
            {
                _backToCurrentOn.SetActive(isClickable);
            }

            // Off is always the opposite of On. Each is only changed when its state differs.
            if (_backToCurrentOff != null && _backToCurrentOff.activeSelf != !isClickable)
            {
                _backToCurrentOff.SetActive(!isClickable);
            }
        }

        /// <summary>
        /// Back 按钮文本走本地化 key。
        /// </summary>
        private void ApplyBackToCurrentText()
        {
            if (_txtBackToCurrent == null)
            {
                return;
            }

            _txtBackToCurrent.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyBackToCurrentProgress);
        }

        private void OnClickAnchor()
        {
            // The target is resolved again at click time, so it reflects the current scroll
            // position rather than the last Refresh.
            int anchorIndex = ResolveAnchorIndex();
            if (anchorIndex < 0)
            {
                return;
            }

            JumpToAnchor(anchorIndex);
        }

        /// <summary>
        /// The scroll starts first. The old bounce is then cancelled before a new token is created,
        /// so only one bounce can ever scale cells.
        /// </summary>
        private void JumpToAnchor(int targetIndex)
        {
            ScrollToIndex(targetIndex, AnchorStopViewportFraction);
            CancelAnchorBounce();
            _bounceCts = new CancellationTokenSource();
            PlayAnchorBounceAsync(targetIndex, _bounceCts.Token).Forget();
        }

        /// <summary>
        /// 跳转到里程碑按钮当前显示的等级，并记住该等级直到下次拖动。
        /// </summary>
        private void OnClickMilestone()
        {
            // Values of zero or below mean no milestone level has been applied since SetData.
            if (_milestoneLevel <= 0)
            {
                return;
            }

            int index = _scroll.IndexOfLevel(_milestoneLevel);
            if (index < 0)
            {
                return;
            }

            // Remembered so that RefreshMilestone keeps the button above the level the player just
            // jumped to until the next drag.
            _milestoneJumpedLevel = _milestoneLevel;
            CancelAnchorBounce();
            ScrollToIndex(index, AnchorStopViewportFraction);
            // Refreshes at once with the pre-scroll layout. ScrollToIndex has already scheduled
            // the later refreshes.
            Refresh();
        }

        /// <summary>
        /// 开始拖动时清除里程碑跳转记忆并刷新。
        /// </summary>
        private void OnScrollBeginDrag()
        {
            // Only refreshes when a jump is remembered, so ordinary drags do not trigger extra
            // work.
            if (_milestoneJumpedLevel <= 0)
            {
                return;
            }

            _milestoneJumpedLevel = -1;
            Refresh();
        }

        /// <summary>
        /// 底部里程碑按当前可见区首行等级选级；
        /// 可见区末行是列表最后一行或等级无效时隐藏。
        /// </summary>
        private void RefreshMilestone()
        {
            int level;
            // The milestone level comes from the visible rows when any are visible, and from the
            // player's level otherwise.
            if (TryGetVisibleIndexRange(out int minIndex, out int maxIndex))
            {
                BattlePassItemInfo lastVisible = _scroll.GetData(maxIndex);
                // Hidden when the list is scrolled to its last row, or when the last visible row
                // has a negative level.
                if (IsLastIndex(maxIndex) || (lastVisible != null && lastVisible.SelfLevel < 0))
                {
                    SetMilestoneActive(false);
                    return;
                }

                BattlePassItemInfo lastRow = _scroll.GetData(minIndex);
                // The minimum of 1 keeps the rounding step below from producing 0. Missing data
                // also falls back to 1.
                level = lastRow != null ? Mathf.Max(1, lastRow.SelfLevel) : 1;
                // 只有 min 行顶部已到达视口顶部区域才 +1
                if (level % MilestoneLevelStep == 0 && IsCellTopPassed(minIndex))
                {
                    // Example: first visible row at level 20 whose top is within the offset of the
                    // viewport top becomes 21, which rounds up to 30 below; otherwise it stays 20.
                    level++;
                }

                // 点击跳转后至少保持在跳转目标的下一级
                level = ApplyMilestoneJumped(level);
            }
            else
            {
                // With nothing visible, the player's level is used, clamped to at least 1.
                level = Mathf.Max(1, _currentLevel);
            }

            // 向上对齐到 MilestoneLevelStep 的整数倍，且不超过最后一个锚点等级。
            level = (level + MilestoneLevelStep - 1) / MilestoneLevelStep * MilestoneLevelStep;
            // Capped at the last anchor level, so values above 50 show 50.
            level = Mathf.Min(level, AnchorLevels[AnchorLevels.Length - 1]);

            // The reward views are only rewritten when the level changes. A failed apply leaves
            // _milestoneLevel as it was and hides the button.
            if (level != _milestoneLevel)
            {
                if (!ApplyMilestone(level))
                {
                    SetMilestoneActive(false);
                    return;
                }
            }

            SetMilestoneActive(true);
        }

        private bool IsLastIndex(int index)
        {
            LoopScrollRect scrollRect = ScrollRect;
            // An empty list never reports a last index, so the milestone button is not hidden for
            // that reason.
            return scrollRect != null && scrollRect.totalCount > 0 && index >= scrollRect.totalCount - 1;
        }

        /// <summary>
        /// OnClickMilestone 点击跳转后记住目标级，选级不低于目标的下一级。
        /// </summary>
        private int ApplyMilestoneJumped(int level)
        {
            if (_milestoneJumpedLevel <= 0)
            {
                return level;
            }

            // Example: after jumping to 30, a visible level of 25 becomes 31, which then rounds up
            // to 40.
            return Mathf.Max(level, _milestoneJumpedLevel + 1);
        }

        /// <summary>
        /// 回写当前级奖励与 badge 状态。返回 false 时调用者隐藏按钮。
        /// </summary>
        private bool ApplyMilestone(int level)
        {
            // A null row for this level hides the button through the false return.
            BattlePassItemInfo item = _scroll.GetData(_scroll.IndexOfLevel(level));
            if (item == null)
            {
                return false;
            }

            // Updated only once the row exists, so a failed level is tried again on the next
            // refresh.
            _milestoneLevel = level;

            _milestoneFree.Set(item.FreeGitItemInfo, LocalizationKeyMilestoneFree);
            // Only the first paid reward is shown, whether or not it is licensed.
            BattlePassAwardItemInfo paidInfo = item.BuyGitItemInfos != null && item.BuyGitItemInfos.Count > 0
                ? item.BuyGitItemInfos[0]
                : null;
            _milestonePaid.Set(paidInfo, LocalizationKeyMilestonePaid);

            // Reached decides the badge and both text colours. For example, level 30 with current
            // level 35 shows the On badge.
            bool reached = level <= _currentLevel;
            if (_milestoneBadgeOn != null)
            {
                _milestoneBadgeOn.SetActive(reached);
            }

            if (_milestoneBadgeOff != null)
            {
                _milestoneBadgeOff.SetActive(!reached);
            }

            if (_txtMilestoneLevel != null)
            {
                _txtMilestoneLevel.text = level.ToString();
                if (ColorUtility.TryParseHtmlString(reached ? ColorMilestoneReached : ColorMilestoneFuture, out Color textColor))
                {
                    _txtMilestoneLevel.color = textColor;
                }
            }

            if (_txtMilestoneLV != null)
            {
                if (ColorUtility.TryParseHtmlString(reached ? ColorMilestoneLVReached : ColorMilestoneLVFuture, out Color lvColor))
                {
                    _txtMilestoneLV.color = lvColor;
                }
            }

            return true;
        }

        private void SetMilestoneActive(bool active)
        {
            // Only reached through RefreshMilestone, which Refresh calls only when
            // _milestoneButton is non-null.
            if (_milestoneButton.activeSelf != active)
            {
                _milestoneButton.SetActive(active);
            }
        }

        /// <summary>
        /// 行顶是否已到达视口顶部 MilestonePassedOffset 范围内（或已越过视口顶）。
        /// </summary>
        private bool IsCellTopPassed(int index)
        {
            LoopScrollRect scrollRect = ScrollRect;
            if (scrollRect == null || scrollRect.viewport == null)
            {
                return false;
            }

            if (!_scroll.LiveCells.TryGetValue(index, out Transform cell) || cell == null)
            {
                return false;
            }

            RectTransform target = cell as RectTransform;
            if (target == null)
            {
                return false;
            }

            target.GetWorldCorners(_visibilityCorners);
            float maxLocalY = float.MinValue;
            for (int i = 0; i < _visibilityCorners.Length; i++)
            {
                float localY = scrollRect.viewport.InverseTransformPoint(_visibilityCorners[i]).y;
                if (localY > maxLocalY)
                {
                    maxLocalY = localY;
                }
            }

            // Example: with the viewport's top at 500, a cell whose top is at 460 or higher counts
            // as passed.
            return maxLocalY >= scrollRect.viewport.rect.yMax - MilestonePassedOffset;
        }

        #region Node Resolution

        private void BindMilestoneNodes()
        {
            // Without this node the controller stays in anchor mode and the remaining milestone
            // fields stay null.
            _milestoneButton = FindNode(_root, NodeBtnMilestone);
            if (_milestoneButton == null)
            {
                return;
            }

            Transform milestoneTransform = _milestoneButton.transform;
            _milestoneBadgeOn = FindNode(milestoneTransform, NodeImgMilestoneBadgeOn);
            _milestoneBadgeOff = FindNode(milestoneTransform, NodeImgMilestoneBadgeOff);
            _txtMilestoneLevel = FindNode(milestoneTransform, NodeTxtMilestoneLevel)?.GetComponent<Text>();
            _txtMilestoneLV = FindNode(milestoneTransform, NodeTxtMilestoneLV)?.GetComponent<Text>();
            // The free and paid views share the same search root and differ only in the side name
            // inserted into their child names.
            _milestoneFree = new MilestoneAward(this, milestoneTransform, NodeMilestoneFree);
            _milestonePaid = new MilestoneAward(this, milestoneTransform, NodeMilestonePaid);
        }

        /// <summary>
        /// 锚点跳转后的缩放脉冲：滚动结束后按 sin 曲线放大再回落，结束时恢复原始 scale。
        /// </summary>
        private async UniTaskVoid PlayAnchorBounceAsync(int targetIndex, CancellationToken token)
        {
            // 滚动动画（350ms）结束后再等 AnchorBounceSettleMs 才起弹跳。
            if (await UniTask.Delay(410, ignoreTimeScale: false, PlayerLoopTiming.Update, token).SuppressCancellationThrow() || _scroll == null)
            {
                return;
            }

            // The cell is looked up after the delay, since recycling may have moved the target row
            // out of LiveCells while the list scrolled.
            if (!_scroll.LiveCells.TryGetValue(targetIndex, out Transform cell) || cell == null)
            {
                return;
            }

            try
            {
                // Elapsed is advanced before scaling, so the first frame already shows a small
                // enlargement.
                float elapsed = 0f;
                while (elapsed < AnchorBounceDuration)
                {
                    // Uses unscaled time, so the pulse still plays when the time scale is zero.
                    elapsed += Time.unscaledDeltaTime;
                    // Example: at 0.12 s the sine is 1, so the scale is 1.06; at 0.24 s it returns
                    // to 1.
                    float scale = 1f + (AnchorBouncePeakScale - 1f) * Mathf.Sin(Mathf.Clamp01(elapsed / AnchorBounceDuration) * Mathf.PI);

                    // Stops when the cell object has been destroyed during the animation.
                    if (cell == null)
                    {
                        return;
                    }

                    cell.localScale = new Vector3(scale, scale, 1f);
                    // Any cancellation ends the loop, and the finally block still restores the
                    // scale.
                    if (await UniTask.Yield(PlayerLoopTiming.Update, token, true).SuppressCancellationThrow() || _scroll == null)
                    {
                        return;
                    }
                }
            }
            finally
            {
                if (cell != null)
                {
                    // Runs on every exit path, including cancellation, so a recycled cell never
                    // keeps an enlarged scale.
                    cell.localScale = Vector3.one;   // 必须归回，避免缩放残留
                }
            }
        }

        private void OnClickBackToCurrent()
        {
            // 状态读 _isBackToCurrentClickable。
            if (!_isBackToCurrentClickable)
            {
                return;
            }

            // Clears the milestone jump memory so the milestone level follows the scroll position
            // again.
            _milestoneJumpedLevel = -1;
            // Clickable implies _currentIndex was a valid row at the last refresh.
            ScrollToIndex(_currentIndex, BackToCurrentCenterFraction);
            Refresh();
        }

        /// <summary>
        /// 走 LoopScrollRect 的 ScrollToCellWithinTime 滚动到指定 index。
        /// offset 只承载“目标想停在 viewport 的什么位置”。
        /// </summary>
        private void ScrollToIndex(int index, float viewportFraction)
        {
            LoopScrollRect scrollRect = ScrollRect;
            if (scrollRect == null || index < 0 || index >= scrollRect.totalCount)
            {
                return;
            }

            // Falls back to the scroll rect's own rectangle when no viewport is assigned.
            RectTransform viewport = scrollRect.viewport != null
                ? scrollRect.viewport
                : scrollRect.transform as RectTransform;

            // Example: an 800-unit viewport with fraction 0.5 gives 400, which is passed negated
            // as the offset together with the ToStart scroll mode.
            float offset = viewport.rect.height * viewportFraction;
            scrollRect.ScrollToCellWithinTime(
                index,
                ScrollDuration,
                -offset,
                LoopScrollRectBase.ScrollMode.ToStart);

            // 延迟几帧以及滚动结束后各刷新一次，等布局重建完成后再判断目标是否可见。
            RefreshDeferredAsync().Forget();
            // One refresh after two frames and one after about 450 ms, so the controls update both
            // early and once the animation is done.
            RefreshAfterScrollAsync().Forget();
        }

        /// <summary>
        /// Pre-order depth-first search that checks the parent itself first and returns the first
        /// match. Duplicate names resolve to the earliest node in hierarchy order.
        /// </summary>
        private GameObject FindNode(Transform parent, string nodeName)
        {
            if (parent == null || string.IsNullOrEmpty(nodeName))
            {
                return null;
            }

            if (parent.name == nodeName)
            {
                return parent.gameObject;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                GameObject result = FindNode(parent.GetChild(i), nodeName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private void EnsureAnchorNodes()
        {
            // A node placed in the prefab is used as-is; a placeholder is created only when none
            // is found.
            GameObject anchorRoot = FindNode(_root, NodeBtnAnchor);
            if (anchorRoot == null)
            {
                GameObject passBoard = FindNode(_root, NodePassBoard);
                LoopScrollRect scrollRect = ScrollRect;
                // The placeholder parent is the pass board node first, then the scroll rect's
                // parent. With neither, the anchor stays null and all anchor logic is skipped.
                Transform parent = passBoard != null
                    ? passBoard.transform
                    : scrollRect != null
                        ? scrollRect.transform.parent
                        : null;
                if (parent == null)
                {
                    return;
                }

                anchorRoot = CreatePlaceholderAnchor(parent);
            }

            _anchorButton = anchorRoot.GetComponent<RectTransform>();
            GameObject icon = FindNode(anchorRoot.transform, NodeImgAnchorIcon);
            Image iconImage = icon != null ? icon.GetComponent<Image>() : null;
            // A sprite is only assigned when the icon has none, so art set in the prefab is kept.
            if (iconImage != null && iconImage.sprite == null)
            {
                iconImage.sprite = ResourceService.Inst.GetItem(AnchorIconName);
            }

            // The arrow images are optional; ApplyAnchorArrow skips whichever ones are missing.
            _imgArrowUp = FindNode(anchorRoot.transform, NodeImgArrowUp);
            _imgArrowDown = FindNode(anchorRoot.transform, NodeImgArrowDown);
        }

        private void EnsureBackToCurrentNodes(Text fontSource)
        {
            // As with the anchor, a prefab node wins over a placeholder.
            GameObject backButton = FindNode(_root, NodeBtnBackToCurrent);
            if (backButton == null)
            {
                GameObject frame = FindNode(_root, NodeFrame);
                Transform parent = frame != null ? frame.transform : _root;
                if (parent == null)
                {
                    return;
                }

                // The placeholder contains the On, Off and text child nodes, so the lookups below
                // find them.
                backButton = CreatePlaceholderBackToCurrent(parent, fontSource);
            }

            _backToCurrentButton = backButton;
            _backToCurrentOn = FindNode(backButton.transform, NodeImgBackToCurrentOn);
            _backToCurrentOff = FindNode(backButton.transform, NodeImgBackToCurrentOff);
            GameObject textNode = FindNode(backButton.transform, NodeTxtBackToCurrent);
            _txtBackToCurrent = textNode != null ? textNode.GetComponent<Text>() : null;
        }

        private GameObject CreatePlaceholderAnchor(Transform parent)
        {
            // Anchored at the parent's right edge, 30% up its height. The x position −20 − 200×0.5
            // = −120 places the centre so that the right edge is 20 units in.
            GameObject root = CreateNode(
                NodeBtnAnchor,
                parent,
                new Vector2(1f, PlaceholderAnchorHeightRatio),
                new Vector2(1f, PlaceholderAnchorHeightRatio),
                new Vector2(-PlaceholderAnchorEdgeMargin - PlaceholderAnchorSize * 0.5f, 0f),
                new Vector2(PlaceholderAnchorSize, PlaceholderAnchorSize));
            Image background = root.AddComponent<Image>();
            // The background is fully transparent but still receives raycasts, so the whole
            // 200×200 area takes clicks.
            background.color = new Color(1f, 1f, 1f, 0f);
            background.raycastTarget = true;

            GameObject icon = CreateNode(
                NodeImgAnchorIcon,
                root.transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(PlaceholderAnchorSize, PlaceholderAnchorSize));
            Image iconImage = icon.AddComponent<Image>();
            // The icon does not receive raycasts, so clicks pass through to the background that
            // holds the click handler.
            iconImage.raycastTarget = false;

            return root;
        }

        private GameObject CreatePlaceholderBackToCurrent(Transform parent, Text fontSource)
        {
            // Centred horizontally at the parent's bottom edge and raised 120 units.
            GameObject root = CreateNode(
                NodeBtnBackToCurrent,
                parent,
                new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f),
                new Vector2(0f, PlaceholderBottomInset),
                new Vector2(PlaceholderButtonWidth, PlaceholderButtonHeight));

            Image background = root.AddComponent<Image>();
            background.color = new Color(1f, 1f, 1f, 0f);
            background.raycastTarget = true;

            GameObject off = CreateNode(
                NodeImgBackToCurrentOff,
                root.transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(PlaceholderButtonWidth, PlaceholderButtonHeight));
            Image offImage = off.AddComponent<Image>();
            // Off is created before On, so On draws over it when both are active.
            // SetBackToCurrentState keeps only one of them active.
            offImage.color = new Color(0.35f, 0.35f, 0.35f, 0.9f);

            GameObject on = CreateNode(
                NodeImgBackToCurrentOn,
                root.transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(PlaceholderButtonWidth, PlaceholderButtonHeight));
            Image onImage = on.AddComponent<Image>();
            onImage.color = new Color(0.16f, 0.42f, 0.78f, 0.95f);

            GameObject textNode = CreateNode(
                NodeTxtBackToCurrent,
                root.transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(PlaceholderButtonWidth, PlaceholderButtonHeight));
            Text label = textNode.AddComponent<Text>();
            // Copies font, size, colour and style from the caller's text so the placeholder
            // matches the surrounding UI.
            if (fontSource != null)
            {
                label.font = fontSource.font;
                label.fontSize = fontSource.fontSize;
                label.color = fontSource.color;
                label.fontStyle = fontSource.fontStyle;
            }

            if (label.font == null)
            {
                // Requests a localized font asset asynchronously. The callback skips the
                // assignment if the label has been destroyed, a font was set in the meantime, or
                // no font loaded.
                LocalizationMGR.Inst.GetLocalizedAssetAsync<Font>("Font", font =>
                {
                    if (label == null || label.font != null || font == null)
                    {
                        return;
                    }

                    label.font = font;
                });
            }
            label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;

            return root;
        }

        private GameObject CreateNode(
            string nodeName,
            Transform parent,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Vector2 anchoredPosition,
            Vector2 sizeDelta)
        {
            // Created with a RectTransform so the layout fields below can be set immediately.
            GameObject node = new GameObject(nodeName, typeof(RectTransform));
            if (parent != null)
            {
                node.layer = parent.gameObject.layer;
            }

            RectTransform rectTransform = node.GetComponent<RectTransform>();
            // Passing false keeps local values, so the anchors, position and size set below are
            // relative to the parent.
            rectTransform.SetParent(parent, false);
            rectTransform.anchorMin = anchorMin;
            rectTransform.anchorMax = anchorMax;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = anchoredPosition;
            rectTransform.sizeDelta = sizeDelta;
            rectTransform.localScale = Vector3.one;
            return node;
        }

        #endregion

        /// <summary>
        /// Ascending order is required by ResolveAnchorIndex and FindLastAnchorIndex, and the last
        /// entry caps the milestone level.
        /// </summary>
        private static readonly int[] AnchorLevels = { 10, 20, 30, 40, 50 };

        /// <summary>
        /// Binds one reward slot of the milestone button, free or paid, and fills it from a reward
        /// record. Each of its nodes is optional.
        /// </summary>
        private class MilestoneAward
        {
            private readonly GameObject _frame;
            private readonly Image _icon;
            private readonly Text _count;
            private readonly Text _label;
            private readonly Text _name;
            private readonly int _nameMaxSize;

            public MilestoneAward(BattlePassScrollNavigator owner, Transform root, string side)
            {
                // Names are built as prefix, side, suffix, for example "img_Milestone" + "Free" +
                // "Frame".
                _frame = owner.FindNode(root, "img_Milestone" + side + NodeFrame);
                _icon = owner.FindNode(root, "img_Milestone" + side + "Icon")?.GetComponent<Image>();
                _count = owner.FindNode(root, "txt_Milestone" + side + "Count")?.GetComponent<Text>();
                _label = owner.FindNode(root, "txt_Milestone" + side + "Label")?.GetComponent<Text>();
                _name = owner.FindNode(root, "txt_Milestone" + side + "Name")?.GetComponent<Text>();
                if (_name != null)
                {
                    // The prefab's maximum font size is captured once, so each SetFitName call
                    // starts from the same limit.
                    _nameMaxSize = _name.resizeTextMaxSize;
                }
            }

            public void Set(BattlePassAwardItemInfo info, string labelKey)
            {
                // A null reward hides the frame, label and name. The icon and count are left as
                // they were.
                bool hasInfo = info != null;
                if (_frame != null)
                {
                    _frame.SetActive(hasInfo);
                }

                if (_label != null)
                {
                    _label.gameObject.SetActive(hasInfo);
                }

                if (_name != null)
                {
                    _name.gameObject.SetActive(hasInfo);
                }

                if (!hasInfo)
                {
                    return;
                }

                if (_icon != null)
                {
                    BattlePassItem.ApplyPassIcon(_icon, info);
                    // The icon is turned off when the reward has no level sprite, so no empty
                    // image shows.
                    _icon.enabled = info.SpriteLevelIcon != null;
                }

                if (_count != null)
                {
                    _count.text = BattlePassItem.FormatAmount(info.LevelAmonut);
                }

                if (_label != null)
                {
                    _label.text = LocalizationMGR.Inst.GetLocalizedString(labelKey);
                }

                if (_name != null)
                {
                    // Passes the stored maximum size so the name is fitted against the prefab's
                    // limit, not whatever size the last name left.
                    BattlePassItem.SetFitName(_name, info.GetItemName(), _nameMaxSize);
                }
            }
        }
    }
}
