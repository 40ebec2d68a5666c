/*
 * Builds and drives the recommended-clubs list. It wraps this object's LoopScrollRect in a
 * ScrollListController that spawns SocietiesRecommendItemActor cells from RecommendItem and
 * configures each one as it is bound. It can also play a staggered scale-and-fade entrance over
 * the visible cells. Initialize must run first; until then the data methods do nothing because
 * _list is null. The running entrance sequence is shared state: any cell bind during the animation
 * stops it, so recycled cells are not left half faded.
 */
using System.Collections.Generic;
using DG.Tweening;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using SuperScrollView;
using Utility.Other;

namespace Lobby
{
    public class SocietiesRecommendLoopScrollInitialize : MonoBehaviour
    {
        public GameObject RecommendItem;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        /// <summary>
        /// Created only in Initialize; SetListBank, RefillData and RefreshData pass through it with
        /// null-conditional calls.
        /// </summary>
        private ScrollListController<SocietiesInfo, SocietiesRecommendItemActor> _list;

        private const float EnterCellDuration = 0.22f;
        private const float EnterCellScale = 0.94f;
        /// <summary>
        /// Non-null only while an entrance animation is running; cleared by OnComplete or
        /// StopEnterStagger.
        /// </summary>
        private Sequence _enterSequence;
        /// <summary>
        /// Reused by GetCellsTopToBottom to avoid allocating a new list on each call.
        /// </summary>
        private readonly List<RectTransform> _cellCache = new List<RectTransform>();

        public void Initialize()
        {
            // With no spawn target set, cells are parented under this object.
            if (ItemSpawnTarget == null)
                ItemSpawnTarget = transform;

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<SocietiesInfo, SocietiesRecommendItemActor>(
                _loopScrollRect, RecommendItem,
                (SocietiesRecommendItemActor item, SocietiesInfo data, int idx) =>
                {
                    // If an entrance is running, every visible cell is snapped to its final state,
                    // so a cell rebound mid-animation does not keep scale 0.94 or alpha 0.
                    // Otherwise only this cell is reset.
                    if (_enterSequence != null)
                        StopEnterStagger();
                    else
                        ResetItemVisual(item.transform);

                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx);
                }, ItemSpawnTarget, 8);
        }

        public void SetListBank(List<SocietiesInfo> data) { _list?.SetData(data); }
        public void RefillData() { _list?.RefillData(); }
        public void RefreshData() { _list?.RefreshData(); }

        /// <summary>
        /// Returns the total duration. For example, startDelay 0.1, stagger 0.05 and 5 cells give
        /// 0.1 + 4 × 0.05 + 0.22 = 0.52 s. With no visible cells it returns 0 and creates no
        /// sequence.
        /// </summary>
        public float PlayEnterStagger(float startDelay, float stagger)
        {
            StopEnterStagger();

            List<RectTransform> cells = GetCellsTopToBottom();
            if (cells.Count == 0) return 0f;

            // SetLink kills the sequence with this GameObject, and SetUpdate(true) runs it on
            // unscaled time, so a paused time scale does not freeze it.
            _enterSequence = DOTween.Sequence().SetLink(gameObject).SetUpdate(true);
            for (int i = 0; i < cells.Count; ++i)
            {
                RectTransform cell = cells[i];
                CanvasGroup cg = GetItemCanvasGroup(cell);
                // Each cell gets its start pose right away, so cells waiting for their delay stay
                // invisible instead of flashing at full size.
                cell.localScale = Vector3.one * EnterCellScale;
                cg.alpha = 0f;

                float t = startDelay + i * stagger;
                _enterSequence.Insert(t, cell.DOScale(Vector3.one, EnterCellDuration).SetEase(Ease.OutCubic));
                _enterSequence.Insert(t, cg.DOFade(1f, EnterCellDuration));
            }
            // Clearing the field on completion lets later binds take the cheaper single-cell reset
            // path.
            _enterSequence.OnComplete(() => _enterSequence = null);
            return startDelay + (cells.Count - 1) * stagger + EnterCellDuration;
        }

        /// <summary>
        /// Kills any running entrance and forces all visible cells back to full scale and opacity.
        /// </summary>
        public void StopEnterStagger()
        {
            if (_enterSequence != null)
            {
                _enterSequence.Kill();
                _enterSequence = null;
            }
            List<RectTransform> cells = GetCellsTopToBottom();
            for (int i = 0; i < cells.Count; ++i)
                ResetItemVisual(cells[i]);
        }

        /// <summary>
        /// Adds a CanvasGroup on first use so alpha can fade the whole cell.
        /// </summary>
        private CanvasGroup GetItemCanvasGroup(Transform cell)
        {
            CanvasGroup cg = cell.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = cell.gameObject.AddComponent<CanvasGroup>();
            return cg;
        }

        private void ResetItemVisual(Transform cell)
        {
            if (cell == null) return;
            cell.localScale = Vector3.one;
            GetItemCanvasGroup(cell).alpha = 1f;
        }

        /// <summary>
        /// Returns the shared _cellCache, which the next call overwrites, so callers must not keep
        /// it. Only active direct children of content are included, sorted by descending local y so
        /// the highest cell comes first.
        /// </summary>
        private List<RectTransform> GetCellsTopToBottom()
        {
            _cellCache.Clear();
            if (_loopScrollRect == null || _loopScrollRect.content == null)
                return _cellCache;

            for (int i = 0; i < _loopScrollRect.content.childCount; ++i)
            {
                RectTransform rt = _loopScrollRect.content.GetChild(i) as RectTransform;
                if (rt == null || !rt.gameObject.activeSelf) continue;
                _cellCache.Add(rt);
            }
            _cellCache.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));
            return _cellCache;
        }
    }
}
