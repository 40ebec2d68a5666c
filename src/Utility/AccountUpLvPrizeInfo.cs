using System;
using System.Collections.Generic;
using System.Linq;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Level-up reward list from the server, plus a client-side set of just-claimed levels whose
    /// red dot stays hidden until the server marks them redeemed.
    /// </summary>
    [Serializable]
    public class AccountUpLvPrizeInfo
    {
        /// <summary>
        /// 背景 redpoint 刷新 source tag。s == RedPointSource 時不要關 Waiting 畫面。
        /// </summary>
        public const string RedPointSource = "redpoint";

        /// <summary>
        /// 領獎完成後的 Client 主動 refresh source tag。s == RefreshSource 時同樣不關 Waiting。
        /// </summary>
        public const string RefreshSource = "refresh";

        public int e = 0;
        public string s;
        public int MaxScore = 0;
        public int CurScore = 0;
        public List<AccountUpLvPrize> List;
        public string ErrString = "";

        /// <summary>
        /// Client 剛簽收的 Lv set。server 尚未反映 IsRedeem=true 前, 紅點判定略過這些 Lv。
        /// </summary>
        private static readonly HashSet<int> _justRedeemedLvs = new HashSet<int>();

        /// <summary>把簽收 Lv 記入抑制集</summary>
        public static void MarkJustRedeemed(IEnumerable<int> lvs)
        {
            if (lvs == null) return;
            // Adding a level that is already in the set changes nothing.
            foreach (var lv in lvs) _justRedeemedLvs.Add(lv);
        }

        /// <summary>
        /// 把 List 中 IsRedeem=true 的簽收 Lv 從抑制集移除, 讓該筆狀態以 server 返回為準。
        /// </summary>
        public void ReconcileJustRedeemed()
        {
            // A response with no list leaves the set as it is. Levels the server has not yet
            // redeemed stay suppressed.
            if (List == null || _justRedeemedLvs.Count == 0) return;
            foreach (var p in List)
            {
                if (p != null && p.IsRedeem)
                    _justRedeemedLvs.Remove(p.Lv);
            }
        }

        /// <summary>清空抑制集, 避免跨帳號 stale lv 被抑制</summary>
        public static void ClearJustRedeemed()
        {
            _justRedeemedLvs.Clear();
        }

        /// <summary>
        /// 帳號等級全域紅點判定:
        ///   - skip 已簽收 / 剛簽收的 Lv (抑制集)
        ///   - skip 空白 prize row (無真實獎品可領)
        ///   - 進度檢查: MaxScore >= ScoreSum(by Lv)
        /// </summary>
        public bool HasClaimableReward()
        {
            if (List == null) return false;
            // With no table, every level's threshold becomes int.MaxValue, so no red dot is shown.
            var parses = Singleton<AccountUpLvTable>.Inst != null
                ? Singleton<AccountUpLvTable>.Inst.AccountUpLvParses
                : null;
            foreach (var prize in List)
            {
                if (prize == null) continue;
                if (prize.IsRedeem) continue;
                if (_justRedeemedLvs.Contains(prize.Lv)) continue;
                if (!HasAnyValidPrize(prize)) continue;

                int scoreSum = GetScoreSumByLv(parses, prize.Lv);
                // Example: MaxScore 1200 against a SCORE_SUM of 1000 shows a red dot; MaxScore 900
                // does not.
                if (MaxScore >= scoreSum) return true;
            }
            return false;
        }

        /// <summary>PrizeIDs 中至少 1 項 > 0, 才視為有真實獎品</summary>
        private static bool HasAnyValidPrize(AccountUpLvPrize prize)
        {
            if (prize.PrizeIDs == null) return false;
            for (int i = 0; i < prize.PrizeIDs.Count; i++)
            {
                // A row made only of zeros, such as [0, 0], counts as having no prize.
                if (prize.PrizeIDs[i] > 0) return true;
            }
            return false;
        }

        private static int GetScoreSumByLv(List<AccountUpLvParse> parses, int lv)
        {
            // MaxScore can only reach int.MaxValue at int.MaxValue itself, so a missing table or
            // level effectively hides the dot.
            if (parses == null) return int.MaxValue;
            foreach (var p in parses)
            {
                // The first row that matches the level wins.
                if (p.Setting.SCORE_LV == lv)
                    return p.Setting.SCORE_SUM;
            }
            return int.MaxValue; // table 查不到該 Lv → 保守不顯示紅點
        }
    }

    [Serializable]
    public class AccountUpLvPrize
    {
        public int Lv = 0;
        public List<int> PrizeIDs;
        public bool IsRedeem = false;
    }
}
