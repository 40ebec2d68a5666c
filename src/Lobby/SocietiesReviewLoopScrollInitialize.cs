/*
 * Wires a LoopScrollRect on this object to a ScrollListController that reuses ReviewItem cells for
 * review rows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 社團評鑑列表的 LoopScrollRect 綁定：以 ScrollListController 池化 SocietiesReviewItemActor。
    /// </summary>
    public class SocietiesReviewLoopScrollInitialize : MonoBehaviour
    {
        public GameObject ReviewItem;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesReviewRow, SocietiesReviewItemActor> _list;

        public void Initialize()
        {
            // If no spawn parent is set, cells are created under this object.
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<SocietiesReviewRow, SocietiesReviewItemActor>(
                _loopScrollRect,
                ReviewItem,
                (item, data, idx) =>
                {
                    // Each time a cell is filled it gets the scroll rect and then its row data and
                    // index.
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx);
                },
                ItemSpawnTarget,
                8);
        }

        /// <summary>
        /// Data set before Initialize is dropped, because the controller does not exist yet.
        /// </summary>
        public void SetListBank(List<SocietiesReviewRow> data) => _list?.SetData(data);
    }
}
