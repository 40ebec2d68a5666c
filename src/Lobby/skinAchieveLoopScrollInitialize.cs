/*
 * Feeds a multi-prefab loop scroll list of skin achievements, two cards per row, with a title row
 * at the head of each section. SetListBank puts achieved items first and the rest after, keeping
 * input order within each part, and BuildRows turns that flat list into row spans that the scroll
 * rect requests by row index. GetObject spawns a header or card row from its pool, ProvideData
 * fills it from its span, ReturnObject puts it back, and GetItemsSize reports heights from the
 * same row list. Initialize must run before SetListBank, because it creates the pools and attaches
 * this object to the scroll rect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Lobby
{
    public class SkinAchieveLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollMultiDataSource, LoopScrollSizeHelper
    {
        public GameObject InboxItem;
        public GameObject SectionHeaderItem;
        public Transform ItemSpawnTarget;

        // 每列固定 2 張卡片；CardRowHeight 為卡片列高度，HeaderRowHeight 為 SectionHeader 的高度。
        private const int ItemsPerRow = 2;
        public const float CardRowHeight = 724f;
        public const float HeaderRowHeight = 126f;

        // 攤平資料：[owned...] [missing...]（兩段內部各自維持傳入順序，header 不入列）。
        private readonly List<AchieveItemInfo> _flat = new List<AchieveItemInfo>();
        // 列造訪：每列一段連續的攤平索引範圍; IsHeader 的列為段首標題。
        private readonly List<RowSpan> _rows = new List<RowSpan>();
        /// <summary>
        /// Reused for every card row: ProvideData replaces its contents on each call and passes the
        /// same instance to each row.
        /// </summary>
        private readonly List<AchieveItemInfo> _rowBuffer = new List<AchieveItemInfo>(ItemsPerRow);

        private LoopScrollRectMulti _loopScrollRect;
        private ObjectPool<AchievementSkinRowActor> _rowPool;
        private ObjectPool<AchievementTextureSectionHeaderActor> _headerPool;

        /// <summary>
        /// The header pool is optional; without SectionHeaderItem, GetObject hands header rows a
        /// card-row object, which ProvideData rejects with a logged error. The scroll rect starts
        /// with zero rows until SetListBank supplies data.
        /// </summary>
        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }

            _rowPool = new ObjectPool<AchievementSkinRowActor>(InboxItem, 4, false, ItemSpawnTarget);
            // 標題複用 AchievementTextureSectionHeader prefab。
            if (SectionHeaderItem != null)
            {
                _headerPool = new ObjectPool<AchievementTextureSectionHeaderActor>(SectionHeaderItem, 2, false, ItemSpawnTarget);
            }

            _loopScrollRect = GetComponent<LoopScrollRectMulti>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.sizeHelper = this;
            _loopScrollRect.totalCount = 0;
            _loopScrollRect.RefillCells();
        }

        /// <summary>
        /// 外觀成就清單：已達成置頂、未達成在後；每段頂端標題列。
        /// </summary>
        public void SetListBank(List<AchieveItemInfo> data)
        {
            _flat.Clear();
            // Example: [A owned, B missing, C owned, D missing, E missing] gives _flat [A, C, B,
            // D, E], ownedCount 2 and a missing count of 3. Null entries and null data are
            // skipped.
            int ownedCount = 0;
            if (data != null)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    if (data[i] != null && IsOwned(data[i])) _flat.Add(data[i]);
                }
                ownedCount = _flat.Count;
                for (int i = 0; i < data.Count; i++)
                {
                    if (data[i] != null && !IsOwned(data[i])) _flat.Add(data[i]);
                }
            }
            // Rows are rebuilt before RefillData so that totalCount matches the new row list.
            BuildRows(ownedCount, _flat.Count - ownedCount);
            RefillData();
        }

        /// <summary>
        /// IsHeaderRow returns false for out-of-range indexes, so those get a card row.
        /// </summary>
        public GameObject GetObject(int index)
        {
            // 標題列交給 ScrollFadeController 跟隨 viewport 的捲動淡出。
            if (IsHeaderRow(index) && _headerPool != null)
            {
                AchievementTextureSectionHeaderActor header = _headerPool.Spawn();
                ScrollFadeController.ApplyTo(_loopScrollRect.viewport, header);
                return header.gameObject;
            }
            return _rowPool.Spawn().gameObject;
        }

        public void ProvideData(Transform transform, int rowIndex)
        {
            // Indexes outside the current row list are ignored.
            if (rowIndex < 0 || rowIndex >= _rows.Count)
            {
                return;
            }

            RowSpan span = _rows[rowIndex];
            if (span.IsHeader)
            {
                AchievementTextureSectionHeaderActor header = transform.GetComponent<AchievementTextureSectionHeaderActor>();
                if (header == null)
                {
                    Debug.LogError(string.Format("[Achievement] 外觀 row {0} 是標題列，但拿到的 cell 不是 AchievementTextureSectionHeader", rowIndex));
                    return;
                }
                // The header only receives which section it titles.
                header.ConfigureCell(span.Owned);
                return;
            }

            AchievementSkinRowActor rowActor = transform.GetComponent<AchievementSkinRowActor>();
            if (rowActor == null)
            {
                Debug.LogError(string.Format("[Achievement] 外觀 row {0} 是卡片列，但拿到的 cell 不是 AchievementSkinRow", rowIndex));
                return;
            }

            _rowBuffer.Clear();
            // Copies this row's slice of _flat; in the example above, the last row covers only
            // _flat[4], so it gets one card.
            for (int i = span.Start; i < span.Start + span.Count; i++)
            {
                _rowBuffer.Add(_flat[i]);
            }
            rowActor.ConfigureCell(_loopScrollRect, _rowBuffer);
        }

        /// <summary>
        /// The header component is checked first. An object with neither component, or a header
        /// when no header pool exists, goes back to no pool.
        /// </summary>
        public void ReturnObject(Transform trans)
        {
            AchievementTextureSectionHeaderActor header = trans.GetComponent<AchievementTextureSectionHeaderActor>();
            if (header != null)
            {
                if (_headerPool != null) _headerPool.Despawn(header);
                return;
            }

            AchievementSkinRowActor row = trans.GetComponent<AchievementSkinRowActor>();
            if (row != null)
            {
                _rowPool.Despawn(row);
            }
        }

        /// <summary>
        /// Sums heights over the half-open range [itemStart, itemEnd), clamped to the row list. For
        /// the example rows (header, card, header, card, card), the full range gives 126 + 724 +
        /// 126 + 724 + 724 = 2424.
        /// </summary>
        public float GetItemsSize(int itemStart, int itemEnd)
        {
            // itemStart/itemEnd 為 row index 區間，不是攤平項目索引。
            float height = 0f;
            int safeEnd = Mathf.Min(itemEnd, _rows.Count);
            int safeStart = Mathf.Max(0, itemStart);
            for (int i = safeStart; i < safeEnd; i++)
            {
                height += _rows[i].IsHeader ? HeaderRowHeight : CardRowHeight;
            }
            return height;
        }

        public void RefillData()
        {
            // totalCount is synced with _rows.Count first, so the scroll rect requests only rows
            // that exist.
            _loopScrollRect.totalCount = _rows.Count;
            _loopScrollRect.RefillCells();
        }

        /// <summary>
        /// Same sync as RefillData, but calls RefreshCells instead of RefillCells.
        /// </summary>
        public void RefrashData()
        {
            _loopScrollRect.totalCount = _rows.Count;
            _loopScrollRect.RefreshCells();
        }

        // 已達成：achievedQuantity > 0 且 currentQuantity >= achievedQuantity。
        private static bool IsOwned(AchieveItemInfo info)
        {
            // A zero or negative target therefore counts as not achieved, whatever currentQuantity
            // is.
            return info.achievedQuantity > 0 && info.currentQuantity >= info.achievedQuantity;
        }

        // header 判定一律相對現在的列清單（_rows）。
        private bool IsHeaderRow(int index)
        {
            return index >= 0 && index < _rows.Count && _rows[index].IsHeader;
        }

        /// <summary>
        /// The owned section starts at flat index 0 and the missing section at ownedCount, matching
        /// the order SetListBank built.
        /// </summary>
        private void BuildRows(int ownedCount, int missingCount)
        {
            _rows.Clear();
            AddSection(true, 0, ownedCount);
            AddSection(false, ownedCount, missingCount);
        }

        /// <summary>
        /// An empty section adds nothing, not even its header. Otherwise it adds one header, then a
        /// card row per two items; 3 missing items starting at 2 give spans {2, 2} and {4, 1}.
        /// </summary>
        private void AddSection(bool owned, int start, int count)
        {
            if (count <= 0)
            {
                return;
            }
            _rows.Add(new RowSpan { IsHeader = true, Owned = owned });
            for (int offset = 0; offset < count; offset += ItemsPerRow)
            {
                _rows.Add(new RowSpan { Owned = owned, Start = start + offset, Count = Mathf.Min(ItemsPerRow, count - offset) });
            }
        }

        /// <summary>
        /// Header rows leave Start and Count at zero.
        /// </summary>
        private struct RowSpan
        {
            public bool IsHeader;      // 段標題（獲得 / 未解鎖），view 為 AchievementTextureSectionHeader
            public bool Owned;         // 本段是否為已達成段（標題文案用）
            public int Start;          // 卡片列：在 _flat 的起始索引
            public int Count;          // 卡片列：本列項目數（末列可能 < ItemsPerRow）
        }
    }
}
