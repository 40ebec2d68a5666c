/*
 * Binds the LoopScrollRect on this GameObject to a ScrollListController that reuses ShopItem cells
 * to show shop rows. Initialize must run first; until then SetListBank, RefillData and RefreshData
 * do nothing because they use null-conditional calls. Each cell is configured with the Coin,
 * BoughtMap and OnClickBuy values current at that moment, so changes to these properties only show
 * in cells configured after the change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// Loop scroll + ListController + 視窗複用。
    /// </summary>
    public class SocietiesShopLoopScrollInitialize : MonoBehaviour
    {
        public GameObject ShopItem;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesShopItemInfo, SocietiesShopItemActor> _list;
        private const int StartSize = 6;

        public long Coin { get; set; }

        // ShelfID → 已購買次數（查無時為 -1）。
        public Dictionary<long, int> BoughtMap { get; set; }

        // 傳商品資料給上層決定「商店行為」
        public System.Action<SocietiesShopItemInfo> OnClickBuy { get; set; }

        public void Initialize()
        {
            // Without an explicit spawn target, cells are parented under this object's own
            // transform.
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            _loopScrollRect = GetComponent<LoopScrollRect>();

            _list = new ScrollListController<SocietiesShopItemInfo, SocietiesShopItemActor>(
                _loopScrollRect,
                ShopItem,
                (item, data, idx) =>
                {
                    // Every cell is configured through this callback with the current Coin, the
                    // bought count for its row and the shared buy handler.
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx, Coin, BoughtCountOf(data), OnClickBuy);
                },
                ItemSpawnTarget,
                StartSize);
        }

        public void SetListBank(List<SocietiesShopItemInfo> data)
        {
            _list?.SetData(data);
        }

        /// <summary>重置資料集並從頭向下複用。</summary>
        public void RefillData()
        {
            _list?.RefillData();
        }

        public void RefreshData()
        {
            _list?.RefreshData();
        }

        private int BoughtCountOf(SocietiesShopItemInfo info)
        {
            // A missing row or map gives -1, the same value as a ShelfID with no entry.
            if (info == null || BoughtMap == null) return -1;
            // With BoughtMap {101: 2}, ShelfID 101 gives 2 and ShelfID 102 gives -1.
            return BoughtMap.TryGetValue(info.ShelfID, out int n) ? n : -1;
        }
    }
}
