/*
 * Lists pass canvas event codes, numbered 0 to 7 in declaration order with no explicit values.
 */
namespace Lobby
{
    /// <summary>
    /// 通行證 Canvas 事件類型
    /// </summary>
    public enum SP1PassType
    {
        SetBattlePassInfo,
        ClosePassInstructionsTip,
        CloseBattlePassGift,
        OpenBuyDotween,
        ResetBuyDotween,
        ShowLevelExp,
        ResetSpineExp,
        OpenPassInstructions,
    }
}
