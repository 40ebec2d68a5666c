/*
 * Gathers the store's shared constants and static helpers: sprite and node names, localization
 * keys paired with fallback text, platform product-code selection, price labels and sale-countdown
 * text. Localized substitutes a fallback when a lookup comes back null or empty, while the Prompt
 * properties return the raw lookup. FormatRealMoneyPrice prefers the IAP store's localized price
 * and otherwise formats a converted amount. Most helpers read LocalizationMGR on each call, so
 * their output follows the current language.
 */
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 商城共用常數與靜態工具：精靈名稱、UI 節點名稱、本地化鍵與 fallback、價格與倒數格式。
    /// </summary>
    public static class StoreConst
    {
        /// <summary>
        /// 商品角色歸屬過濾開關。true：店面商品依玩家已擁有的角色過濾；false：顯示所有角色。
        /// </summary>
        public static bool EnableCharacterOwnershipFilter = true;

        /// <summary>造型內容物標題列 Lang Key（7142~7146）。</summary>
        public static readonly string[] LocKeySkinContentLabels =
        {
            "7142", "7143", "7144", "7145", "7146"
        };

        /// <summary>造型內容物標題列 fallback（7142~7146）。</summary>
        public static readonly string[] FallbackSkinContentLabels =
        {
            "獨特學員造型", "特殊模組", "特殊特效", "特殊動畫", "專屬音效"
        };

        public const string PlatformApple = "apple";
        public const string PlatformGoogle = "google";

        /// <summary>
        /// Off/on sprite pairs, one pair per store tab.
        /// </summary>
        public const string SpriteSkinOff = "shop_options_skin_off";
        public const string SpriteSkinOn = "shop_options_skin_on";
        public const string SpriteMoneyOff = "shop_options_money_off";
        public const string SpriteMoneyOn = "shop_options_money_on";
        public const string SpriteResourceOff = "shop_options_resource_off";
        public const string SpriteResourceOn = "shop_options_resource_on";
        public const string SpriteSpecialOff = "shop_options_gigt_off";
        public const string SpriteSpecialOn = "shop_options_gigt_on";

        public const string SpriteLayoutSpecial = "shop_v09_bg_offers";
        public const string SpriteLayoutSkin = "shop_v09_bg_skin";
        public const string SpriteLayoutResource = "shop_v09_bg_resources";
        public const string SpriteLayoutMoney = "shop_v09_bg_money";
        public const string ResourceIconCoin = "system_item_coin1";
        public const string ResourceIconSkinTicket = "system_item_skin_1";

        public const string LocKeyConfirmBuy = "161";
        public const string LocKeyGoldHint = "495";
        public const string LocKeyDiamondHint = "496";
        public const string LocKeySkinTicketHint = "497";
        public const string UiNameSwitchLayout = "SwitchLayout";
        public const string UiPathPageBackground = "Cav_StoreAutoScreen/img_Background";
        public const string UiNameSwitchLayoutTop = "SwitchLayoutTop";
        public const string UiNameImgSpecialOffers = "img_SpecialOffers";
        public const string UiNameImgSkin = "img_Skin";
        public const string UiNameImgResources = "img_Resources";
        public const string UiNameImgMoney = "img_Money";
        public const string UiNameLoopScroll = "LoopVerticalScroll";
        public const string UiNameBtnSpecialOffers = "btn_SpecialOffers";
        public const string UiNameBtnSkin = "btn_Skin";
        public const string UiNameBtnResources = "btn_Resources";
        public const string UiNameBtnMoney = "btn_Money";
        public const string UiNameImgResourcesRedPoint = "img_Resources_RedPoint";
        public const string UiNameTxtLeftTitleDiscount = "txt_LeftTitle_Discount";
        public const string UiNameTxtLeftTitleSkin = "txt_LeftTitle_Skin";
        public const string UiNameTxtLeftTitleResources = "txt_LeftTitle_Resources";
        public const string UiNameTxtLeftTitleMoney = "txt_LeftTitle_Money";

        public const string LocKeyLeftTitleDiscount = "192";
        public const string LocKeyLeftTitleSkin = "184";
        public const string LocKeyLeftTitleResources = "187";
        public const string LocKeyLeftTitleMoney = "193";

        /// <summary>
        /// Each LocKey below pairs with the Fallback constant after it, for use with Localized.
        /// </summary>
        public const string LocKeyLimitedLabel = "7131";          // 商品卡「限時」標籤
        public const string FallbackLimitedLabel = "限時";
        public const string LocKeySectionMonthlyDeals = "7132";  // 分區標題 SpecialOffers
        public const string FallbackSectionMonthlyDeals = "本月特惠";
        public const string LocKeySectionFeaturedSkins = "7133"; // 造型特選
        public const string FallbackSectionFeaturedSkins = "造型特選";
        public const string LocKeySectionMoreSkins = "7134";     // 更多造型
        public const string FallbackSectionMoreSkins = "更多造型";
        public const string LocKeySectionDailySkills = "7135";   // 每日技能
        public const string FallbackSectionDailySkills = "每日技能";
        public const string LocKeySectionResourceSupply = "7136"; // 資源補給
        public const string FallbackSectionResourceSupply = "資源補給";
        public const string LocKeySectionDiamondSupply = "7137"; // 鑽石補給
        public const string FallbackSectionDiamondSupply = "鑽石補給";
        public const string LocKeySectionGoldExchange = "7138";  // 金幣兌換
        public const string FallbackSectionGoldExchange = "金幣兌換";
        public const string LocKeySkinDetail = "7139";           // 造型詳情
        public const string FallbackSkinDetail = "造型詳情";
        public const string LocKeySkinContents = "7140";         // 內容物介紹
        public const string FallbackSkinContents = "內容物介紹";
        public const string LocKeyBuySkin = "7141";              // 購買造型
        public const string FallbackBuySkin = "購買造型";

        public const string FakeReceiptData = "ThisIsFakeReceiptData";
        public const string FailReasonUserCancelled = "UserCancelled";
        public const float BuyShowCanvasDelaySeconds = 0.5f;

        /// <summary>
        /// The price format and the day/hour/minute unit keys are private; FormatRealMoneyPrice and
        /// FormatSaleRemain read them.
        /// </summary>
        private const string LocKeyRealMoneyPriceFormat = "7147"; // NT$ {0}
        private const string RealMoneyPriceFormatFallback = "NT$ {0}";
        public const float SaleCountdownRefreshSeconds = 60f;
        private const string LocKeyDay = "118";    // 「天」
        private const string LocKeyHour = "119";   // 「時」
        private const string LocKeyMinute = "120"; // 「分」

        /// <summary>
        /// Example: if key "7131" yields null or an empty string, the result is
        /// FallbackLimitedLabel.
        /// </summary>
        public static string Localized(string id, string fallback)
        {
            var localized = LocalizationMGR.Inst.GetLocalizedString(id);
            return string.IsNullOrEmpty(localized) ? fallback : localized;
        }

        /// <summary>
        /// 數字與單位之間的分隔。CJK 語系緊貼；其他語系補一個半形空格。
        /// prefix 尾已有空白則不重複加。
        /// </summary>
        public static string WithNumberGap(string prefix)
        {
            // A null or empty prefix gives an empty string, never a lone space.
            if (string.IsNullOrEmpty(prefix))
            {
                return string.Empty;
            }

            // Example: in a non-CJK locale, "100" becomes "100 " while "NT$ " is returned
            // unchanged. In a CJK locale, any prefix is returned as is.
            if (LocalizationMGR.IsCjkLocale || char.IsWhiteSpace(prefix[prefix.Length - 1]))
            {
                return prefix;
            }

            return prefix + " ";
        }

        /// <summary>7127 儲值成功（彈窗成功分支提示）。</summary>
        public static string PromptPurchaseSuccess =>
            LocalizationMGR.Inst.GetLocalizedString("7127");

        /// <summary>162 儲值失敗（彈窗失敗／cancel 分支提示）。</summary>
        public static string PromptPurchaseFail =>
            LocalizationMGR.Inst.GetLocalizedString("162");

        /// <summary>7107 必須傳入訂單編號（寫入訂單前的 orderId 空值防呆）。</summary>
        public static string PromptOrderIdEmpty =>
            LocalizationMGR.Inst.GetLocalizedString("7107");

        /// <summary>
        /// 依執行平台與目前環境挑選產品代碼。非 iOS 回傳 Android 代碼；iOS 依環境回傳對應代碼，
        /// 未知環境回傳空字串。
        /// </summary>
        public static string GetPlatformProductCode(
            string androidCode,
            string iosDev,
            string iosQa,
            string iosPrd)
        {
            // Every platform other than iPhone, including the editor, gets the Android code.
            if (Application.platform != RuntimePlatform.IPhonePlayer)
            {
                return androidCode;
            }

            switch (Singleton<StaticData>.Inst.Environment)
            {
                case Environment.Development:
                    return iosDev;
                case Environment.QA:
                    return iosQa;
                case Environment.Formal:
                    return iosPrd;
                // An environment outside the three listed gives an empty code.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// 由 IAP 取得本機化產品價格。取不到時回傳 false，呼叫端以台幣換算金額 fallback。
        /// </summary>
        public static bool TryGetLocalizedPrice(string productCode, out string price)
        {
            return Singleton<IapManager>.Inst.TryGetLocalizedPrice(productCode, out price);
        }

        /// <summary>
        /// 商品價格標籤：優先取 IAP 本機化價格，否則以 7147（NT$ {0}）格式顯示台幣換算金額。
        /// </summary>
        public static string FormatRealMoneyPrice(string productCode, int itemPrice)
        {
            // The IAP localized price string is returned as is and wins over the converted amount.
            if (TryGetLocalizedPrice(productCode, out var localizedPrice))
            {
                return localizedPrice;
            }

            // An empty format from key 7147 falls back to "NT$ {0}".
            var format = LocalizationMGR.Inst.GetLocalizedString(LocKeyRealMoneyPriceFormat);
            if (string.IsNullOrEmpty(format))
            {
                format = RealMoneyPriceFormatFallback;
            }

            // The converted amount from CurrencyConverter fills the {0} slot.
            return string.Format(format, Singleton<CurrencyConverter>.Inst.FormatConversion(itemPrice, 2));
        }

        /// <summary>
        /// 商品卡限時倒數：滿 1 小時顯示「天 時」，否則顯示分鐘（不顯示秒，不足 1 分鐘以 1 分鐘計）。
        /// 單位字尾在地化（118/119/120）。
        /// </summary>
        public static string FormatSaleRemain(long remainMs)
        {
            // Negative input is clamped to zero before conversion.
            System.TimeSpan span = System.TimeSpan.FromMilliseconds(System.Math.Max(0L, remainMs));
            // Example: 26 hours gives days 1 and hours 2, shown as "1<day> 2<hour>". Exactly 1
            // hour shows "0<day> 1<hour>"; minutes are dropped in this branch.
            if (span.TotalHours >= 1d)
            {
                return string.Format(
                    "{0}{1} {2}{3}",
                    span.Days,
                    LocalizationMGR.Inst.GetLocalizedString(LocKeyDay),
                    span.Hours,
                    LocalizationMGR.Inst.GetLocalizedString(LocKeyHour));
            }

            // Total minutes are truncated, then raised to at least 1. Example: 30,000 ms is 0
            // minutes and shows 1; 59m59s shows 59; 0 ms shows 1.
            var minutes = System.Math.Max(1, (int)span.TotalMinutes);
            return string.Format(
                "{0}{1}",
                minutes,
                LocalizationMGR.Inst.GetLocalizedString(LocKeyMinute));
        }
    }
}
