/*
 * Declares one event enum per result, start-fight and race canvas, so each canvas's events are a
 * distinct type even where the members match. The full result enums share ShowCanvas, HideCanvas,
 * the two qualifying codes and QuitRoom in the same order. Their values therefore line up as
 * ShowCanvas 0, HideCanvas 1 and QuitRoom 4.
 */
namespace QUAMEDOR
{
    /// <summary>戰敗 Canvas 事件類型</summary>
    public enum CanvasDefeatEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>好友對戰戰敗 Canvas 事件類型</summary>
    public enum CanvasFriendPKDefeatEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>好友排位對戰戰敗 Canvas 事件類型</summary>
    public enum CanvasFriendPKQualifyingDefeatEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>好友排位對戰平手 Canvas 事件類型</summary>
    public enum CanvasFriendPKQualifyingTieEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>好友排位對戰勝利 Canvas 事件類型</summary>
    public enum CanvasFriendPKQualifyingVictoryEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>好友對戰平手 Canvas 事件類型</summary>
    public enum CanvasFriendPKTieEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>好友對戰勝利 Canvas 事件類型</summary>
    public enum CanvasFriendPKVictoryEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>主線戰敗 Canvas 事件類型</summary>
    public enum CanvasMainDefeatEventType
    {
        /// <summary>
        /// The main-story, club, start-fight and race win, loss and tie enums hold just ShowCanvas
        /// (0) and HideCanvas (1), with no qualifying or QuitRoom codes.
        /// </summary>
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>主線勝利 Canvas 事件類型</summary>
    public enum CanvasMainVictoryEventType
    {
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>戰鬥結算資料 Canvas 事件類型</summary>
    public enum CanvasResultDataEventType
    {
        /// <summary>
        /// ShowCanvasQualifying and ShowCanvasTest sit between ShowCanvas and HideCanvas, so
        /// HideCanvas here is 3, not 1 as in the other enums. Converting between these enums by
        /// number would mismatch.
        /// </summary>
        ShowCanvas,
        ShowCanvasQualifying,
        ShowCanvasTest,
        HideCanvas,
        ResetQualifyingData,
        TableResultSetData,
        QualifyingTableResultSetData,
        TableInitSetData,
    }

    /// <summary>俱樂部戰敗 Canvas 事件類型</summary>
    public enum CanvasSocietiesDefeatEventType
    {
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>俱樂部勝利 Canvas 事件類型</summary>
    public enum CanvasSocietiesVictoryEventType
    {
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>開戰 Canvas 事件類型</summary>
    public enum CanvasStartFightEventType
    {
        /// <summary>
        /// Play is declared later as an alias holding ShowCanvas's value 0. Raising Play and
        /// raising ShowCanvas is the same event, and a switch can list only one of the two names.
        /// </summary>
        ShowCanvas,
        HideCanvas,
        // The start-fight canvas plays on the ShowCanvas its callers raise.
        Play = ShowCanvas
    }

    /// <summary>平手 Canvas 事件類型</summary>
    public enum CanvasTieEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>勝利 Canvas 事件類型</summary>
    public enum CanvasVictoryEventType
    {
        ShowCanvas,
        HideCanvas,
        ShowQualifyingCanvas,
        HideQualifyingCanvas,
        QuitRoom,
    }

    /// <summary>飆速賽戰敗 Canvas 事件類型</summary>
    public enum ClubRaceGroupDefeatEventType
    {
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>飆速賽結算資料 Canvas 事件類型</summary>
    public enum ClubRaceGroupResultDataEventType
    {
        /// <summary>
        /// Race result data has ResetData where the main result data has ResetQualifyingData.
        /// TableResultSetData is 3 here but 5 in CanvasResultDataEventType.
        /// </summary>
        ShowCanvas,
        HideCanvas,
        ResetData,
        TableResultSetData,
    }

    /// <summary>飆速賽平手 Canvas 事件類型</summary>
    public enum ClubRaceGroupTieEventType
    {
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>飆速賽勝利 Canvas 事件類型</summary>
    public enum ClubRaceGroupVictoryEventType
    {
        ShowCanvas,
        HideCanvas,
    }
}
