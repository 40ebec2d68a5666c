/*
 * Shows the exchange shop for the season active now. Render shows the coin name, the balance and
 * the days until the coin is voided. It then lists each item that is on sale and inside its sale
 * period, tagged with its price or remaining limit. Item data, balances, bought counts and
 * purchases all go through ThemeSeasonShop.Service, so the page itself does not depend on which
 * service is set. A purchase re-checks sale period, limit and balance before calling Buy. The page
 * reloads after wallet token events, after the backend service refreshes bought records on show,
 * and after each purchase reply.
 */
using DG.Tweening;
using SuperScrollView;
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 總體活動 · 特殊玩法 — 季兌換所（季幣商店）
    /// 跨畫面頁 Cav_ThemeSeasonShop.prefab：
    /// 標題 + 說明（含季幣作廢天數）+ 餘額列、「名稱」「限制 + 價格」商品行，
    /// 達兌換上限顯示「已兌換完」並灰掉。
    /// 商品資料與兌換經 ThemeSeasonShop.Service（IThemeSeasonShopService）；達上限判定經 ThemeSeasonShop.IsSoldOut，
    /// 剩餘次數「有限量才顯示 剩 a／N」。
    /// </summary>
    public class CanvasThemeSeasonShop : ThemeSeasonPageBase, IEventListener<WalletEvent>
    {
        public const string ADDRESS = "Cav_ThemeSeasonShop.prefab";

        /// <summary>
        /// Coin name followed by the balance amount.
        /// </summary>
        private const string TXT_BALANCE = "{0} {1}";

        /// <summary>價格文字原字</summary>
        private const string TXT_PRICE = "{0}";

        /// <summary>限制文字與價格之間的全形空白</summary>
        private const string LIMIT_PRICE_GAP = "　";

        /// <summary>商品行內季幣圖示節點</summary>
        private const string NODE_COIN_ICON = "img_CoinIcon";

        /// <summary>【DEV】加季幣／清兌換紀錄按鈕原字</summary>
        private const string TXT_DEV_ADD = "DEV 季幣 +500";
        private const string TXT_DEV_CLEAR = "DEV 清兌換紀錄";
        private const int DEV_ADD_AMOUNT = 500;

        private static string TXT_TITLE => ThemeSeasonEvents.Msg(41358, "季兌換所");

        /// <summary>頁面說明原字</summary>
        private static string TXT_INFO => ThemeSeasonEvents.Msg(41401, "使用季幣兌換獎勵；季幣於季末作廢");

        /// <summary>季幣作廢天數行（天數 &gt; 0 才顯示）</summary>
        private static string TXT_COIN_VOID => ThemeSeasonEvents.Msg(41351, "{0} 天後季幣作廢");

        private static string TXT_LIMIT => ThemeSeasonEvents.Msg(41402, "剩 {0}／{1}");

        private static string TXT_SOLD_OUT => ThemeSeasonEvents.Msg(41403, "已兌換完");

        private static string TXT_NOT_ENOUGH => ThemeSeasonEvents.Msg(41404, "季幣不足，可到本季活動賺取（季首頁「前往」）");

        private static string TXT_BUY_OK => ThemeSeasonEvents.Msg(41405, "兌換成功：{0}");

        private static string TXT_BUY_FAIL => ThemeSeasonEvents.Msg(41406, "兌換失敗，請稍後再試");

        private static string TXT_NO_SEASON => ThemeSeasonEvents.Msg(41302, "目前沒有進行中的季");

        private static string TXT_NO_ITEM => ThemeSeasonEvents.Msg(41407, "目前沒有可兌換的商品");

        private static string TXT_OFF_SALE => ThemeSeasonEvents.Msg(41408, "此商品目前不在兌換期間");

        public static void Open(Action onClose = null)
        {
            // The shop is not tied to one event, so it passes 0 where the milestone page passes
            // its event id.
            OpenPage<CanvasThemeSeasonShop>(ADDRESS, 0, onClose);
        }

        public void OnEventTrigger(WalletEvent events)
        {
            // 餘額異動且頁面顯示中時重畫
            if (events.Type == WalletEventType.Token && IsCanvasShown)
            {
                Reload();
            }
        }

        /// <summary>
        /// This subscription is paired with the unsubscribe in UnregisterEvent, so the page only
        /// receives wallet events between the two calls.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<WalletEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<WalletEvent>(this);
        }

        /// <summary>
        /// Only the backend service needs a refresh; the fake service reads its records from local
        /// storage whenever it is asked.
        /// </summary>
        protected override void OnPageShow()
        {
            // 開頁時若為後端服務，拉一次兌換紀錄，回來重畫
            if (ThemeSeasonShop.Service is ThemeSeasonShopNetService net)
            {
                net.RefreshBought(() =>
                {
                    // In Unity a destroyed page compares equal to null, so a reply that arrives
                    // after the page is gone is ignored instead of reloading it.
                    if (this == null)
                    {
                        return;
                    }
                    Reload();
                });
            }
        }

        protected override void Render()
        {
            long now = SeasonTime.NowMs();
            // Everything below depends on the season active at this instant. With no such season,
            // only the title and the no-season message are shown.
            var season = Singleton<SeasonTable>.Inst.GetCurrent(now);
            if (season == null)
            {
                SetHeader(TXT_TITLE, TXT_NO_SEASON, "");
                return;
            }
            string coin = ThemeSeasonShop.CoinName(season);
            long balance = ThemeSeasonShop.Service.GetBalance(season);
            int voidDays = ThemeSeasonPlatform.CoinVoidDays(season, now);
            string info = voidDays > 0
                ? TXT_INFO + "\n" + string.Format(TXT_COIN_VOID, voidDays)
                : TXT_INFO;
            SetHeader(
                TXT_TITLE,
                info,
                string.Format(TXT_BALANCE, coin, balance));
            // The icon is looked up once per render and applied to every row. A null result leaves
            // each row's prefab icon unchanged.
            var coinSprite = CoinIcon(season);
            int shown = 0;
            foreach (var item in ThemeSeasonShop.Service.GetItems(season))
            {
                // 下架或兌換期間外不顯示
                if (!item.IsOnSale || !item.IsInSalePeriod(now))
                {
                    continue;
                }
                // Sold-out and affordability use the balance read once above. The click handler
                // checks them again because they can change before the tap.
                bool soldOut = ThemeSeasonShop.IsSoldOut(item);
                bool affordable = balance >= item.ITEM_PRICE;
                // A local copy of the item is captured so each row's click handler refers to its
                // own item.
                var target = item;
                var entry = AddEntry(ItemName(item), PriceTag(item, soldOut), false, () => OnItemClick(season, target));
                SetCoinIcon(entry, coinSprite);
                // 達上限／季幣不足：整行灰掉仍可點（提示原因）
                SetLastEntryGray(soldOut || !affordable);
                shown++;
            }
            // Only rows actually added are counted, so a shop whose items are all off sale or out
            // of period also shows the empty message.
            if (shown == 0)
            {
                AddHeader(TXT_NO_ITEM);
            }
        }

        /// <summary>季幣圖示：季幣物品的獎勵類型／目標 ID → 資源服務取圖；查無回 null（欄位留原圖）</summary>
        public static Sprite CoinIcon(SeasonClass season)
        {
            var item = SeasonTable.GetSeasonCoinItem(season);
            if (item == null)
            {
                return null;
            }
            return Singleton<ResourceService>.Inst.GetItem(item.PRIZE_TYPE, item.TARGET_ID);
        }

        private static void SetCoinIcon(GameObject entry, Sprite sprite)
        {
            if (sprite == null)
            {
                return;
            }
            // The icon node is looked up by name among the row's direct children, and a row
            // without it is left as it is.
            var node = entry.transform.Find(NODE_COIN_ICON);
            if (node != null)
            {
                node.GetComponent<Image>().sprite = sprite;
            }
        }

        private void OnItemClick(SeasonClass season, StoreClass item)
        {
            // Sale state is checked again at tap time because the row may have been built before
            // the sale ended. An off-sale item triggers a reload so that it drops out of the list.
            if (!item.IsOnSale || !item.IsInSalePeriod(SeasonTime.NowMs()))
            {
                ShowToast(TXT_OFF_SALE);
                Reload();
                return;
            }
            if (ThemeSeasonShop.IsSoldOut(item))
            {
                ShowToast(TXT_SOLD_OUT);
                return;
            }
            // The balance is read from the service again rather than taken from the row, so coins
            // gained since the last render count.
            if (ThemeSeasonShop.Service.GetBalance(season) < item.ITEM_PRICE)
            {
                ShowToast(TXT_NOT_ENOUGH);
                return;
            }
            ThemeSeasonShop.Service.Buy(season, item, reply =>
            {
                if (this == null)
                {
                    return;
                }
                // On success the toast names the item. A failed reply with an Error shows that
                // text. A null reply, or any failure from the fake service, shows the generic
                // failure text. A non-null failure with an empty Error from another service shows
                // no toast. The page reloads in every case.
                if (reply != null && reply.Ok)
                {
                    ShowToast(string.Format(TXT_BUY_OK, ItemName(item)));
                }
                else if (reply == null || !string.IsNullOrEmpty(reply.Error)
                         || ThemeSeasonShop.Service is ThemeSeasonShopFakeService)
                {
                    ShowToast(reply != null && !string.IsNullOrEmpty(reply.Error) ? reply.Error : TXT_BUY_FAIL);
                }
                Reload();
            });
        }

        /// <summary>右端價格文字：「剩 a／N」有限量才顯示，已兌換完顯示字面</summary>
        private static string PriceTag(StoreClass item, bool soldOut)
        {
            if (soldOut)
            {
                return TXT_SOLD_OUT;
            }
            string priceText = string.Format(TXT_PRICE, item.ITEM_PRICE);
            // A LimitCount of 0 or less means unlimited, so only the price is shown. For example,
            // LimitCount 5 with 2 bought gives 剩 3／5, then a full-width space, then the price.
            if (item.LimitCount <= 0)
            {
                return priceText;
            }
            int used = ThemeSeasonShop.Service.GetBoughtCount(item);
            return string.Format(TXT_LIMIT, item.LimitCount - used, item.LimitCount) + LIMIT_PRICE_GAP + priceText;
        }
 
        private static string ItemName(StoreClass item)
        {
            return ThemeSeasonEvents.ItemDisplayName(item.ITEM_NAME);
        }

        protected override void AddDevButtons(Action<string, Action> add)
        {
            var service = ThemeSeasonShop.Service;
            // Dev buttons are offered only for the fake service, because they write its stored
            // balance and records directly.
            if (!(service is ThemeSeasonShopFakeService fake))
            {
                return;
            }
            add.Invoke(TXT_DEV_ADD, () =>
            {
                // The season is looked up again at tap time. AddBalance returns without change on
                // a null season, and ClearRecords then skips only the balance key.
                fake.AddBalance(Singleton<SeasonTable>.Inst.GetCurrent(SeasonTime.NowMs()), DEV_ADD_AMOUNT);
                Reload();
            });
            add.Invoke(TXT_DEV_CLEAR, () =>
            {
                fake.ClearRecords(Singleton<SeasonTable>.Inst.GetCurrent(SeasonTime.NowMs()));
                Reload();
            });
        }
    }
}
