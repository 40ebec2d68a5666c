/*
 * Builds every display string for the monthly check-in screens and holds the pure rules behind
 * them: calendar cell state, whether a sign-in triggers cumulative or full-attendance rewards,
 * backend error classification and the first weekday column. Text getters pass a message key and a
 * built-in fallback to Localized, which asks the LocalizationMGR singleton. Parameterized text
 * then goes through Format and SafeFormat, so a missing or malformed translation still renders.
 * Help and pass-detail text also reads makeup prices and the free-pass count from the
 * SignInviteSettingTable singleton. The class keeps no mutable state, and everything else is read
 * from the MonthlySignInfo passed in.
 */
using System;
using System.Globalization;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 每月簽到常數、文案組裝與純判斷,集中在此。
    /// 回應斷言、格子狀態、校驗都是純函式,勿寫進 View。
    /// </summary>
    public static class MonthlySignDefine
    {
        // --- signType(後端判定,前端只讀) ---
        public const int SignTypeNone = -1;
        /// <summary>
        /// These values are compared against info.SignedType(day) in CellState. 1 counts as a
        /// normal signed day, and 2 and 3 both count as a made-up day.
        /// </summary>
        public const int SignTypeLogin = 1;       // 登入自動簽到
        public const int SignTypeMakeupFree = 2;  // 免費補登
        public const int SignTypeMakeupPaid = 3;  // 付費補登

        // --- 獎勵表 rewardType ---
        public const string RewardTypeDaily = "DAILY";
        public const string RewardTypeCumulative = "CUMULATIVE";
        public const string RewardTypeFull = "FULL";

        // 本檔只做 fallback;優先用 MonthlySignInfo.CumulativeDay。
        public const int DefaultCumulativeDay = 20;

        // 文字一律走 Localization;查不到時用下方 fallback。
        #region String IDs
        private const string IDTitle = "9001";               // 每月簽到
        private const string IDYearMonth = "9002";           // "{0} 年 {1} 月"
        private const string IDCount = "9003";               // "本月已簽到 {0}／{1} 天"
        private const string IDToCumulative = "9004";        // "再簽到 {0} 天可領取累積獎勵"
        private const string IDToFull = "9005";              // "全勤還差 {0} 天"
        private const string IDNodeCumulative = "9006";      // "累積 {0} 天"
        private const string IDNodeFull = "9007";            // "全勤"
        private const string IDTodayReward = "9008";         // "今日登入獎勵"
        private const string IDBigCumulative = "9009";       // "本月累積簽到 {0} 天！"
        private const string IDBigFull = "9010";             // "本月全勤達成！"
        private const string IDStampSigned = "9011";         // "已簽到"
        private const string IDStampMadeUp = "9012";         // "補登"
        private const string IDFreeMakeup = "9013";          // "免費補登"
        private const string IDAskPaid = "9014";             // "是否花費 {0} 鑽石補登 {1} 月 {2} 日？"
        private const string IDAskFree = "9015";             // "是否使用免費補登 {0} 月 {1} 日？(本月免費剩 {2} 次)"
        private const string IDMakeupLimit = "9016";         // "本月補登已達上限"
        private const string IDMakeupUsed = "9017";          // "補登：本月 {0}／{1}"
        private const string IDMakeupFreeUsed = "9018";      // "其中免費 {0}／{1}"
        private const string IDPassOn = "9019";              // "高級通行證生效中｜本月免費補登剩 {0} 次"
        private const string IDPassOff = "9020";             // "未持有高級通行證｜持有可免費補登前 {0} 次"
        private const string IDPassPerk = "9021";            // "每月簽到 免費補登 ×{0}"
        private const string IDDesc = "9022";                // "每天第一次登入自動領取並蓋章;累積天數不用連續,補登的日子也算。"
        private const string IDMakeupDone = "9023";
        private const string IDAllDone = "9024";             // "本月獎勵全部拿到了"
        private const string IDAllSum = "9025";
        private const string IDNextFree = "9026";
        private const string IDNextPrice = "9027";           // "下一次 {0} 鑽"
        private const string IDPassGo = "9028";              // "通行證獎勵"
        private const string IDPreCreate = "9029";           // "建帳前"
        private const string IDMakeupTitle = "9030";         // "補登 {0}／{1}"
        private const string IDMakeupInfoCount = "9031";     // "本月第 {0} 次補登（每月最多 {1} 次）"
        private const string IDMakeupInfoFree = "9032";      // "高級通行證免費，剩 {0}／{1} 次"
        private const string IDDiamondShort = "9033";        // "鑽石不足（目前 {0}）"
        private const string IDConfirmPaid = "9034";         // "確定補登"
        private const string IDBigBoth = "9035";             // "本月大獎＋全勤獎！"
        private const string IDBigDescCumulative = "9036";   // "達成全勤（{0} 天）還有 {1} ×{2}"
        private const string IDBigDescFull = "9037";         // "這個月每一天都有簽到（含補登）"
        private const string IDEntryCount = "9038";          // "本月 {0}／{1} 天"
        private const string IDMakeupInfoNextLimit = "9039"; // "已達上限"
        private const string IDGoStore = "9040";             // "前往儲值"
        private const string IDCancel = "14";                // "取消"(通用)
        private const string IDConfirm = "71";               // "確定"(通用)
        private const string IDGotIt = "31455";              // "知道了"
        private const string IDPassNormalHead = "183";       // "普通獎勵"
        private const string IDPassAdvancedHead = "185";     // "高級獎勵"
        /// <summary>
        /// Seven keys indexed like DayOfWeek (0 = Sunday). WeekDay pairs each key with the
        /// character at the same position in WeekDaysText, so both must stay seven long and in the
        /// same order.
        /// </summary>
        private static readonly string[] IDWeekDays = { "9041", "9042", "9043", "9044", "9045", "9046", "9047" };
        #endregion

        #region Copy / 台灣正體 fallback
        // Localization 未初始化或 key 查不到時的 fallback。
        private const string TitleText = "每月簽到";
        private const string YearMonthText = "{0} 年 {1} 月";
        private const string CountText = "本月已簽到 {0}／{1} 天";
        private const string ToCumulativeText = "再簽到 {0} 天可領取累積獎勵";
        private const string ToFullText = "全勤還差 {0} 天";
        private const string NodeCumulativeText = "累積 {0} 天";
        private const string NodeFullText = "全勤";
        private const string TodayRewardText = "今日登入獎勵";
        private const string BigCumulativeText = "本月累積簽到 {0} 天！";
        private const string BigFullText = "本月全勤達成！";
        private const string StampSignedText = "已簽到";
        private const string StampMadeUpText = "補登";
        private const string FreeMakeupText = "免費補登";
        private const string AskPaidText = "是否花費 {0} 鑽石補登 {1} 月 {2} 日？";
        private const string AskFreeText = "是否使用免費補登 {0} 月 {1} 日？（本月免費剩 {2} 次）";
        private const string MakeupLimitText = "本月補登已達上限";
        private const string MakeupInfoNextLimitText = "已達上限";
        private const string GoStoreText = "前往儲值";
        private const string WeekDaysText = "日一二三四五六";   // 一字一週日,index 與 DayOfWeek 同(0=日)
        private const string MakeupUsedText = "補登：本月 {0}／{1}";
        private const string MakeupFreeUsedText = "其中免費 {0}／{1}";
        private const string PassOnText = "高級通行證生效中｜本月免費補登剩 {0} 次";
        private const string PassOffText = "未持有高級通行證｜持有可免費補登前 {0} 次";
        private const string PassPerkText = "每月簽到 免費補登 ×{0}";
        private const string DescText = "每天第一次登入自動領取並蓋章；累積天數不用連續，補登的日子也算。";
        private const string MakeupDoneText = "補登成功";
        private const string AllDoneText = "本月獎勵全部拿到了";
        private const string AllSumText = "全勤可得";
        private const string NextFreeText = "下一次免費";
        private const string NextPriceText = "下一次 {0} 鑽";
        private const string PassGoText = "通行證獎勵";
        private const string PassGoArrow = " ›";
        private const string PreCreateText = "建帳前";
        private const string MakeupTitleText = "補登 {0}／{1}";
        private const string MakeupInfoCountText = "本月第 {0} 次補登（每月最多 {1} 次）";
        private const string MakeupInfoFreeText = "高級通行證免費，剩 {0}／{1} 次";
        private const string MakeupInfoSeparator = "・";  // MakeupInfo 文案的分隔符
        private const string DiamondShortText = "鑽石不足（目前 {0}）";
        private const string ConfirmPaidText = "確定補登";
        private const string BigBothText = "本月大獎＋全勤獎！";
        private const string BigDescCumulativeText = "達成全勤（{0} 天）還有 {1} ×{2}";
        private const string BigDescFullText = "這個月每一天都有簽到（含補登）";
        private const string EntryCountText = "本月 {0}／{1} 天";
        private const string CancelText = "取消";
        private const string ConfirmText = "確定";
        #endregion

        #region v8 用語
        private const string IDPassPerkFree = "9050";
        private const string IDTodayTag = "8097";        // 「今天」
        private const string IDPassTitle = "168";        // 「高級通行證」
        private const string IDPassOwned = "83";         // 「已購買」
        private const string IDTapToClose = "825";       // 「點擊空白處關閉」
        private const string IDPassRewardsSub = "9148";
        private const string IDPassRewardsBack = "9149";
        private const string IDCountUnit = "9048";
        private const string IDNextLabel = "9049";
        private const string IDCalendarHead = "9101";
        private const string IDEyebrow = "9102";
        private const string IDKicker = "9103";
        private const string IDMonthUnit = "9104";
        private const string IDSlogan = "9105";
        private const string IDSloganSub = "9106";
        private const string IDCountHead = "9107";
        private const string IDNodeFullDays = "9110";
        private const string IDLeftToCumulative = "9111";
        private const string IDLeftToFull = "9112";
        private const string IDLeftAllDone = "9113";
        private const string IDPassOffV8 = "9114";
        private const string IDPassUnowned = "9115";
        private const string IDPassOnV8 = "9116";
        private const string IDAskPaidV8 = "9117";
        private const string IDAskFreeV8 = "9118";
        private const string IDMakeupAfter = "9119";
        private const string IDMakeupAfterFree = "9120";
        private const string IDAlsoReached = "9121";
        private const string IDMakeupShortV8 = "9122";
        private const string IDMadeUp = "9124";
        private const string IDMissed = "9125";
        private const string IDLimitUsed = "9126";
        private const string IDLimitSub = "9127";
        private const string IDDetailSigned = "9128";   // "9/20 ・ 已簽到"
        private const string IDDetailMadeUp = "9129";   // "9/20 ・ 已補登"
        private const string IDDetailReceived = "9130"; // "這一天的獎勵已經入帳。"
        private const string IDMakeupDoneFree = "9131"; // "9/20 補登完成・本次免費"
        private const string IDMakeupDonePaid = "9132"; // "9/20 補登完成・使用 50 鑽石"
        private const string IDPreCreateToast = "9133"; // 建帳前不能補登
        private const string IDFutureToast = "9134";    // 還沒到時不能補登
        #endregion

        #region 顯示常數
        /// <summary>
        /// Rich-text wrappers put around a number before it goes into a sentence. CountLine,
        /// LeftToCumulative, LeftToFull and MakeupUsedV8 pass the wrapped string in as a format
        /// argument, so a translation only needs a plain placeholder.
        /// </summary>
        private const string EmphCount = "<size=46><color=#688F85>{0}</color></size>";
        private const string EmphLeft = "<size=40><color=#B87686>{0}</color></size>";
        private const string EmphUsed = "<size=35><color=#353535>{0}</color></size>";
        private const string IDMakeupOwned = "31234";   // 「持有 {0}」
        #endregion

        // --- 後端 errMsg 斷言 ---
        private const string ErrMakeupLimit = "signin makeup limit reached";
        /// <summary>
        /// ClassifyError matches the first two as substrings anywhere in errMsg, and the transfer
        /// text only as a prefix.
        /// </summary>
        private const string ErrDisabled = "signin disabled";
        private const string ErrTransfer = "Transfer Error";   // 餘額不足


        #region Title / 本月進度文案

        /// <summary>標題。</summary>
        public static string Title => Localized(IDTitle, TitleText);

        public static string YearMonth(int year, int month) => Format(IDYearMonth, YearMonthText, year, month);
        public static string Count(int count, int days) => Format(IDCount, CountText, count, days);
        public static string ToCumulative(int left) => Format(IDToCumulative, ToCumulativeText, left);
        public static string ToFull(int left) => Format(IDToFull, ToFullText, left);
        public static string AllDone => Localized(IDAllDone, AllDoneText);

        #endregion

        #region 獎勵區文案

        public static string NodeCumulative(int day) => Format(IDNodeCumulative, NodeCumulativeText, day);
        public static string NodeFull => Localized(IDNodeFull, NodeFullText);
        public static string TodayReward => Localized(IDTodayReward, TodayRewardText);
        public static string BigCumulative(int day) => Format(IDBigCumulative, BigCumulativeText, day);
        public static string BigFull => Localized(IDBigFull, BigFullText);
        public static string BigBoth => Localized(IDBigBoth, BigBothText);

        public static string BigDescCumulative(int fullDays, string rewardName, long amount)
        {
            return Format(IDBigDescCumulative, BigDescCumulativeText, fullDays, rewardName, amount);
        }

        public static string BigDescFull => Localized(IDBigDescFull, BigDescFullText);
        public static string StampSigned => Localized(IDStampSigned, StampSignedText);
        public static string StampMadeUp => Localized(IDStampMadeUp, StampMadeUpText);
        public static string FreeMakeup => Localized(IDFreeMakeup, FreeMakeupText);
        public static string AskPaid(int price, int month, int day) => Format(IDAskPaid, AskPaidText, price, month, day);

        public static string AskFree(int month, int day, int freeLeft)
        {
            return Format(IDAskFree, AskFreeText, month, day, freeLeft);
        }

        public static string MakeupLimit => Localized(IDMakeupLimit, MakeupLimitText);
        public static string MakeupUsed(int used, int max) => Format(IDMakeupUsed, MakeupUsedText, used, max);
        public static string MakeupFreeUsed(int used, int max) => Format(IDMakeupFreeUsed, MakeupFreeUsedText, used, max);
        public static string PassOn(int freeLeft) => Format(IDPassOn, PassOnText, freeLeft);
        public static string PassOff(int freeMax) => Format(IDPassOff, PassOffText, freeMax);

        /// <summary>權益條目,代入免費補登次數。</summary>
        public static string PassPerk(long freeMax) => Format(IDPassPerk, PassPerkText, freeMax);
        public static string PassGo => Localized(IDPassGo, PassGoText) + PassGoArrow;  // "通行證獎勵" + " ›"

        #endregion

        #region 說明 / 補登 / 錯誤提示

        public static string Desc => Localized(IDDesc, DescText);
        public static string MakeupDone => Localized(IDMakeupDone, MakeupDoneText);
        public static string AllSum => Localized(IDAllSum, AllSumText);
        public static string NextFree => Localized(IDNextFree, NextFreeText);
        public static string NextPrice(int price) => Format(IDNextPrice, NextPriceText, price);
        public static string PreCreate => Localized(IDPreCreate, PreCreateText);
        public static string MakeupTitle(int month, int day) => Format(IDMakeupTitle, MakeupTitleText, month, day);

        /// <summary>「鑽石不足(目前 50)」;金額經 CapDiamond 收斂。</summary>
        public static string DiamondShort(long owned) => Format(IDDiamondShort, DiamondShortText, WalletActor.CapDiamond(owned));
        public static string ConfirmPaid => Localized(IDConfirmPaid, ConfirmPaidText);
        public static string GoStore => Localized(IDGoStore, GoStoreText);
        public static string EntryCount(int count, int cumulativeDay) => Format(IDEntryCount, EntryCountText, count, cumulativeDay);

        /// <summary>
        /// 兜底文案:簽到請求失敗且無更明確提示時露出。
        /// </summary>
        public static string RecordFailed => FallbackText.Get(string.Empty, "簽到失敗，請稍後再試", "签到失败，请稍后再试", "Check-in failed. Please try again later.");
        public static string Cancel => Localized(IDCancel, CancelText);
        public static string Confirm => Localized(IDConfirm, ConfirmText);
        public static string WeekDay(int index)
        {
            // An out-of-range index returns an empty string instead of throwing, so callers can
            // pass any computed column.
            if (index < 0 || index >= IDWeekDays.Length)
            {
                return string.Empty;
            }

            // key 應回該位置的單一週字;fallback 取 WeekDaysText 對應位。
            return Localized(IDWeekDays[index], WeekDaysText[index].ToString());
        }

        /// <summary>補登說明:「本月第 N 次補登」+ 分隔符 + 免費剩餘或下一次費用。</summary>
        public static string MakeupInfo(MonthlySignInfo info, int nthMakeup, int nextPaidPrice)
        {
            // info must be non-null. Example: nthMakeup 3, MakeupMax 5, next makeup free,
            // MakeupFreeMax 3 and MakeupFreeUsed 2 give "本月第 3 次補登（每月最多 5 次）・高級通行證免費，剩 1／3 次".
            string countText = Format(IDMakeupInfoCount, MakeupInfoCountText, nthMakeup, info.MakeupMax);
            if (info.NextMakeupFree)
            {
                // freeLeft is computed here rather than read, so it is only as accurate as
                // MakeupFreeMax and MakeupFreeUsed on info.
                int freeLeft = info.MakeupFreeMax - info.MakeupFreeUsed;
                return countText + MakeupInfoSeparator + Format(IDMakeupInfoFree, MakeupInfoFreeText, freeLeft, info.MakeupFreeMax);
            }

            // A price of zero or less is read as no further paid makeup, so the limit text takes
            // the price's place.
            string nextText = nextPaidPrice > 0 ? NextPrice(nextPaidPrice) : Localized(IDMakeupInfoNextLimit, MakeupInfoNextLimitText);
            return countText + MakeupInfoSeparator + nextText;
        }
        #endregion

        #region 說明書 copy
        // --- 說明書大標;第二條以 "{0}" 代入 MonthlySignInfo.CumulativeDay。
        private static readonly string[] IDHelpHeads = { "9139", "9141", "9143", "9146" };
        private static readonly string[] HelpHeadTexts =
        {
            "每天一枚章，累積大獎勵",
            "{0} 天與全勤",
            "錯過的日子，可以補回來",
            "補登範圍",
        };
        private const string IDHelpTitle = "9138";
        private const string IDHelpBody0 = "9140";
        private const string IDHelpBody1 = "9142";
        private const string IDHelpBody2a = "9144";
        private const string IDHelpBody2b = "9145";
        private const string IDHelpBody3 = "9147";
        private const string HelpBody0Text = "每天第一次回到大廳，自動簽到並發放當日獎勵，不用再按領取。遊戲日於 00:00（UTC+8）更新。";
        private const string HelpBody1Text = "當月累積 {0} 天獲得常駐池抽獎券 ×{1}，不必連續。當月全部日期都簽到，再獲得靈感碎片 SSR ×{2}。";
        private const string HelpBody2aText = "每月最多補登 {0} 次，付費依序為 {1}／{2}／{3}／{4}／{5} 鑽石。補登同樣獲得日獎，並計入累積與全勤。";
        private const string HelpBody2bText = "有效高級通行證每月可免費補登 {0} 次，免費也計入 {1} 次上限；其餘付費從 {2} 鑽石開始。";
        private const string HelpBody3Text = "只限本月、今天以前、建帳日起尚未簽到的日期。無法補未來日期或跨月補登。";
        private const int HelpPriceSlots = 5;  // 說明書費率列的槽位數
        #endregion

        #region 說明書 / 高級通行證明細

        /// <summary>說明書大標數。</summary>
        public static int HelpSectionCount => IDHelpHeads.Length;
        public static string HelpTitle => Localized(IDHelpTitle, "每月簽到說明");

        /// <summary>大標文案,index 對應說明書的區塊順序。</summary>
        public static string HelpHead(int index, MonthlySignInfo info)
        {
            if (index < 0 || index >= IDHelpHeads.Length)
            {
                return string.Empty;
            }

            // Only the second head has a placeholder; string.Format ignores the extra argument for
            // the others. A null info falls back to DefaultCumulativeDay.
            return Format(IDHelpHeads[index], HelpHeadTexts[index], CumulativeDayOf(info));
        }

        /// <summary>條目內文,index 對應大標。info 給補登條目動態渲染費率列。</summary>
        public static string HelpBody(int index, MonthlySignInfo info)
        {
            // Indexes line up with IDHelpHeads; any other index yields an empty body.
            switch (index)
            {
                case 0:
                    return Localized(IDHelpBody0, HelpBody0Text);

                case 1:
                    // With a null info, the day falls back to DefaultCumulativeDay and both
                    // amounts to 0. Only the first reward of each list is quoted.
                    return Format(IDHelpBody1, HelpBody1Text,
                        CumulativeDayOf(info), FirstAmount(info?.CumulativeRewards()), FirstAmount(info?.FullRewards()));

                case 2:
                    // The length of the price list doubles as the monthly makeup cap in both
                    // sentences. With no settings loaded it is empty, and both cap and first price
                    // read as 0.
                    long[] prices = MakeupPrices;
                    object[] args = new object[1 + HelpPriceSlots];
                    // The array is handed over as the params array itself, so it fills {0} through
                    // {5} directly. Example: prices [10, 20, 30] give args [3, "10", "20", "30",
                    // "", ""]. Prices past the fifth are not shown.
                    args[0] = prices.Length;
                    for (int i = 0; i < HelpPriceSlots; i++)
                    {
                        // 說明書槽位數固定,不足者留空。
                        args[1 + i] = i < prices.Length ? prices[i].ToString() : string.Empty;
                    }
                    // The two sentences are formatted separately, each with its own key and
                    // fallback, and joined by a newline.
                    return Format(IDHelpBody2a, HelpBody2aText, args)
                        + "\n"
                        + Format(IDHelpBody2b, HelpBody2bText, MakeupFreePass, prices.Length, FirstPrice(prices));

                case 3:
                    return Localized(IDHelpBody3, HelpBody3Text);

                default:
                    return string.Empty;
            }
        }
        #endregion

        #region 通行證明細 copy

        public static string GotIt => Localized(IDGotIt, "知道了");
        /// <summary>
        /// Uses the same key as PassGo but without the trailing arrow.
        /// </summary>
        public static string PassRewardsTitle => Localized(IDPassGo, PassGoText);
        public static string PassNormalHead => Localized(IDPassNormalHead, "普通獎勵");
        public static string PassAdvancedHead => Localized(IDPassAdvancedHead, "高級獎勵");
        public static string PassPerkHead => Title;   // 「每月簽到」,同簽到標題
        public static string PassPerkFree(long freeMax) => Format(IDPassPerkFree, "免費補登 ×{0}", freeMax);

        public static string PassRewardsSub
        {
            get
            {
                long[] prices = MakeupPrices;
                // The cap is the length of the price list and the starting price is its first
                // entry, matching the second help paragraph.
                return Format(IDPassRewardsSub,
                    "免費次數計入每月 {0} 次補登額度。免費用完後，付費從 {1} 鑽石起算。", prices.Length, FirstPrice(prices));
            }
        }
        /// <summary>明細頁返回簽到頁的按鈕文案。</summary>
        public static string PassRewardsBack => Localized(IDPassRewardsBack, "返回簽到");

        /// <summary>
        /// If the settings table or its Setting is missing, prices are empty and the free-pass
        /// count is 0, so no caller has to null-check.
        /// </summary>
        private static long[] MakeupPrices => Singleton<SignInviteSettingTable>.Inst?.Setting?.SIGN_MAKEUP_PRICE ?? Array.Empty<long>();
        private static long MakeupFreePass => Singleton<SignInviteSettingTable>.Inst?.Setting?.SIGN_MAKEUP_FREE_PASS ?? 0;
        private static long FirstPrice(long[] prices) => prices.Length > 0 ? prices[0] : 0;
        private static int CumulativeDayOf(MonthlySignInfo info) => info?.CumulativeDay ?? DefaultCumulativeDay;
        /// <summary>
        /// A null list, an empty list or a null first entry gives 0.
        /// </summary>
        private static long FirstAmount(System.Collections.Generic.List<MonthlySignReward> rewards) =>
            rewards is { Count: > 0 } && rewards[0] != null ? rewards[0].Amount : 0;
        #endregion

        #region v8 台灣正體 fallback(Localization 查不到時顯示)

        // --- 頭部文案 ---
        public static string Eyebrow => Localized(IDEyebrow, "MONTHLY CHECK-IN");
        /// <summary>
        /// The year is converted with the invariant culture, so no digit grouping or locale digits
        /// appear in the header.
        /// </summary>
        public static string Kicker(int year) => Format(IDKicker, "CAMPUS DAYS / {0}", year.ToString(CultureInfo.InvariantCulture));
        public static string TodayTag => Localized(IDTodayTag, "今天");

        // --- 高級通行證明細 ---
        public static string PassTitle => Localized(IDPassTitle, "高級通行證");
        public static string PassOwned => Localized(IDPassOwned, "已購買");
        public static string TapToClose => Localized(IDTapToClose, "點擊空白處關閉");

        // --- 頂部本月進度 ---
        public static string MonthUnit => Localized(IDMonthUnit, "月");
        public static string Slogan => Localized(IDSlogan, "今天，也一起到校！");
        public static string SloganSub => Localized(IDSloganSub, "把每一天，蓋成值得期待的日子。");
        public static string CountHead => Localized(IDCountHead, "本月累積出席");
        public static string CountUnit => Localized(IDCountUnit, "天");

        /// <summary>「本月累積出席 N / 20 天」,N 帶色(#688F85)。</summary>
        public static string CountLine(int count, int days)
            => string.Format("{0} {1} / {2} {3}", CountHead, string.Format(EmphCount, count), days, CountUnit);

        // --- 月曆 ---
        public static string CalendarHead => Localized(IDCalendarHead, "出席月曆");
        public static string PassUnowned => Localized(IDPassUnowned, "未購買");

        // --- 格子狀態圖例 + 明細頁 ---
        public static string Missed => Localized(IDMissed, "未簽到");
        public static string MadeUp => Localized(IDMadeUp, "已補");
        /// <summary>
        /// CJK locales keep the longer made-up stamp text; other locales use the shorter made-up
        /// label.
        /// </summary>
        public static string StampMadeUpV8 => LocalizationMGR.IsCjkLocale ? StampMadeUp : MadeUp;
        public static string AlsoReached(int days) => Format(IDAlsoReached, "同步達成 {0} 天", days);
        public static string DetailSigned(int month, int day) => Format(IDDetailSigned, "{0} / {1}・已簽到", month, day);
        public static string DetailMadeUp(int month, int day) => Format(IDDetailMadeUp, "{0} / {1}・已補登", month, day);
        public static string DetailReceived => Localized(IDDetailReceived, "這一天的獎勵已經入帳。");

        // --- 補登確認/結果 ---
        public static string AskPaidV8(int price) => Format(IDAskPaidV8, "使用 {0} 鑽石，補上這一天？", price);
        public static string AskFreeV8 => Localized(IDAskFreeV8, "使用高級通行證免費補登？");
        public static string MakeupAfter(int used, int max) => Format(IDMakeupAfter, "補登後 {0} / {1} 次", used, max);
        public static string MakeupAfterFree(int used, int max, int freeLeft)
            => Format(IDMakeupAfterFree, "補登後 {0} / {1} 次・免費剩 {2} 次", used, max, freeLeft);
        public static string MakeupShortV8 => Localized(IDMakeupShortV8, "鑽石不足，無法進行補登。");
        public static string LimitUsed(int max) => Format(IDLimitUsed, "本月已使用 {0} 次補登。", max);
        /// <summary>「持有 5,000」;金額走 CapDiamond。</summary>
        public static string MakeupOwned(long owned) => string.Format(Localized(IDMakeupOwned, "持有 {0}"), WalletActor.CapDiamond(owned).ToString("N0", CultureInfo.InvariantCulture));
        public static string LimitSub => Localized(IDLimitSub, "每月 1 日會重新計算次數，接下來也一起記得回來看看吧。");
        public static string MakeupDoneV8(int month, int day, bool free, int price)
            => free
                ? Format(IDMakeupDoneFree, "{0}/{1} 補登完成・本次免費", month, day)
                : Format(IDMakeupDonePaid, "{0}/{1} 補登完成・使用 {2} 鑽石", month, day, price);

        /// <summary>點不可補格的提示;無金額佔位符。</summary>
        public static string PreCreateToast => Localized(IDPreCreateToast, "建帳前的日期不能補登。");
        public static string FutureToast => Localized(IDFutureToast, "還沒到這一天，再等一下吧。");

        // --- 節點提示 ---
        public static string LeftToCumulative(int left, long draws)
            => Format(IDLeftToCumulative, "再 {0} 天一起帶走 {1} 抽！", string.Format(EmphLeft, left), draws);
        public static string LeftToFull(long draws, int left)
            => Format(IDLeftToFull, "{0} 抽已入帳！再 {1} 天領全勤獎", draws, string.Format(EmphLeft, left));
        public static string LeftAllDone => Localized(IDLeftAllDone, "全勤達成！好禮已全部入帳");
        /// <summary>
        /// 「全勤 {0} 天」中數字後的半形空白換成 NBSP(\u00A0),避免數字與單位被拆行。
        /// </summary>
        public static string NodeFullDays(int days) => Format(IDNodeFullDays, "全勤 {0} 天", days).Replace(string.Format("{0} ", days), string.Format("{0}\u00A0", days));

        // --- 補登次數/下一次費用 ---
        /// <summary>
        /// 「本月補登 2 / 5 次」,已用次數帶色(#353535)。
        /// </summary>
        public static string MakeupUsedV8(int used, int max) => Format(IDMakeupUsed, "本月補登 {0} / {1} 次", string.Format(EmphUsed, used), max);
        /// <summary>
        /// Reuses the "下一次 {0}" key as a bare label by keeping only the text before the
        /// placeholder.
        /// </summary>
        public static string NextLabel
        {
            get
            {
                // 取 {0} 之前的文字並去尾空白。
                string label = Localized(IDNextLabel, "下一次 {0}");
                // "下一次 {0}" yields "下一次". A translation without {0} is used whole, trimmed at the
                // end.
                int index = label.IndexOf("{0}", StringComparison.Ordinal);
                return (index >= 0 ? label.Substring(0, index) : label).TrimEnd();
            }
        }
        /// <summary>
        /// Shares its key and fallback with the limit branch of MakeupInfo, so both always read the
        /// same.
        /// </summary>
        public static string MakeupRowLimit => Localized(IDMakeupInfoNextLimit, MakeupInfoNextLimitText);  // "已達上限"
        public static string PassOffV8(int freeMax) => Format(IDPassOffV8, "購買後，每月前 {0} 次補登免費", freeMax);
        public static string PassOnV8(int freeLeft, int freeMax) => Format(IDPassOnV8, "免費補登剩餘 {0} / {1} 次", freeLeft, freeMax);
        #endregion
        /// <summary>獎勵數量縮寫:"x100"、"x1.5K"、"x2M"。</summary>
        public static string AmountShort(long amount)
        {
            // Thresholds are checked from largest down. Because Trim truncates, 1_500 gives
            // "x1.5K", 1_999_999 gives "x1.9M" (not 2M), and 999 gives "x999".
            if (amount >= 1_000_000) return "x" + Trim(amount / 1_000_000d) + "M";
            if (amount >= 1_000) return "x" + Trim(amount / 1_000d) + "K";
            return "x" + amount;
        }
        /// <summary>向下截斷到 1 位小數、去尾零:1.1→"1.1"、1.234→"1.2"。</summary>
        private static string Trim(double value)
            => (Math.Floor(value * 10) / 10).ToString("0.#", CultureInfo.InvariantCulture);

        #region 明細純判斷

        /// <summary>
        /// 格子狀態。已簽、補登、今天、未來、建帳前、不可補登與可補登皆由此單一函式決定。
        /// </summary>
        public static MonthlySignCellState CellState(MonthlySignInfo info, int day)
        {
            // Order matters here. A recorded sign beats every date rule, so a signed today shows
            // Signed, not Today. Next come today, future and pre-creation. Only a past, unsigned
            // day on or after CreateDay reaches the quota check, where a used-up quota or a
            // negative next price locks it. Example with Today 15 and CreateDay 5: unsigned day 3
            // is PreCreate; unsigned day 10 with MakeupUsed 5 of MakeupMax 5 is MakeupLocked.
            int type = info.SignedType(day);
            if (type == SignTypeLogin) return MonthlySignCellState.Signed;
            if (type == SignTypeMakeupFree || type == SignTypeMakeupPaid) return MonthlySignCellState.MadeUp;

            if (day == info.Today) return MonthlySignCellState.Today;
            if (day > info.Today) return MonthlySignCellState.Future;
            if (day < info.CreateDay) return MonthlySignCellState.PreCreate;
            if (info.MakeupUsed >= info.MakeupMax || info.NextMakeupPrice < 0) return MonthlySignCellState.MakeupLocked;
            return MonthlySignCellState.CanMakeup;
        }

        /// <summary>
        /// 本次簽到是否會觸發累積獎勵或全勤獎勵(尚未領取且含本次達標)。
        /// </summary>
        public static void WillTrigger(MonthlySignInfo info, out bool cumulative, out bool full)
        {
            // Counts the sign-in that is about to happen. With Count 19 and CumulativeDay 20,
            // newCount is 20, so cumulative is set unless already claimed. full compares against
            // info.Days the same way, and both can be true at once.
            int newCount = info.Count + 1;  // 含本次簽到
            cumulative = !info.CumulativeGot && !(newCount < info.CumulativeDay);
            full = !info.FullGot && !(newCount < info.Days);
        }

        /// <summary>
        /// 依後端 errMsg 字串判斷簽到/補登失敗的原因。
        /// </summary>
        public static MonthlySignRecordError ClassifyError(int e, string errString)
        {
            // Only a zero code with no message counts as success. A nonzero code with an empty
            // message ends up as Other, and a zero code with a message is still classified.
            if (e == 0 && string.IsNullOrEmpty(errString))
            {
                return MonthlySignRecordError.None;
            }

            // A null message becomes empty, so the checks below never see null. Checks run in
            // order, so a message containing both the limit and the disabled text reports
            // MakeupLimit.
            string s = errString ?? string.Empty;
            if (s.Contains(ErrMakeupLimit))
            {
                return MonthlySignRecordError.MakeupLimit;
            }

            if (s.Contains(ErrDisabled))
            {
                return MonthlySignRecordError.Disabled;
            }

            if (s.StartsWith(ErrTransfer))
            {
                return MonthlySignRecordError.BalanceNotEnough;
            }

            return MonthlySignRecordError.Other;
        }

        /// <summary>
        /// 月曆首格星期欄位(0=日),與 DayOfWeek 同。
        /// </summary>
        public static int FirstWeekDay(int year, int month)
        {
            // An invalid year or month returns column 0 (Sunday) rather than reaching the DateTime
            // constructor.
            if (year <= 0 || month < 1 || month > 12) return 0;
            return (int)new DateTime(year, month, 1).DayOfWeek;
        }
        #endregion

        #region 說明書版面

        /// <summary>標題分隔冒號:CJK 用全形,其他語系用 ": "。</summary>
        public static string TitleSeparator => LocalizationMGR.IsCjkLocale ? "：" : ": ";
        #endregion

        #region 格式化
        /// <summary>數量顯示:千分位(「x1,000」/「x10,000」;<1000 維持原樣)。</summary>
        public static string AmountText(long amount) => "x" + (amount >= 1000 ? amount.ToString("N0", CultureInfo.InvariantCulture) : amount.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// An empty key, a missing LocalizationMGR instance or an empty lookup result all return
        /// the fallback. This way every getter still shows text before localization is ready or
        /// when a key is absent.
        /// </summary>
        private static string Localized(string messageID, string fallback)
        {
            if (string.IsNullOrEmpty(messageID))
            {
                return fallback;
            }

            LocalizationMGR localized = MonoSingleton<LocalizationMGR>.Inst;
            string text = localized != null ? localized.GetLocalizedString(messageID) : null;
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        /// <summary>
        /// Every parameterized getter goes through here: the localized pattern is looked up first,
        /// then SafeFormat formats it with the args.
        /// </summary>
        private static string Format(string messageID, string fallback, params object[] args)
        {
            return SafeFormat(Localized(messageID, fallback), fallback, args);
        }

        private static string SafeFormat(string format, string fallback, params object[] args)
        {
            try
            {
                // A translation with a malformed or out-of-range placeholder throws
                // FormatException here. The catch retries with the built-in pattern and the same
                // args, so the screen shows the fallback wording instead of nothing.
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // 翻譯文案佔位符壞掉時不讓文案失蹤:回退台灣正體 fallback。
                return string.Format(fallback, args);
            }
        }
        #endregion
    }
}
