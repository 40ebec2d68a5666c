namespace Utility
{
    /// <summary>
    /// 對戰房間類型常數。
    /// </summary>
    public class CardRoomType
    {
        public const int Points_Match     = 0; // 積分對戰
        public const int Old_Ranked_Match = 1; // 舊版天梯對戰
        public const int Trial_Match      = 2; // 試煉對戰
        public const int Beginner_Match   = 3; // 新兵對戰
        public const int Main_Story       = 4; // 主線劇情
        public const int New_Ranked_Match = 5; // 新版天梯對戰
        /// <summary>
        /// Values are not sequential: 41 sits between 5 and 6, so code must not treat room types as
        /// a contiguous range.
        /// </summary>
        public const int Character_Story  = 41; // 角色劇情
        public const int Club_Day_Boss    = 6; // 社團磨練 Boss 挑戰
        public const int Club_Week_Boss   = 7; // 社團榮耀 Boss 挑戰
        public const int Club_RaceGroup   = 8; // 社團對戰
        public const int Monster_Test     = 9; // 怪物測試

        public CardRoomType()
        {
        }
    }
}
