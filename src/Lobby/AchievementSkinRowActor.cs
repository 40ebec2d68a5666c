/*
 * Fills one row of a skin achievement scroll. The first rowItems.Count cells are shown and
 * configured with their entry and column index, and the rest are hidden. A null list hides every
 * cell, and null slots in the array are skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 外觀成就列容器：依該列資料數量啟用前 N 個 SkinAchieveItemActor，其餘關閉。
    /// </summary>
    public class AchievementSkinRowActor : MonoBehaviour
    {
        public SkinAchieveItemActor[] cells;

        public void ConfigureCell(LoopScrollRectMulti parentScrollRect, List<AchieveItemInfo> rowItems)
        {
            if (cells == null) return;
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                if (cell == null) continue;
                bool hasItem = rowItems != null && i < rowItems.Count;
                // SetActive is called only when the active state actually changes.
                if (cell.gameObject.activeSelf != hasItem)
                    cell.gameObject.SetActive(hasItem);
                if (hasItem)
                {
                    cell.Initialize(parentScrollRect);
                    cell.ConfigureCell(rowItems[i], i);
                }
            }
        }
    }
}
