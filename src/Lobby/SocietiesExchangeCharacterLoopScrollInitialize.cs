/*
 * Builds and feeds the looping scroll list of exchange characters. Initialize creates a
 * ScrollListController once, and its per-cell callback wires each cell's OnPickCall to the current
 * OnPickClicked before ConfigureCell runs. SetListBank and RefrashData do nothing until that setup
 * has succeeded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    public class SocietiesExchangeCharacterLoopScrollInitialize : MonoBehaviour
    {
        public GameObject CellItem;

        public Transform ItemSpawnTarget;

        /// <summary>
        /// 點選角色清單格子（選取該角色）
        /// </summary>
        public Action<long> OnPickClicked;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesExchangeCharacterEntry, SocietiesExchangeCharacterCellActor> _list;

        public void Initialize()
        {
            if (_list != null)
                return;

            // Replaces any inspector value with a PoolTarget child, reusing one that already
            // exists.
            ItemSpawnTarget = EnsurePoolTarget();
            _loopScrollRect = GetComponent<LoopScrollRect>();

            // On failure _list stays null, so a later Initialize call tries again.
            if (_loopScrollRect == null || CellItem == null)
            {
                Debug.LogWarning("[SocietiesExchangeCharacterLoopScroll] 缺 LoopScrollRect 或 CellItem，角色列不會有內容。");
                return;
            }

            _list = new ScrollListController<SocietiesExchangeCharacterEntry, SocietiesExchangeCharacterCellActor>(
                _loopScrollRect,
                CellItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.OnPickCall = OnPickClicked;
                    item.ConfigureCell(data, idx);
                },
                ItemSpawnTarget,
                8);
        }

        public void SetListBank(List<SocietiesExchangeCharacterEntry> data)
        {
            if (_list == null)
                return;

            // 筆數相同時就地更新資料並刷新外觀，避免先清空再 SetData 造成格子閃爍
            var cur = _list.Datas;
            // The in-place path is skipped when data is the controller's own list, since Clear
            // would empty it before AddRange. A null list or a different count goes through
            // SetData.
            if (data != null && cur != null && !ReferenceEquals(cur, data) && cur.Count == data.Count)
            {
                cur.Clear();
                cur.AddRange(data);
                _list.RefreshData();
                return;
            }

            _list.SetData(data);
        }

        public void RefrashData()
        {
            _list?.RefreshData();
        }

        private Transform EnsurePoolTarget()
        {
            var old = transform.Find("PoolTarget");
            if (old != null)
                return old;

            // The new holder is parented without keeping its world position and is deactivated, so
            // objects placed under it are inactive in the hierarchy.
            var go = new GameObject("PoolTarget", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.SetActive(false);
            return go.transform;
        }
    }
}
