/*
 * Holds one process-wide flag for the reports tab badge. Mark sets it, Clear resets it, and
 * readers poll HasNew; the flag is only in memory and starts false.
 */
namespace Lobby
{
    /// <summary>
    /// 社團頁簽「戰報」紅點狀態。
    /// 有新對戰結算時標記；打開戰報頁簽後立即清除。
    /// </summary>
    public static class SocietiesReportRedDot
    {
        /// <summary>是否有新對戰結算尚未查看</summary>
        public static bool HasNew { get; private set; } = false;

        /// <summary>新對戰結算到達：標記有新戰報</summary>
        public static void Mark()
        {
            HasNew = true;
        }

        /// <summary>打開戰報頁簽時清除</summary>
        public static void Clear()
        {
            HasNew = false;
        }
    }
}
