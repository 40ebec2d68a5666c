/*
 * Holds the constants and text builders for the boss battle result screen. Each text comes from
 * SocietiesBossDefine.Msg with a LocalTable key and a built-in fallback string. The builders
 * combine these into the rank title, the week result title and subtitle, the ticket or diamond
 * suffix, and a damage-rate line with an optional rewards list taken from
 * SocietiesAwardInfo.Label. Damage rates are integers on a 10000 base.
 */
using System.Collections.Generic;
using Utility.Singleton;
using Utility.Localization;
using Utility.UI;
using UnityEngine;

namespace Lobby
{

    // ==================== 共用文案輔助 ====================
    /// <summary>戰鬥流程共用的結算文案</summary>
    public static class SocietiesBossBattleDefine
    {
        public const int RankFloor = 1;
        public const int RankKill = 4;
        /// <summary>
        /// Damage rates are integers where 10000 means 100%.
        /// </summary>
        public const int RateBase = 10000;
        // 結束理由
        public const int EndPlayerDown = 1;   // 全員體力歸零
        public const int EndBossKilled = 2;   // 擊破
        public const int EndTimeUp = 3;       // 時間到
        /// <summary>
        /// usedType values handled by UsedTypeText.
        /// </summary>
        public const int UsedPeriod = 1;
        public const int UsedCompensate = 2;
        public const int UsedDiamondType = 3;
        public const int PayAuto = 0;
        public const int PayDiamond = 1;
        // 結算文案 LocalTable key
        private const int MsgWeekTitleDone = 31142;
        private const int MsgWeekCounted = 31143;
        private const int MsgEffectZero = 31144;
        private const int MsgDetailRateFormat = 31145;
        private const int MsgDetailAwardFormat = 31146;

        private const string TxtUsedOne = " ×1";
        private const string TxtWeekTitleDone = "挑戰完成";       // fallback：沒載到 LocalTable 才用
        private const string TxtWeekCounted = "已計入排行與里程碑";
        private const string TxtWeekUsedFormat = "・{0}";
        private const string TxtEffectZero = "本階已被其他社員擊破，本場傷害仍計入排行與里程碑";
        private const string TxtTodayRank = "今日評級";
        private const string TxtJoinSpace = " ";
        private const string TxtJoinDot = "・";
        private const string DetailRateFormat = "造成傷害 {0}";
        private const string DetailAwardFormat = "獲得 {0}";
        /// <summary>傷害比例：10000 基底；2816 → "28.2%"</summary>
        public static string RateText(int damageRate)
        {
            // Zero or negative rates print "0%".
            if (damageRate <= 0) return "0%";

            // 2816 * 100 / 10000 = 28.16, which formats as "28.2%"; 10000 gives "100%". Invariant
            // culture keeps the decimal point a dot.
            return (damageRate * 100f / RateBase).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>今日評級標題（"今日評級 C"，評級名取不到時用 C）</summary>
        public static string ResultTitle(int rank)
        {
            var name = SocietiesBossDefine.RankName(rank);
            // The grade falls back to "C" when RankName returns nothing.
            if (string.IsNullOrEmpty(name)) name = "C";

            return SocietiesBossDefine.Msg(31003, TxtTodayRank) + TxtJoinSpace + name;
        }

        /// <summary>結算主標（挑戰完成）</summary>
        public static string WeekResultTitle(int endReason)
        {
            return SocietiesBossDefine.Msg(MsgWeekTitleDone, TxtWeekTitleDone);
        }

        /// <summary>
        /// 結算副標：傷害總計 ・ 已計入排行與里程碑 [・使用門票/鑽石]
        /// </summary>
        public static string WeekResultDetail(long rankDamage, int usedType, long usedDiamond)
        {
            // Builds "<total damage label> <damage>・<counted text>".
            var text = SocietiesBossDefine.TotalDamageName() + TxtJoinSpace + SocietiesBossDefine.DamageText(rankDamage)
                + TxtJoinDot + SocietiesBossDefine.Msg(MsgWeekCounted, TxtWeekCounted);

            var usedText = UsedTypeText(usedType, usedDiamond);
            // The suffix is appended only when UsedTypeText returns text; the format adds a
            // leading "・".
            if (!string.IsNullOrEmpty(usedText))
                text += string.Format(TxtWeekUsedFormat, usedText);

            return text;
        }

        /// <summary>
        /// 結算副標後綴：1/2 = 門票名稱 ×1；3 = 鑽石數量；其他回空字串
        /// </summary>
        public static string UsedTypeText(int usedType, long usedDiamond)
        {
            // usedDiamond is read only for type 3; any other value gives an empty string.
            switch (usedType)
            {
                case UsedPeriod: return SocietiesBossDefine.TicketFreeName() + TxtUsedOne;
                case UsedCompensate: return SocietiesBossDefine.TicketCompensateName() + TxtUsedOne;
                case UsedDiamondType: return SocietiesBossDefine.DiamondCountText(usedDiamond);
            }
            return string.Empty;
        }

        /// <summary>
        /// 結算明細列：造成傷害 28.1%（・獲得 獎勵列表）
        /// </summary>
        public static string ResultDetail(int damageRate, List<SocietiesAwardInfo> awards)
        {
            var awardText = SocietiesAwardInfo.Label(awards);
            // The localized format must contain {0} for the rate.
            var text = string.Format(SocietiesBossDefine.Msg(MsgDetailRateFormat, DetailRateFormat), RateText(damageRate));

            // Example: rate 2816 with one prize gives "造成傷害 28.2%・獲得 <name> ×<amount>"; with no
            // prizes, the part after the dot is dropped.
            return string.IsNullOrEmpty(awardText)
                ? text
                : text + TxtJoinDot + string.Format(SocietiesBossDefine.Msg(MsgDetailAwardFormat, DetailAwardFormat), awardText);
        }

        /// <summary>沒有有效傷害也沒擊破 → 輔助提示</summary>
        public static string EffectZeroHint(long effectDamage, bool killed)
        {
            // The hint appears only when there is no effective damage and the boss was not killed.
            return (effectDamage > 0 || killed) ? string.Empty : SocietiesBossDefine.Msg(MsgEffectZero, TxtEffectZero);
        }
    }
}
