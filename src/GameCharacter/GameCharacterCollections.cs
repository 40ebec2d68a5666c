/*
 * Declares the power-bar stage enum, the character event enum and a struct that carries one power
 * change as a level and percent before and after.
 */
namespace GameCharacter
{
    /// <summary>
    /// 能量條階段
    /// </summary>
    public enum EnergyBarPowerType
    {
        Basic,
        Advanced,
        Elite,
        Ulitimate,
    }

    /// <summary>
    /// 遊戲角色事件
    /// </summary>
    public enum GameCharacterEventType
    {
        /// <summary>
        /// Most actions come as a User and Player pair, one per side. The status effects from Stun
        /// onward have single members, and some of them have a matching Reset member.
        /// </summary>
        UserAttack,
        PlayerAttack,
        UserPowerUP,
        PlayerPowerUP,
        UserPowerDown,
        PlayerPowerDown,
        UserBehit,
        PlayerBehit,
        UserDefense01,
        PlayerDefense01,
        UserWin01,
        PlayerWin01,
        UserLose01,
        PlayerLose01,
        UserOpen,
        PlayerOpen,
        UserOff,
        PlayerOff,
        Stun,
        ResetStun,
        Sleep,
        ResetSleep,
        Reflect,
        Poison,
        SpecialEffect,
        ResetSpecialEffect,
        Burning,
        Freeze,
        ResetFreeze,
        // Members its callers also use.
        PlayerPowerChange,
        UserPowerChange
    }

    /// <summary>
    /// 能量變化前後的等級與百分比
    /// </summary>
    public struct PowerDataInfo
    {
        public int BeforePowerLevel;
        public float BeforePowerPercent;
        public int AfterPowerLevel;
        public float AfterPowerPercent;
    }
}
