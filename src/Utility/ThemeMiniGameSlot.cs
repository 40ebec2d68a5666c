/*
 * Display data for one level, which ThemeMiniGameFrame.BuildSlots builds from the level table row
 * and the player's record.
 */
namespace Utility
{
    /// <summary>
    /// 一個活動其中一關的設定＋進度（畫面用）。
    /// IsOpen＞這關現在可以玩；HasRedDot＞這關該不該秀紅點。
    /// </summary>
    public class ThemeMiniGameSlot
    {
        public int LevelNo;

        public MiniGameLevelClass Level;

        // false＞還沒開放
        public bool IsOpen;

        // 還沒開放時，距離開放還要幾天
        public int DaysUntilOpen;

        public int Stars;

        public int Attempts;

        public bool HasRedDot;
    }
}
