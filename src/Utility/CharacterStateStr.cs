/*
 * Holds the display text that GetCurrentStates in the status classes joins for each state flag,
 * with Stateless used when no flag is listed.
 */
namespace Utility
{
    /// <summary>
    /// ResetBuff in the status classes matches its own string literals, not these constants, so
    /// changing a value here does not change which buff names it handles.
    /// </summary>
    public class CharacterStateStr
    {
        public const string Stateless = "無狀態";
        public const string Idle = "Idle";
        public const string Daze = "暈眩";
        public const string Sleep = "睡眠";
        public const string Frozen = "冰凍";
        public const string Casting = "施法";
        public const string Reverse_Casting = "逆讀條";
        public const string Poisoning = "中毒";
        public const string Burn = "灼燒";
        public const string Raise_Shield = "舉盾";
        public const string Attack_Actions_007 = "007攻擊動作";
        public const string Defensive_Actions_007 = "007防禦動作";
        public const string Concerto_Actions_007 = "007協奏動作";
        public const string Finish_Actions_007 = "007動作結束";
        public const string Type_01 = "型態1";
        public const string Type_02 = "型態2";
        public const string Type_03 = "型態3";
    }
}
