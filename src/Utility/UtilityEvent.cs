/*
 * Holds small utility enums for account status, anomaly state and appearance tabs.
 */
namespace Utility
{
    /// <summary>帳號狀態 Canvas 事件類型</summary>
    public enum AccountStatusEventType
    {
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>異常狀態事件類型</summary>
    public enum AnomalyStateEventType
    {
        SetAnomalyState,
        ResetAnomalyState,
    }

    /// <summary>外觀分頁</summary>
    public enum AppearanceTab
    {
        Skin = 0,
        VictoryPose = 1,
        /// <summary>
        /// MatchEffect is 3, leaving 2 unused, so a tab index of 2 has no name.
        /// </summary>
        MatchEffect = 3,
    }

    /// <summary>Apple 登入請求事件類型</summary>

    /// <summary>Apple 登入回應事件類型</summary>
}
