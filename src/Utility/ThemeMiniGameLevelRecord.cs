using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 玩家在某個活動其中一關的進度。
    /// </summary>
    public class ThemeMiniGameLevelRecord
    {
        // 這關最好的星數（0~3）
        public int BestStars;

        // 已經進去玩幾次
        public int Attempts;

        // 進這關至少玩過一次 > 不秀今日新關卡的紅點
        public bool Played;

        // 上一關沒過 > 這關要顯示「請先通過前一關」
        public bool NeedPrev;
    }
}
