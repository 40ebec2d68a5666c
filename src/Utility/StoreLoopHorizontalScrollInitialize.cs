/*
 * Shows one product page at a time in a vertical scroll view, with one cell per page that is
 * created on demand and then kept. Initialize must run first to set the spawn parent and
 * ScrollRect. Build then stores the data, grows the cells and shows a page, while data passed to
 * SetListBank only appears on the next Refresh or ShowPage. For page 4, Content is repositioned
 * over several frames until the shared cell's top meets the viewport top. A temporary spacer at
 * the end of Content supplies any missing scroll range until the user scrolls back.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.Threading;

namespace Utility
{
    /// <summary>
    /// Store 專用：每頁一格 Content，點頁籤只顯示一格。
    /// Gold 頁（index 4）改用 index 3 的格子顯示，並捲到定位。
    /// </summary>
    public class StoreLoopHorizontalScrollInitialize : MonoBehaviour
    {
        public RectTransform Content;
        public GameObject MemberItem;
        public Transform ItemSpawnTarget;

        /// <summary>
        /// Passed to the cell through SetExtraBackgroundPadding each time a page is configured.
        /// </summary>
        [SerializeField] private float _lastCellBackgroundExtra;
        
        /// <summary>
        /// 金幣格捲到定位時額外的微調（畫布單位）。0 = 格頂與視窗頂對齊。
        /// </summary>
        [SerializeField] private float _goldFocusExtraScroll;

        private UnityEngine.UI.ScrollRect _scrollRect;
        /// <summary>
        /// Grows to the data length and never shrinks, so cells left from a longer earlier data set
        /// stay and show an empty list.
        /// </summary>
        private readonly List<ProductItem> _cells = new List<ProductItem>();
        private List<List<ProductsInfo>> _data;
        /// <summary>
        /// -1 until the first ShowPage, which makes Refresh a no-op before then.
        /// </summary>
        private int _pageIndex = -1;

        /// <summary>
        /// 初始化生成位置與 ScrollRect。
        /// </summary>
        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = Content;
            }

            _scrollRect = this.GetComponent<UnityEngine.UI.ScrollRect>();
            
        }

        private void OnDestroy()
        {
            // Stops any running focus loop and detaches the spacer listener so neither touches
            // this object after it is destroyed.
            _goldFocusCts?.Cancel();
            _goldFocusCts?.Dispose();
            _goldFocusCts = null;
            if (_scrollRect != null)
                _scrollRect.onValueChanged.RemoveListener(OnScrollChanged_RestoreSpacer);
        }

        /// <summary>
        /// 在不切換頁面的情況下更新緩存的商品資料。
        /// </summary>
        public void SetListBank(List<List<ProductsInfo>> data)
        {
            _data = data;
        }

        public void Build(List<List<ProductsInfo>> data, int index)
        {
            _data = data;
            // Cells are only added, so ShowPage's range check is against the cell count rather
            // than the new data length.
            EnsureCellCount(data.Count);
            ShowPage(index);
        }

        /// <summary>
        /// 金幣頁將 Content 捲到目標格位，使格頂貼齊 viewport 頂部。
        /// 必須等格子完成版面計算後才定位，直到 Content 高度穩定為止。
        /// Spacer 只在「捲不到目標位置」的範圍內建立。
        /// </summary>
        private CancellationTokenSource _goldFocusCts;

        /// <summary>
        /// Runs at most 10 passes, the first without waiting, each rebuilding layout and
        /// repositioning. It stops early once Content height changes by under 0.5 on two passes in
        /// a row: heights 800, 1200, 1200, 1200 end on the fourth pass, since the first pass
        /// compares against -1.
        /// </summary>
        private async UniTaskVoid ScrollToGoldFocusAfterLayoutAsync()
        {
            const int minFrames = 10;
            const int stableFramesNeeded = 2;

            float lastHeight = -1f;
            int stableCount = 0;
            int targetIdx = 3;
            if (targetIdx >= _cells.Count) return;

            // Replacing the token cancels any focus loop still running from an earlier call.
            _goldFocusCts?.Cancel();
            _goldFocusCts?.Dispose();
            _goldFocusCts = new CancellationTokenSource();
            CancellationToken ct = _goldFocusCts.Token;

            // Starts without a spacer so the first measurement uses the real content height.
            SetSpacerActive(false);
            if (_scrollRect != null) _scrollRect.StopMovement();

            for (int frame = 0; frame < minFrames; frame++)
            {
                if (frame > 0)
                {
                    try { await UniTask.NextFrame(ct); }
                    catch (OperationCanceledException) { return; }
                    if (ct.IsCancellationRequested) return;
                    // Unity's overloaded equality makes this true once the component has been
                    // destroyed during the wait.
                    if (this == null || _scrollRect == null) return;
                }

                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(Content);

                if (_scrollRect.viewport == null) return;
                // Ends the loop if the target cell was hidden in the meantime, for example by
                // another page being shown.
                if (targetIdx >= _cells.Count || !_cells[targetIdx].gameObject.activeSelf) return;

                ApplyGoldFocusPosition(targetIdx);

                float currentHeight = Content.rect.height;
                if (Mathf.Abs(currentHeight - lastHeight) < 0.5f)
                {
                    if (++stableCount >= stableFramesNeeded) break;
                }
                else
                {
                    stableCount = 0;
                }
                lastHeight = currentHeight;
            }

            if (ct.IsCancellationRequested) return;
            // The drag listener is attached only if a spacer is still needed after layout settles.
            if (_spacerActive) SubscribeSpacerRestore();
        }

        /// <summary>
        /// Moves Content so the target cell's top edge lines up with the viewport's top edge, plus
        /// _goldFocusExtraScroll. Example at scale 1: viewport top at 500 and cell top at 200, with
        /// anchored y 0, give 300. With 1000 units of products and an 800-high viewport only 200 is
        /// reachable, so a 100-high spacer is added.
        /// </summary>
        private void ApplyGoldFocusPosition(int targetIdx)
        {
            RectTransform targetRT = _cells[targetIdx].transform as RectTransform;
            RectTransform vpRT = _scrollRect.viewport;

            Vector3[] targetCorners = new Vector3[4];
            Vector3[] vpCorners = new Vector3[4];
            targetRT.GetWorldCorners(targetCorners);
            vpRT.GetWorldCorners(vpCorners);

            // Corner 1 is the top-left corner; a positive gap means the cell top sits below the
            // viewport top.
            float gapWorld = vpCorners[1].y - targetCorners[1].y;

            float cSy = Content.lossyScale.y;
            // Guards the division below against a collapsed vertical scale.
            if (Mathf.Abs(cSy) < 0.0001f) return;

            float desiredContentAnchoredY =
                Content.anchoredPosition.y + (gapWorld / cSy) + _goldFocusExtraScroll;

            float existingSpacer = _spacerActive && _scrollSpacerRect != null
                ? _scrollSpacerRect.sizeDelta.y
                : 0f;
            // The spacer's own height is subtracted so the reachable range is measured against the
            // products alone.
            float contentReal = Content.rect.height - existingSpacer;
            float vpHeight = vpRT.rect.height;
            float maxNoSpacer = Mathf.Max(0f, contentReal - vpHeight);
            float overshoot = Mathf.Max(0f, desiredContentAnchoredY - maxNoSpacer);

            // The spacer is resized only when it differs from the needed overshoot by more than
            // half a unit, which avoids a layout rebuild on every pass once it matches.
            if (Mathf.Abs(overshoot - existingSpacer) > 0.5f)
            {
                if (overshoot > 0f)
                {
                    EnsureSpacer();
                    // Kept as the last child so it extends the bottom of Content.
                    _scrollSpacerRect.SetAsLastSibling();
                    _scrollSpacerRect.sizeDelta = new Vector2(0f, overshoot);
                    _scrollSpacer.SetActive(true);
                    _spacerActive = true;
                }
                else
                {
                    SetSpacerActive(false);
                }

                // Rebuilt before the position is set so Content's height already includes the new
                // spacer size.
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            }

            var cp = Content.anchoredPosition;
            cp.y = desiredContentAnchoredY;
            Content.anchoredPosition = cp;
        }

        // ---------------------------------------------------------
        // Scroll Spacer（底部推高；捲到目標後拖曳移除）
        // ---------------------------------------------------------

        private GameObject _scrollSpacer;
        private RectTransform _scrollSpacerRect;
        private bool _spacerActive;

        /// <summary>
        /// Created once and reused; it starts hidden with zero height, anchored to Content's top
        /// centre.
        /// </summary>
        private void EnsureSpacer()
        {
            if (_scrollSpacer != null) return;

            _scrollSpacer = new GameObject("_GoldScrollSpacer", typeof(RectTransform));
            _scrollSpacerRect = _scrollSpacer.transform as RectTransform;
            _scrollSpacerRect.SetParent(Content, false);
            _scrollSpacerRect.anchorMin = new Vector2(0.5f, 1f);
            _scrollSpacerRect.anchorMax = new Vector2(0.5f, 1f);
            _scrollSpacerRect.pivot = new Vector2(0.5f, 1f);
            _scrollSpacerRect.sizeDelta = Vector2.zero;
            _scrollSpacer.SetActive(false);
        }

        /// <summary>
        /// Passing true only creates the spacer; showing and sizing it happen in
        /// ApplyGoldFocusPosition.
        /// </summary>
        private void SetSpacerActive(bool active)
        {
            EnsureSpacer();
            if (!active)
            {
                _scrollSpacerRect.sizeDelta = Vector2.zero;
                _scrollSpacer.SetActive(false);
                if (_scrollRect != null)
                    _scrollRect.onValueChanged.RemoveListener(OnScrollChanged_RestoreSpacer);
                _spacerActive = false;
            }
        }

        private void SubscribeSpacerRestore()
        {
            if (_scrollRect == null) return;
            // Removing first keeps the listener from being added twice across repeated focus runs.
            _scrollRect.onValueChanged.RemoveListener(OnScrollChanged_RestoreSpacer);
            _scrollRect.onValueChanged.AddListener(OnScrollChanged_RestoreSpacer);
        }

        /// <summary>
        /// 拖曳回到不需 spacer 的範圍內時自動移除 spacer。
        /// </summary>
        private void OnScrollChanged_RestoreSpacer(Vector2 _)
        {
            if (!_spacerActive) return;
            if (_scrollRect == null || _scrollRect.viewport == null) return;

            float sp = _scrollSpacerRect != null ? _scrollSpacerRect.sizeDelta.y : 0f;
            // Example: with a reachable limit of 200, dragging back to 180 removes the spacer,
            // which also unsubscribes this listener.
            float contentReal = Content.rect.height - sp;
            float vpHeight = _scrollRect.viewport.rect.height;
            float maxNoSpacer = Mathf.Max(0f, contentReal - vpHeight);
            if (Content.anchoredPosition.y <= maxNoSpacer)
                SetSpacerActive(false);
        }

        /// <summary>
        /// 用目前最新資料重整目前顯示中的單一格。
        /// 不會切換 index，也不會重建其他格子。
        /// </summary>
        public void Refresh()
        {
            if (_data == null || _pageIndex < 0) return;
            ConfigurePage(_pageIndex);
        }

        public void ShowPage(int index)
        {
            if (_data == null) return;

            bool gold = index == 4;
            int displayIndex = gold ? 3 : index;
            if (displayIndex < 0 || displayIndex >= _cells.Count) return;

            // A newer page choice cancels any pending focus loop and clears the spacer before the
            // layout changes.
            _goldFocusCts?.Cancel();
            _goldFocusCts?.Dispose();
            _goldFocusCts = null;
            SetSpacerActive(false);
            if (_scrollRect != null) _scrollRect.StopMovement();

            for (int i = 0; i < _cells.Count; i++)
            {
                // The chosen cell stays active and is reconfigured in place rather than toggled
                // off and on.
                if (i == displayIndex) continue;
                _cells[i].gameObject.SetActive(false);
            }

            _pageIndex = displayIndex;
            ConfigurePage(displayIndex);

            // Other pages jump straight to the top; the gold focus needs the layout to settle
            // first, so it runs asynchronously.
            if (gold)
                ScrollToGoldFocusAfterLayoutAsync().Forget();
            else
                Content.anchoredPosition = new Vector2(Content.anchoredPosition.x, 0f);
        }

        /// <summary>
        /// Pages missing from _data, or null, are shown with the shared empty list; the cell is
        /// re-initialized on every call.
        /// </summary>
        private void ConfigurePage(int page)
        {
            ProductItem cell = _cells[page];
            List<ProductsInfo> products =
                page < _data.Count && _data[page] != null ? _data[page] : EmptyProducts;

            cell.gameObject.SetActive(true);
            cell.Initialize();
            cell.SetExtraBackgroundPadding(_lastCellBackgroundExtra);
            cell.ConfigureCell(products, page);
        }

        /// <summary>
        /// 實例化 MemberItem，直到存在 targetCount 個格子（與 _data 長度一致）。
        /// </summary>
        private void EnsureCellCount(int targetCount)
        {
            while (_cells.Count < targetCount)
            {
                // MemberItem must carry a ProductItem component, since every cell is used through
                // it.
                GameObject go = UnityEngine.Object.Instantiate(MemberItem, ItemSpawnTarget);
                go.transform.SetAsLastSibling();
                ProductItem cell = go.GetComponent<ProductItem>();
                _cells.Add(cell);
            }
        }

        private static readonly List<ProductsInfo> EmptyProducts = new List<ProductsInfo>();
    }
}
