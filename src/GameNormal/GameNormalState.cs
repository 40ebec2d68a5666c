/*
 * Declares the normal battle subsystem's states, from setup through table fight and result.
 */
namespace GameNormal
{
    /// <summary>
    /// 一般對戰子系統狀態
    /// </summary>
    public enum GameNormalState
    {
        Installed,
        Register,
        Addressable,
        Complate,
        Failed,
        Uninstall,
        Idle,
        TableFight,
        TableResult,
    }
}
