/*
 * Configures one row of the sticker list: slot i is active only when rowItems has an element at
 * index i, and each active slot gets Initialize and then ConfigureCell with that item. Null
 * rowItems deactivates every non-null slot, and null slots are skipped.
 */
using PolyAndCode.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 類型4（圖樣）列容器。
    ///
    /// 依該列資料數量啟用前 N 個 AchievementTextureActor，其餘關閉。
    /// </summary>
    public class AchievementTextureRowActor : MonoBehaviour
    {
        /// <summary>
        /// 列內的 cell，依資料數量啟用前 N 個。
        /// </summary>
        public AchievementTextureActor[] cells;

        public void ConfigureCell(LoopScrollRectBase parentScrollRect, List<AchieveItemInfo> rowItems)
        {
            if (cells == null)
                return;

            for (int i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                if (cell == null)
                    continue;

                // 不足者 deactivate，圖樣數量以資料為準
                bool hasItem = rowItems != null && i < rowItems.Count;
                if (cell.gameObject.activeSelf != hasItem)
                    cell.gameObject.SetActive(hasItem);

                if (hasItem)
                {
                    // Initialize runs on every configure; it replaces the cell's click handlers
                    // rather than adding more.
                    cell.Initialize(parentScrollRect);
                    cell.ConfigureCell(rowItems[i], i);
                }
            }
        }
    }
}
