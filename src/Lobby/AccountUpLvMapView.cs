/*
 * Builds and scrolls a vertical level map inside a ScrollRect. Build asks AccountUpLvMapLayout for
 * row y values, then places pooled milestone cards and pooled nodes on those rows. It lays track
 * images with chevrons along each run of normal nodes and sets a current-score marker between
 * rows. Public coordinates are map units measured down from the top; the content is scaled up
 * uniformly when the viewport is wider than its native width, and ScrollY and ViewportHeight
 * divide that scale back out. Once StartStreaming runs, each scroll change recomputes which map
 * tiles are wanted, while an animated ScrollToMapY freezes that recomputation until its tween is
 * killed.
 */
using System;
using System.Collections.Generic;
using Utility.Localization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 等級地圖捲軸視圖：tile 底圖串流 + 里程碑卡 + 節點 + 區段軌道，並提供定位/捲動查詢 API。
    /// Content 尺寸由 <see cref="AccountUpLvMapLayout"/> 布局決定。
    /// 呼叫順序：Initialize → Build。
    /// 對外座標一律為地圖系統座標（捲幅 = 已縮放 y / contentScale）。
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class AccountUpLvMapView : MonoBehaviour, IInitializePotentialDragHandler
    {
        [SerializeField] private RectTransform _content;                    // ScrollRect.content
        [SerializeField] private AccountUpLvMap _map;
        [SerializeField] private RectTransform _trackLayer;
        [SerializeField] private RectTransform _nodeLayer;
        [SerializeField] private AccountUpLvMapNode _nodePrefab;
        [SerializeField] private AccountUpLvMilestoneCard _cardPrefab;
        /// <summary>
        /// Indexed by milestone order within the current Build; indexes past the end reuse the last
        /// entry.
        /// </summary>
        [SerializeField] private List<AccountUpLvMilestoneCard.StageArt> _stageArts = new List<AccountUpLvMilestoneCard.StageArt>();   // 里程碑卡各區段美術
        [SerializeField] private Sprite _trackSprite;
        [SerializeField] private Sprite _chevronSprite;
        [SerializeField] private RectTransform _currentMarker;
        [SerializeField] private Text _txtCurrent;
        /// <summary>
        /// All layout constants below are in unscaled map units, with y growing downward from the
        /// map top.
        /// </summary>
        private const float NODE_CENTER_X = 556f;                     // 節點中心 x
        private const float CARD_CENTER_X = 540f;                     // 卡片中心 x
        private const float CARD_CENTER_OFFSET_Y = 182.5f;            // 卡片中心相對節點 y 的偏移
        private const float CARD_TOP_OFFSET = -71f;                   // 卡頂相對節點 y
        private const float CARD_BOTTOM_OFFSET = 381f;                // 卡底相對節點 y
        // 區段軌道與 chevron
        private const float TRACK_X = 515f;
        private const float TRACK_WIDTH = 50f;
        private const float CHEVRON_X = 516f;
        private const float CHEVRON_WIDTH = 48f;
        private const float CHEVRON_HEIGHT = 44f;
        private const float CHEVRON_FIRST_OFFSET = 144f;              // 區段起點 y + 144 = 首個 chevron
        private const float CHEVRON_STEP = 320f;                      // chevron 間隔
        private const float MARKER_CARD_GAP = 80f;                    // 標記與卡片的距離
        private const float MARKER_NODE_GAP = 180f;                   // 標記與節點的距離
        /// <summary>
        /// Localization key whose format string receives the score, formatted with invariant
        /// thousands separators.
        /// </summary>
        private const string LOC_KEY_CURRENT = "31904";                       // 目前積分文字

        // tile 串流
        private AccountUpLvMapStreamer _streamer;
        /// <summary>
        /// UpdateStreaming does nothing while this is false; only StartStreaming sets it, and
        /// OnDestroy and ReleaseMap clear it.
        /// </summary>
        private bool _streamReady;
        private bool _streamLocked;                                   // 大跳躍中鎖定，捲動不改寫目標 tile
        /// <summary>
        /// Rebuilt on every update; _lastWantedTiles holds the last list actually sent to the
        /// streamer, so an unchanged request is not sent again.
        /// </summary>
        private readonly List<int> _wantedTiles = new List<int>();
        private readonly List<int> _lastWantedTiles = new List<int>();
        /// <summary>
        /// Scratch lists kept in parallel: the same position in each refers to one visible tile and
        /// its distance from the view center.
        /// </summary>
        private readonly List<int> _tmpVisible = new List<int>();
        private readonly List<float> _tmpDistance = new List<float>();

        private void OnDestroy()
        {
            _streamReady = false;
            // The streamer reference is kept, so tiles are released but the object is not
            // discarded.
            if (_streamer != null) _streamer.ReleaseAll();   // 釋放所有 tile
        }

        /// <summary>釋放地圖底圖串流與所有 tile texture。</summary>
        public void ReleaseMap()
        {
            // Streaming is disabled before the tween is killed, because the kill fires
            // EndStreamJump, and its UpdateStreaming call must not re-request tiles that are about
            // to be released.
            _streamReady = false;
            if (_scrollTween != null) _scrollTween.Kill(false);
            _scrollTween = null;
            _streamLocked = false;
            // Clearing the cache forces the next ApplyWanted to resend its list even when it
            // matches the old one.
            _lastWantedTiles.Clear();
            if (_streamer != null) _streamer.ReleaseAll();
        }

        /// <summary>從目前捲動位置開始串流。</summary>
        public void StartStreaming()
        {
            // Without a streamer, for example after Initialize(false), streaming stays off and
            // UpdateStreaming returns immediately.
            _streamReady = _streamer != null;
            UpdateStreaming();
        }

        /// <summary>初始化地圖串流：關閉底圖 Graphic 點擊、清除 tile texture，並依捲動更新串流。</summary>
        private void InitializeStreaming()
        {
            // The early return makes this run once per streamer, so the scroll listener below is
            // registered only once.
            if (_map == null || _streamer != null) return;
            Graphic[] graphics = _map.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++) graphics[i].raycastTarget = false;   // 底圖不擋點擊
            for (int i = 0; i < _map.Tiles.Count; i++) _map.SetTileTexture(i, null);   // 清除既有 texture
            _streamer = new AccountUpLvMapStreamer(_map);
            _scrollRect.onValueChanged.AddListener(_ => { UpdateStreaming(); });
        }

        /// <summary>依目前可視區 ± 緩衝區計算應載入的 tile index 並套用（與上次相同則略過；鎖定時不更新）。</summary>
        private void UpdateStreaming()
        {
            if (!_streamReady || _streamLocked) return;
            _wantedTiles.Clear();
            CollectTiles(ScrollY, ScrollY + ViewportHeight, _wantedTiles, true);
            ApplyWanted();
        }

        /// <summary>大跳躍開始：載入目的區段與當前可視區的 tile，並鎖定串流直到捲動結束。</summary>
        private void BeginStreamJump(float targetScrollY)
        {
            if (!_streamReady) return;
            float vh = ViewportHeight;
            _wantedTiles.Clear();
            CollectTiles(targetScrollY, targetScrollY + vh, _wantedTiles, false);   // 目的區段
            CollectTiles(ScrollY, ScrollY + vh, _wantedTiles, false);               // 當前所在區段（捲動過程中仍可見）
            CollectTiles(targetScrollY, targetScrollY + vh, _wantedTiles, true);    // 目的區段 ± 緩衝
            ApplyWanted();
            // The lock is set only after the request is sent and only when streaming is ready, so
            // EndStreamJump is a no-op after an early return.
            _streamLocked = true;   // 捲動期間暫停依捲動位置重寫串流
        }

        /// <summary>大跳躍結束：解除鎖定並依最終可視區恢復正常串流。</summary>
        private void EndStreamJump()
        {
            if (!_streamLocked) return;
            _streamLocked = false;
            UpdateStreaming();
        }

        /// <summary>
        /// Skips the streamer call when the new list equals the last one sent, comparing order as
        /// well as contents.
        /// </summary>
        private void ApplyWanted()
        {
            if (IsSameList(_wantedTiles, _lastWantedTiles)) return;
            _lastWantedTiles.Clear();
            _lastWantedTiles.AddRange(_wantedTiles);
            _streamer.SetWanted(_wantedTiles);
        }

        /// <summary>
        /// 收集可視區內的 tile index（依與可視區中心的距離排序）；includeBuffer 時再加上上/下最近各一張
        /// （無圖檔的 tile 略過）。
        /// </summary>
        private void CollectTiles(float viewTop, float viewBottom, List<int> result, bool includeBuffer)
        {
            // Example: view 1000–2000 has center 1500. A tile spanning 900–1400 has distance 350,
            // and one spanning 1400–1900 has distance 150, so the second is listed first. With
            // includeBuffer, at most one tile above and one below are appended, after every
            // visible tile.
            IReadOnlyList<AccountUpLvMap.Tile> tiles = _map.Tiles;
            float center = (viewTop + viewBottom) * 0.5f;
            int aboveIdx = -1, belowIdx = -1;
            float aboveBottom = float.MinValue, belowTop = float.MaxValue;
            _tmpVisible.Clear();
            _tmpDistance.Clear();
            for (int i = 0; i < tiles.Count; i++)
            {
                // Tiles skipped here are also never picked as buffer tiles.
                if (tiles[i].Image == null || string.IsNullOrEmpty(tiles[i].Address)) continue;   // 無圖檔的 tile 不渲染
                float t = _map.GetTileTop(i), b = t + tiles[i].Size.y;
                // The tests are strict, so a tile whose bottom equals viewTop counts as above the
                // view, not visible.
                if (b > viewTop && t < viewBottom)
                {
                    float distance = Mathf.Abs((t + b) * 0.5f - center);
                    int sortedIndex = 0;
                    while (sortedIndex < _tmpDistance.Count && _tmpDistance[sortedIndex] <= distance) sortedIndex++;
                    _tmpVisible.Insert(sortedIndex, i);
                    _tmpDistance.Insert(sortedIndex, distance);
                }
                else if (b <= viewTop && b > aboveBottom) { aboveBottom = b; aboveIdx = i; }
                else if (t >= viewBottom && t < belowTop) { belowTop = t; belowIdx = i; }
            }
            for (int i = 0; i < _tmpVisible.Count; i++) AddUnique(result, _tmpVisible[i]);
            if (!includeBuffer) return;
            // The buffer tile with the smaller gap is added first, and a tie favours the tile
            // above. Example: viewTop 1000 and aboveBottom 950 give a gap of 50; viewBottom 2000
            // and belowTop 2100 give a gap of 100; so the tile above comes first.
            if (aboveIdx >= 0 && (belowIdx < 0 || viewTop - aboveBottom <= belowTop - viewBottom))
            {
                AddUnique(result, aboveIdx);
                if (belowIdx >= 0) AddUnique(result, belowIdx);
            }
            else
            {
                if (belowIdx >= 0) AddUnique(result, belowIdx);
                if (aboveIdx >= 0) AddUnique(result, aboveIdx);
            }
        }

        private static void AddUnique(List<int> list, int value)
        {
            if (!list.Contains(value)) list.Add(value);
        }

        private static bool IsSameList(List<int> a, List<int> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>每幀檢查 viewport 寬度變化。</summary>
        private void LateUpdate() { FitContentWidth(); }

        /// <summary>
        /// Killing the tween fires its OnKill, so a locked jump is unlocked when the view is
        /// disabled.
        /// </summary>
        private void OnDisable()
        {
            // 關閉時停止捲動 tween
            if (_scrollTween != null) _scrollTween.Kill(false);
            _scrollTween = null;
        }

        public ScrollRect ScrollRect { get { return _scrollRect; } }
        public float MapHeight { get; private set; }                  // 地圖高度（地圖系統座標）
        public float CurrentY { get; private set; }                   // 目前積分標記 y
        public float ScrollY { get { return _content.anchoredPosition.y / _contentScale; } }        // 已縮放 content 之 y ÷ 縮放值，恆為地圖系統座標
        public float ViewportHeight { get { return _viewport.rect.height / _contentScale; } }       // 地圖系統座標
        /// <summary>
        /// The top inset is measured in viewport pixels and is divided by the scale to convert it
        /// to map units.
        /// </summary>
        public float VisibleTop { get { return ScrollY + ResolveTopInset() / _contentScale; } }    // 扣除頂部遮擋
        public float VisibleHeight(float bottomInset)                   // 扣除上下遮擋的可視高度
        {
            // Clamped to zero, so insets larger than the viewport yield an empty visible height
            // rather than a negative one.
            float h = Mathf.Max(0, _viewport.rect.height - ResolveTopInset() - bottomInset);
            return h / _contentScale;
        }

        /// <summary>
        /// 「查看」按鈕回呼；節點與卡片實例化時綁定當下的值。
        /// </summary>
        public Action<AccountLevelInfo> OnClickMore { get; set; }

        private ScrollRect _scrollRect;
        private RectTransform _viewport;

        // 寬度適配縮放：地圖底圖、節點與卡片全部隨 Content 同步縮放。
        private float _contentScale = 1f;
        /// <summary>
        /// Starts at -1 so the first FitContentWidth call always computes a scale.
        /// </summary>
        private float _fitViewportWidth = -1f;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so ResolveTopInset allocates nothing per call.
        /// </summary>
        private readonly Vector3[] _fitCorners = new Vector3[4];

        /// <summary>初始化。streamMap = false 時不建立 tile 串流。</summary>
        public void Initialize(bool streamMap = true)
        {
            _scrollRect = GetComponent<ScrollRect>();
            // Falls back to this object's own RectTransform when the ScrollRect has no viewport
            // assigned.
            _viewport = _scrollRect.viewport != null ? _scrollRect.viewport : (RectTransform)transform;
            if (streamMap) InitializeStreaming();
            FitContentWidth();
        }

        /// <summary>額外掛捲動監聽。</summary>
        public void AddScrollListener(UnityAction<Vector2> listener)
        {
            _scrollRect.onValueChanged.AddListener(listener);
        }

        /// <summary>資料就緒：布局 Content → 里程碑卡與節點 → 區段軌道 → 目前積分標記。</summary>
        public void Build(IReadOnlyList<AccountLevelInfo> topToBottom, int curScore)
        {
            // Refreshes the scale first, so any scroll restore and streaming update use the
            // current viewport width.
            FitContentWidth();
            _rectBySum.Clear();
            _yBySum.Clear();
            _isMilestone.Clear();
            // Only the milestone flags feed the layout; row y values come back in the same
            // top-to-bottom order.
            for (int i = 0; i < topToBottom.Count; i++) _isMilestone.Add(topToBottom[i].IsBigMilestone);

            AccountUpLvMapLayout layout = AccountUpLvMapLayout.Build(_isMilestone);
            MapHeight = layout.MapHeight;
            // Height is set in native units; the content's localScale enlarges it on screen.
            _content.sizeDelta = new Vector2(_content.sizeDelta.x, MapHeight);
            _map.Apply(layout.MilestoneY, MapHeight);                 // 地圖與 Content 同高

            int nodeIndex = 0, cardIndex = 0;
            for (int i = 0; i < topToBottom.Count; i++)
            {
                AccountLevelInfo info = topToBottom[i];
                float y = layout.NodeY[i];
                // Both lookups are keyed by SumStr, so when two rows share a sum the lower row
                // overwrites the earlier one.
                _yBySum[info.SumStr] = y;
                if (info.IsBigMilestone)
                {
                    AccountUpLvMilestoneCard card = Acquire(_cards, _cardPrefab, cardIndex++);
                    card.Bind(info, StageArtAt(cardIndex - 1));
                    // A card's centre sits CARD_CENTER_OFFSET_Y below its row y, while a node is
                    // centred on the row.
                    _rectBySum[info.SumStr] = Place(card.transform, CARD_CENTER_X, y + CARD_CENTER_OFFSET_Y);
                }
                else
                {
                    AccountUpLvMapNode node = Acquire(_nodes, _nodePrefab, nodeIndex++);
                    node.Bind(info);
                    _rectBySum[info.SumStr] = Place(node.transform, NODE_CENTER_X, y);
                }
            }
            // Hides pooled instances left over from a previous Build that had more rows.
            Deactivate(_cards, cardIndex);
            Deactivate(_nodes, nodeIndex);

            BuildTracks(layout.NodeY);
            PlaceCurrentMarker(topToBottom, layout.NodeY, curScore);
            ScrollFadeController.ApplyTo(_viewport, _nodeLayer);
            ScrollFadeController.ApplyTo(_viewport, _trackLayer);
        }

        /// <summary>取得積分總和對應的節點 y；查無時回傳 false。</summary>
        public bool TryGetNodeY(int scoreSum, out float y) { return _yBySum.TryGetValue(scoreSum, out y); }

        /// <summary>取得積分總和對應的節點/卡片 RectTransform；查無時回傳 null。</summary>
        public RectTransform GetNodeRect(int scoreSum)
        {
            RectTransform rt;
            return _rectBySum.TryGetValue(scoreSum, out rt) ? rt : null;
        }

        /// <summary>捲動使指定 y（地圖系統座標）對齊可視區自上算起 fraction 高度處。</summary>
        /// <param name="duration">大於 0 時 DOTween 動態捲動。</param>
        public void ScrollToMapY(float mapY, float viewportFraction, float duration,
            float bottomInset)
        {
            // Killing the previous tween runs EndStreamJump first, so the new jump starts from an
            // unlocked stream.
            if (_scrollTween != null) _scrollTween.Kill(false);
            _scrollRect.StopMovement();
            FitContentWidth();
            float topInset = ResolveTopInset() / _contentScale;
            float target = Mathf.Clamp(mapY - topInset - VisibleHeight(bottomInset) * viewportFraction,
                0f, MaxScrollY());
            // A non-positive duration jumps at once and streams for the final position without
            // locking.
            if (duration <= 0f) { SetScrollY(target); UpdateStreaming(); return; }

            BeginStreamJump(target);   // 先載入目的區段與當前可視區
            // SetUpdate(true) runs the tween on unscaled time, so it still moves while
            // Time.timeScale is zero.
            _scrollTween = _content.DOAnchorPosY(target * _contentScale, duration)   // Content 以縮放後座標動畫
                .SetEase(Ease.OutCubic).SetUpdate(true).OnKill(EndStreamJump);   // 結束時解除串流鎖定
        }

        /// <summary>
        /// 指定片段與目前可視區的重疊比例（0~1）。
        /// </summary>
        public float VisibleRatio(float top, float bottom, float bottomInset)
        {
            // The overlap is divided by the smaller of the segment and visible heights, so a
            // segment that covers the whole view scores 1. Example: segment 0–400 and view
            // 200–1200 give an overlap of 200 over a height of 400, so 0.5.
            float visibleTop = VisibleTop;
            float visibleBottom = visibleTop + VisibleHeight(bottomInset);
            float overlap = Mathf.Min(bottom, visibleBottom) - Mathf.Max(top, visibleTop);
            float height = Mathf.Min(bottom - top, visibleBottom - visibleTop);
            // A zero-height segment is treated as a point: 1 if it lies inside the visible range,
            // otherwise 0.
            if (height <= 0f) return top >= visibleTop && top <= visibleBottom ? 1f : 0f;
            return Mathf.Clamp01(overlap / height);
        }

        /// <summary>取得節點在地圖系統座標的上下界 y；節點不存在時回傳 false。</summary>
        public bool TryGetNodeRange(int scoreSum, out float top, out float bottom)
        {
            top = bottom = 0f;
            RectTransform rt = GetNodeRect(scoreSum);
            if (rt == null) return false;
            // Negates the stored y, undoing Place, and treats the anchored position as the centre
            // of the rect.
            float y = -rt.anchoredPosition.y;
            top = y - rt.rect.height / 2f;
            bottom = y + rt.rect.height / 2f;
            return true;
        }

        /// <summary>使用者開始拖曳時停止捲動 tween。</summary>
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (_scrollTween != null) _scrollTween.Kill(false);
            _scrollTween = null;
        }

        /// <summary>
        /// Never negative, so a map shorter than the viewport cannot scroll.
        /// </summary>
        private float MaxScrollY() { return Mathf.Max(0f, MapHeight - ViewportHeight); }

        private void SetScrollY(float scrollY)
        {
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x,
                scrollY * _contentScale);
        }

        /// <summary>
        /// Runs every LateUpdate; changes of 0.01 or less in viewport width are ignored, so scale
        /// and scroll are recomputed only on a real resize.
        /// </summary>
        private void FitContentWidth()
        {
            if (_viewport == null || _content == null) return;
            float viewW = _viewport.rect.width;
            if (Mathf.Abs(viewW - _fitViewportWidth) <= 0.01f) return;
            // Read before the scale changes, because ScrollY divides by the old scale.
            float oldMap = ScrollY;
            float contentNativeW = _content.sizeDelta.x;
            _fitViewportWidth = viewW;
            // 僅在 viewport 比 Content 寬時放大以鋪滿寬度；否則不縮放。
            _contentScale = contentNativeW > 0f && viewW > contentNativeW ? viewW / contentNativeW : 1f;
            _content.localScale = new Vector3(_contentScale, _contentScale, 1f);
            // 依新縮放重算捲幅上限後還原捲動位置。
            SetScrollY(Mathf.Clamp(oldMap, 0f, MaxScrollY()));
            UpdateStreaming();
        }

        /// <summary>頂部遮擋高度：viewport 頂端超出父容器頂端的量（限制在 0 ~ viewport 高度）。</summary>
        private float ResolveTopInset()
        {
            // Example: if the viewport's top-left corner sits 120 above the parent's top edge, the
            // inset is 120 viewport units; if it sits below that edge, the inset is 0.
            Transform parent = transform.parent;
            RectTransform topInsetContainer = parent as RectTransform;
            if (topInsetContainer == null) return 0f;
            _viewport.GetWorldCorners(_fitCorners);
            float contentYMax = topInsetContainer.InverseTransformPoint(_fitCorners[1]).y;   // corners[1] = 左上角
            float staticYMax = topInsetContainer.rect.yMax;
            return Mathf.Clamp(contentYMax - staticYMax, 0f, _viewport.rect.height);
        }

        /// <summary>實例重用：pool 不足才實例化並初始化；多餘者於 Build 末端隱藏。</summary>
        private T Acquire<T>(List<T> pool, T prefab, int index) where T : Component
        {
            // New instances receive the OnClickMore value current at creation; reassigning the
            // property later does not reach instances that already exist.
            if (index >= pool.Count)
            {
                // Both nodes and cards are parented to _nodeLayer.
                T created = Instantiate(prefab, _nodeLayer);
                AccountUpLvMapNode node = created as AccountUpLvMapNode;
                if (node != null) node.Initialize(OnClickMore);
                else
                {
                    AccountUpLvMilestoneCard card = created as AccountUpLvMilestoneCard;
                    if (card != null) card.Initialize(OnClickMore);
                }
                pool.Add(created);
            }
            T obj = pool[index];
            obj.gameObject.SetActive(true);
            return obj;
        }

        private static void Deactivate<T>(List<T> pool, int activeCount) where T : Component
        {
            for (int i = activeCount; i < pool.Count; i++) pool[i].gameObject.SetActive(false);
        }

        private static RectTransform Place(Transform target, float centerX, float centerY)
        {
            // Assumes the target has a RectTransform; the cast throws otherwise.
            RectTransform rt = (RectTransform)target.transform;       // y 自頂算起，本地座標取負
            rt.anchoredPosition = new Vector2(centerX, -centerY);
            return rt;
        }

        private AccountUpLvMilestoneCard.StageArt StageArtAt(int index)
        {
            if (_stageArts.Count == 0) return null;                  // 未設定時用 prefab 預設
            return _stageArts[Mathf.Clamp(index, 0, _stageArts.Count - 1)];
        }

        /// <summary>
        /// 區段軌道 + chevron：連續的一般節點之間鋪一條軌道；
        /// chevron 自區段起點 y + 144 起，每 320 一枚，不超出區段終點。
        /// </summary>
        private void BuildTracks(IReadOnlyList<float> nodeY)
        {
            // The loop runs one step past the last row so that a run ending at the bottom still
            // closes. Example: flags [M, N, N, N, M] open a run at 1 that closes at i = 4,
            // spanning nodeY[1] to nodeY[3].
            int trackIndex = 0, chevronIndex = 0;
            int start = -1;
            for (int i = 0; i <= _isMilestone.Count; i++)
            {
                bool normal = i < _isMilestone.Count && !_isMilestone[i];
                if (normal && start < 0) start = i;
                if (!normal && start >= 0)                            // 區段終點 = 里程碑前或最後一個節點
                {
                    float top = nodeY[start];
                    float bottom = nodeY[i - 1];
                    start = -1;
                    // Skips runs of a single node, which have zero height.
                    if (bottom <= top) continue;
                    AddTrack(top, bottom, ref trackIndex, ref chevronIndex);
                }
            }
            // Hides pooled track and chevron images that this Build did not use.
            for (int i = trackIndex; i < _tracks.Count; i++) _tracks[i].gameObject.SetActive(false);
            for (int i = chevronIndex; i < _chevrons.Count; i++) _chevrons[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Example: a segment from 1000 to 1800 gets chevrons at 1144 and 1464; the next one at
        /// 1784 would end at 1828, past 1800, so the loop stops.
        /// </summary>
        private void AddTrack(float top, float bottom, ref int trackIndex, ref int chevronIndex)
        {
            SetMapImage(AcquireImage(_tracks, _trackSprite, "img_Track", trackIndex++),
                TRACK_X, top, TRACK_WIDTH, (bottom - top));
            // 首個 chevron 起點 = 區段起點 y + 144
            for (float chevronTop = top + CHEVRON_FIRST_OFFSET;
                chevronTop + CHEVRON_HEIGHT <= bottom; chevronTop += CHEVRON_STEP)
            {
                SetMapImage(AcquireImage(_chevrons, _chevronSprite, "img_Chevron", chevronIndex++),
                    CHEVRON_X, chevronTop, CHEVRON_WIDTH, CHEVRON_HEIGHT);
            }
        }

        /// <summary>
        /// The sprite is assigned only when an image is created, so pooled images keep the sprite
        /// they were made with.
        /// </summary>
        private Image AcquireImage(List<Image> pool, Sprite sprite, string nodeName, int index)
        {
            if (index >= pool.Count)
            {
                GameObject node = new GameObject(nodeName, typeof(RectTransform));
                node.transform.SetParent(_trackLayer, false);
                RectTransform rt = (RectTransform)node.transform;     // pivot (0,1) = 上緣錨
                // Top-left pivot and anchors, so SetMapImage's x and −y locate the image's
                // upper-left corner.
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                Image image = node.AddComponent<Image>();
                image.sprite = sprite;
                image.raycastTarget = false;
                pool.Add(image);
            }
            Image img = pool[index];
            img.gameObject.SetActive(true);
            return img;
        }

        /// <summary>地圖系統座標：x 向右、y 自頂算起。</summary>
        private static void SetMapImage(Image image, float x, float y, float width, float height)
        {
            RectTransform rt = image.rectTransform;
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
        }

        /// <summary>目前積分標記：位於積分所在的兩節點之間，依進度內插，並顯示目前積分。</summary>
        private void PlaceCurrentMarker(IReadOnlyList<AccountLevelInfo> topToBottom,
                                     IReadOnlyList<float> nodeY, int curScore)
        {
            CurrentY = ResolveCurrentY(topToBottom, nodeY, curScore);
            _currentMarker.anchoredPosition = new Vector2(_currentMarker.anchoredPosition.x, -CurrentY);
            // Moving the marker last among its siblings draws it above the other children of its
            // parent.
            _currentMarker.SetAsLastSibling();                        // 標記置於 Content 最上層
            _txtCurrent.text = LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_CURRENT, curScore.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Rows are scanned from the bottom up for the first whose sum exceeds the score; the
        /// marker then sits between that row and the row below it. Example: sums [300, 200, 100]
        /// with a score of 150 stop at the row for 200, giving t = (150 − 100) / 100 = 0.5, halfway
        /// between the lower row's upper end and that row's lower end.
        /// </summary>
        private float ResolveCurrentY(IReadOnlyList<AccountLevelInfo> topToBottom,
                                      IReadOnlyList<float> nodeY, int curScore)
        {
            int count = topToBottom.Count;
            if (count == 0) return 0f;
            for (int i = count - 1; i >= 0; i--)                              // 由下而上找第一個積分總和 > 目前積分者
            {
                if (topToBottom[i].SumStr <= curScore) continue;
                int abovePrimary = i + 1;                                     // 下一列（積分較低者）
                float belowY = MarkerBelow(topToBottom, nodeY, i);
                // When the first row above the score is the bottom row, the marker goes just below
                // that row.
                if (abovePrimary >= count) return belowY;
                float aboveY = MarkerAbove(topToBottom, nodeY, abovePrimary);
                // When the two ends cross because the rows are close together, the marker uses the
                // midpoint of the two row y values.
                if (aboveY < belowY) return (nodeY[i] + nodeY[abovePrimary]) / 2f;   // 間距不足：取兩節點中點
                int span = topToBottom[i].SumStr - topToBottom[abovePrimary].SumStr;
                // Equal sums give a span of 0, so t is 0 and the marker sits at the lower row's
                // upper end.
                float t = span > 0 ? (curScore - topToBottom[abovePrimary].SumStr) / (float)span : 0f;
                return Mathf.Lerp(aboveY, belowY, Mathf.Clamp01(t));           // 依進度內插
            }
            // Reached when the score is at least every sum; the marker goes just below the top
            // row.
            return MarkerBelow(topToBottom, nodeY, 0);
        }

        /// <summary>標記相對某列的一端：一般節點為節點 y - 180；里程碑卡為卡頂再上 80。</summary>
        private static float MarkerAbove(IReadOnlyList<AccountLevelInfo> topToBottom,
                                         IReadOnlyList<float> nodeY, int index)
        {
            // Example: a node at y 2000 gives 1820; a card at y 2000 gives 2000 − 71 − 80 = 1849.
            if (!topToBottom[index].IsBigMilestone) return nodeY[index] - MARKER_NODE_GAP;
            return nodeY[index] + CARD_TOP_OFFSET - MARKER_CARD_GAP;
        }

        /// <summary>標記相對某列的另一端：一般節點為節點 y + 180；里程碑卡為卡底再下 80。</summary>
        private float MarkerBelow(IReadOnlyList<AccountLevelInfo> topToBottom,
                                  IReadOnlyList<float> nodeY, int index)
        {
            // Example: a node at y 2000 gives 2180; a card at y 2000 gives 2000 + 381 + 80 = 2461.
            if (!topToBottom[index].IsBigMilestone) return nodeY[index] + MARKER_NODE_GAP;
            return nodeY[index] + CARD_BOTTOM_OFFSET + MARKER_CARD_GAP;
        }

        private readonly List<AccountUpLvMapNode> _nodes = new List<AccountUpLvMapNode>();
        private readonly List<AccountUpLvMilestoneCard> _cards = new List<AccountUpLvMilestoneCard>();
        private readonly List<Image> _tracks = new List<Image>();
        private readonly List<Image> _chevrons = new List<Image>();
        private readonly List<bool> _isMilestone = new List<bool>();
        private readonly Dictionary<int, RectTransform> _rectBySum = new Dictionary<int, RectTransform>();
        private readonly Dictionary<int, float> _yBySum = new Dictionary<int, float>();

        private Tween _scrollTween;
    }
}
