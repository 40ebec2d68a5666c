/*
 * Backs the season shop with the server. Items come from StoreTable, the balance from the season
 * coin in ItemTool, and bought counts from a local cache. RefreshBought and Buy send requests
 * through ClientSend and park their callbacks; OnPurchaseList and OnPurchase update the cache and
 * release them. A room reconnect, heard through the BaseServiceEvent subscription made in the
 * constructor, releases all parked list callbacks and fails every pending purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseService;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 真實後端實作兌換所。
    /// </summary>
    public class ThemeSeasonShopNetService : IThemeSeasonShopService, IEventListener<BaseServiceEvent>, IEventBase
    {
        /// <summary>
        /// Each purchase asks for this quantity, and each successful reply adds it to the cached
        /// count.
        /// </summary>
        private const int BuyCount = 1;

        /// <summary>
        /// Store id to bought count. A successful list reply replaces it, a successful purchase
        /// increments it, and ResetPending clears it.
        /// </summary>
        private readonly Dictionary<int, int> _bought = new Dictionary<int, int>();
        /// <summary>
        /// Callbacks waiting for the next list reply; any list reply or reconnect releases all of
        /// them together.
        /// </summary>
        private readonly List<Action> _listLoading = new List<Action>();
        /// <summary>
        /// At most one pending callback per store id; an entry here blocks another Buy of the same
        /// item.
        /// </summary>
        private readonly Dictionary<int, Action<ThemeSeasonShopReply>> _buying
            = new Dictionary<int, Action<ThemeSeasonShopReply>>();

        public ThemeSeasonShopNetService()
        {
            EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        // Server 重連時，等待中的清單全部收尾，等待中的購買一律當失敗回呼
        public void OnEventTrigger(BaseServiceEvent e)
        {
            if (e.Type != BaseServiceEventType.RoomReconnect)
                return;

            InvokeListLoading();
            // The keys are copied first because FinishBuying removes entries as it goes.
            FinishBuying(_buying.Keys.ToList(), false);
        }

        public void ResetPending()
        {
            _bought.Clear();
            DropCallbacks();
        }

        /// <summary>
        /// Unlike ResetPending, this keeps the bought counts and drops callbacks without invoking
        /// them.
        /// </summary>
        public void DropCallbacks()
        {
            _listLoading.Clear();
            _buying.Clear();
        }

        public List<StoreClass> GetItems(SeasonClass season)
        {
            return Singleton<StoreTable>.Inst.FindSeasonShop(season);
        }

        public long GetBalance(SeasonClass season)
        {
            var coin = SeasonTable.GetSeasonCoinItem(season);
            return coin != null ? Singleton<ItemTool>.Inst.GetItem(coin.PRIZE_TYPE, coin.TARGET_ID) : 0;
        }

        public int GetBoughtCount(StoreClass item)
        {
            return _bought.TryGetValue(item.STORE_ID, out int count) ? count : 0;
        }

        public void Buy(SeasonClass season, StoreClass item, Action<ThemeSeasonShopReply> callback)
        {
            // 同一品項還在等 server 回應時，同步點擊直接忽略（避免重複扣幣）。
            if (_buying.ContainsKey(item.STORE_ID))
                return;

            _buying[item.STORE_ID] = callback;
            Singleton<ClientSend>.Inst.StorePurchase(item.STORE_ID, BuyCount, "", "", "ThemeSeasonShop", "");
        }

        public void RefreshBought(Action callback)
        {
            _listLoading.Add(callback);
            Singleton<ClientSend>.Inst.StorePurchaselist("季兌換所介面");
        }

        public void OnPurchaseList(StorePurchaseListInfo info)
        {
            // On an error reply the old cache is kept, but the waiting callbacks still run.
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                _bought.Clear();
                foreach (var product in info.Products ?? new List<ProductsInfo>())
                    _bought[product.StoreID] = product.PurchaseMadeCount;
            }

            InvokeListLoading();
        }

        public void OnPurchase(StorePurchaseInfo info)
        {
            bool ok = info.e == 0 && string.IsNullOrEmpty(info.ErrString);
            if (ok)
                _bought[info.StoreID] = GetBoughtCount(new StoreClass { STORE_ID = info.StoreID }) + BuyCount;

            // A success for a pending id finishes only that purchase. Otherwise every pending
            // purchase finishes with the same flag: for example, with ids 5 and 7 pending, a
            // failed reply for 5 fails both.
            var storeIds = ok && _buying.ContainsKey(info.StoreID)
                ? new List<int> { info.StoreID }
                : _buying.Keys.ToList();
            FinishBuying(storeIds, ok);
        }

        private void InvokeListLoading()
        {
            // Copying and then clearing means a callback that calls RefreshBought again waits for
            // the next reply instead of joining this loop.
            var callbacks = _listLoading.ToList();
            _listLoading.Clear();
            foreach (var callback in callbacks)
                ThemeSeasonNet.SafeInvoke(callback);
        }

        private void FinishBuying(List<int> storeIds, bool ok)
        {
            foreach (int storeId in storeIds)
            {
                var callback = _buying[storeId];
                _buying.Remove(storeId);
                ThemeSeasonNet.SafeInvoke(() => callback?.Invoke(new ThemeSeasonShopReply { Ok = ok }));
            }
        }
    }
}
