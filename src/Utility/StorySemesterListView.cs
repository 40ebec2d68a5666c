/*
 * Builds and animates the story list as semester cards stacked top to bottom in a scroll content,
 * each followed by a collapsible block of chapter rows. SetData reuses semester slots, fills or
 * recycles chapter rows from a shared pool, and sets each slot's target expansion. Without
 * animation it snaps to the targets and lays out at once. With animation, Update eases every slot
 * from its current progress to its target over 0.42 seconds. Layout recomputes every position and
 * the content height from the slots' progress, and clicks are relayed to callbacks set by
 * RegisterEvent.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class StorySemesterListView : MonoBehaviour
    {
        /// <summary>
        /// Per-semester state kept across SetData calls: the card actor, its data, the chapter rows
        /// parented under its mask, and the expansion progress.
        /// </summary>
        private class SemesterSlot
        {
            public StorySemesterItemActor Actor;
            public StorySemesterInfo Data;
            public readonly List<StoryChapterItemActor> Rows = new List<StoryChapterItemActor>();
            // 0 = 收合，1 = 展开；展開/收合时逐步变化，渲染高度为 ExpandHeight * Progress。
            public float Progress;
            public float From;
            public float To;

            /// <summary>
            /// Full expanded height is 334 per chapter plus 90, so three chapters give 1092. A slot
            /// with no data has no height.
            /// </summary>
            public float ExpandHeight =>
                Data != null ? Data.Chapters.Count * CHAPTER_STEP + EXPAND_PADDING : 0f;
        }

        private const float CARD_TOP = 60f;
        private const float CARD_STEP = 322f;
        private const float PAPER_OFFSET = 150f;
        private const float MASK_TOP = 260f;
        private const float CHAPTER_X = 34f;
        private const float CHAPTER_TOP = 10f;
        private const float CHAPTER_STEP = 334f;
        private const float EXPAND_PADDING = 90f;
        private const float BOTTOM_PADDING = 413f;
        private const float ANIM_DURATION = 0.42f;

        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private RectTransform _content;
        [SerializeField] private RectTransform _paperLayer;
        [SerializeField] private RectTransform _chapterLayer;
        [SerializeField] private RectTransform _cardLayer;
        [SerializeField] private StorySemesterItemActor _semesterPrefab;
        [SerializeField] private StoryChapterItemActor _chapterPrefab;

        private Action<StoryChapterInfo, Transform> _chapterClickCallback;
        private Action<StorySemesterInfo> _semesterToggleCallback;
        private Action<StoryChapterInfo> _outlineCallback;

        private readonly List<SemesterSlot> _slots = new List<SemesterSlot>();

        // 章节卡池（对象池复用，避免每次切换学期销毁/重建整批卡）
        private readonly Stack<StoryChapterItemActor> _chapterPool = new Stack<StoryChapterItemActor>();

        // 展開/收合单线计时器：-1 = 空闲，在 Update 内推进。
        private float _animElapsed = -1f;

        private void Update()
        {
            if (_animElapsed < 0f)
            {
                return;
            }

            // Uses unscaled time, so the animation advances even when the time scale is zero or
            // slowed.
            _animElapsed += Time.unscaledDeltaTime;
            var x = Mathf.Clamp01(_animElapsed / ANIM_DURATION);
            // Ease-out cubic: halfway through (x = 0.5), progress is already 0.875 of the way to
            // the target.
            var eased = 1f - Mathf.Pow(1f - x, 3f); // OutCubic
            for (var i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                slot.Progress = Mathf.Lerp(slot.From, slot.To, eased);
            }

            Layout();
            // On completion, progress snaps exactly to the target and fully collapsed slots return
            // their rows to the pool. Rows are kept until this point so they stay visible while
            // the mask shrinks.
            if (x >= 1f)
            {
                _animElapsed = -1f;
                for (var i = 0; i < _slots.Count; i++)
                {
                    var slot = _slots[i];
                    slot.Progress = slot.To;
                    if (slot.To <= 0f)
                    {
                        RecycleRows(slot);
                    }
                }

                Layout();
            }
        }

        public void Initialize()
        {
            if (_scrollRect == null)
            {
                _scrollRect = GetComponent<ScrollRect>();
            }
        }

        public void RegisterEvent(Action<StoryChapterInfo, Transform> chapterClick,
            Action<StorySemesterInfo> semesterToggle, Action<StoryChapterInfo> outline)
        {
            _chapterClickCallback = chapterClick;
            _semesterToggleCallback = semesterToggle;
            _outlineCallback = outline;
        }

        /// <summary>
        /// 刷新列表。animate=true 时对高度已变化的学期播放展开/收合动画。
        /// </summary>
        public void SetData(List<StorySemesterInfo> semesters, bool animate)
        {
            // Grows the slot list as needed and hides slots past the new count.
            EnsureSlotCount(semesters.Count);
            for (var i = 0; i < semesters.Count; i++)
            {
                var slot = _slots[i];
                slot.Data = semesters[i];
                slot.Actor.ConfigureCell(slot.Data, i);
                // Starting from the current progress means a toggle during a running animation
                // continues from the current height instead of jumping.
                slot.To = slot.Data.Expanded ? 1f : 0f;
                slot.From = slot.Progress;
                // Rows are needed when the semester ends expanded, or when an animated collapse
                // still has height to shrink through. Otherwise they go back to the pool now.
                if (slot.To > 0f || (animate && slot.Progress > 0f))
                {
                    FillRows(slot, i);
                }
                else
                {
                    RecycleRows(slot);
                }
            }

            // With animation, the first Layout happens in the next Update. All slots share one
            // timer restarted from zero, including unchanged ones whose From equals To.
            if (animate)
            {
                _animElapsed = 0f;
                return;
            }

            _animElapsed = -1f;
            for (var i = 0; i < _slots.Count; i++)
            {
                _slots[i].Progress = _slots[i].To;
            }

            Layout();
        }

        public void ScrollToTop()
        {
            if (_scrollRect != null)
            {
                _scrollRect.StopMovement();
            }

            if (_content != null)
            {
                _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, 0f);
            }
        }

        private void EnsureSlotCount(int count)
        {
            while (_slots.Count < count)
            {
                // New cards are created once and then kept. Their paper and chapter mask are moved
                // into separate layers, so each kind is drawn within its own layer rather than
                // under its card.
                var actor = Instantiate(_semesterPrefab, _cardLayer, false);
                actor.Initialize();
                actor.RegisterEvent(OnSemesterClick);
                actor.Paper.SetParent(_paperLayer, false);
                actor.ChapterMask.SetParent(_chapterLayer, false);
                _slots.Add(new SemesterSlot { Actor = actor });
            }

            for (var i = 0; i < _slots.Count; i++)
            {
                var active = i < count;
                var actor = _slots[i].Actor;
                if (actor.gameObject.activeSelf != active)
                {
                    actor.gameObject.SetActive(active);
                }

                if (actor.Paper.gameObject.activeSelf != active)
                {
                    actor.Paper.gameObject.SetActive(active);
                }

                // Hidden slots lose their rows and expansion, so reusing them later starts
                // collapsed.
                if (!active)
                {
                    RecycleRows(_slots[i]);
                    _slots[i].Progress = 0f;
                    _slots[i].To = 0f;
                    actor.ChapterMask.gameObject.SetActive(false);
                }
            }

            // Moving each paper to the front of the sibling list in turn leaves them in reverse
            // order. As a result, an earlier semester's paper is drawn over a later one's.
            for (var i = 0; i < count; i++)
            {
                _slots[i].Actor.Paper.SetAsFirstSibling();
            }
        }

        private void FillRows(SemesterSlot slot, int semesterIndex)
        {
            var chapters = slot.Data.Chapters;
            // Surplus rows are removed from the end, so the remaining rows keep their indices.
            while (slot.Rows.Count > chapters.Count)
            {
                RecycleRow(slot.Rows[slot.Rows.Count - 1]);
                slot.Rows.RemoveAt(slot.Rows.Count - 1);
            }

            for (var i = 0; i < chapters.Count; i++)
            {
                if (i >= slot.Rows.Count)
                {
                    slot.Rows.Add(SpawnRow(slot.Actor.ChapterMask));
                }

                // Row i sits at x 34 and y -(10 + 334·i), so the third row (i = 2) is at -678
                // inside the mask.
                var row = slot.Rows[i];
                ((RectTransform)row.transform).anchoredPosition = new Vector2(CHAPTER_X, -(CHAPTER_TOP + CHAPTER_STEP * i));
                row.ConfigureCell(chapters[i], semesterIndex, i);
            }
        }

        private StoryChapterItemActor SpawnRow(RectTransform parent)
        {
            StoryChapterItemActor row;
            // Pooled rows keep the handlers bound when they were created, so only new instances
            // need Initialize and RegisterEvent. The pool is shared by all semesters, so a row can
            // move between masks.
            if (_chapterPool.Count > 0)
            {
                row = _chapterPool.Pop();
                row.transform.SetParent(parent, false);
                row.gameObject.SetActive(true);
            }
            else
            {
                row = Instantiate(_chapterPrefab, parent, false);
                row.Initialize();
                row.RegisterEvent(OnChapterClick, OnOutlineClick);
            }

            return row;
        }

        private void RecycleRows(SemesterSlot slot)
        {
            for (var i = 0; i < slot.Rows.Count; i++)
            {
                RecycleRow(slot.Rows[i]);
            }

            slot.Rows.Clear();
        }

        private void RecycleRow(StoryChapterItemActor row)
        {
            // Recycled rows are only deactivated, not reparented; SpawnRow later moves them to
            // their new mask.
            row.gameObject.SetActive(false);
            _chapterPool.Push(row);
        }

        /// <summary>
        /// 按当前展开进度重排所有学期卡片，使列表与滚动内容无重叠。
        /// </summary>
        private void Layout()
        {
            // Walks the visible slots from top to bottom, accumulating y. Each card sits at -y,
            // its paper 150 above it, and its mask 260 below it with the current animated height.
            // The next card starts 322 plus that height further down.
            var y = CARD_TOP;
            var visibleCount = 0;
            for (var i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                var actor = slot.Actor;
                if (slot.Data == null || !actor.gameObject.activeSelf)
                {
                    continue;
                }

                ++visibleCount;
                ((RectTransform)actor.transform).anchoredPosition = new Vector2(0f, -y);
                actor.Paper.anchoredPosition = new Vector2(0f, -(y - PAPER_OFFSET));

                var height = slot.ExpandHeight * slot.Progress;
                var mask = actor.ChapterMask;
                // A block of height 0.5 or less is deactivated rather than drawn.
                var maskActive = height > 0.5f;
                if (mask.gameObject.activeSelf != maskActive)
                {
                    mask.gameObject.SetActive(maskActive);
                }

                mask.anchoredPosition = new Vector2(0f, -(y + MASK_TOP));
                mask.sizeDelta = new Vector2(mask.sizeDelta.x, height);
                y += CARD_STEP + height;
            }

            // The last card's step is replaced by bottom padding. Example: two semesters, the
            // first fully expanded with three chapters. Card 0 sits at 60, and y becomes
            // 60+322+1092=1474. Card 1 sits at 1474 collapsed, and y becomes 1796. The content
            // height is then 1796-322+413=1887. With no visible card, the content height is 0.
            var contentHeight = visibleCount > 0 ? y - CARD_STEP + BOTTOM_PADDING : 0f;
            _content.sizeDelta = new Vector2(_content.sizeDelta.x, contentHeight);
        }

        private void OnSemesterClick(StorySemesterInfo semester)
        {
            _semesterToggleCallback?.Invoke(semester);
        }

        private void OnChapterClick(StoryChapterInfo chapter, Transform trans)
        {
            _chapterClickCallback?.Invoke(chapter, trans);
        }

        private void OnOutlineClick(StoryChapterInfo chapter)
        {
            _outlineCallback?.Invoke(chapter);
        }
    }
}
