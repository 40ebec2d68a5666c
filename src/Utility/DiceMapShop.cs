/*
 * Finds the dice pack that is on sale for the dice-map screen and sends a one-item purchase. It
 * keeps a single callback until OnPurchase reports the result. IsBuying blocks another Buy for
 * PENDING_TIMEOUT_SEC after sending. After that window, a new Buy replaces the waiting callback.
 */
using System;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    // 骰子禮包的購買。SourcePurchase 是 Server 用來辨認購買來源的字串。
    public static class DiceMapShop
    {
        public const string SourcePurchase = "DiceMapPack";

        const int BUY_COUNT = 1;
        const float PENDING_TIMEOUT_SEC = 30f; // 送出購買後最多等這麼久

        static Action<bool> _pending;
        static float _pendingAt;

        /// <summary>
        /// realtimeSinceStartup ignores Time.timeScale, so pausing the game does not stretch the
        /// timeout.
        /// </summary>
        public static bool IsBuying => _pending != null && Time.realtimeSinceStartup - _pendingAt <= PENDING_TIMEOUT_SEC;

        // 商店位置為 "骰子環島介面" 的商品。
        // 有起訖時間時必須仍在有效期內。
        public static StoreClass FindPack()
        {
            var list = Singleton<StoreTable>.Inst.FindByLocation("骰子環島介面");
            if (list == null) return null;

            var now = SeasonTime.NowMs();
            // This returns the first on-sale item whose window contains now. A null START_TIME or
            // END_TIME leaves that side open; the start is inclusive and the end exclusive.
            return list.Find(store => store.IsOnSale
                && (store.START_TIME == null || store.START_TIME <= now)
                && (store.END_TIME == null || now < store.END_TIME));
        }

        public static void Buy(StoreClass item, Action<bool> callback)
        {
            // When there is no item or a purchase is in flight, the callback is never called.
            if (item == null || IsBuying) return;

            _pending = callback;
            _pendingAt = Time.realtimeSinceStartup;
            Singleton<ClientSend>.Inst.StorePurchase(item.STORE_ID, BUY_COUNT, "", "", SourcePurchase, "");
        }

        // 購買結果回呼。
        public static void OnPurchase(StorePurchaseInfo info)
        {
            // Success needs both the Success code and an empty ErrString; a null info counts as
            // failure.
            var success = info != null && info.e == (int)E_ERROR_CODE.Success
                && string.IsNullOrEmpty(info.ErrString);

            var callback = _pending;
            // Clearing the callback before invoking it lets the callback start a new Buy.
            _pending = null;
            callback?.Invoke(success);
        }

        public static void ResetPending()
        {
            // The dropped callback is not invoked.
            _pending = null;
        }
    }
}
