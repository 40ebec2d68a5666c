/*
 * Shows one semester's main-story chapters as a scrolling LoopListView2, with one extra
 * locked-preview item after the last visible chapter, and drives it from MainStoryEvent,
 * LobbyEvent and ItemEvent. Progress replies are cached per chapter key in _chapterData.
 * BuildVisibleChapters slices the semester list from that cache, and ComputeCurrentTarget derives
 * the current chapter and scene that feed cell setup, the arrow hint, scrolling and music. After a
 * battle, the UpdateMainStory handler either starts PlayChapterClearSequence or calls
 * HandleProgressUpdate, which may start PlayVictoryWalk. Both sequences share _spineMoveCts and
 * hold flags that OnGetItemByIndex reads to freeze cell state, while Update reorders cell
 * siblings, toggles the arrow and switches music once scrolling stops.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using SuperScrollView;
using UnityEngine;

using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Singleton;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 主線故事地圖 Canvas（SuperScrollView 版本）。
    /// - 外層用 SuperScrollView 捲動「多章節」；每個 item 由 <see cref="MainStoryChapterCell"/> 顯示一章的關卡。
    /// - 各章資料為 <see cref="ChapterMainStory"/>，由 MainStoryEvent(UpdateMainStory) 快取至 _chapterData。
    /// - 戰鬥返回時依進度變化播放通關 / 解鎖序列，否則直接捲到目前進度關卡。
    /// </summary>
    public class CanvasMainStoryMap : BaseUIController,
        IEventListener<MainStoryEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<ItemEvent>
    {
        /// <summary>
        /// ShowCanvas picks the size by comparing LocalizationMGR.CurrentImageSuffix with
        /// LOCALE_SUFFIX_EN, and both entrance titles always get the same size.
        /// </summary>
        private const int ENTRANCE_FONT = 32; // 入口按鈕文字字級（主線地圖 / 角色劇情）
        private const int ENTRANCE_FONT_EN = 22; // 入口按鈕英文字級（common_txt_english 較寬）
        private const string LOCALE_SUFFIX_EN = "_en"; // LocalizationMGR.CurrentImageSuffix 的英文後綴

        /// <summary>
        /// Prefab names passed to LoopListView2.NewListViewItem in OnGetItemByIndex: chapter items
        /// use the first, and the single trailing locked item uses the second.
        /// </summary>
        private const string CellPrefabName = "MainStoryChapterCell";
        private const string PreviewCellPrefabName = "MainStoryLockedPreviewCell";
        /// <summary>
        /// Update treats the list as scrolling while the user drags or while the ScrollRect
        /// velocity magnitude is above this value. The change from moving to still triggers
        /// SwitchBgmToCenterChapter.
        /// </summary>
        private const float ScrollStopVelocity = 30f; // 捲動速度低於此值視為已停止
        // 主線背景音樂（章節資料 BGM 為空時使用）
        private const string DefaultBgmTag = "__mainstory_default__";

        // ==================== Inspector ====================

        [Header("SuperScrollView")]
        [SerializeField, Tooltip("章節捲動列表（掛 ScrollRect + LoopListView2）")]
        private LoopListView2 _loopListView;

        /// <summary>
        /// The same-chapter victory walk passes this duration to both WalkSpine and
        /// ScrollNodeToTargetAsync, so the spine and the list finish moving together.
        /// </summary>
        private const float SpineMoveDuration = 1f; // 目標位置捲軸移動時間
        /// <summary>
        /// Set by the FocusMainStory GoTo. While it is true, OnGetItemByIndex gives cells no
        /// current scene and ComputeCurrentTarget ignores the guide lock. ShowMainStory,
        /// HandleProgressUpdate or the chapter-clear branch clears it.
        /// </summary>
        private bool _isReturnFromBattle; // 戰鬥返回標記

        /// <summary>
        /// True while a clear or walk sequence runs. During that time ShowCanvas skips rebuilding
        /// the list, level clicks are ignored, deferred rebuilds and reward refreshes wait, and
        /// each sequence's finally block resets it.
        /// </summary>
        private bool _isPlayingVictoryAnim;

        // 新手引導期間鎖定顯示的章節與關卡
        private const string GuideLockChapterKey = "S1C01";
        /// <summary>
        /// Used with GuideLockChapterKey while the guide lock conditions hold. ComputeCurrentTarget
        /// then returns this chapter and scene regardless of cached progress.
        /// </summary>
        private const int GuideLockSceneId = 1;

        /// <summary>
        /// Owned by whichever sequence is running. CancelSpineMove cancels and disposes it, and
        /// each sequence creates a fresh one, so starting a new sequence or leaving the map stops
        /// the old one at its next await.
        /// </summary>
        private CancellationTokenSource _spineMoveCts;
        /// <summary>
        /// Foreground state from the previous frame. Update compares against it to detect re-entry
        /// into the map and force one sibling reorder.
        /// </summary>
        private bool _wasForeground;

        /// <summary>
        /// Example: for a viewport whose local rect has yMin -960, bottom alignment targets local y
        /// -460, which is then converted to world space.
        /// </summary>
        private const float BottomAlignMargin = 500f;          // 底部對齊時與視窗底緣的距離
        private const float ScrollToUnlockDuration = 1f;
        private const float CloudRevealScrollOffset = 0f;
        private const float CloudRevealScrollDuration = 0.4f;
        /// <summary>
        /// WaitAnimDone moves on after this even if an animation callback never fires. A lost
        /// callback therefore delays each sequence step by at most five seconds.
        /// </summary>
        private const int AnimDoneTimeoutMs = 5000;            // 等待動畫完成的逾時（毫秒）

        /// <summary>
        /// Set when NextChapter crosses into another semester. The next UpdateMainStory then
        /// rebuilds the list around the new semester once its data is cached, unless a sequence is
        /// playing. ShowCanvas clears it because it rebuilds from the current cache itself.
        /// </summary>
        private bool _rebuildOnNextData;
        /// <summary>
        /// The canvas's own visibility flag, set in ShowCanvas and cleared only when a GoTo to
        /// another screen hides the map. It gates the not-open redirect, the delayed chapter-select
        /// close, reward refreshes and GetLevelNodeRect.
        /// </summary>
        private bool _isShowing;
        /// <summary>
        /// Scrolling state from the previous frame, used to detect the end of a drag.
        /// </summary>
        private bool _wasScrolling;
        /// <summary>
        /// Whether the last clicked level was already done when entered. Replaying a cleared level
        /// must not count as a chapter clear or a progress walk.
        /// </summary>
        private bool _enteredClearedLevel;

        // ==================== UI References ====================

        private LevelInfoActor _levelInfoActor;      // 關卡資訊面板
        /// <summary>
        /// Update toggles this every frame from ShouldShowExploreArrow.
        /// </summary>
        private GameObject _imgArrow;

        private Text txt_levelChooseTitle;
        private Text txt_plotTitle;
        private Text txt_chapterStoryTitle;
        private Text txt_arrowTitle;
        private Text txt_go, txt_award;
        private GameObject _img_MainRedPoint, _img_PlotRedPoint;
        /// <summary>
        /// Click guard for the entrance buttons; OnLock raises it for 500 ms.
        /// </summary>
        private bool _isLock;
        /// <summary>
        /// Token of the pending OnLock delay. A new OnLock cancels it so the lock window restarts.
        /// </summary>
        private CancellationTokenSource _cancelToken;

        #region Initialize
        /// <summary>
        /// Resolves UI references by name under RootTransformCache. The scroll list can be wired in
        /// the inspector; otherwise it is looked up from an object named ScrollView. It stays null
        /// if that object lacks a LoopListView2, and then Update and the list builders return
        /// early. The level info panel is initialized and hidden here, so it only appears after a
        /// boss-level click.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            if (_loopListView == null)
            {
                // 自動搜尋 SuperScrollView（名稱或組件）
                var scrollObj = Utilities.Select(RootTransformCache, transform, "ScrollView");
                _loopListView = scrollObj?.GetComponent<LoopListView2>();
            }
           txt_award = Utilities.Select(RootTransformCache, transform, "txt_award").GetComponent<Text>();
            txt_levelChooseTitle = Utilities.Select(RootTransformCache, transform, "txt_levelChooseTitle").GetComponent<Text>();
            txt_plotTitle = Utilities.Select(RootTransformCache, transform, "txt_plotTitle").GetComponent<Text>();
            txt_chapterStoryTitle = Utilities.Select(RootTransformCache, transform, "txt_chapterStoryTitle").GetComponent<Text>();
            txt_arrowTitle= Utilities.Select(RootTransformCache, transform, "txt_arrowTitle").GetComponent<Text>();
            txt_go= Utilities.Select(RootTransformCache, transform, "txt_go").GetComponent<Text>();
            _img_MainRedPoint= Utilities.Select(RootTransformCache, transform, "img_MainRedPoint");
            _img_PlotRedPoint= Utilities.Select(RootTransformCache, transform, "img_PlotRedPoint");
            // 關卡資訊面板
            _levelInfoActor = Utilities.Select(RootTransformCache, transform, "LevelInfoActor").GetComponent<LevelInfoActor>();
            _levelInfoActor.Initialize();
            _levelInfoActor.HideCanvas();
            // 箭頭提示
            _imgArrow = Utilities.Select(RootTransformCache, transform, "img_arrow");

        }
        /// <summary>
        /// Adds a ClickEventWithSound to each of the three entrance buttons and points it at the
        /// matching tab handler.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // 切換頁籤
            Utilities.Select(RootTransformCache, transform, "btn_plot")
                     .AddComponent<ClickEventWithSound>().OnClickCall = ShowPlot;
            Utilities.Select(RootTransformCache, transform, "btn_levelChoose")
                     .AddComponent<ClickEventWithSound>().OnClickCall = ShowLevelChoose;
            Utilities.Select(RootTransformCache, transform, "btn_ChapterStory")
                     .AddComponent<ClickEventWithSound>().OnClickCall = ShowChapterStory;
        }

        /// <summary>
        /// Subscribes to the three event streams handled below; UnregisterEvent mirrors these
        /// calls.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<MainStoryEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<ItemEvent>(this);
        }

        /// <summary>
        /// Besides unsubscribing, hides the level info panel and cancels any running clear or walk
        /// sequence, so its continuations stop at the next await.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<MainStoryEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<ItemEvent>(this);
            if (_levelInfoActor != null) _levelInfoActor.HideCanvas();
            CancelSpineMove();
        }

        /// <summary>
        /// The canvas starts hidden. It is shown only when a LobbyEvent GoTo or a MainStoryEvent
        /// reaches ShowCanvas.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// Last progress target seen. An empty key and -1 mean unknown, so the first
        /// HandleProgressUpdate records a baseline instead of treating it as a change.
        /// </summary>
        private string _lastCurrentKey = string.Empty;
        private int _lastCurrentScene = -1;

        /// <summary>同一學期內的全部章節。</summary>
        private readonly List<ChapterMainsClass> _semesterChapters = new List<ChapterMainsClass>();

        /// <summary>目前真正展示給玩家的章節序列（學期章節依解鎖狀態切出來的前綴）。</summary>
        private readonly List<ChapterMainsClass> _visibleChapters = new List<ChapterMainsClass>();
        /// <summary>
        /// Scratch list reused by ReorderCellsByChapter so the per-frame sort does not allocate.
        /// </summary>
        private readonly List<MainStoryChapterCell> _reorderTmp = new List<MainStoryChapterCell>();
        /// <summary>
        /// OnGetItemByIndex raises this whenever it creates an item, so the next foreground Update
        /// re-sorts siblings. It starts true so the first build is sorted once.
        /// </summary>
        private bool _reorderDirty = true;
        /// <summary>
        /// Item count and first item index seen by the last HasVisibleItemsChanged call. The -1
        /// starting values force the first check to report a change.
        /// </summary>
        private int _lastReorderItemCount = -1;
        private int _lastReorderFirstItemIndex = -1;
        /// <summary>
        /// Caches the component of each list item so GetComponent runs once per item. This matters
        /// because ReorderCellsByChapter and FindCell read these on most frames.
        /// </summary>
        private readonly Dictionary<LoopListViewItem2, MainStoryChapterCell> _chapterCellCache =
            new Dictionary<LoopListViewItem2, MainStoryChapterCell>();
        private readonly Dictionary<LoopListViewItem2, MainStoryLockedPreviewCell> _previewCellCache =
            new Dictionary<LoopListViewItem2, MainStoryLockedPreviewCell>();
        /// <summary>
        /// Semester prefix, as returned by ParseSemester, of the chapters in _semesterChapters. It
        /// is compared to decide whether browsing or advancing needs another semester's data.
        /// </summary>
        private string _currentSemester = string.Empty;

        /// <summary>目前播放中的背景音樂標記（同章切換不重載音樂）。</summary>
        private string _bgmChapterKey = string.Empty;
        /// <summary>
        /// BGM name or DefaultBgmTag last requested. Clearing it forces the next SwitchChapterBgm
        /// to replay, even for the same chapter.
        /// </summary>
        private string _currentBgm = string.Empty;
        /// <summary>
        /// Chapter chosen from the chapter-select screen. When set, it overrides the progress
        /// chapter for targeting, scrolling and the chapter story button. ShowMainStory and
        /// CheckTargetNotOpen clear it.
        /// </summary>
        private string _browseChapterKey = string.Empty;

        /// <summary>各章節進度資料快取（key = ChapterMainKey）。</summary>
        private readonly Dictionary<string, ChapterMainStory> _chapterData = new Dictionary<string, ChapterMainStory>();
        /// <summary>
        /// Chapter whose cell is configured with holdCloud while a sequence runs.
        /// </summary>
        private string _cloudHoldChapterKey = string.Empty;
        /// <summary>
        /// Scene shown as current in the held chapter during the clear sequence; reset to -1 once
        /// the burn animation has finished.
        /// </summary>
        private int _victoryHoldSceneId = -1;
        /// <summary>
        /// Next chapter in the same semester, whose cell gets revealCover while the clear sequence
        /// runs. It is emptied just before that cell's cloud overlay fades.
        /// </summary>
        private string _revealCoverChapterKey = string.Empty;
        /// <summary>
        /// Chapter of the last clicked level. UpdateMainStory checks whether this chapter just
        /// became fully cleared.
        /// </summary>
        private string _enteredChapterKey = string.Empty;

        #endregion

        #region Update

        /// <summary>
        /// 偵測使用者停止拖曳時依中央章節切換 BGM，更新箭頭提示，並在需要時依章節重排格子順序。
        /// </summary>
      private void Update()
        {
            // Leaving the screen resets _wasForeground, so coming back counts as a fresh entry.
            if (!IsShow) { _wasForeground = false; return; }
            // mListViewInited only becomes true after BuildListUI calls InitListView, so nothing
            // below runs before the first build.
            if (_loopListView == null || !_loopListView.mListViewInited) return;
            var sr = _loopListView.ScrollRect;
            if (sr == null) return;

            bool isScrolling = _loopListView.IsDraging || sr.velocity.magnitude > ScrollStopVelocity;
            // Only MainStory and FocusMainStory count as the map being in front. For any other
            // target, the code below stops after updating the drag and foreground flags.
            bool isMapFore = (Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.MainStory)
                          || (Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.FocusMainStory);

            // 偵測「拖動結束」：由動 → 靜；同時需處於主線地圖
            if (_wasScrolling && !isScrolling && isMapFore)
                SwitchBgmToCenterChapter();
            // Recorded every frame, in front or not. A drag that ends while the map is behind
            // another screen therefore does not fire a music switch later.
            _wasScrolling = isScrolling;

            // 前景轉正（從非前景切回主線地圖）時重排一次
            bool foregroundJustEntered = isMapFore && !_wasForeground;
            _wasForeground = isMapFore;

            if (!isMapFore) return;

            // 箭頭提示：每幀輕量判定
           if (_imgArrow != null)
            {
                _imgArrow.SetActive(ShouldShowExploreArrow());
            }
            // Reorders while scrolling, because items can be created or reused. It also reorders
            // on re-entry, after any item creation, or when the window of shown items has moved;
            // otherwise sibling order is left alone.
            if (isScrolling || foregroundJustEntered || _reorderDirty || HasVisibleItemsChanged())
            {
                _reorderDirty = false;
                ReorderCellsByChapter();
            }
        }

        /// <summary>
        /// Compares the shown item count and the index of the first shown item with the previous
        /// call, then records the new pair. Example: scrolling from items 2-4 to 3-5 keeps the
        /// count at 3 but moves the first index from 2 to 3. The method returns true once and false
        /// on the next frame.
        /// </summary>
        private bool HasVisibleItemsChanged()
        {
            List<LoopListViewItem2> items = _loopListView.ItemList;
            int count = items != null ? items.Count : 0;
            int firstIndex = count > 0 && items[0] != null ? items[0].ItemIndex : -1;
            if (count == _lastReorderItemCount && firstIndex == _lastReorderFirstItemIndex)
                return false;

            _lastReorderItemCount = count;
            _lastReorderFirstItemIndex = firstIndex;
            return true;
        }

        /// <summary>
        /// 箭頭提示：目前進度關卡節點「不在目前視窗內」即顯示；
        /// 關卡在視窗內或無進度關卡 → 隱藏。
        /// </summary>
        private bool ShouldShowExploreArrow()
        {
          // The arrow needs a real target scene. The guide lock always supplies one, but when no
          // visible chapter has cached data the key is null.
          ComputeCurrentTarget(out string curKey, out int curScene);
            if (string.IsNullOrEmpty(curKey) || curScene <= 0) return false;

            // 只有「當前關卡所在章節 Item 被顯示時」才查得到節點
            RectTransform node = FindLevelRect(curKey, curScene);
            if (node != null)
              {
                // 節點位於視窗上下緣之間 → 隱藏
                if (IsNodeInViewport(node))
                    return false;

                // 關卡在視窗之上（已通過）→ 顯示
                var sr = _loopListView.ScrollRect;
                // World-space top edge of the viewport. A node above it has scrolled past the top.
                // A node below the bottom edge falls through to false and hides the arrow.
                RectTransform viewport = (sr != null && sr.viewport != null) ? sr.viewport : (RectTransform)_loopListView.transform;
                float viewTopY = viewport.TransformPoint(new Vector3(0f, viewport.rect.yMax, 0f)).y;
                return node.position.y > viewTopY;
            }

            // 關卡所在章節 Item 未顯示 → 依章節順序判定方位
            int curIdx = IndexOfVisibleChapter(curKey);
            if (curIdx < 0) return false;

            List<LoopListViewItem2> items = _loopListView.ItemList;
            if (items == null || items.Count == 0) return false;

            // 顯示中的 Item 皆位於進度章節之前 → 顯示
            for (int i = 0; i < items.Count; i++)
            {
                // If any shown item is at or past the progress chapter index, the target is within
                // or behind the shown range and no arrow is needed. Example: progress index 4 with
                // items 1-3 shown returns true; with items 3-5 shown it returns false.
                if (items[i] != null && items[i].ItemIndex >= curIdx)
                    return false;
            }
            return true;
        }
      
        /// <summary>
        /// Fixes the draw order of the shown items. The locked preview moves to the first sibling
        /// so it draws underneath. Chapter cells are sorted by chapter number, highest first, and
        /// re-appended in that order, so lower chapters sit later among the siblings and draw on
        /// top. Example: chapters 1, 2, 3 at sibling indices 0, 1, 2 sort to [3, 2, 1]; index 1
        /// &lt; 2 shows the order is off, and re-appending gives siblings 3, 2, 1.
        /// </summary>
        private void ReorderCellsByChapter()
        {
            List<LoopListViewItem2> items = _loopListView != null ? _loopListView.ItemList : null;
            if (items == null || items.Count < 2) return;
            _reorderTmp.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] == null) continue;
                MainStoryChapterCell cell = GetChapterCell(items[i]);
                if (cell != null)
                {
                    _reorderTmp.Add(cell);
                    continue;
                }
                MainStoryLockedPreviewCell preview = GetPreviewCell(items[i]);
                if (preview != null && preview.transform.GetSiblingIndex() != 0)
                    preview.transform.SetAsFirstSibling();
            }
            if (_reorderTmp.Count < 2) return;

            _reorderTmp.Sort(delegate(MainStoryChapterCell a, MainStoryChapterCell b)
            {
                // Comparing b to a gives descending chapter numbers.
                return ChapterNumber(b.ChapterKey).CompareTo(ChapterNumber(a.ChapterKey));
            });

            // Sibling indices must rise along the sorted list, so the first pair that falls proves
            // the order is off. Skipping the re-append when the order is already right avoids
            // touching the hierarchy every frame.
            bool needReorder = false;
            for (int i = 1; i < _reorderTmp.Count; i++)
            {
                if (_reorderTmp[i].transform.GetSiblingIndex() < _reorderTmp[i - 1].transform.GetSiblingIndex())
                {
                    needReorder = true;
                    break;
                }
            }
            if (!needReorder) return;
            for (int i = 0; i < _reorderTmp.Count; i++)
                _reorderTmp[i].transform.SetAsLastSibling();
        }
        #endregion

        #region 自動化來往按鈕
        /// <summary>
        /// 由 ChapterKey 取出章節數字（如 "S3C01" → 1；"HSC05" → 5）。失敗回 0。
        /// </summary>
        private static int ChapterNumber(string chapterKey)
        {
            if (string.IsNullOrEmpty(chapterKey)) return 0;
            int cIdx = chapterKey.IndexOf('C'); // 學期前綴不含 "C"，故 IndexOf('C') 即章節號位置
            if (cIdx < 0) return 0;
            int value = 0;
            bool hasDigit = false;
            // Reads the digits after the first 'C' and stops at the first non-digit. Example:
            // "S2C12x" gives 1 and then 12, stopping at 'x'. A key with 'C' but no digit after it
            // returns 0, as does a null key, so such cells sort as chapter 0.
            for (int i = cIdx + 1; i < chapterKey.Length; i++)
            {
                char ch = chapterKey[i];
                if (ch < '0' || ch > '9') break;
                value = value * 10 + (ch - '0');
                hasDigit = true;
            }
            return hasDigit ? value : 0;
        }
        #endregion

        #region 主線地圖臨時修改
        /// <summary>
        /// Refreshes the red dots and localized labels on every show, then rebuilds the list around
        /// ResolveTargetChapterKey from the current _chapterData. While a sequence runs the rebuild
        /// is skipped, so the sequence keeps control of scrolling and cell state. base.ShowCanvas
        /// runs last, after the list is built.
        /// </summary>
        public override void ShowCanvas()
        {
           _img_MainRedPoint.SetActive(CacheData.Inst.MainChapterRed);
            _img_PlotRedPoint.SetActive(CacheData.Inst.CharacterChapterRed);
            txt_award.text = LocalizationMGR.Inst.GetLocalizedString("8240");
            txt_levelChooseTitle.text = LocalizationMGR.Inst.GetLocalizedString("8224");
            txt_plotTitle.text = LocalizationMGR.Inst.GetLocalizedString("8223");
            // Example: with the suffix "_en", both entrance titles use size 22; any other suffix
            // uses 32.
            int entranceFontSize = LocalizationMGR.Inst.CurrentImageSuffix == LOCALE_SUFFIX_EN ? ENTRANCE_FONT_EN : ENTRANCE_FONT;
            txt_levelChooseTitle.fontSize = entranceFontSize;
            txt_plotTitle.fontSize = entranceFontSize;
            txt_chapterStoryTitle.text = LocalizationMGR.Inst.GetLocalizedString("8222");
            txt_arrowTitle.text = LocalizationMGR.Inst.GetLocalizedString("8241");
            txt_go.text = LocalizationMGR.Inst.GetLocalizedString("63");
            _isShowing = true;
            BaseCreate.Inst.CloneBattlePlot(() => { });
            if (!_isPlayingVictoryAnim)
            {
              _rebuildOnNextData = false; // 此時已用最新 _chapterData 全量建表
                BuildListUI(ResolveTargetChapterKey());
            }

            base.ShowCanvas();
        }

        /// <summary>
        /// 主線地圖 Fail-safe 提示：目標章節尚未開放時，
        /// 先顯示主線地圖，結束讀取後再觸發「尚未開放」tip 並導向章節選擇畫面（MainStoryChapter）。
        /// </summary>
        private async UniTaskVoid ShowMainStoryThenEndWaiting()
        {
            // This check runs before ShowCanvas. When the target is unreachable it clears the
            // browse key, so ShowCanvas builds around the progress chapter or its reachable
            // fallback instead.
            bool redirect = CheckTargetNotOpen();
            ShowCanvas();
            // Waiting one frame lets the list lay out before the waiting screen is dismissed. The
            // redirect still requires the component to exist and the map to be shown, because the
            // user may leave during that frame.
            await UniTask.NextFrame();
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            if (redirect && this != null && _isShowing)
                RedirectToChapterSelect();
        }

        /// <summary>
        /// Loads the character plot screen through LobbyCreate.ClonePlot, then sends GoTo Plot. The
        /// map stays shown because the LobbyEvent handler ignores Plot. Clicking while already on
        /// Plot does nothing.
        /// </summary>
        private void ShowPlot()
        {
          if (_isLock) return;  // 鎖定期間忽略連點
            if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Plot)
            {
                OnLock();
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.ClonePlot(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Plot); 
            });
            }
            }

        /// <summary>
        /// Picks the browsed chapter, or otherwise the progress chapter, and sends its table row
        /// with UpdateMainStoryFirst when found. It then asks for ShowMainStoryFirst. Unlike the
        /// two tab buttons, _isLock does not guard it.
        /// </summary>
        private void ShowChapterStory()
        {
            string chapterKey = !string.IsNullOrEmpty(_browseChapterKey)
                ? _browseChapterKey
                : ResolveProgressChapterKey();
         ChapterMainsClass data = ChapterMainsTable.Inst.FindDataByKey(chapterKey);
            if (data != null)
                MainStoryEvent.Trigger(MainStoryEventType.UpdateMainStoryFirst, 0, null, "", data);
            MainStoryEvent.Trigger(MainStoryEventType.ShowMainStoryFirst);
        }
        /// <summary>
        /// Unlike ShowPlot it does not check the current lobby target, so clicking it again on
        /// chapter select calls CloneStoryChapter again once the 500 ms lock has passed.
        /// </summary>
        private void ShowLevelChoose()
        {
              if (_isLock) return;  // 鎖定期間忽略連點
              
                OnLock();
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                  LobbyCreate.Inst.CloneStoryChapter(() =>
                  {
                   
                      WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                      LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStoryChapter);
                      
                  });
        
            
        }

        /// <summary>
        /// 短暫鎖定（0.5 秒）主線地圖的入口按鈕，防止玩家連點切換。
        /// 再次呼叫時取消上一次的計時並重新計時。
        /// </summary>
      private async UniTaskVoid OnLock()
        {
            _isLock = true;
            // A repeated call cancels and disposes the previous delay first, so the lock lasts 500
            // ms from the latest click.
            if (_cancelToken != null)
            {
                _cancelToken.Cancel();
                _cancelToken.Dispose();
                _cancelToken = null;
            }
            _cancelToken = new CancellationTokenSource();
            try
            {
                // The finally block clears the lock both when the delay completes and when
                // cancellation throws out of it.
                await UniTask.Delay(500, false, PlayerLoopTiming.Update, _cancelToken.Token);
            }
            finally
            {
               _isLock = false;
            }
        }
        #endregion
        #region Event Handling

        /// <summary>
        /// Dispatches map events. Cases that show or rebuild the list depend on _semesterChapters
        /// and _chapterData being filled in the order described per case.
        /// </summary>
        public void OnEventTrigger(MainStoryEvent events)
        {
            switch (events.Type)
            {
                // Resets browse and battle-return state, then lets
                // AdvanceClearedProgressChapterKey move the cached progress past a cleared
                // chapter. It loads the semester around the resulting target and requests that
                // semester's progress; an empty semester ends the waiting screen at once. The
                // canvas itself is not shown here.
                case MainStoryEventType.ShowMainStory:
                  _browseChapterKey = string.Empty;
                  _isReturnFromBattle = false;
                  _enteredClearedLevel = false;
                  _enteredChapterKey = string.Empty;
                  AdvanceClearedProgressChapterKey();
                    EnumerateSemester(ResolveTargetChapterKey());
                  RequestSemesterData("", true);
                    CacheData.Inst.SetNowPosition(NowPosition.MainStory);

                    break;
                // Comes from chapter select. An unreachable chapter shows the not-open tip and
                // ends waiting. A chapter in another semester first requests that semester's data
                // and returns with the browse key still set. A chapter in the same semester shows
                // the map at once and closes chapter select after 0.3 s.
                case MainStoryEventType.ManualBrowseChapter:

                    if (!string.IsNullOrEmpty(events.ChapterMainKey))
                    {
                        if (!IsMapReachable(events.ChapterMainKey))
                        {
                            TipEvent.Trigger(TipEventType.Fade, MainChapterUnlock.BuildNotOpenTip());
                            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                            break;
                        }
                        _browseChapterKey = events.ChapterMainKey;
                        if (ParseSemester(events.ChapterMainKey) != _currentSemester)
                        {
                            RequestSemesterOf(events.ChapterMainKey);
                            break;
                        }
                        ShowCanvas();
                        WaitCloseMainStoryChapter().Forget();
                    }
                    break;
                // Steps run in a fixed order: snapshot the entered chapter's clear state, merge
                // the new list, and rebuild the visible chapters, adjusting the item count, before
                // any sequence or target logic reads them.
                case MainStoryEventType.UpdateMainStory:
                    // 需在 CacheChapterData 前快照「通關前」狀態
                  bool beforeClear = IsChapterAllSceneDone(_enteredChapterKey);
                    CacheChapterData(events.ChapterMainStoryList);
                    RebuildVisibleIfChanged();
                  // A chapter clear requires three things: the entered chapter switches from not
                  // fully done to fully done in this update, the entered level was not already
                  // done, and no guide is running. Example: entering the last open scene of a
                  // five-scene chapter with four done gives beforeClear false and true afterwards,
                  // so the clear sequence starts.
                  bool finalLevelWin = !beforeClear && IsChapterAllSceneDone(_enteredChapterKey) && !_enteredClearedLevel
                                     && !Singleton<CacheData>.Inst.IsGuideRunning;
                    // The hold fields are set before RefreshShownCells, so the refreshed cells
                    // already get holdCloud and the held scene. The next chapter gets revealCover
                    // only when it belongs to the same semester.
                    if (finalLevelWin)
                    {
                        _isPlayingVictoryAnim = true;
                        _cloudHoldChapterKey = _enteredChapterKey;
                        _victoryHoldSceneId = GetChapterLastSceneId(_enteredChapterKey);
                        string nextCandidate = ChapterMainsTable.Inst.GetNextChapterKey(_enteredChapterKey);
                        _revealCoverChapterKey = !string.IsNullOrEmpty(nextCandidate)
                            && ParseSemester(nextCandidate) == ParseSemester(_enteredChapterKey)
                            ? nextCandidate
                            : string.Empty;
                    }
                    // 顯示中的格子同步刷新狀態
                    RefreshShownCells();
                    // 回應到達後才重建可見章節。
                    if (_rebuildOnNextData && !finalLevelWin && !_isPlayingVictoryAnim)
                    {
                        _rebuildOnNextData = false;
                        if (IsShow)
                            BuildListUI(ResolveTargetChapterKey());
                    }

                    // Consumes the entered chapter and records the cleared chapter's last scene as
                    // the baseline, so the sequence's own end can later record the next chapter's
                    // first scene. Any other update goes to HandleProgressUpdate.
                    if (finalLevelWin)
                    {
                        string winChapterKey = _enteredChapterKey;
                        _enteredChapterKey = string.Empty;
                        _isReturnFromBattle = false;
                        int holdSceneId = _victoryHoldSceneId;
                        _lastCurrentKey = winChapterKey;
                        _lastCurrentScene = holdSceneId;
                        PlayChapterClearSequence(winChapterKey, holdSceneId);
                    }
                    else
                        HandleProgressUpdate();
                    break;

                // Moves the cached progress key forward, re-enumerates the semester for the new
                // target and requests its data. When the semester changed, the list is rebuilt
                // only after that data arrives.
                case MainStoryEventType.NextChapter:
                  if (Singleton<CacheData>.Inst.IsGuideRunning) break; // 新手引導期間不前進進度
                    AdvanceProgressChapterKey(events.ChapterMainKey);
                    string prevSemester = _currentSemester;
                    EnumerateSemester(ResolveTargetChapterKey());
                    if (_currentSemester != prevSemester) _rebuildOnNextData = true; // 跨學期時待新學期資料到達再建表
                    RequestSemesterData("nextChapter", false);
                    break;
                // Re-reads the red dot flags from CacheData without touching the list.
                case MainStoryEventType.UpdateRed:
                    _img_MainRedPoint.SetActive(CacheData.Inst.MainChapterRed);
                    _img_PlotRedPoint.SetActive(CacheData.Inst.CharacterChapterRed);
                    break;
            }
        }

        /// <summary>
        /// Advances only when the finished chapter is the one the player is currently on and the
        /// next chapter is open. A NextChapter for an older, replayed chapter leaves
        /// LastMainStoryChapterKey alone.
        /// </summary>
        private void AdvanceProgressChapterKey(string doneChapterKey)
        {
            if (string.IsNullOrEmpty(doneChapterKey)) return;
            if (ResolveCurrentChapterKey() != doneChapterKey) return;
            string nextChapterKey = ChapterMainsTable.Inst.GetNextChapterKey(doneChapterKey);
            if (!string.IsNullOrEmpty(nextChapterKey) && MainChapterUnlock.IsOpen(nextChapterKey))
                Singleton<CacheData>.Inst.LastMainStoryChapterKey = nextChapterKey;
        }

        /// <summary>
        /// 再次進入主線地圖時先以本機快取補齊玩家已完成章節：
        /// 進度章已通關且下一章已解鎖時，把地圖目標推進到下一章。
        /// </summary>
        private static void AdvanceClearedProgressChapterKey()
        {
            // The guide keeps the progress key fixed. Outside the guide, the next chapter is
            // tested with IsUnlocked here, while AdvanceProgressChapterKey tests with IsOpen.
            if (Singleton<CacheData>.Inst.IsGuideRunning) return;
            string progressKey = Singleton<CacheData>.Inst.LastMainStoryChapterKey;
            if (string.IsNullOrEmpty(progressKey) || !MainChapterUnlock.IsChapterCleared(progressKey)) return;

            string nextChapterKey = ChapterMainsTable.Inst.GetNextChapterKey(progressKey);
            if (!string.IsNullOrEmpty(nextChapterKey) && MainChapterUnlock.IsUnlocked(nextChapterKey))
                Singleton<CacheData>.Inst.LastMainStoryChapterKey = nextChapterKey;
        }

        /// <summary>
        /// Only GoTo is handled. MainStory shows the map with the unreachable-target redirect.
        /// FocusMainStory shows it as a battle return and re-requests progress. Plot and chapter
        /// select leave it shown underneath, and every other target hides it.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type != LobbyEventType.GoTo) return;

            switch (events.LobbyTarget)
            {
                case LobbyTarget.MainStory:
                    // Called without awaiting, so the position below is set before the method
                    // finishes its one-frame wait.
                    ShowMainStoryThenEndWaiting();
                    CacheData.Inst.SetNowPosition(NowPosition.MainStory);
                    break;

                case LobbyTarget.FocusMainStory:
                    // 戰鬥返回流程
                    _isReturnFromBattle = true;
                    _currentBgm = string.Empty; // 戰鬥 BGM 已覆蓋 → 強制重套當前章節音樂
                    ShowCanvas();
                    // Runs after ShowCanvas, so the list is first built from the cache as it was
                    // before the battle. With _isReturnFromBattle already true, cells get no
                    // current scene until the fresh data reaches HandleProgressUpdate.
                    RequestSemesterData(); // 重新請求本學期章節進度
                    CacheData.Inst.SetNowPosition(NowPosition.MainStory);
                    break;

                case LobbyTarget.Plot:
               case LobbyTarget.MainStoryChapter:
                  // 切到角色劇情 / 章節選擇時不關閉主線地圖
                    break;

                default:
                  // 其他任何切換 → 離開主線地圖，停止序列動畫
                    CancelSpineMove();
                    _isPlayingVictoryAnim = false;
                    // Music is reset only when the map was actually shown. League keeps whatever
                    // is playing, card game type 5 plays MainStoryCardHome, and every other target
                    // plays the hall music.
                    if (_isShowing)
                    {
                        _isShowing = false;
                        _currentBgm = string.Empty;
                        if(events.LobbyTarget != LobbyTarget.League)/// 不是LeagueLobby的話都回主線地圖BGM
                        {
                            if (Singleton<CacheData>.Inst.GetCardGameType() == 5)
                                SoundEvent.Trigger(SoundEventType.Play, SceneType.MainStoryCardHome);
                            else
                                SoundEvent.Trigger(SoundEventType.Play, SceneType.Hall);
                        }
                    }
                    HideCanvas();
                    break;
            }
        }

      #region btn Item Event
        public void OnEventTrigger(ItemEvent events)
        {
            // Only the reward confirm click matters here. It redraws the shown cells so their
            // state picks up whatever the reward changed.
            if (events.Type != ItemEventType.GetItemConfirmClicked) return;
                  // 獎勵視窗關閉時刷新當前顯示中的章節格；序列動畫播放中跳過
            if (!_isPlayingVictoryAnim && _isShowing) RefreshShownCells();
        }
        #endregion
        #endregion
        #region 檢查進入目標章節並確認有解鎖
        /// <summary>
        /// 解析進入地圖時要顯示的目標章節 key；目標不可進入時改用備援章節。
        /// </summary>
        private string ResolveTargetChapterKey()
        {
            // Example: if the browsed or progress key belongs to a semester whose first chapter is
            // not open, the fallback walks back through the table to the latest reachable chapter.
            string raw = ResolveRawTargetChapterKey();
            if (!IsMapReachable(raw))
                return FindReachableFallbackKey(raw);
            return raw;
        }

        /// <summary>瀏覽（入口）章節優先；否則回傳玩家目前進度章節（<see cref="ResolveCurrentChapterKey"/>）。</summary>
        private string ResolveRawTargetChapterKey()
        {
            if (string.IsNullOrEmpty(_browseChapterKey)) return ResolveCurrentChapterKey();
            return _browseChapterKey;
        }

        /// <summary>
        /// 章節是否允許「進入地圖」：章節本身需已開放，且所在學期的首章需已開放。
        /// 引導期間或 key 為空時一律允許。
        /// </summary>
        private bool IsMapReachable(string chapterKey)
        {
            if (string.IsNullOrEmpty(chapterKey) || Singleton<CacheData>.Inst.IsGuideRunning)
                return true;
            if (!MainChapterUnlock.IsOpen(chapterKey)) return false;
            string targetSem = ParseSemester(chapterKey);
            // The loop stops at the first table row of the same semester, which is that semester's
            // first chapter in table order, and that chapter's open state decides. If no row
            // matches, the chapter stays reachable.
            var list = ChapterMainsTable.Inst.GetAllChapterMains();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null || ParseSemester(list[i].CHAPTER_MAIN_KEY) != targetSem) continue;
                return MainChapterUnlock.IsOpen(list[i].CHAPTER_MAIN_KEY);
            }
            return true;
        }

        /// <summary>目標章節不可進入時，往前找最近一個可進入的章節；找不到則維持原值。</summary>
        private string FindReachableFallbackKey(string chapterKey)
        {
            var list = ChapterMainsTable.Inst.GetAllChapterMains();
            // A key not in the table starts the search from the end of the table. Example: index 7
            // checks rows 6 down to 0 and returns the first reachable one. If none is reachable,
            // the input comes back unchanged and ResolveTargetChapterKey uses it as is.
            int progressIdx = ChapterMainsTable.Inst.GetChapterIndex(chapterKey);
            if (progressIdx < 0) progressIdx = list.Count;
            for (int i = System.Math.Min(progressIdx, list.Count) - 1; i >= 0; i--)
            {
                if (list[i] != null && IsMapReachable(list[i].CHAPTER_MAIN_KEY))
                    return list[i].CHAPTER_MAIN_KEY;
            }
            return chapterKey;
        }

        /// <summary>目標章節不可進入 → 回傳 true 並清除瀏覽章節 key。</summary>
        private bool CheckTargetNotOpen()
        {
            if (IsMapReachable(ResolveRawTargetChapterKey()))
                return false;
            _browseChapterKey = string.Empty; // 消耗入口（瀏覽）章節 key，讓隨後手動進入地圖照常落回進度章
            return true;
        }

        /// <summary>發出「尚未開放」提示 tip 並開啟章節選擇畫面（MainStoryChapter）。</summary>
        private void RedirectToChapterSelect()
        {
            TipEvent.Trigger(TipEventType.Fade, MainChapterUnlock.BuildNotOpenTip());
            // The waiting screen covers the chapter-select load and is ended in the callback, even
            // when the GoTo is then skipped.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneStoryChapter(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                if (!_isShowing) return;   // 使用者於載入中自行離開主線地圖 → 不得再把使用者拉回章節選擇
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStoryChapter);
            });
        }

        /// <summary>
        /// The server key only counts when ChapterMainsTable knows it. An empty table yields an
        /// empty string, which ScrollToChapter and SwitchChapterBgm ignore.
        /// </summary>
        private string ResolveCurrentChapterKey()
        {
            // 1) 客戶端本地快取
            string key = Singleton<CacheData>.Inst.LastMainStoryChapterKey;
            if (!string.IsNullOrEmpty(key)) return key;
            // 2) 伺服器資料的最後主線章節
            var lastMain = Singleton<CacheData>.Inst.SelfInfo?.ChapterMain?.TimeLast;
            key = lastMain?.ChapterMainKey;
            if (!string.IsNullOrEmpty(key) && ChapterMainsTable.Inst.FindDataByKey(key) != null)
            {
                // 3) ChapterSceneID 為 0 ⇒ 視為章節已 clear，下一章可進入時改回傳下一章
                if (lastMain.ChapterSceneID == 0)
                {
                    string next = ChapterMainsTable.Inst.GetNextChapterKey(key);
                    if (!string.IsNullOrEmpty(next) && IsNextChapterReachable(next)) key = next;
                }
                return key;
            }
            // 4) 無資料 ⇒ 預設回到第一章
            var chapters = ChapterMainsTable.Inst.GetAllChapterMains();
            if (chapters == null || chapters.Count <= 0) return string.Empty;
            return chapters[0].CHAPTER_MAIN_KEY;
        }

        /// <summary>判斷下一章節是否滿足解鎖條件。</summary>
        private static bool IsNextChapterReachable(string nextKey)
        {
            // None passes, while ScoreNotEnough and NotOpen fail. Any other reason compares the
            // player's score with req, and a req of zero or less passes. Example: req 300 with a
            // score of 250 fails.
            MainChapterLockReason reason = MainChapterUnlock.Evaluate(nextKey, out int req);
            if (reason == MainChapterLockReason.None) return true;
            if (reason == MainChapterLockReason.ScoreNotEnough || reason == MainChapterLockReason.NotOpen)
                return false;
            // 比對玩家分數與需求分數
            return req <= 0 || MainChapterUnlock.GetPlayerScore() >= req;
        }

        #endregion

        #region 學期
        /// <summary>列出指定章節所在學期的全部章節。</summary>
        private void EnumerateSemester(string chapterKey)
        {
            // Keeps table order, which BuildVisibleChapters and the index-based lookups rely on. A
            // null table leaves the semester empty, but _currentSemester is still updated.
            _currentSemester = ParseSemester(chapterKey);
            _semesterChapters.Clear();
            var all = ChapterMainsTable.Inst.GetAllChapterMains();
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == null) continue;
                if (ParseSemester(all[i].CHAPTER_MAIN_KEY) == _currentSemester)
                    _semesterChapters.Add(all[i]);
            }
        }

        #endregion

        #region 章節顯示視窗

        /// <summary>
        /// True when some but not all semester chapters are visible; an empty visible list shows no
        /// preview. Example: 2 of 5 visible gives a DisplayItemCount of 3, and item index 2 shows
        /// _semesterChapters[2].
        /// </summary>
        private bool HasLockedPreview
        {
            get { return _visibleChapters.Count > 0 && _visibleChapters.Count < _semesterChapters.Count; }
        }

        private int DisplayItemCount
        {
            get { return _visibleChapters.Count + (HasLockedPreview ? 1 : 0); }
        }

        /// <summary>
        /// Returns the chapter right after the visible list. This relies on _visibleChapters being
        /// a prefix of _semesterChapters, which is how BuildVisibleChapters builds it.
        /// </summary>
        private ChapterMainsClass GetFirstLockedChapter()
        {
            int visibleCount = _visibleChapters.Count;
            if (visibleCount <= 0 || visibleCount >= _semesterChapters.Count) return null;
            return _semesterChapters[visibleCount];
        }

        #endregion

        #region SuperScrollView 列表資料
        /// <summary>
        /// 建立 / 更新章節列表：首次 InitListView，之後 SetListItemCount；
        /// 接著捲到目標章節並切換章節音樂。
        /// </summary>
        private void BuildListUI(string chapterKey)
        {
            // Order matters: the semester must be enumerated before the visible chapters are
            // sliced, and the item count must be set before scrolling looks for items.
            EnumerateSemester(chapterKey);
            BuildVisibleChapters();   // 依關卡解鎖狀態決定顯示幾章
            if (_loopListView == null) return;

            if (!_loopListView.mListViewInited)
            {
                // InitListView runs once per instance. Later builds only change the count, and the
                // false argument keeps the current scroll position until ScrollToChapter moves it.
                _loopListView.InitListView(DisplayItemCount, OnGetItemByIndex);
            }
            else
            {
                _loopListView.SetListItemCount(DisplayItemCount, false);
            }

            string playerKey = !string.IsNullOrEmpty(_browseChapterKey)
                ? _browseChapterKey
                : ResolveProgressChapterKey();
            ScrollToChapter(playerKey);
            SwitchChapterBgm(playerKey);
        }

        /// <summary>
        /// Prefers the chapter computed from cached progress. With no cached data for any visible
        /// chapter, it falls back to the stored or server key.
        /// </summary>
        private string ResolveProgressChapterKey()
        {
            ComputeCurrentTarget(out string progressKey, out int _);
            return string.IsNullOrEmpty(progressKey) ? ResolveCurrentChapterKey() : progressKey;
        }

        /// <summary>
        /// 建立可見章節列表（保留原章節順序）：顯示到第一個「尚有未完成關卡」的章節為止；
        /// 遇到未解鎖章節則顯示到其前一章。學期首章未開放（非引導）時不顯示任何章節。
        /// </summary>
        private void BuildVisibleChapters()
        {
            _visibleChapters.Clear();
            if (_semesterChapters.Count == 0) return;

            // Index of the last chapter to show. Example: in a semester of C01-C04 where C01 is
            // fully done and C02 is unlocked but unfinished, the loop stops at i = 1 and shows
            // C01-C02 with C03 as the preview. If C02 is done and C03 is still locked, it stops at
            // i = 2 with 2 - 1 = 1, giving the same result. A chapter with no cached data counts
            // as unfinished, so the list stops there until its data arrives.
            int firstLockedIndex = -1;
            for (int i = 0; i < _semesterChapters.Count; i++)
            {
                ChapterMainsClass c = _semesterChapters[i];
                if (c == null || string.IsNullOrEmpty(c.CHAPTER_MAIN_KEY)) continue;
                if (i == 0 && !Singleton<CacheData>.Inst.IsGuideRunning
                    && !MainChapterUnlock.IsOpen(c.CHAPTER_MAIN_KEY))
                    return;  // 學期首章未開放
                if (i > 0 && !MainChapterUnlock.IsUnlocked(c.CHAPTER_MAIN_KEY))
                {
                    firstLockedIndex = i - 1;
                    break;
                }
                // 此章尚有未完成關卡 ⇒ 後面為下一批章節
                if (!IsChapterAllSceneDone(c.CHAPTER_MAIN_KEY))
                {
                    firstLockedIndex = i;
                    break;
                }
            }

            if (firstLockedIndex < 0) firstLockedIndex = _semesterChapters.Count - 1; // 已通關到最後一章：整學期都顯示
            for (int i = 0; i <= firstLockedIndex && i < _semesterChapters.Count; i++)
            {
                if (_semesterChapters[i] != null)
                    _visibleChapters.Add(_semesterChapters[i]);
            }
        }

        /// <summary>章節顯示數量改變時更新列表項目數。</summary>
        private void RebuildVisibleIfChanged()
        {
            // Compares the display counts before and after. A newly visible chapter adds an item
            // without resetting the scroll position; a change that keeps the count leaves the
            // existing items until they are refreshed.
            int oldDisplayCount = DisplayItemCount;
            BuildVisibleChapters();
            if (_loopListView != null && _loopListView.mListViewInited && DisplayItemCount != oldDisplayCount)
                _loopListView.SetListItemCount(DisplayItemCount, false);
        }

        /// <summary>向後端索取本學期全部章節進度。</summary>
        /// <param name="source">透傳後端 ChapterMainList(source)（如 "nextChapter"）。</param>
        /// <param name="endWaitingIfEmpty">學期章節為空時是否結束等待畫面。</param>
        private void RequestSemesterData(string source = "", bool endWaitingIfEmpty = false)
        {
            if (_semesterChapters.Count == 0)
            {
                if (endWaitingIfEmpty)  WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                return;
            }
            // Sends the whole semester's keys in one call. _chapterData is only filled later, when
            // an UpdateMainStory event brings a list back to CacheChapterData.
            var keys = new List<string>(_semesterChapters.Count);
            for (int i = 0; i < _semesterChapters.Count; i++)
            {
                if (_semesterChapters[i] != null && !string.IsNullOrEmpty(_semesterChapters[i].CHAPTER_MAIN_KEY))
                    keys.Add(_semesterChapters[i].CHAPTER_MAIN_KEY);
            }

            if (keys.Count > 0)
                Singleton<ClientSend>.Inst.ChapterMainList(keys, source);
        }

        /// <summary>瀏覽章節跨學期：向後端索取該章節所在學期的全部章節進度。</summary>
        private void RequestSemesterOf(string chapterKey)
        {
            // Scans the whole table instead of _semesterChapters, because the browsed chapter's
            // semester is not the one loaded; the request is tagged "changeSemester".
            string targetSemester = ParseSemester(chapterKey);
            var all = ChapterMainsTable.Inst.GetAllChapterMains();
            if (all == null) return;
            var keys = new List<string>();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == null || string.IsNullOrEmpty(all[i].CHAPTER_MAIN_KEY)) continue;
                if (ParseSemester(all[i].CHAPTER_MAIN_KEY) == targetSemester)
                    keys.Add(all[i].CHAPTER_MAIN_KEY);
            }
            if (keys.Count > 0)
                Singleton<ClientSend>.Inst.ChapterMainList(keys, "changeSemester");
        }

        /// <summary>
        /// 強制重新套用目前章節的背景音樂（清除 <c>_currentBgm</c> 後再切換）。
        /// </summary>
        public void RestoreChapterBGM()
        {
            // Public entry for reapplying the map music. If no chapter has been switched to yet,
            // it uses the progress key.
            string chapterKey = string.IsNullOrEmpty(_bgmChapterKey)
                ? ResolveCurrentChapterKey()
                : _bgmChapterKey;
            _currentBgm = string.Empty;
            SwitchChapterBgm(chapterKey);
        }

        /// <summary>快取章節進度資料（以 ChapterMainKey 為 key）。</summary>
        private void CacheChapterData(List<ChapterMainStory> list)
        {
            // Merges by key: entries for chapters not in the list stay, and a later entry for the
            // same key overwrites an earlier one, even within one list.
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null || string.IsNullOrEmpty(list[i].ChapterMainKey)) continue;
                _chapterData[list[i].ChapterMainKey] = list[i];
            }
        }

        /// <summary>狀態改變後重新刷新顯示中的格子。</summary>
        private void RefreshShownCells()
        {
            // RefreshAllShownItem runs OnGetItemByIndex again for the shown items, so they pick up
            // the latest cache and sequence flags.
            if (_loopListView != null && _loopListView.mListViewInited)
                _loopListView.RefreshAllShownItem();
        }

        /// <summary>"S3C01" → "S3"；"HSC05" → "HS"。</summary>
        private string ParseSemester(string chapterKey)
        {
            if (string.IsNullOrEmpty(chapterKey)) return string.Empty;
            int cIdx = chapterKey.IndexOf('C');
            // A key with no 'C', or with 'C' at index 0, is returned whole as its own semester.
            // Example: "S2C12" gives "S2".
            if (cIdx <= 0) return chapterKey;
            return chapterKey.Substring(0, cIdx);
        }

        /// <summary>
        /// SuperScrollView item 工廠：可見章節建立章節格，超出範圍的一格為鎖定預覽格。
        /// </summary>
        private LoopListViewItem2 OnGetItemByIndex(LoopListView2 listView, int index)
        {
            // An index outside DisplayItemCount yields no item.
            if (index < 0 || index >= DisplayItemCount) return null;
            // Any new item may land at the wrong sibling position, so the next foreground Update
            // re-sorts.
            _reorderDirty = true;
            if (index >= _visibleChapters.Count)
            {
                ChapterMainsClass locked = GetFirstLockedChapter();
                if (locked == null) return null;
                LoopListViewItem2 previewItem = listView.NewListViewItem(PreviewCellPrefabName);
                MainStoryLockedPreviewCell preview = previewItem != null
                    ? previewItem.GetComponent<MainStoryLockedPreviewCell>()
                    : null;
                if (preview != null) preview.ConfigureCell(locked);
                return previewItem;
            }

            LoopListViewItem2 item = listView.NewListViewItem(CellPrefabName);
            var cell = item.GetComponent<MainStoryChapterCell>();
            // A chapter prefab without MainStoryChapterCell is returned unconfigured.
            if (cell == null) return item;

            var chapter = _visibleChapters[index];
                ChapterMainStory chapterData = null;
                if (chapter != null) _chapterData.TryGetValue(chapter.CHAPTER_MAIN_KEY, out chapterData);
                // isLastChapter is true for the final visible chapter only when more semester
                // chapters remain after it.
                bool isLastChapter = index == _visibleChapters.Count - 1
                                     && _visibleChapters.Count < _semesterChapters.Count;
                // A currentSceneId of -1 means no current marker. Normally the cell holding the
                // computed target gets its scene. After a battle return no cell gets one until
                // progress is resolved, and during a sequence only the held chapter gets
                // _victoryHoldSceneId.
                int currentSceneId = -1;
                if (!_isReturnFromBattle && !_isPlayingVictoryAnim && chapter != null)
                {
                    ComputeCurrentTarget(out string ck, out int cs);
                    if (ck == chapter.CHAPTER_MAIN_KEY) currentSceneId = cs;
                }
                else if (_isPlayingVictoryAnim && chapter != null
                         && chapter.CHAPTER_MAIN_KEY == _cloudHoldChapterKey && _victoryHoldSceneId > 0)
                {
                    currentSceneId = _victoryHoldSceneId;
                }
                // holdCloud and revealCover keep the overlay states of the cleared chapter and the
                // next chapter in place while the clear sequence plays.
                bool holdCloud  = _isPlayingVictoryAnim && chapter != null
                                  && chapter.CHAPTER_MAIN_KEY == _cloudHoldChapterKey;
                bool revealCover = _isPlayingVictoryAnim && chapter != null
                                   && chapter.CHAPTER_MAIN_KEY == _revealCoverChapterKey;
                cell.ConfigureCell(chapter, chapterData, index, OnLevelClick, isLastChapter, currentSceneId, holdCloud, revealCover);
                return item;
        }

        /// <summary>在目前可見章節中依 key 找索引；不存在回 -1。</summary>
        private int IndexOfVisibleChapter(string chapterKey)
        {
            // The returned index is also the list item index, since chapter items occupy indices 0
            // to Count - 1.
            if (string.IsNullOrEmpty(chapterKey)) return -1;
            for (int i = 0; i < _visibleChapters.Count; i++)
            {
                if (_visibleChapters[i] != null && _visibleChapters[i].CHAPTER_MAIN_KEY == chapterKey)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// 把 SuperScrollView 捲到指定章節的 Item；
        /// 當前關卡節點已在視窗內時不移動。
        /// </summary>
        private void ScrollToChapter(string chapterKey)
        {
            if (_loopListView == null || string.IsNullOrEmpty(chapterKey)) return;

            // 當前關卡已可見 → 不移動
            ComputeCurrentTarget(out string curKey, out int curScene);
            // This check applies only when the requested chapter is the progress chapter; a
            // browsed chapter always scrolls.
            if (curKey == chapterKey && curScene > 0)
            {
                RectTransform nodeRect = FindLevelRect(curKey, curScene);
                if (nodeRect != null && IsNodeInViewport(nodeRect)) return;
            }

            for (int i = 0; i < _visibleChapters.Count; i++)
            {
                if (_visibleChapters[i] == null || _visibleChapters[i].CHAPTER_MAIN_KEY != chapterKey) continue;
                // Places item i at offset 0 in the viewport. CenterProgressLevelAsync then refines
                // the position to the level node a frame later, once the item has been laid out.
                _loopListView.MovePanelToItemIndex(i, 0);

                CenterProgressLevelAsync(chapterKey).Forget();   // 下一幀把畫面對齊到目前關卡
                break;
            }
        }

        /// <summary>
        /// 等待一幀後把畫面置中到目前進度關卡（序列動畫播放中不處理）。
        /// </summary>
        private async UniTaskVoid CenterProgressLevelAsync(string chapterKey)
        {
            if (_isPlayingVictoryAnim) return;
            ComputeCurrentTarget(out string curKey, out int curScene);
            // Only centers when the chapter is the progress chapter, and a negative scene means no
            // data. A browsed chapter stays at the item position.
            if (string.IsNullOrEmpty(curKey) || curScene < 0 || curKey != chapterKey) return;

          // 等列表佈局落定
          await UniTask.NextFrame();

            if (_loopListView == null || _isPlayingVictoryAnim) return;  // 等待期間開始播放序列動畫 → 交還動畫流程

            RectTransform node = FindLevelRect(curKey, curScene);
            if (node == null) return;
          CenterRectImmediate(node);
        }

        /// <summary>
        /// Records what was entered for the later UpdateMainStory: the chapter key, and whether the
        /// level was already done. Normal levels go straight to EnterLevel; boss levels fill and
        /// show the info panel instead, with rewards looked up by the level's 1-based Index.
        /// Example: Index 3 reads chapterScenes[2], while Index 0 or an index past the list gives
        /// null rewards.
        /// </summary>
        private void OnLevelClick(MainStoryData data, Transform itemTransform)
        {
            if (_levelInfoActor == null || _levelInfoActor.IsEnterCoolingDown) return;
          if (_isPlayingVictoryAnim) return;   // 序列動畫播放期間鎖住關卡點擊
            SceneClass scene = SceneTable.Inst.FindDataByID(data.SceneID);
            if (scene == null) return;
            // 通知新手引導關卡已點擊
            BaseServiceLocator.Inst.GetService<CanvasGuide>()?.OnMainStoryLevelClick();

            _enteredClearedLevel = data.IsDone;
            
          _enteredChapterKey = data.ChapterMainKey;
            // 不是魔王戰（MONSTER_INFORMATION 非「是」）→ 直接進入關卡
            if (scene.MONSTER_INFORMATION != "是")
            {
                _levelInfoActor.EnterLevel(data);
                return;
            }

            // 魔王戰 → 取該關卡獎勵
            List<ChapterSceneData> chapterScenes = ChapterMainsTable.Inst.FindAllScenesByKey(data.ChapterMainKey);
            List<List<string>> rewards = (chapterScenes != null && data.Index - 1 >= 0 && data.Index - 1 < chapterScenes.Count)
                ? chapterScenes[data.Index - 1].Reward
                : null;
            _levelInfoActor.SetAward(rewards, data.IsDone);

            // 取魔王資料並顯示魔王技能資訊
            MonsterClass monster = MonsterTable.Inst.FindDataByID(scene.SCENE_MONSTER);
            if (monster == null)
            {
                Debug.LogWarning($"[MainStoryMap] MonsterTable 查無 SCENE_MONSTER={scene.SCENE_MONSTER}" +
                                 $"（SceneID={data.SceneID}）—— 表未同步，略過 Boss 資訊");
                // With the monster missing the panel is not shown, although the award data has
                // already been set.
                return;
            }
            List<int> allSkills = monster.MONSTER_SKILLS;
            // 技能 ID 除以 100000 為技能類別：1=攻擊，2=防守，3=回魔，4=魔王特攻；依此分群
            Dictionary<int, List<int>> bySkill = new Dictionary<int, List<int>>();
            foreach (int skill in allSkills)
            {
                // Integer division picks the group. Example: 301005 / 100000 = 3, and 100020 /
                // 100000 = 1.
                int key = skill / 100000;
                if (!bySkill.TryGetValue(key, out List<int> list)) { list = new List<int>(); bySkill[key] = list; }
                list.Add(skill);
            }
            // A missing group becomes an empty array, so SetSkillIcon always receives four
            // non-null arrays.
            int[] att = bySkill.ContainsKey(1) ? bySkill[1].ToArray() : System.Array.Empty<int>();
            int[] def = bySkill.ContainsKey(2) ? bySkill[2].ToArray() : System.Array.Empty<int>();
            int[] mp = bySkill.ContainsKey(3) ? bySkill[3].ToArray() : System.Array.Empty<int>();
            int[] boss = bySkill.ContainsKey(4) ? bySkill[4].ToArray() : System.Array.Empty<int>();

            int monsterTable = scene.SCENE_MONSTER;
            int skinId = monster.SKIN_ID;

            _levelInfoActor.SetData(data, data.LevelName, monster.MONSTER_NAME, monster.MONSTER_HP.ToString());
            _levelInfoActor.SetSkillIcon(monsterTable, skinId, att, def, mp, boss);
            _levelInfoActor.ShowCanvas();
        
        }

        /// <summary>
        /// 計算「目前攻略目標」：
        ///     1. 新手引導鎖定期間 → 固定為引導章節第一關；
        ///     2. 否則依顯示順序找第一個含未完成關卡的章節，回傳該關卡；
        ///     3. 全部完成 → 最後一個有資料章節的最後一關。
        /// </summary>
        private void ComputeCurrentTarget(out string chapterKey, out int sceneId)
        {
            // The guide lock is skipped on a battle return, so the victory flow sees the real
            // progress.
            if (Singleton<CacheData>.Inst.GuideLockMapToFirstStage
                && Singleton<UserEditorHandler>.Inst.Guide8335Shown == 0
                && !_isReturnFromBattle)
            {
                chapterKey = GuideLockChapterKey;
                sceneId = GuideLockSceneId;
                return;
            }

            // These stay null and -1 when no visible chapter has cached scenes.
            chapterKey = null;
            sceneId = -1;

            // Going in visible order makes the earliest unfinished chapter win. Example: with C01
            // all done and C02 holding scenes 11, 12, 13 where only 11 is done, the result is C02
            // and 12.
            for (int i = 0; i < _visibleChapters.Count; i++)
            {
                ChapterMainsClass chapter = _visibleChapters[i];
                if (chapter == null || string.IsNullOrEmpty(chapter.CHAPTER_MAIN_KEY)) continue;
                if (!_chapterData.TryGetValue(chapter.CHAPTER_MAIN_KEY, out ChapterMainStory data) || data == null) continue;
                List<ChapterMainSceneInfo> list = data.ChapterScenes;
                if (list == null || list.Count == 0) continue;

                for (int s = 0; s < list.Count; s++)
                {
                    ChapterMainSceneInfo sc = list[s];
                    if (sc == null || sc.IsDone) continue;
                    // 本章仍有未完成關卡 → 即為目前進度
                    chapterKey = chapter.CHAPTER_MAIN_KEY;
                    sceneId = sc.ID;
                    return;
                }

                // A fully done chapter records its last scene and the loop continues. If every
                // chapter is done, the last one written stays as the result.
                chapterKey = chapter.CHAPTER_MAIN_KEY;
                sceneId = list[list.Count - 1].ID;
            }
        }

        /// <summary>依目前進度與是否返回戰鬥分流：返回戰鬥且進度改變 → 播放勝利移動序列；否則直接刷新 spine 位置。</summary>
        private void HandleProgressUpdate()
        {
            ComputeCurrentTarget(out string key, out int sceneId);
            // Without a valid target, the last recorded progress stays as it was.
            if (string.IsNullOrEmpty(key) || sceneId <= 0) return;

            // 只有真實的進度變更「且前後兩次不是同一章同一關」才視為勝利升級
            bool keyChanged = !string.IsNullOrEmpty(_lastCurrentKey) && _lastCurrentScene > 0
                              && (_lastCurrentKey != key || _lastCurrentScene != sceneId);

            // Replaying an already cleared level never walks. The spine is simply placed on the
            // current target, and VictoryWalkSkipped tells listeners that no walk will arrive.
            if (_isReturnFromBattle && _enteredClearedLevel)
            {
                _isReturnFromBattle = false;
                _enteredClearedLevel = false;
                _lastCurrentKey = key;
                _lastCurrentScene = sceneId;
                RefreshCurrentChapterSpine();
                MainStoryEvent.Trigger(MainStoryEventType.VictoryWalkSkipped);
            }
            else if (_isReturnFromBattle && keyChanged)
            {
                // The old target is captured before the fields move forward, because
                // PlayVictoryWalk animates from it.
                string fromKey = _lastCurrentKey;
                int fromScene = _lastCurrentScene;

                _isReturnFromBattle = false;
                _lastCurrentKey = key;
                _lastCurrentScene = sceneId;

                PlayVictoryWalk(fromKey, fromScene, key, sceneId);
            }
            else if (_isReturnFromBattle)
            {
                // 進度沒變更 → 不播序列
                _isReturnFromBattle = false;
                _lastCurrentKey = key;
                _lastCurrentScene = sceneId;
                RefreshCurrentChapterSpine();
                MainStoryEvent.Trigger(MainStoryEventType.VictoryWalkSkipped);
            }
            else
            {
                // Outside a battle return this only tracks the target, so a later return has a
                // baseline.
                _lastCurrentKey = key;
                _lastCurrentScene = sceneId;
            }
        }

        /// <summary>
        /// Shows the spine on the target scene in the target chapter's cell and hides it in every
        /// other shown chapter cell. Cells of chapters not currently shown are untouched.
        /// </summary>
        private void RefreshCurrentChapterSpine()
        {
            ComputeCurrentTarget(out string key, out int sceneId);
            List<LoopListViewItem2> items = _loopListView != null ? _loopListView.ItemList : null;
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                MainStoryChapterCell cell = items[i] != null ? items[i].GetComponent<MainStoryChapterCell>() : null;
                if (cell == null) continue;
                if (!string.IsNullOrEmpty(key) && sceneId > 0 && cell.ChapterKey == key)
                    cell.ShowSpineAtScene(sceneId);
                else cell.HideSpine();
            }
        }

        /// <summary>某章是否所有關卡皆已完成。</summary>
        private bool IsChapterAllSceneDone(string chapterKey)
        {
            // Missing, empty or partly null data counts as not done, so a chapter is cleared only
            // once its scenes are cached and all marked done.
            if (string.IsNullOrEmpty(chapterKey)) return false;
            if (!_chapterData.TryGetValue(chapterKey, out ChapterMainStory data) || data == null) return false;
            List<ChapterMainSceneInfo> list = data.ChapterScenes;
            if (list == null || list.Count == 0) return false;
            for (int i = 0; i < list.Count; i++)
                if (list[i] == null || !list[i].IsDone) return false;
            return true;
        }

        /// <summary>取某章最後一個關卡 ID；無資料回 -1。</summary>
        private int GetChapterLastSceneId(string chapterKey)
        {
            if (string.IsNullOrEmpty(chapterKey)) return -1;
            if (!_chapterData.TryGetValue(chapterKey, out ChapterMainStory data) || data == null) return -1;
            List<ChapterMainSceneInfo> chapterScenes = data.ChapterScenes;
            if (chapterScenes == null || chapterScenes.Count == 0) return -1;
            ChapterMainSceneInfo last = chapterScenes[chapterScenes.Count - 1];
            return last != null ? last.ID : -1;
        }

        /// <summary>
        /// 章節最後一關通關序列：前章最後一關播放通關動畫 → 向後端刷新快取並等待 1 秒 →
        /// 下一章已解鎖時播放章節燃燒動畫、捲到下一章第一關並播放解鎖動畫。
        /// </summary>
        private async UniTaskVoid PlayChapterClearSequence(string fromKey, int fromScene)
        {
            // Cancels any earlier sequence before taking ownership of _spineMoveCts. The hold
            // fields are set here as well, so the sequence does not depend on the caller having
            // set them.
            CancelSpineMove();
            _spineMoveCts = new CancellationTokenSource();
            CancellationToken ct = _spineMoveCts.Token;
            _isPlayingVictoryAnim = true;
            _cloudHoldChapterKey = fromKey;
            _victoryHoldSceneId = fromScene;

            try
            {
                // 等畫面重排定型
                await UniTask.NextFrame(ct);

                // Centers and marks the cleared level first so its clear animation plays on
                // screen.
                RectTransform fromRect = FindLevelRect(fromKey, fromScene);
                if (fromRect != null) CenterRectImmediate(fromRect);

                MainStoryChapterCell fromCell = FindCell(fromKey);
                fromCell?.ShowSpineAtScene(fromScene);

                // 前章最後一關的通關動畫
                MainStoryItemActor fromActor = FindLevelActor(fromKey, fromScene);
                if (fromActor != null)
                {
                  // BindVersion is read before the 0.5 s wait and compared after it. If the actor
                  // was disabled or its bind version changed in the meantime, the clear animation
                  // is skipped and the sequence moves on.
                  fromActor.PrepareForClearAnimation();
                    int fromBind = fromActor.BindVersion;
                    await UniTask.Delay(500, false, PlayerLoopTiming.Update, ct);   // 0.5s 前置間隔
                    if (IsSameBind(fromActor, fromBind))
                    {
                        bool clearDone = false;
                        fromActor.PlayClearAnimation(() => clearDone = true);
                        // The wait also ends if the actor is destroyed.
                        await WaitAnimDone(() => clearDone || fromActor == null, ct);
                    }
                }

                // 向後端刷新章節快取並等待 1 秒
                Singleton<ClientSend>.Inst.ChapterMainList(new List<string>(), "Cache");
                await UniTask.Delay(1000, false, PlayerLoopTiming.Update, ct);

                string toKey = ChapterMainsTable.Inst.GetNextChapterKey(fromKey);
                // If there is no next chapter or it is in another semester, the sequence ends
                // here; the finally block still resets the flags.
                if (string.IsNullOrEmpty(toKey) || ParseSemester(toKey) != ParseSemester(fromKey))
                    return;   // 學期末章

                // 下一章尚未解鎖 → 結束序列並刷新格子
                if (!MainChapterUnlock.IsUnlocked(toKey))
                {
                    // Clears the hold early and refreshes, so the cells redraw in their normal
                    // state before returning.
                    _cloudHoldChapterKey = string.Empty;
                    _isPlayingVictoryAnim = false;
                    RefreshShownCells();
                    return;
                }

                // Looked up again because the shown items may have changed during the waits.
                fromCell = FindCell(fromKey);
                fromCell?.ShowSpineAtScene(fromScene);

                // With an offset of 0 the content stays where it is, so this step acts as a 0.4 s
                // pause before the burn animation.
                await ScrollByOffsetAsync(0f, CloudRevealScrollDuration, ct);

                if (fromCell != null)
                {
                    bool burnDone = false;
                    fromCell.PlayNextBurnUp(() => burnDone = true);
                    await WaitAnimDone(() => burnDone || fromCell == null, ct);
                }

                // From here on the held chapter no longer shows a current scene.
                _victoryHoldSceneId = -1;
                fromCell?.HideSpine();

                // 等待下一章出現在可見列表中（最多 10 秒）
                float waited = 0f;
                // Polls every frame until the next chapter joins the visible list, which happens
                // once newer data makes RebuildVisibleIfChanged grow _visibleChapters. After about
                // 10 seconds of frame time the sequence gives up.
                while (IndexOfVisibleChapter(toKey) < 0 && waited < 10f)
                {
                    waited += Time.deltaTime;
                    await UniTask.NextFrame(ct);
                }
                int toIndex = IndexOfVisibleChapter(toKey);
                if (toIndex < 0)
                    return;

                // 下一章的第一關
                int toScene = 1;

                // The unlock target is scene 1 of the next chapter. If its node is already shown,
                // the overlay fades while the list scrolls for 1 s to bottom alignment, even if
                // the node is visible. Otherwise the panel jumps to the chapter item, waits a
                // frame and aligns at once.
                FindLevelActor(toKey, toScene)?.PrepareForUnlockAnimation();
                if (FindLevelRect(toKey, toScene) != null)
                {
                    _revealCoverChapterKey = string.Empty;
                    FindCell(toKey)?.FadeOutCloudOverlay(1f);
                    await ScrollNodeToTargetAsync(toKey, toScene, true, 1f, ct, false);
                }
                else
                {
                    if (_loopListView != null)
                    {
                        _loopListView.MovePanelToItemIndex(toIndex, 0);
                        await UniTask.NextFrame(ct);
                    }
                    FindLevelActor(toKey, toScene)?.PrepareForUnlockAnimation();
                    var toRect = FindLevelRect(toKey, toScene);
                    if (toRect != null) AlignRectImmediate(toRect, true);
                    _revealCoverChapterKey = string.Empty;
                    FindCell(toKey)?.FadeOutCloudOverlay(1f);
                }
                // Waits one more frame after aligning before the unlock animation starts.
                await UniTask.NextFrame(ct);

                // 解鎖目標關卡
                MainStoryItemActor toActor = FindLevelActor(toKey, toScene);
                if (toActor != null)
                {
                    bool unlockDone = false;
                    toActor.PlayUnlockAnimation(() => unlockDone = true);
                    await WaitAnimDone(() => unlockDone || toActor == null, ct);
                }
                FindCell(toKey)?.ShowSpineAtScene(toScene);

                // 更新到新進度
                _lastCurrentKey = toKey;
                _lastCurrentScene = toScene;
                MainStoryEvent.Trigger(MainStoryEventType.VictoryWalkArrived, 0, null, toKey, null, null, toScene);
            }
            catch (System.OperationCanceledException)
            {
                // 取消（離開地圖等）時僅清理狀態
            }
            finally
            {
                // Runs on every exit path, including early returns and cancellation, so no hold
                // state or animation lock outlives the sequence.
                _isPlayingVictoryAnim = false;
                _cloudHoldChapterKey = string.Empty;
                _victoryHoldSceneId = -1;
                _revealCoverChapterKey = string.Empty;
            }
        }

        /// <summary>
        /// 戰鬥返回的勝利移動序列：
        /// 跨章 → 前章通關與燃燒動畫後捲到新章並播放解鎖動畫；
        /// 同章 → 前一關通關、目標關解鎖後，spine 與列表同步移動到目標關卡。
        /// </summary>
        private async UniTaskVoid PlayVictoryWalk(string fromKey, int fromScene, string toKey, int toScene)
        {
            // Starts like the clear sequence: cancel any earlier one, take a new token, and hold
            // the chapter being left.
            CancelSpineMove();
            _spineMoveCts = new CancellationTokenSource();
            CancellationToken ct = _spineMoveCts.Token;
            _isPlayingVictoryAnim = true;
            // 鎖定前章的顯示狀態
            _cloudHoldChapterKey = fromKey;
            // Tracks whether VictoryWalkArrived was sent. If not, the finally block sends
            // VictoryWalkSkipped, except after cancellation.
            bool arrived = false;

            try
            {
                // 等畫面重排完成
                await UniTask.NextFrame(ct);

                // A cross-chapter walk moves no spine along a path. The spine reappears on the new
                // chapter's scene after the unlock.
                if (fromKey != toKey)
                {
                    // 跨章：前章通關
                    RectTransform fromRect = FindLevelRect(fromKey, fromScene);
                    if (fromRect != null) CenterRectImmediate(fromRect);

                    MainStoryChapterCell fromCell = FindCell(fromKey);
                    fromCell?.ShowSpineAtScene(fromScene);

                    MainStoryItemActor fromActor = FindLevelActor(fromKey, fromScene);
                    if (fromActor != null)
                    {
                        fromActor.PrepareForClearAnimation();
                      int fromBind = fromActor.BindVersion;
                        await UniTask.Delay(500, false, PlayerLoopTiming.Update, ct);   // 0.5s 前置間隔
                      if (IsSameBind(fromActor, fromBind))
                        {
                         bool clearDone = false;
                            fromActor.PlayClearAnimation(() => clearDone = true);
                          await WaitAnimDone(() => clearDone || fromActor == null, ct);
                        }
                    }

                    // 前章燃燒動畫
                    if (fromCell != null)
                    {
                        bool burnDone = false;
                        fromCell.PlayNextBurnUp(() => burnDone = true);
                        await WaitAnimDone(() => burnDone || fromCell == null, ct);
                    }
                    fromCell?.HideSpine();

                    // 捲到新章
                    int toIndex = IndexOfVisibleChapter(toKey);
                    // If the new chapter is not in the visible list, the panel stays put. The
                    // later actor and rect lookups may then find nothing, so only the steps whose
                    // actor is found run.
                    if (toIndex >= 0 && _loopListView != null)
                    {
                        _loopListView.MovePanelToItemIndex(toIndex, 0);
                        await UniTask.NextFrame(ct);
                    }

                    MainStoryItemActor toActorX = FindLevelActor(toKey, toScene);
                    if (toActorX != null) toActorX.PrepareForUnlockAnimation();
                    RectTransform toRect = FindLevelRect(toKey, toScene);
                    // Bottom alignment places the unlocked level BottomAlignMargin above the
                    // viewport's lower edge.
                    if (toRect != null) AlignRectImmediate(toRect, true);

                    if (toActorX != null)
                    {
                      bool unlockDone = false;
                        toActorX.PlayUnlockAnimation(() => unlockDone = true);
                        await WaitAnimDone(() => unlockDone || toActorX == null, ct);
                    }

                    FindCell(toKey)?.ShowSpineAtScene(toScene);
                }
                else
                {
                    // 同章
                    RectTransform fromRect = FindLevelRect(fromKey, fromScene);
                    // If the start node is not shown, the walk is abandoned, and the finally block
                    // then reports VictoryWalkSkipped.
                    if (fromRect == null) { _isPlayingVictoryAnim = false; return; }

                    CenterRectImmediate(fromRect);
                    MainStoryChapterCell cell = FindCell(fromKey);
                    cell?.ShowSpineAtScene(fromScene);
                    // The target actor's BindVersion is taken before any waiting, so the unlock
                    // plays only if the same actor still shows that level afterwards. A missing
                    // actor gives bind 0, and IsSameBind then fails on null.
                    MainStoryItemActor toActor = FindLevelActor(toKey, toScene);
                    toActor?.PrepareForUnlockAnimation();
                    int bind = toActor != null ? toActor.BindVersion : 0;

                    // 前一關通關動畫
                    MainStoryItemActor fromActor = FindLevelActor(fromKey, fromScene);
                    if (fromActor != null)
                    {
                        fromActor.PrepareForClearAnimation();
                        int fromBind = fromActor.BindVersion;
                        await UniTask.Delay(500, false, PlayerLoopTiming.Update, ct);   // 0.5s 前置間隔
                        if (IsSameBind(fromActor, fromBind))
                        {
                            bool clearDone = false;
                            fromActor.PlayClearAnimation(() => clearDone = true);
                            await WaitAnimDone(() => clearDone || fromActor == null, ct);
                        }
                    }

                    // 目標關卡解鎖動畫
                    if (IsSameBind(toActor, bind))
                    {
                     bool unlockDone = false;
                        toActor.PlayUnlockAnimation(() => unlockDone = true);
                        await WaitAnimDone(() => unlockDone || toActor == null, ct);
                    }

                    // The spine walk and the list scroll share SpineMoveDuration and run at the
                    // same time. The scroll uses center alignment and is skipped if the target
                    // node is already inside the viewport.
                    UniTask cellTask = cell != null
                        ? cell.WalkSpine(fromScene, toScene, SpineMoveDuration, ct)
                        : UniTask.CompletedTask;
                    UniTask scrollTask = ScrollNodeToTargetAsync(toKey, toScene, false, SpineMoveDuration, ct);
                    await UniTask.WhenAll(cellTask, scrollTask);
                }

                arrived = true;
                MainStoryEvent.Trigger(MainStoryEventType.VictoryWalkArrived, 0, null, toKey, null, null, toScene);
            }
            catch (System.OperationCanceledException)
            {
                // 取消（離開地圖等）時僅清理狀態
            }
            finally
            {
                _isPlayingVictoryAnim = false;
                _cloudHoldChapterKey = string.Empty;
                if (!arrived && !ct.IsCancellationRequested)
                    MainStoryEvent.Trigger(MainStoryEventType.VictoryWalkSkipped);
            }
        }

        /// <summary>actor 仍存在、啟用中且綁定版本未變才繼續下一步動畫。</summary>
        private static bool IsSameBind(MainStoryItemActor actor, int bindVersion)
        {
            // actor != null uses Unity's overloaded comparison, so it also rejects destroyed
            // objects.
            return actor != null && actor.isActiveAndEnabled && actor.BindVersion == bindVersion;
        }

        /// <summary>等待動畫完成或逾時（<see cref="AnimDoneTimeoutMs"/>），以先到者為準。</summary>
        private static UniTask WaitAnimDone(System.Func<bool> done, CancellationToken ct)
        {
            // WhenAny completes with whichever finishes first, and cancelling ct throws into the
            // sequence's catch. Example: a callback that fires at 1.2 s ends the wait at 1.2 s;
            // one that never fires ends it at 5 s.
            return UniTask.WhenAny(UniTask.WaitUntil(done, PlayerLoopTiming.Update, ct), UniTask.Delay(AnimDoneTimeoutMs, false, PlayerLoopTiming.Update, ct));
        }

        /// <summary>立即把節點對齊到視窗中央。</summary>
        private void CenterRectImmediate(RectTransform rect)
        {
            AlignRectImmediate(rect, false);
        }

        /// <summary>立即移動列表內容，使節點對齊視窗中央或底部（含底部邊距）。</summary>
        private void AlignRectImmediate(RectTransform rect, bool alignBottom)
        {
            ScrollRect sr = _loopListView != null ? _loopListView.ScrollRect : null;
            if (sr == null || sr.content == null || rect == null) return;

            // Moves the content by the world-space gap between the target and the node, so the
            // node lands on the target in one step. Example: a target y of 540 and a node y of 200
            // raise the content by 340.
            Vector3 pos = sr.content.position;
            pos.y += ViewportTargetWorldY(alignBottom) - rect.position.y;
            sr.content.position = pos;
        }

        /// <summary>節點的世界 y 座標是否位於視窗上下緣之間。</summary>
        private bool IsNodeInViewport(RectTransform node)
        {
            ScrollRect sr = _loopListView != null ? _loopListView.ScrollRect : null;
            RectTransform viewport = sr != null && sr.viewport != null
                ? sr.viewport
                : (_loopListView != null ? (RectTransform)_loopListView.transform : null);
            if (viewport == null || node == null) return false;

            // Only the node's pivot y is tested against the edges, so a node partly outside still
            // counts as inside while its pivot is within them.
            float nodeY = node.position.y;
            float viewTopY = viewport.TransformPoint(new Vector3(0f, viewport.rect.yMax, 0f)).y;
            float viewBottomY = viewport.TransformPoint(new Vector3(0f, viewport.rect.yMin, 0f)).y;
            return nodeY <= viewTopY && nodeY >= viewBottomY;
        }

        /// <summary>視窗中的對齊目標世界 y 座標：中央，或底部加上 <see cref="BottomAlignMargin"/>。</summary>
        private float ViewportTargetWorldY(bool alignBottom)
        {
            ScrollRect sr = _loopListView != null ? _loopListView.ScrollRect : null;
            RectTransform viewport = sr != null && sr.viewport != null
                ? sr.viewport
                : (_loopListView != null ? (RectTransform)_loopListView.transform : null);
            // With no viewport this returns 0, and callers then use 0 as the world target.
            if (viewport == null) return 0f;

            // Example: a viewport whose local rect runs from -960 to 960 targets local y 0 for
            // center alignment and -460 for bottom alignment.
            float localY = alignBottom
                ? viewport.rect.yMin + BottomAlignMargin
                : viewport.rect.center.y;
            return viewport.TransformPoint(new Vector3(viewport.rect.center.x, localY, 0f)).y;
        }

        /// <summary>
        /// 在指定時間內把外層列表捲動到使指定關卡節點對齊目標位置；
        /// <paramref name="skipIfVisible"/> 為 true 且節點已在視窗內時不捲動。
        /// </summary>
        private async UniTask ScrollNodeToTargetAsync(string chapterKey, int sceneId, bool alignBottom, float duration, CancellationToken ct, bool skipIfVisible = true)
        {
            ScrollRect sr = _loopListView != null ? _loopListView.ScrollRect : null;
            RectTransform node = FindLevelRect(chapterKey, sceneId);
            if (sr == null || sr.content == null || node == null) return;

            if (skipIfVisible && IsNodeInViewport(node)) return;

            // The delta is measured once at the start, so later layout changes in the list are not
            // followed. Example: with a duration of 1 at 60 fps the content moves about 1/60 of
            // the delta per frame, and the final assignment snaps it to the exact end.
            float startContentY = sr.content.position.y;
            float scrollDelta = ViewportTargetWorldY(alignBottom) - node.position.y;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Content destroyed mid-scroll ends the loop quietly instead of throwing.
                if (sr.content == null) return;

                Vector3 pos = sr.content.position;
                pos.y = startContentY + scrollDelta * t;
                sr.content.position = pos;
                await UniTask.NextFrame(ct);
            }

            if (sr.content != null)
            {
                Vector3 finalPos = sr.content.position;
                finalPos.y = startContentY + scrollDelta;
                sr.content.position = finalPos;
            }
        }

        /// <summary>
        /// 在指定時間內把外層 ScrollRect 的 content 依視窗座標位移 offset。
        /// </summary>
        private async UniTask ScrollByOffsetAsync(float offset, float duration, CancellationToken ct)
        {
            ScrollRect sr = _loopListView != null ? _loopListView.ScrollRect : null;
            if (sr == null || sr.content == null) return;

            RectTransform viewport = sr.viewport != null ? sr.viewport : (RectTransform)_loopListView.transform;
            // The offset is first converted from viewport-local to world units. A positive offset
            // lowers the content's y; an offset of 0 keeps it still for the whole duration.
            float worldOffset = viewport.TransformVector(new Vector3(0f, offset, 0f)).y;
            float startY = sr.content.position.y;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);

                if (sr.content == null) return;
                Vector3 pos = sr.content.position;
                pos.y = startY - worldOffset * t;
                sr.content.position = pos;
                await UniTask.NextFrame(ct);
            }

            if (sr.content != null)
            {
                Vector3 finalPos = sr.content.position;
                finalPos.y = startY - worldOffset;
                sr.content.position = finalPos;
            }
        }

        private void CancelSpineMove()
        {
            // Once the field is null, repeated calls return early. The null field also means no
            // sequence owns a token.
            if (_spineMoveCts == null) return;
            _spineMoveCts.Cancel();
            _spineMoveCts.Dispose();
            _spineMoveCts = null;
        }

        /// <summary>瀏覽章節顯示地圖後 0.3 秒關閉章節選擇畫面並結束等待。</summary>
        private async UniTaskVoid WaitCloseMainStoryChapter()
        {
            await UniTask.WaitForSeconds(0.3f);
            // this == null detects a destroyed component after the 0.3 s wait, and leaving the map
            // during that time skips the close.
            if (this == null || !_isShowing) return;
            MainStoryEvent.Trigger(MainStoryEventType.CloseMainStoryChapter);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        }

        /// <summary>
        /// Public lookup for other screens. It returns null while the map is hidden or when the
        /// chapter's item is not currently shown.
        /// </summary>
        public UnityEngine.RectTransform GetLevelNodeRect(string chapterKey, int sceneId)
        {
            if (!_isShowing) return null;
            MainStoryChapterCell cell = FindCell(chapterKey);
            return cell != null ? cell.GetLevelRect(sceneId) : null;
        }

        /// <summary>
        /// Searches only the shown items, so chapters outside the list's current item window are
        /// not found. The sequences use null-conditional calls on the result.
        /// </summary>
        private MainStoryChapterCell FindCell(string chapterKey)
        {
            List<LoopListViewItem2> items = _loopListView != null ? _loopListView.ItemList : null;
            if (items == null || string.IsNullOrEmpty(chapterKey)) return null;
            for (int i = 0; i < items.Count; i++)
            {
                LoopListViewItem2 item = items[i];
                if (item == null) continue;
                MainStoryChapterCell cell = GetChapterCell(item);
                if (cell != null && cell.ChapterKey == chapterKey)
                    return cell;
            }
            return null;
        }

        /// <summary>
        /// Caches the GetComponent result, null included, so an item without the component is not
        /// searched again.
        /// </summary>
        private MainStoryChapterCell GetChapterCell(LoopListViewItem2 item)
        {
            if (!_chapterCellCache.TryGetValue(item, out MainStoryChapterCell cell))
            {
                cell = item.GetComponent<MainStoryChapterCell>();
                _chapterCellCache[item] = cell;
            }
            return cell;
        }

        /// <summary>
        /// Same caching as GetChapterCell, for the locked preview component.
        /// </summary>
        private MainStoryLockedPreviewCell GetPreviewCell(LoopListViewItem2 item)
        {
            if (!_previewCellCache.TryGetValue(item, out MainStoryLockedPreviewCell preview))
            {
                preview = item.GetComponent<MainStoryLockedPreviewCell>();
                _previewCellCache[item] = preview;
            }
            return preview;
        }

        /// <summary>
        /// Level lookups go through the chapter cell, so they share FindCell's limit to shown
        /// items.
        /// </summary>
        private RectTransform FindLevelRect(string chapterKey, int sceneId)
        {
            MainStoryChapterCell cell = FindCell(chapterKey);
            return cell != null ? cell.GetLevelRect(sceneId) : null;
        }

        private MainStoryItemActor FindLevelActor(string chapterKey, int sceneId)
        {
            MainStoryChapterCell cell = FindCell(chapterKey);
            return cell != null ? cell.GetLevelActor(sceneId) : null;
        }

      /// <summary>依最接近視窗中央的章節 Item 切換章節音樂。</summary>
        private void SwitchBgmToCenterChapter()
        {
            List<LoopListViewItem2> items = _loopListView != null ? _loopListView.ItemList : null;
            if (items == null || items.Count == 0) return;

            ScrollRect sr = _loopListView.ScrollRect;
            RectTransform viewport = sr != null && sr.viewport != null
                ? sr.viewport : (RectTransform)_loopListView.transform;
            // Compares each shown item's pivot y with the viewport center in world space and keeps
            // the closest one; on a tie the earlier item wins.
            float viewCenterY = viewport.TransformPoint(viewport.rect.center).y;

            LoopListViewItem2 centerItem = null;
            float minDist = float.MaxValue;
            for (int i = 0; i < items.Count; i++)
            {
                LoopListViewItem2 item = items[i];
                if (item == null) continue;
                float dist = Mathf.Abs(item.CachedRectTransform.position.y - viewCenterY);
                if (dist < minDist) { minDist = dist; centerItem = item; }
            }
            if (centerItem == null) return;

            int chapterIndex = centerItem.ItemIndex;
            // The locked preview item has an index past the visible chapters, so it is ignored and
            // the music stays unchanged.
            if (chapterIndex < 0 || chapterIndex >= _visibleChapters.Count) return;

            ChapterMainsClass chapter = _visibleChapters[chapterIndex];
            if (chapter != null) SwitchChapterBgm(chapter.CHAPTER_MAIN_KEY);
        }

      /// <summary>切換到指定章節的背景音樂；與目前播放相同時不重載。</summary>
        private void SwitchChapterBgm(string chapterKey)
        {
            if (string.IsNullOrEmpty(chapterKey)) return;
            // Recorded before the duplicate check, so RestoreChapterBGM reapplies this chapter
            // even when nothing was replayed.
            _bgmChapterKey = chapterKey;
            ChapterMainsClass chapterData = ChapterMainsTable.Inst.FindDataByKey(chapterKey);
            string bgm = chapterData?.BGM;
            string target = string.IsNullOrEmpty(bgm) ? DefaultBgmTag : bgm;   // 章節無 BGM 時使用預設標記
            // Example: moving between two chapters with the same BGM name plays nothing new.
            // Moving between two chapters without BGM also compares equal, through DefaultBgmTag.
            if (target == _currentBgm) return;
            _currentBgm = target;

            // 章節資料 BGM 為空時使用預設主線地圖音樂
            if (string.IsNullOrEmpty(bgm))
            {
                SoundEvent.Trigger(SoundEventType.Play, SceneType.MainMapNew);
                return;
            }

            // Loads the clip by name through AudioCacheData and plays it when it arrives.
            // _currentBgm is already set, so a repeat request for the same target during loading
            // returns at the check above.
            Singleton<AudioCacheData>.Inst.LoadData(bgm, audioClip =>
            {
                if (_currentBgm != target) return; // 載入期間已切換到其他章節 → 放棄過時的 BGM
                ClipInfo clipInfo = new ClipInfo { Name = bgm, Clip = audioClip };
                SoundEvent.Trigger(SoundEventType.Play, SceneType.MultiBackground, default(SoundStateType), null, false, false, 0f, 0f, false, null, false, clipInfo, false);
            });
        }
        #endregion
    }
}
