/*
 * Result objects that an IThemeMiniGameService fills and hands to callbacks: a start reply with
 * the issued id, and a settle reply with star changes, per-step coin grants and outcome flags.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 開局回應。
    /// </summary>
    public class ThemeMiniGameStartReply
    {
        public bool Ok;

        // 這關第幾次開局
        public int Attempt;

        // 開局編號（結算時帶回來核對）
        public string StartId = string.Empty;

        /// <summary>
        /// Stays empty on success; the fake service sets it only on the paths where Ok stays false.
        /// </summary>
        public string Error = string.Empty;
    }

    /// <summary>
    /// 一次領取的幣數＋給什麼原因領。
    /// </summary>
    public class ThemeMiniGameCoinGrant
    {
        public ThemeMiniGameCoinStep Step;

        public int Coin;
    }

    /// <summary>
    /// 結算回應。
    /// </summary>
    public class ThemeMiniGameSettleReply
    {
        public bool Ok;

        public int PrevStars;

        public int BestStars;

        // 本次新增星數的領獎明細
        public readonly List<ThemeMiniGameCoinGrant> Grants = new List<ThemeMiniGameCoinGrant>();

        public string Error = string.Empty;

        // 同一次共發了幾顆
        public int TotalCoin
        {
            // Summed from Grants on every read, so it follows later additions; it is 0 when there
            // are no grants.
            get
            {
                int total = 0;
                for (int i = 0; i < Grants.Count; i++)
                {
                    total += Grants[i].Coin;
                }
                return total;
            }
        }

        // 活動已過結束日：成績照常保留，但獎勵一概不發
        public bool EventEnded;

        public bool ClaimFailed;

        // 遊玩秒數不到最低標準 > 成績和幣都不算
        public bool TooShort;
    }
}
