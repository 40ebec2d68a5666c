/*
 * Handle returns at once in every case. An abnormal result either shows an OK box right away or
 * starts an unawaited wait that shows the box only if no result summary is on screen and the
 * cached result is still the same object.
 */
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Lobby;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 依後端回傳的隊戰結果狀態（ClubRaceGroupResult.Outcome）決定如何收尾：
    /// 非異常結果不處理；狀態 4 或戰鬥尚未開始時直接跳提示窗；
    /// 其餘情況先等待結果頁，逾時仍未顯示結果頁才跳提示窗。
    /// </summary>
    public static class ClubRaceGroupResultRouter
    {
        /// <summary>等待結果頁出現的毫秒數，逾時未出現則改跳提示窗。</summary>
        private const int WaitResultPageMs = 8000;

        public static void Handle(ClubRaceGroupResult result)
        {
            if (result == null) return;
            if (!ClubRaceGroupOutcome.IsAbnormal(result.Outcome)) return;
            // Outcome 4 also leaves out the match, contribution and rank lines in ShowTip.
            if (result.Outcome == 4 ||
                !Singleton<CacheData>.Inst.ClubRaceGroupBattleStarted)
            {
                ShowTip(result);
                return;
            }

            WaitResultPageAsync(result).Forget();
        }

        private static async UniTaskVoid WaitResultPageAsync(ClubRaceGroupResult result)
        {
            await UniTask.Delay(WaitResultPageMs, false, PlayerLoopTiming.Update);

            // 結果頁已在顯示 → 不再跳提示窗。
            if (ClubRaceGroupResultSummary.ShowingCount > 0) return;
            // 快取中的結果已被替換時不再提示。
            if (Singleton<CacheData>.Inst.ClubRaceGroupResult != result) return;

            ShowTip(result);
        }

        private static void ShowTip(ClubRaceGroupResult result)
        {
            // Lines are built in order: the outcome note, the optional refund note, three stat
            // lines unless the outcome is 4, and then the medals when any were added.
            var lines = new List<string> { ClubRaceGroupResultSummary.OutcomeNote(result.Outcome) };
            if (ClubRaceGroupResultSummary.ShowRefundedNote(result))
            {
                lines.Add(SocietiesRaceGroupDefine.ResultRunRefunded.Get());
            }

            if (result.Outcome != 4)
            {
                lines.Add($"{SocietiesRaceGroupDefine.ResultMatchM.Get()} {SocietiesRaceGroupDefine.Meters(result.MatchM, true)}");
                lines.Add($"{SocietiesRaceGroupDefine.ResultContrib.Get()} {SocietiesRaceGroupDefine.Meters(result.ContribDelta, true)}");
                lines.Add($"{SocietiesRaceGroupDefine.ResultClubRank.Get()} {ClubRaceGroupResultSummary.RankText(result.ClubRankAfter)}");
            }

            if (result.MedalAdd > 0)
            {
                // Formatted as N0 with the invariant culture, so 1234 medals show as "×1,234".
                lines.Add($"{SocietiesRaceGroupDefine.ResultMedal.Get()} ×{result.MedalAdd.ToString("N0", CultureInfo.InvariantCulture)}");
            }

            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowOKWindowResult("", string.Join("\n", lines), false).Forget();
        }
    }
}
