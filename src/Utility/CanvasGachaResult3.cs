/*
 * Shows the rewards of a gacha spin as a vertically scrolling list of rows, then opens the
 * character-result screen and reveals the Close and re-spin buttons. BuildGroups turns the raw
 * award lists into rows. Skill awards are merged per prize and target, non-SSR rows are sorted by
 * count and paired two to a row or centered alone, and each SSR gets its own centered row at the
 * end. Character awards are collected separately. Row objects come from a pool that is hidden
 * between rounds and destroyed only in OnDestroy. StartPlaySequence plays the rows' entrances in
 * order while a separate per-frame loop eases the ScrollRect toward a target that each step pushes
 * down, and a tap jumps straight to the end. Both paths meet in OnSequenceFinished, and _cts,
 * _isPlaying, _isFinished and _scrollTarget are the state they share.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Debug = UnityEngine.Debug;

namespace Utility
{
    /// <summary>
    /// CanvasGachaResult3 - 扭蛋結果顯示畫布
    ///
    /// 演出節奏：進入 ResultDetail 後 ScrollView 從上到下連續捲動；
    /// 每個 group（1 或 2 個 item，或置中的單一 item）依序執行 PlayIn，等待後再觸發下一個 group。
    /// 點擊畫面直接 SkipToEnd（每個 group 立即顯示、滾動跳到底部）。
    /// </summary>
    public partial class CanvasGachaResult3 : BaseUIController,
        Event.IEventListener<GachaEvent>,
        Event.IEventListener<LobbyEvent>,
        Event.IEventListener<WalletEvent>
    {
        #region 序列化欄位 - UI

        /// <summary>
        /// Instantiated under _scrollContent once per row the pool lacks. Its root or one of its
        /// children must carry GachaResult3Item, otherwise InstantiateItem drops that row.
        /// </summary>
        [Header("UI 參考"), Tooltip("ResultLayout prefab，内含1個 GachaResult3Item"), FormerlySerializedAs("resultLayoutPrefab"), SerializeField]
        private GameObject         _resultLayoutPrefab;
        [Tooltip("Scroll View 的 Content RectTransform"), FormerlySerializedAs("scrollContent"), SerializeField]
        private RectTransform      _scrollContent;
        [Tooltip("ScrollRect 元件"), FormerlySerializedAs("scrollRect"), SerializeField]
        private ScrollRect         _scrollRect;
        [Tooltip("滿版背景 Button，演出中點擊觸發 SkipToEnd"), SerializeField]
        private Button             _btnSkip;

        /// <summary>
        /// These references are not serialized; InitializeUI looks them up by hierarchy name.
        /// </summary>
        private Button     _btnClose;
        private CanvasGroup        _imgCloseFrame;
        private CanvasGroup        _imgSkipFrame;
        private Button     _btnGacha1;
        private Button     _btnGacha10;
        private Text       _txtGachaCost1;
        private Text       _txtGachaCost10;
        private Text       _txtGacha1;
        private Text       _txtGacha10;
        private Image      _imgIconCost1;
        private Image      _imgIconCost10;

        #endregion

        #region 序列化欄位 - 演出時間

        [Header("演出時間設定")]
        [Tooltip("進場縮放動畫持續時間（秒）"), FormerlySerializedAs("playInDuration"), SerializeField]
        private float              _playInDuration              = 0.25f;
        [Tooltip("每個 item 開始的 stagger 間距（ms）—— 當上一個進行到一半時觸發下一個"), FormerlySerializedAs("staggerMs"), SerializeField]
        private int                _staggerMs                   = 130;
        [Tooltip("每個 group 的最後一個 item popup 完成後，到下一個 group 第一個開始前的延遲（ms）"), FormerlySerializedAs("groupDelayMs"), SerializeField]
        private int                _groupDelayMs                = 80;
        [Tooltip("當前 group 為 SSR 時取代 _groupDelayMs 的延遲（ms）；用於 SSR → SSR 之間放慢節奏，凸顯每個 SSR 出場")]
        [SerializeField]
        private int                _groupDelayMsAfterSSR        = 750;
        /// <summary>
        /// Converted to a normalized step each frame by dividing by the scrollable height. For
        /// example, 200 px/s over 1000 px of scrollable height moves 0.2 of the range per second.
        /// </summary>
        [Tooltip("scroll 持續移動速度（px/s），值越大越快"), FormerlySerializedAs("scrollPixelsPerSecond"), SerializeField]
        private float              _scrollPixelsPerSecond       = 200f;

        #endregion

        #region 私有欄位

        private Color              _colorRed                    = Color.red;
        private Color              _colorWhite                  = Color.white;

        private bool               _isSpinMsgOpen;
        private const string       PoolTypeActivity             = "活動池";
        private const string       PoolTypeGeneral              = "常駐池";
        private const string       RaritySSR                    = "SSR";
        /// <summary>
        /// A merged skill with a count above this gets a full centered row, and counts at or below
        /// it are paired left and right. A count of 11 is centered; a count of 10 can be paired.
        /// </summary>
        private const int          MaxCountForLeftRight         = 10;

        private int                _poolID;
        private string             _poolType;
        /// <summary>
        /// Set by UpdatePoolInfo when owned tickets cannot cover 1 or 10 spins, which decides
        /// whether TrySpin must charge diamonds.
        /// </summary>
        private bool               _isFailTicket1;
        private bool               _isFailTicket10;
        private int                _oneSpinCost;
        private int                _tenSpinCost;
        private long               _ticket;
        private long               _money;

        /// <summary>
        /// One inner list per spin as received with SpinResult; OnClose replaces it with an empty
        /// list.
        /// </summary>
        private List<List<GachaUserSpinAwardsSkillInfo>> _listInfo = new();
        /// <summary>
        /// Index g here is row g in play order, and _groupLayouts[g] holds the same row's
        /// RectTransform.
        /// </summary>
        private List<GachaResult3Item>               _allItems                = new();
        /// <summary>所有 group 的 RectTransform 容器，用於 scroll 計算</summary>
        private List<RectTransform>                 _groupLayouts            = new();
        // 物件池：場景關閉時才真正 Destroy；每局只清內容並切換父層 / active
        private readonly List<GachaResult3Item>     _itemPool                = new();
        /// <summary>
        /// Parallel to _itemPool: the same index refers to the same pooled instance, so both lists
        /// only ever grow together.
        /// </summary>
        private readonly List<RectTransform>        _itemPoolRects           = new();

        /// <summary>
        /// Owned by the running sequence; CancelSequence cancels, disposes and nulls it, and
        /// WaitAndOpenCharacterAwards reads it to make its delay cancellable.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool                    _isPlaying;

        /// <summary>完成所有演出（包含滾動到底、Close 顯示），等使用者離開場景才清理資料</summary>
        private bool               _isFinished;

        /// <summary>ScrollRect 的目標 normalized position（1=最上、0=最下）</summary>
        private float              _scrollTarget                = 1f;
        #endregion

        #region 取得抽出角色清單

        /// <summary>
        /// 取得本次抽到的所有角色結果（PrizeType=CharacterID）。
        /// </summary>
        public IReadOnlyList<GachaUserSpinAwardsSkillInfo> CharacterAwards
        {
            // Filled by BuildGroups and cleared by DestroyGroups, so it is empty once the canvas
            // has been hidden.
            get { return _characterAwards; }
        }
        private readonly List<GachaUserSpinAwardsSkillInfo> _characterAwards = new();
        #endregion

        #region 抽卡結果演出

        /// <summary>
        /// Rebuilds all rows for the current _listInfo. Non-SSR skills come first, ordered by
        /// merged count from largest to smallest, and SSR skills follow in first-seen order. For
        /// example, merged skills A×3, B×12, C×5 and an SSR D×1 give rows [B centered], [C | A], [D
        /// centered].
        /// </summary>
        private void BuildGroups()
        {
            // Returns the previous round's rows to the pool and empties _characterAwards, so
            // nothing from an earlier spin is shown or reopened.
            DestroyGroups();

            // 1. 分離技能與角色
            var allSkills = new List<GachaUserSpinAwardsSkillInfo>();
            // Awards whose PrizeType is neither SkillCurrency nor CharacterID are ignored.
            foreach (var subList in _listInfo)
            {
                foreach (var info in subList)
                {
                    if (info.PrizeType == "SkillCurrency")   allSkills.Add(info);
                    else if (info.PrizeType == "CharacterID") _characterAwards.Add(info);
                }
            }

            // 2. 數量合併
            var merged  = new Dictionary<string, GachaUserSpinAwardsSkillInfo>();
            var ordered = new List<string>();
            foreach (var raw in allSkills)
            {
                // Keying by type and target merges the same skill won in several spins of a
                // multi-pull into one row. Counts are summed, IsNew is kept if any occurrence was
                // new, and After comes from the first occurrence only.
                string key = $"{raw.PrizeType}_{raw.TargetID}";
                if (merged.TryGetValue(key, out var existing))
                {
                    existing.Count += raw.Count;
                    if (raw.IsNew) existing.IsNew = true;
                }
                else
                {
                    // A copy is summed instead of the received record, so the raw entries in
                    // _listInfo keep their own counts.
                    var entry = new GachaUserSpinAwardsSkillInfo
                    {
                        PrizeType = raw.PrizeType,
                        TargetID  = raw.TargetID,
                        Count     = raw.Count,
                        After     = raw.After,
                        IsNew     = raw.IsNew,
                    };
                    merged[key] = entry;
                    ordered.Add(key);
                }
            }

            // 3. 按合併後的 merged 資料依原始順序建 sortedSkills
            var sortedSkills = new List<GachaUserSpinAwardsSkillInfo>();
            // The ordered key list preserves first-seen order, because the code does not rely on
            // the dictionary's enumeration order.
            foreach (var k in ordered) sortedSkills.Add(merged[k]);

            // 4. 分離 SSR 與其他稀有度（保留原始順序）
            var otherItems = new List<GachaUserSpinAwardsSkillInfo>();
            var ssrItems   = new List<GachaUserSpinAwardsSkillInfo>();
            foreach (var info in sortedSkills)
            {
                // A skill missing from SkillTable is treated as non-SSR.
                var skill = SkillTable.Inst.FindDataByID(info.TargetID);
                if (skill != null && skill.RARITY == RaritySSR)
                {
                    Debug.LogError($"SSR {info.TargetID}");
                    ssrItems.Add(info);
                }
                else
                {
                    otherItems.Add(info);
                }
            }

            // 5. 其他稀有度：按數量降冪重新排序
            otherItems.Sort((a, b) => b.Count.CompareTo(a.Count));

            var itemSlots = new List<ItemSlotData>();

            // pending is a row with only Left filled, waiting for a partner; centered rows leave
            // it untouched. Counts 15, 8, 6, 3 give rows [15 centered], [8 | 6], [3 | empty].
            // Because List.Sort is not stable, items with equal counts may swap places.
            var pending = (ItemSlotData)null;
            foreach (var item in otherItems)
            {
                if (item.Count > MaxCountForLeftRight)
                {
                    itemSlots.Add(new ItemSlotData { Center = item });
                    continue;
                }

                if (pending == null)
                {
                    pending = new ItemSlotData { Left = item};
                    itemSlots.Add(pending);
                }
                else
                {
                    pending.Right = item;
                    pending = null;
                }
            }

            // 6. SSR 永遠 push 到最後（每個 SSR 為獨立 group），與 otherItems 不再共用 pending
            foreach (var ssr in ssrItems)
            {
                // Every SSR is its own centered row after all other rows, whatever its count.
                itemSlots.Add(new ItemSlotData { Center = ssr });
            }

            foreach (var item in itemSlots)
            {
                // Rows are created in itemSlots order, and that order becomes both the play order
                // and the top-to-bottom order.
                InstantiateItem(item.Left, item.Right, item.Center);
            }

            // 強制排序確保 sibling 順序
            for (int k = 0; k < _groupLayouts.Count; k++)
            {
                // Resetting sibling indexes makes the hierarchy order, which drives the content's
                // layout, match the play order held in _groupLayouts.
                var layout = _groupLayouts[k];
                if (layout != null) layout.SetSiblingIndex(k);
            }

            // 關閉本局未使用的多餘子物件
            if (_scrollContent != null)
            {
                // Children past the number of rows built, for example left over from a larger
                // previous round, are deactivated so they take no space in the layout.
                for (int k = _scrollContent.childCount - 1; k >= _allItems.Count; k--)
                {
                    var child = _scrollContent.GetChild(k);
                    if (child != null && child.gameObject.activeSelf)
                        child.gameObject.SetActive(false);
                }
            }

            // 強制排版更新
            if (_scrollContent != null)
            {
                // Rebuilt immediately so row rects and content height are current before
                // UpdateScrollTarget reads them.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollContent);
            }
        }

        /// <summary>
        /// Builds row number _allItems.Count. It reuses the pooled instance at that index when one
        /// exists and instantiates a new one only when the pool is too short. Only the non-null
        /// sides are filled, so a row gets either Center or Left with an optional Right.
        /// </summary>
        private void InstantiateItem(GachaUserSpinAwardsSkillInfo left, GachaUserSpinAwardsSkillInfo right, GachaUserSpinAwardsSkillInfo center)
        {
            int index = _allItems.Count;

            // 物件池復用：已有實例時直接取用，不足時才 Instantiate
            GachaResult3Item item;
            RectTransform rect;
            if (index < _itemPool.Count)
            {
                item = _itemPool[index];
                rect = _itemPoolRects[index];
                // A pooled entry that has been destroyed leaves this row out; nothing is added to
                // _allItems or _groupLayouts.
                if (item == null) return;
                // DestroyGroups 已把 item active 設 false，這裡要還原為 true 才能參與 LayoutGroup
                if (!rect.gameObject.activeSelf) rect.gameObject.SetActive(true);
                if (!item.gameObject.activeSelf) item.gameObject.SetActive(true);
                // 重新放回對應位置：保證 _groupLayouts 與 _allItems 的 child index 對齊
                rect.SetSiblingIndex(index);
            }
            else
            {
                var go = Instantiate(_resultLayoutPrefab, _scrollContent);
                rect = go.GetComponent<RectTransform>();
                item = go.GetComponent<GachaResult3Item>();
                if (item == null) item = go.GetComponentInChildren<GachaResult3Item>(true);
                if (item == null) return;
                _itemPool.Add(item);
                _itemPoolRects.Add(rect);
            }
            // Appended in the same call as the _allItems entry below, which keeps the two lists
            // index-aligned.
            _groupLayouts.Add(rect);

            item.Initialize();

            if (left != null)   item.SetLeft(left);
            if (right != null)  item.SetRight(right);
            if (center != null) item.SetCenter(center);

            _allItems.Add(item);
        }

        #region 關閉 / 重玩

        /// <summary>
        /// Drops the award data and raises ResultFinish, which this class also handles by hiding
        /// itself, and then brings back the lobby bottom bar.
        /// </summary>
        private void OnClose()
        {
            _listInfo = new();
            GachaEvent.Trigger(GachaEventType.ResultFinish);
            LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom, LobbyTarget.None, StoreTarget.None, null, null, null, 0, 0, null, true);
        }

        /// <summary>
        /// 點擊空白背景：只在演出已完成且 Close 已顯示時有作用，等同點 Close。
        /// </summary>
        private void OnBlankClick()
        {
            // Taps are ignored until the sequence has finished and Close is actually shown, so a
            // tap during playback or during the character wait does not close the screen.
            if (!_isFinished || _btnClose == null || !_btnClose.gameObject.activeInHierarchy) return;
            SoundEvent.Trigger(SoundEventType.Play2DSFX, SceneType.Game, SoundStateType.General, "SwithClick");
            OnClose();
        }

        #endregion

        #endregion

        #region 演出控制 - 取消 / 清理

        /// <summary>
        /// Cancelling stops PlaySequenceAsync, ScrollContinuously and any pending character wait
        /// that uses this token. Calling it with no active source only resets _isPlaying and kills
        /// scroll tweens.
        /// </summary>
        private void CancelSequence()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            _isPlaying = false;
            if (_scrollRect != null) _scrollRect.DOKill();
        }

        /// <summary>
        /// Destroys nothing: each pooled instance is reset, deactivated and moved to the end of its
        /// parent so the next round can reuse it. It also clears _isFinished, which stops a pending
        /// WaitAndOpenCharacterAwards from going on.
        /// </summary>
        private void DestroyGroups()
        {
            // 把實例回歸物件池：ResetState 後關閉，並移到最後以便下局依序復用。
            for (int i = 0; i < _itemPool.Count; i++)
            {
                var item = _itemPool[i];
                if (item == null) continue;
                item.ResetState();
                item.gameObject.SetActive(false);
                item.transform.SetAsLastSibling();
            }
            _groupLayouts.Clear();
            _allItems.Clear();
            _characterAwards.Clear();

            _isFinished = false;
        }

        /// <summary>
        /// The only place pooled instances are destroyed; the looping frame fades are killed first.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_imgCloseFrame != null) _imgCloseFrame.DOKill();
            if (_imgSkipFrame != null) _imgSkipFrame.DOKill();
            // 場景銷毀時才真正釋放池裡的實例
            for (int i = 0; i < _itemPool.Count; i++)
            {
                var item = _itemPool[i];
                if (item != null) Destroy(item.gameObject);
            }
            _itemPool.Clear();
            _itemPoolRects.Clear();
            _allItems.Clear();
            _groupLayouts.Clear();
        }

        private void SetCloseButtonVisible(bool visible)
        {
            if (_btnClose != null)
                _btnClose.gameObject.SetActive(visible);

            // The re-spin buttons follow Close but stay hidden while CacheData reports the guide
            // spin.
            bool showGacha = visible && !CacheData.Inst.IsGuideGachaSpin;
            if (_btnGacha1 != null)
                _btnGacha1.gameObject.SetActive(showGacha);
            if (_btnGacha10 != null)
                _btnGacha10.gameObject.SetActive(showGacha);

            if (_imgCloseFrame != null)
            {
                // The old fade is killed before starting a new one so loops do not stack; when
                // hiding, alpha stays wherever the killed tween left it.
                _imgCloseFrame.DOKill();
                if (visible)
                {
                    _imgCloseFrame.alpha = 0f;
                    // Fades 0→1 over 0.8 s and back again, looping forever, so one full pulse
                    // takes 1.6 s.
                    var tween = _imgCloseFrame.DOFade(1f, 0.8f)
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetEase(Ease.InOutSine);
                    RegisterManagedTween(tween);
                }
            }
        }

        private void SetBackgroundButtonVisible(bool visible)
        {
            if (_btnSkip != null) _btnSkip.gameObject.SetActive(visible);
            if (_imgSkipFrame != null)
            {
                _imgSkipFrame.DOKill();
                if (visible)
                {
                    _imgSkipFrame.alpha = 0f;
                    var tween = _imgSkipFrame.DOFade(1f, 0.8f)
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetEase(Ease.InOutSine);
                    RegisterManagedTween(tween);
                }
            }
        }

        /// <summary>
        /// 開始播放演出序列（呼叫者必須已確保 _allItems / _groupLayouts 已建好）
        /// - 先取消既有演出，再新建 _cts
        /// - _isFinished 一併重置
        /// </summary>
        private void StartPlaySequence()
        {
            // Cancelling first ensures two sequences never drive the same rows or scroll position
            // at once.
            CancelSequence();

            _cts = new CancellationTokenSource();
            _isPlaying = true;
            _isFinished = false;
            // Runs without being awaited; exceptions are handled inside PlaySequenceAsync.
            PlaySequenceAsync(_cts.Token).Forget();
        }

        /// <summary>
        /// 主演出序列：
        /// 1. 將 scroll 重置到頂部
        /// 2. 啟動連續向下 scroll（每幀從上往下捲）
        /// 3. group 從上往下依序演出：PlayIn 後等待、更新捲動目標，再延遲 _groupDelayMs（SSR 為 _groupDelayMsAfterSSR）開始下一個
        /// 4. 所有演出完成後呼叫 OnSequenceFinished
        /// </summary>
        private async UniTaskVoid PlaySequenceAsync(CancellationToken token)
        {
            // Reset to the top so playback always starts from the first row.
            _scrollTarget = 1f;
            if (_scrollRect != null) _scrollRect.verticalNormalizedPosition = 1f;

            // 啟動連續 scroll（不會阻塞演出主流程）
            ScrollContinuously(token).Forget();
            // The row count is read once here; rows are expected to be built before playback
            // starts, as the ResultDetail handler does after SpinResult.
            int groupCount = _allItems.Count;

            try
            {
                // 依序顯示每個 group；每個 SSR 為一個獨立 group。
                for (int g = 0; g < groupCount; g++)
                {
                    if (token.IsCancellationRequested) return;

                    // 主 item 進場
                    var item = _allItems[g];
                    // PlayIn is not awaited; each row's pacing comes from the fixed delays below.
                    item.PlayIn(token);

                    // 進場後間隔
                    await UniTask.Delay(333, cancellationToken: token);

                    // 更新捲動目標，讓下一個 group 進入畫面
                    UpdateScrollTarget(g);
                    // PlayIn 縮放結束後停頓 → 換下一組/下一個
                    int waitMs = (int)(_playInDuration * 1000f);
                    // The per-row wait is 333 ms + _playInDuration + the group delay. With the
                    // defaults that is 333 + 250 + 80 = 663 ms, or 333 + 250 + 750 = 1333 ms for
                    // an SSR row.
                    if (waitMs > 0) await UniTask.Delay(waitMs, cancellationToken: token);

                    // SSR 與其他稀有度永遠獨立，直接依當前 group 的 HasSSR 旗標決定延遲
                    await UniTask.Delay(item.HasSSR ? _groupDelayMsAfterSSR : _groupDelayMs, cancellationToken: token);
                }
            }
            catch (OperationCanceledException)
            {
                // 外部取消（SkipToEnd），正常結束演出
            }
            catch (Exception e)
            {
                // Any other exception is logged and falls through to finally, so the screen still
                // reaches its finished state.
                Debug.LogError($"[CanvasGachaResult3] PlaySequenceAsync 例外：{e}");
            }
            finally
            {
                // Skipped when cancelled: SkipToEnd calls OnSequenceFinished itself, and after
                // HideCanvas nothing should follow.
                if (!token.IsCancellationRequested)
                    OnSequenceFinished();
            }
        }

        /// <summary>
        /// 每幀將 scroll 以固定像素速度移動到 _scrollTarget。
        /// 演出完成且已到達目標時結束。
        /// </summary>
        private async UniTaskVoid ScrollContinuously(CancellationToken token)
        {
            // Runs alongside PlaySequenceAsync and keeps going after it until the sequence is
            // finished and the scroll has reached its target, or until the token is cancelled.
            try
            {
                while (!token.IsCancellationRequested)
                {
                    if (_scrollRect != null && _scrollContent != null)
                    {
                        float viewH      = _scrollRect.viewport != null ? _scrollRect.viewport.rect.height : 0f;
                        float contentH   = _scrollContent.rect.height;
                        // A value of 1 px or less counts as nothing to scroll.
                        float scrollable = contentH - viewH;   // 可捲動距離（畫素）

                        if (scrollable > 1f)
                        {
                            float current = _scrollRect.verticalNormalizedPosition;
                            float diff    = current - _scrollTarget;

                            // Moves only downward, toward smaller normalized values; a target
                            // above the current position is never chased.
                            if (diff > 0.0005f)
                            {
                                // 以畫素速度推進，轉換為 normalized 偏移量
                                float delta   = _scrollPixelsPerSecond / scrollable;
                                // For example, with content 2000 px and viewport 800 px the
                                // scrollable height is 1200 px, so 200 px/s is about 0.167 per
                                // second, or about 0.0028 per frame at 60 fps. MoveTowards never
                                // overshoots _scrollTarget.
                                float newPos  = Mathf.MoveTowards(current, _scrollTarget, delta * Time.deltaTime);
                                _scrollRect.verticalNormalizedPosition = newPos;
                            }
                            else if (_isFinished)
                            {
                                // Exits only once finished and within 0.0005 of the target; after
                                // finishing, a scroll still underway keeps running until it
                                // arrives.
                                break;
                            }
                        }
                        else
                        {
                            // 內容高度 <= viewport，無需捲動
                            if (_isFinished) break;
                        }
                    }

                    // Cancellation surfaces here as OperationCanceledException and is swallowed
                    // below.
                    await UniTask.NextFrame(token);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// 計算下一個 group 底部完全進入畫面時所需的捲動位置，
        /// 超出目前可視範圍時更新 _scrollTarget（_scrollTarget 值越接近 1 代表越往上）
        /// </summary>
        private void UpdateScrollTarget(int currentGroupIndex)
        {
            // Moves the target only far enough that the next row's bottom edge is visible. For
            // example, with viewport 800, content 2000 (scrollable 1200) and a next row at
            // anchoredPosition.y −900 with height 300, the bottom sits 1200 from the content top.
            // At position 1 the visible bottom is 800, so neededPos = 400 and the target becomes 1
            // − 400/1200 ≈ 0.667.
            int nextIndex = currentGroupIndex + 1;
            if (_scrollRect == null) return;

            // After the last row the target is the very bottom.
            if (nextIndex >= _groupLayouts.Count)
            {
                // 最後一個 group：直接捲到底部
                _scrollTarget = 0f;
                return;
            }

            float viewportH = _scrollRect.viewport != null ? _scrollRect.viewport.rect.height : 0f;
            float contentH  = _scrollContent.rect.height;
            // When the content fits in the viewport the target is left unchanged.
            if (contentH <= viewportH) return; // 無需捲動

            float scrollableH = contentH - viewportH;
            var   nextLayout  = _groupLayouts[nextIndex];

            // 目標 item 底部至 content 頂部的距離（向下為正）
            float targetItemBottomFromContentTop = -nextLayout.anchoredPosition.y + nextLayout.rect.height;

            // 目前畫面頂部至 content 頂部的距離
            float currentContentTopAbove = (1f - _scrollRect.verticalNormalizedPosition) * scrollableH;

            // 以當前捲動位置計算，如果已在可視範圍內則不觸發
            if (targetItemBottomFromContentTop <= currentContentTopAbove + viewportH) 
            {
                return;
            }

            // The clamp keeps the offset within the scrollable range, so the target stays within 0
            // to 1.
            float neededPos = Mathf.Clamp(targetItemBottomFromContentTop - viewportH, 0, scrollableH);
            _scrollTarget = 1f - (neededPos / scrollableH);
        }

        #region 點擊加速

        private void OnSkipClick()
        {
            // Taps only count while playback is running and not yet finished.
            if (!_isPlaying || _isFinished) return;
            SkipToEnd();
        }

        private void SkipToEnd()
        {
            // 先 Cancel 演出協程，避免尚未播完的演出續推。
            CancelSequence();

            // 讓所有 group 立即顯示為最終狀態
            foreach (var item in _allItems)
            {
                // Rows that have not played yet also jump to their final state.
                item.ShowImmediate();
            }
            if (_scrollContent != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollContent);
            }

            _scrollTarget = 0f;
            if (_scrollRect != null) _scrollRect.verticalNormalizedPosition = 0f;

            // Passing false skips waiting for the last row's Spine animation, so only
            // ExtraDelayBeforeCharacterMs applies.
            OnSequenceFinished(false);
        }

        #endregion

        private void OnSequenceFinished(bool waitForLastSpine = true)
        {
            // Runs at most once per sequence; StartPlaySequence and DestroyGroups clear the flag
            // again.
            if (_isFinished) return;
            _isPlaying  = false;
            _isFinished = true;
            SetBackgroundButtonVisible(false);

            // The skip overlay is hidden above before this wait, so taps cannot re-trigger
            // skipping while the character screen is pending.
            WaitAndOpenCharacterAwards(waitForLastSpine).Forget();
        }

        /// <summary>
        /// 等待最後一個 Spine 角色動畫放完後，開啟角色結果畫面
        /// 計算方式：ExtraDelayBeforeCharacterMs + 最後一個 item 的 MaxSlotAnimDurationMs（waitForLastSpine 時）
        /// </summary>
        private async UniTaskVoid WaitAndOpenCharacterAwards(bool waitForLastSpine)
        {
            // 無角色抽卡：直接顯示關閉按鈕並通知結果可關閉
            if (_characterAwards.Count == 0)
            {
                // With no character awards, Close appears at once and no character screen opens.
                SetCloseButtonVisible(true);
                GachaEvent.Trigger(GachaEventType.ResultReadyClose);
                return;
            }

            // 計算需要等待的時間
            int waitMs = ExtraDelayBeforeCharacterMs;
            // For example, 500 ms plus a last row reporting 1200 ms gives a 1700 ms wait before
            // the character screen opens.
            if (waitForLastSpine && _allItems.Count > 0)
            {
                var lastItem  = _allItems[_allItems.Count - 1];
                waitMs += lastItem.MaxSlotAnimDurationMs;
            }

            try
            {
                // After SkipToEnd, _cts is null and the delay cannot be cancelled by token; the
                // _isFinished check below then stops the rest if HideCanvas ran meanwhile.
                var token = _cts != null ? _cts.Token : CancellationToken.None;
                await UniTask.Delay(waitMs, cancellationToken: token);
            }
            catch (OperationCanceledException)
            {
                // 演出被取消，不開啟角色結果
                return;
            }

            if (!_isFinished) return;

            TryOpenAllCharacterAwards();
            SetCloseButtonVisible(true);
            GachaEvent.Trigger(GachaEventType.ResultReadyClose);
        }

        /// <summary>
        /// 將本次抽到的全部角色ID（排序後）連同清單第一個角色ID一起傳給 OpenGetCharacter
        /// </summary>
        private void TryOpenAllCharacterAwards()
        {
            if (_characterAwards.Count == 0) return;

            // firstID is the first character in received order, while the list passed along is
            // sorted ascending.
            int firstID = _characterAwards[0].TargetID;
            var targetIDs = _characterAwards.ConvertAll(x => x.TargetID);
            targetIDs.Sort();
            UICreationService.Inst.OpenGetCharacter(firstID, targetIDs);
        }
        #endregion
    }
}
