/*
 * Lists the opening state machine's states, numbered 0 (Installed) to 9 (UnInstall) in declaration
 * order.
 */
namespace Opening
{
    /// <summary>
    /// 開場流程狀態機狀態
    /// </summary>
    public enum OpeningState
    {
        Installed,
        Register,
        Permissions,
        Pipe,
        Maintain,
        Version,
        Spec,
        Complate,
        Failed,
        UnInstall,
    }
}
