/*
 * Maps matchmaking and room-entry error codes to player-facing text in three languages. Codes
 * listed in Specific resolve through their sheet key and inline texts; any other code gets a
 * generic sentence with the code inserted. HasSpecific lets callers tell the two cases apart
 * without building any text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 配對/進房錯誤碼 → 玩家看得懂的原因文字。
    ///
    /// 只收「玩家動作會直接踩到」的錯誤碼；回應封包裡的 msg 不會被採用。
    /// 沒命中的碼走通用句（<see cref="KeyGeneric"/>，「發生錯誤，請稍後再試」並帶錯誤碼），讓玩家知道可以等。
    /// </summary>
    public static class MatchErrorText
    {
        /// <summary>
        /// Sheet key of the generic sentence; its texts carry a {0} placeholder that Get fills with
        /// the error code.
        /// </summary>
        private const string KeyGeneric = "7246";

        /// <summary>
        /// 碼 → (Sheet key, 繁中, 簡中, 英文) 文案。文案全在此集中維護。
        /// </summary>
        private static readonly Dictionary<int, (string sheetKey, string zh, string sc, string en)> Specific = new()
        {
            [-1] = ("7235", "配對失敗，請稍後再試", "配对失败，请稍后再试", "Matchmaking failed. Please try again later."),
            // 模式暫停開放
            [313] = ("7239", "此玩法目前暫停開放，請稍後再試。", "此玩法目前暂停开放，请稍后再试。", "This mode is currently unavailable. Please try again later."),
            [314] = ("7239", "此玩法目前暫停開放，請稍後再試。", "此玩法目前暂停开放，请稍后再试。", "This mode is currently unavailable. Please try again later."),
            [400206] = ("7241", "賽季尚未開始，請稍後再來。", "赛季尚未开始，请稍后再来。", "The season has not started yet. Please come back later."),
            [400134] = ("7242", "今日的鎮壓實驗體已更換，請重新選擇。", "今日的镇压实验体已更换，请重新选择。", "Today's boss has changed. Please select again."),
            [420510] = ("7243", "討伐挑戰券不足。", "讨伐挑战券不足。", "Not enough challenge tickets."),
            [400131] = ("7244", "尚未達成此章節的解鎖條件。", "尚未达成此章节的解锁条件。", "Unlock requirements for this chapter have not been met."),
            [400111] = ("7245", "隊伍中的學員或技能有變動，請重新設定後再出戰。", "队伍中的学员或技能有变动，请重新设定后再出战。", "Your students or skills have changed. Please set up your team again."),
            [400113] = ("7245", "隊伍中的學員或技能有變動，請重新設定後再出戰。", "队伍中的学员或技能有变动，请重新设定后再出战。", "Your students or skills have changed. Please set up your team again."),
            [400129] = ("7245", "隊伍中的學員或技能有變動，請重新設定後再出戰。", "队伍中的学员或技能有变动，请重新设定后再出战。", "Your students or skills have changed. Please set up your team again."),
            [400130] = ("532", "需通關前置關卡才能解鎖此章節", "需通关前置关卡才能解锁此章节", "Clear the previous stage to unlock this chapter."),
            [400135] = ("714", "今日次數已用完", "今日次数已用完", "No attempts left today."),
            [420805] = ("31050", "派遣中，無法出戰", "派遣中，无法出战", "Dispatched. Cannot battle."),
            [420511] = ("31124", "本週鑽石追加次數已用完", "本周钻石追加次数已用完", "No diamond attempts left this week."),
            [420104] = ("644", "鑽石不足", "钻石不足", "Not enough diamonds."),
            [221] = ("41164", "社員限定，請先加入社團", "社员限定，请先加入社团", "Members only. Please join a club first."),
        };

        /// <summary>此錯誤碼是否有專屬（非通用）文案。</summary>
        public static bool HasSpecific(int e) => Specific.ContainsKey(e);

        /// <summary>此錯誤碼的顯示文字；沒有專屬文案就走帶錯誤碼的通用句。套用目前語系。</summary>
        public static string Get(int e)
        {
            // Several codes share one sheet key and text; for example 313 and 314 both resolve to
            // "7239" and show the same message. Code -1 is the same value as
            // MatchRetry.ErrorCodeGiveUp.
            if (Specific.TryGetValue(e, out var text))
                return FallbackText.Get(text.sheetKey, text.zh, text.sc, text.en);
            // The arguments are the sheet key followed by the traditional Chinese, simplified
            // Chinese and English texts, the same order as the Specific tuples.
            var generic = FallbackText.Get(KeyGeneric, "發生錯誤，請稍後再試。（錯誤代碼：{0}）", "发生错误，请稍后再试。（错误代码：{0}）", "An error occurred. Please try again later. (Error code: {0})");
            // For code 500 the English template becomes "An error occurred. Please try again
            // later. (Error code: 500)".
            try { return string.Format(generic, e); }   // generic 內的 {0} 填錯誤碼
            catch (FormatException) { return generic; }  // 格式字串若被翻譯破壞，退回不帶碼的原文
        }
    }
}
