namespace Lobby
{
    /// <summary>
    /// 俱樂部建設 / 計畫 Canvas 事件類型
    /// </summary>
    public enum SocietiesBuildEventType
    {
        SetExchangeSlotUpLv,
        OpenPlan,
        ClosePlan,
        BackPlan,
        SetPlanList,
        SetPlanBuy,
        SetPlanUpLv,
        SetPlanRecord,
        UpLvFailed,
        // Members its callers also use.
        UpLvSucceeded
    }

    /// <summary>技能稀有度</summary>
    public enum SocietiesSkillRarity
    {
        /// <summary>
        /// No member is 0, so default(SocietiesSkillRarity) or an unset field matches none of R, SR
        /// or SSR.
        /// </summary>
        R = 1,
        SR = 2,
        SSR = 3,
        // Members its callers also use.
        None
    }

    /// <summary>欄位格狀態</summary>
    public enum SocietiesSlotCellState
    {
        Empty,
        Filled,
        Pending,
        Locked,
    }

    /// <summary>升級按鈕狀態</summary>
    public enum SocietiesUpgradeButton
    {
        /// <summary>
        /// Ready is 0, so a button state that was never assigned reads as Ready.
        /// </summary>
        Ready,
        Blocked,
        Maxed,
        NotReady,
    }

    /// <summary>升級狀態</summary>
    public enum SocietiesUpgradeState
    {
        Unlocked,
        Ready,
        Blocked,
        Locked,
    }
}
