/*
 * Turns a finished two-player round into an explanation string, and flags rounds and whole matches
 * of passive play. GetByPlayers finds the winner and loser by ResultType and explains the win only
 * when their HP is equal. It tries the attack tie-break first, then attack plus defence.
 * IsNegativeBattleMatch runs IsNegativeBattleRound on every round that holds a tied player, Apply
 * writes any of these strings into a Text, and Msg supplies localized text with a built-in
 * fallback.
 */
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR
{
    /// <summary>
    /// 單回合結算「靠近數值」判斷：HP 相同比 TotalDmgAtk，TotalDmgAtk 相同再比 TotalDmgAtk＋TotalDefAtk。
    /// 僅在一方勝（ResultType = 1）、一方敗（ResultType = 0）時做比較。
    /// </summary>
    public static class ResultVerdict
    {
        const int ResultTypeLose = 0;
        const int ResultTypeWin = 1;
        const int ResultTypeTie = 2;
        const string VerdictBgName = "img_ResultVerdictBG";

        /// <summary>
        /// 取得勝負判定說明文字；條件不成立時回空字串。
        /// </summary>
        public static string GetByPlayers(int resultMode, List<Player> players)
        {
            // Mode 2 is the same value TableResultComment uses for a give-up result, so no verdict
            // is explained for it.
            if (resultMode == 2) return string.Empty;
            if (players == null || players.Count != 2) return string.Empty;
            Player winner = players.Find(p => p != null && p.ResultType == ResultTypeWin);
            Player loser = players.Find(p => p != null && p.ResultType == ResultTypeLose);
            if (winner == null || loser == null) return string.Empty;
            // Approximately tolerates float rounding, so 100 and 100.00001 count as equal HP; with
            // unequal HP no text is returned.
            if (!UnityEngine.Mathf.Approximately(winner.HP, loser.HP)) return string.Empty;

            if (winner.StatisticsTotalDmgAtkValue > loser.StatisticsTotalDmgAtkValue)
                return Msg(8487, "雙方血量相同，總攻擊較高者獲勝");

            // Reached only when the winner's attack is not higher. Example: both have 300 attack
            // and defence is 200 against 100, so 500 beats 400 and message 8488 is returned; every
            // other case gives an empty string.
            if (winner.StatisticsTotalDmgAtkValue == loser.StatisticsTotalDmgAtkValue
                && AtkPlusDef(winner) > AtkPlusDef(loser))
                return Msg(8488, "雙方血量與總攻擊相同，總抵禦較高者獲勝");

            return string.Empty;
        }

        /// <summary>消極戰鬥的判定說明文字。</summary>
        public static string GetNegativeBattle()
        {
            return Msg(8489, "判定消極戰鬥，雙方都扣分");
        }

        /// <summary>
        /// 本回合是否判為消極戰鬥：雙方皆和、TotalDmgAtkValue 與 TotalDefAtkValue 合計皆為 0。
        /// </summary>
        public static bool IsNegativeBattleRound(int resultMode, List<Player> players)
        {
            if (resultMode == 2) return false;
            if (players == null || players.Count != 2) return false;
            foreach (Player p in players)
            {
                if (p == null || p.ResultType != ResultTypeTie) return false;
                if (AtkPlusDef(p) != 0L) return false;
            }
            return true;
        }

        /// <summary>
        /// 整盤是否都是消極戰鬥：有和局的回合必須全為消極戰鬥，且至少有一回合；無和局回合時不成立。
        /// </summary>
        public static bool IsNegativeBattleMatch(List<TableResultInfo> rounds)
        {
            if (rounds == null) return false;
            bool hasNegative = false;
            foreach (TableResultInfo r in rounds)
            {
                if (r?.Players == null) continue;
                if (r.Players.Exists(p => p != null && p.ResultType == ResultTypeTie))
                {
                    hasNegative = true;
                    // One tied round that isn't passive makes the whole match non-passive.
                    if (!IsNegativeBattleRound(r.ResultMode, r.Players)) return false;
                }
            }
            return hasNegative;
        }

        static long AtkPlusDef(Player player)
        {
            // Both values are widened before adding, so two large int totals can't overflow the
            // sum.
            return (long)player.StatisticsTotalDmgAtkValue + (long)player.StatisticsTotalDefAtkValue;
        }

        /// <summary>套到 UI Text，空字串時隱藏（含背景物件）。</summary>
        public static void Apply(UnityEngine.UI.Text target, string verdict)
        {
            if (target == null) return;
            bool show = !string.IsNullOrEmpty(verdict);
            target.text = verdict;
            target.gameObject.SetActive(show);
            UnityEngine.Transform parent = target.transform.parent;
            if (parent != null && parent.name == VerdictBgName)
                parent.gameObject.SetActive(show);
        }

        static string Msg(int msgID, string fallback)
        {
            string text = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(msgID.ToString());
            if (!string.IsNullOrEmpty(text)) return text;
            return fallback;
        }
    }
}
