/*
 * Buys the extra-match item through a generic store purchase and hands the result to the one
 * waiting callback. Buy stores the callback and the time, and OnPurchase takes the callback out
 * and reports success. IsBuying blocks new purchases only while a callback waits and fewer than 30
 * seconds have passed.
 */
using System;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 額外場次購買：以專屬 source 送出一般商品購買，回包時通知等待中的呼叫端。
    /// 回包沒接時這裡不動作，等待逾時後才放行下一次購買。
    /// </summary>
    public static class TeamVsShop
    {
        public const string SourcePurchase = "TeamVsExtra";
        private const int BUY_COUNT = 1;

        /// <summary>等回包的最長秒數 — 超過就視為超時、不擋後續點擊。</summary>
        private const float PENDING_TIMEOUT_SEC = 30f;

        private static Action<bool> _pending;
        private static float _pendingAt;

        /// <summary>
        /// After the timeout IsBuying turns false even though _pending may still be set.
        /// </summary>
        public static bool IsBuying =>
            _pending != null && UnityEngine.Time.realtimeSinceStartup - _pendingAt <= PENDING_TIMEOUT_SEC;

        /// <summary>目前可買的額外場次貨品 (location 欄位 = 紅白活動介面)；表上沒有可用列則 null。</summary>
        public static StoreClass FindTicket()
        {
            var list = Singleton<StoreTable>.Inst.FindByLocation("紅白活動介面");
            if (list == null) return null;

            long now = SeasonTime.NowMs();
            // Picks the first row that is on sale and inside its optional start and end window.
            // START_TIME is inclusive and END_TIME is exclusive.
            return list.Find(store => store.IsOnSale
                && (store.START_TIME.HasValue == false || store.START_TIME <= now)
                && (store.END_TIME.HasValue == false || now < store.END_TIME.Value));
        }

        /// <summary>商品 id 從 store 表動態帶出，不寫死 goods id。</summary>
        public static void Buy(StoreClass item, Action<bool> callback)
        {
            if (item == null || IsBuying) return;

            _pending = callback;
            _pendingAt = UnityEngine.Time.realtimeSinceStartup;
            Singleton<ClientSend>.Inst.StorePurchase(item.STORE_ID, BUY_COUNT, string.Empty,
                string.Empty, SourcePurchase, string.Empty);
        }

        /// <summary>StorePurchase 回包入口；通知等待中的購買。</summary>
        public static void OnPurchase(StorePurchaseInfo info)
        {
            // Success needs a response with e equal to 0 and an empty ErrString. A null response
            // counts as failure.
            bool ok = info != null && info.e == 0 && string.IsNullOrEmpty(info.ErrString);

            Action<bool> callback = _pending;
            // Cleared before invoking, so the callback can start another purchase.
            _pending = null;

            callback?.Invoke(ok);
        }

        public static void ResetPending()
        {
            // Drops the waiting callback without calling it.
            _pending = null;
        }
    }
}
