/*
 * Defines the exchange result, a static entry that holds the active shop service, and a fake
 * service that keeps balances and bought counts in PlayerPrefs. The static entry also supplies the
 * coin name and the limit check. The fake service lists items from the store table and falls back
 * to four demo items when the season has none. Its Buy checks the limit first, then the balance.
 * On success it writes both values and saves before calling the callback, which runs
 * synchronously.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>兌換結果</summary>
    public class ThemeSeasonShopReply
    {
        /// <summary>
        /// Set to true only when the exchange went through.
        /// </summary>
        public bool Ok;

        /// <summary>非空＝失敗原因（訊息原字，客戶端直接顯示）</summary>
        public string Error;
    }

    /// <summary>
    /// 季兌換所的服務入口：持有目前使用的 IThemeSeasonShopService 實作，並提供季幣名稱與達上限判定。
    /// </summary>
    public static class ThemeSeasonShop
    {
        /// <summary>可換做的服務實作；Canvas 不用動</summary>
        public static IThemeSeasonShopService Service { get; set; } = new ThemeSeasonShopFakeService();

        /// <summary>
        /// 季幣名稱：取季幣物品的 MESSAGE_ID 本地化字；
        /// 查無物品或 MESSAGE_ID 時退回 SEASON_COIN 原字
        /// </summary>
        public static string CoinName(SeasonClass season)
        {
            // A null season yields an empty name without logging a warning.
            if (season == null)
            {
                return string.Empty;
            }
            var item = SeasonTable.GetSeasonCoinItem(season);
            if (item == null || string.IsNullOrEmpty(item.MESSAGE_ID))
            {
                Debug.LogWarning(string.Format("[ThemeSeasonShop] 季幣名稱查無物品表 MESSAGE_ID，退回 SEASON_COIN 原字：SEASON_ID={0}, SEASON_COIN={1}", season.SEASON_ID, season.SEASON_COIN));
                return season.SEASON_COIN ?? string.Empty;
            }
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(item.MESSAGE_ID);
        }

        /// <summary>達兌換上限（LimitCount 0 = 無限制）</summary>
        public static bool IsSoldOut(StoreClass item)
        {
            // For example, LimitCount 3 is sold out with 3 bought but not with 2. A LimitCount of
            // 0 or below is never sold out, whatever the count.
            return item.LimitCount > 0 && Service.GetBoughtCount(item) >= item.LimitCount;
        }
    }

    /// <summary>
    /// 季兌換所假資料服務：餘額與兌換次數存在 PlayerPrefs
    /// </summary>
    public class ThemeSeasonShopFakeService : IThemeSeasonShopService
    {
        private const string PREFS_PREFIX = "ThemeSeasonShopFake";

        /// <summary>示範商品 ID 起點</summary>
        private const int DEMO_STORE_ID_BASE = 99990100;

        private static string TXT_NOT_ENOUGH => ThemeSeasonEvents.Msg(41409, "季幣不足");

        private static string TXT_SOLD_OUT => ThemeSeasonEvents.Msg(41410, "已達兌換上限");

        public List<StoreClass> GetItems(SeasonClass season)
        {
            var items = Singleton<StoreTable>.Inst.FindSeasonShop(season);
            // Table items are returned whenever there are any. A null season also gets the table
            // result as it is, even when it is empty, and never the demo items.
            if (items.Count > 0 || season == null)
            {
                return items;
            }
            // 商品表沒有本季商品 → 回幾筆示範商品
            var demo = new List<StoreClass>();
            demo.Add(Demo(1, "示範-鑽石×50", 300, 5));
            demo.Add(Demo(2, "示範-抽卡券×1", 500, 3));
            demo.Add(Demo(3, "示範-季限定頭像框", 1500, 1));
            demo.Add(Demo(4, "示範-角色碎片×10", 800, 0));
            return demo;
        }

        public long GetBalance(SeasonClass season)
        {
            // Balances are stored per season id, while bought counts below are keyed by store id
            // alone.
            return season == null ? 0 : PlayerPrefs.GetInt(BalanceKey(season), 0);
        }

        public int GetBoughtCount(StoreClass item)
        {
            return PlayerPrefs.GetInt(string.Format("{0}_bought_{1}", PREFS_PREFIX, item.STORE_ID), 0);
        }

        public void Buy(SeasonClass season, StoreClass item, Action<ThemeSeasonShopReply> callback)
        {
            var reply = new ThemeSeasonShopReply();
            long balance = GetBalance(season);
            // The limit is checked before the balance, so a sold-out item reports the limit error
            // even when coins are also short.
            if (ThemeSeasonShop.IsSoldOut(item))
            {
                reply.Error = TXT_SOLD_OUT;
            }
            else if (balance < item.ITEM_PRICE)
            {
                reply.Error = TXT_NOT_ENOUGH;
            }
            else
            {
                reply.Ok = true;
                // Both keys are written and saved only on success, so a failed attempt leaves
                // storage untouched.
                PlayerPrefs.SetInt(BalanceKey(season), (int)(balance - item.ITEM_PRICE));
                PlayerPrefs.SetInt(string.Format("{0}_bought_{1}", PREFS_PREFIX, item.STORE_ID), GetBoughtCount(item) + 1);
                PlayerPrefs.Save();
            }
            if (callback != null)
            {
                callback(reply);
            }
        }

        /// <summary>【DEV】加季幣餘額（Canvas 內「DEV」按鈕用；假資料服務專屬）</summary>
        public void AddBalance(SeasonClass season, int amount)
        {
            if (season == null)
            {
                return;
            }
            // The result is clamped at 0; for example, a balance of 100 with an amount of -300 is
            // stored as 0.
            PlayerPrefs.SetInt(BalanceKey(season), (int)Math.Max(0, GetBalance(season) + amount));
            PlayerPrefs.Save();
        }

        /// <summary>【DEV】清掉此服務記下的兌換次數與餘額</summary>
        public void ClearRecords(SeasonClass season)
        {
            // Only the items GetItems returns now have their counts cleared. Keys for store ids it
            // no longer lists remain.
            foreach (var item in GetItems(season))
            {
                PlayerPrefs.DeleteKey(string.Format("{0}_bought_{1}", PREFS_PREFIX, item.STORE_ID));
            }
            if (season != null)
            {
                PlayerPrefs.DeleteKey(BalanceKey(season));
            }
            PlayerPrefs.Save();
        }

        private static StoreClass Demo(int no, string name, int price, int limit)
        {
            // IDs count up from the base, so the demo items get 99990101 to 99990104. A limit of 0
            // or less stores a null purchase count.
            return new StoreClass
            {
                STORE_ID = DEMO_STORE_ID_BASE + no,
                ITEM_NAME = name,
                ITEM_PRICE = price,
                PRICE_UNIT = "季活動幣",
                PURCHASE_COUNT = limit <= 0 ? (int?)null : limit
            };
        }

        private static string BalanceKey(SeasonClass season)
        {
            return string.Format("{0}_coin_{1}", PREFS_PREFIX, season.SEASON_ID);
        }
    }
}
