/*
 * Turns pool start and end timestamps in milliseconds into a tip state, a remaining time, a
 * change-detection token and localized countdown text. The current time comes from the
 * ServerTimeStamp service when it is registered and from the device's UTC clock otherwise, so
 * every remaining-time value here depends on NowMs. Throughout, less than one second left counts
 * as ended.
 */
using System;
using DG.Tweening;
using Public.Tools;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility {
    public static class GachaTimeFormatter {
        const string KeyRemainTitle="44";
        const string KeyDays="118";
        const string KeyHours="119";
        const string KeyMinutes="120";
        const string KeySeconds="121";
        const string KeyEmpty="-1";
        // 卡池提示類型的標題字串
        const string KeyTipUpcoming="8388";
        const string KeyTipEnding="8389";
        // 臨近期（ending）判定：剩餘 ≤ 24 小時
        const double TipEndingThresholdHours=24.0;
        const long SecondsPerHour=3600;
        const long SecondsPerDay=86400;

        /// <summary>
        /// Token for an ended countdown; every other token returned is positive.
        /// </summary>
        public const long TokenOver=-1;

        public enum PoolTipState {
            None=0,
            Upcoming=1,
            Ending=2
        }

        /// <summary>
        /// 依池子活動窗 (StartTime, EndTime) 與當下伺服器時間判定提示狀態。
        /// - None: 進行中且非臨近期（一般倒數）／活動已結束。
        /// - Upcoming: 伺服器時間 &lt; StartTime（下一檔待開放）。
        /// - Ending: 進行中且剩餘 ≤ 24h（臨近期）。
        /// </summary>
        public static PoolTipState GetTipState (long startTimeMs, long endTimeMs) {
            long now=NowMs ();
            // A start time of 0 or less means there is no start constraint.
            if (startTimeMs>0 && startTimeMs>now) {
                return PoolTipState.Upcoming;
            }
            if (endTimeMs>0) {
                var remain=TimeSpan.FromMilliseconds (endTimeMs-now);
                // Ending needs at least one second and at most 24 hours left: 5 h gives Ending,
                // while 30 h or a past end gives None.
                if (remain.TotalSeconds>=1 && remain.TotalHours<=TipEndingThresholdHours) {
                    return PoolTipState.Ending;
                }
            }
            return PoolTipState.None;
        }

        /// <summary>依提示狀態回傳倒數目標：upcoming 用 StartTime（距開始），其餘用 EndTime（距結束）。</summary>
        public static long GetCountdownTargetMs (PoolTipState state, long startTimeMs, long endTimeMs) {
            return state==PoolTipState.Upcoming ? startTimeMs : endTimeMs;
        }

        // 伺服器時間；取不到時 fallback 裝置時鐘 UTC。
        static long NowMs () {
            ServerTimeStamp timeStamp;
            if (GeneralServiceLocator.Inst.TryGetService (out timeStamp)) {
                return timeStamp.GetTimeStamp ();
            }
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ();
        }

        public static TimeSpan GetRemain (long endTimeMs) {
            // A non-positive end time yields zero; after the end time passes, the span is
            // negative.
            if (endTimeMs<=0) {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromMilliseconds (endTimeMs-NowMs ());
        }

        /// <summary>
        /// 輪詢比對用 token：顯示相同的倒數回傳同一個 token。
        /// - 1 小時以下：剩餘秒數
        /// - 1 小時–24 小時：3600 + 小時數
        /// - 24 小時以上：86400 + 天數
        /// - 已結束：-1
        /// </summary>
        public static long GetDisplayToken (TimeSpan remain) {
            // Examples: 3570 s gives 3570, 19800 s (5 h 30 m) gives 3605, and 266400 s (3 d 2 h)
            // gives 86403. The ranges 1–3599, 3601–3623 and 86401 upward do not overlap, so equal
            // tokens mean equal text.
            long sec=(long)remain.TotalSeconds;
            if (sec<1) {
                return TokenOver;
            }
            if (sec<SecondsPerHour) {
                return sec;
            }
            if (sec<SecondsPerDay) {
                return SecondsPerHour+sec/SecondsPerHour;
            }
            return SecondsPerDay+sec/SecondsPerDay;
        }

        /// <summary>依剩餘時間與提示狀態產生倒數文字；已結束時回傳 KeyEmpty 對應的字串。</summary>
        public static string BuildRemainText (TimeSpan remain, PoolTipState state) {
            if (remain.TotalSeconds<1) {
                return LocalizationMGR.Inst.GetLocalizedString (KeyEmpty);
            }
            string title=LocalizationMGR.Inst.GetLocalizedString (GetTitleKey (state));
            // An empty state-specific title falls back to the generic remaining-time title.
            if (string.IsNullOrEmpty (title)) {
                title=LocalizationMGR.Inst.GetLocalizedString (KeyRemainTitle);
            }
            // From one hour up, only the largest unit is shown: 1 d 5 h shows days only and 2 h 45
            // m shows hours only. Below an hour, minutes and seconds are shown, e.g. 3 m 7 s, or
            // just seconds when minutes are zero.
            if (remain.Days>0) {
                return string.Format ("{0} {1}{2}",
                    title,
                    remain.Days,
                    LocalizationMGR.Inst.GetLocalizedString (KeyDays)
                );
            }
            if (remain.Hours>0) {
                return string.Format ("{0} {1}{2}",
                    title,
                    remain.Hours,
                    LocalizationMGR.Inst.GetLocalizedString (KeyHours)
                );
            }
            var time=string.Format ("{0}{1}",
                remain.Seconds,
                LocalizationMGR.Inst.GetLocalizedString (KeySeconds)
            );
            if (remain.Minutes>0) {
                return string.Format ("{0} {1}{2} {3}",
                    title,
                    remain.Minutes,
                    LocalizationMGR.Inst.GetLocalizedString (KeyMinutes),
                    time
                );
            }
            return title+" "+time;
        }

        // None 使用 KeyRemainTitle；其餘依提示狀態選擇標題 key
        static string GetTitleKey (PoolTipState state) {
            switch (state) {
                case PoolTipState.Upcoming:
                    return KeyTipUpcoming;
                case PoolTipState.Ending:
                    return KeyTipEnding;
                default:
                    return KeyRemainTitle;
            }
        }

        // 不帶 state 時以 None 處理
        public static string BuildRemainText (long endTimeMs) {
            return BuildRemainText (GetRemain (endTimeMs), PoolTipState.None);
        }
    }
}
