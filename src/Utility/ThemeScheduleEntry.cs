/*
 * One entry-schedule row: a season event, its state, a day count and a red-dot flag.
 */
namespace Utility
{
    /// <summary>
    /// 入口排程的一筆資料。
    /// </summary>
    public class ThemeScheduleEntry
    {
        public SeasonEventClass Event;
        public ThemeScheduleState State;
        public int Days;
        public bool HasRedDot;
    }
}
