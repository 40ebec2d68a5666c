/*
 * 事件接口
 */
using UnityEngine;

namespace Utility {

    /// <summary> 卡牌遊戲 </summary>
    public enum CardGameEventType {
        GameDownloadStart, GameDownloadSuccess, GameDownload, CardGameInitFinish, CardGameLoadingFinish
    }

    /// <summary>
    /// 社團競賽小組對局事件
    /// </summary>
    public enum ClubRaceGroupMatchEventType {
        /// <summary>
        /// Same members in the same order as GroupMatchEventType, so equal names have equal
        /// numbers.
        /// </summary>
        HideCanvas, ShowReadyCanvas, OnMatchCancel, SetGroupMatchInfo,
        StartGroupMatchCountdown, OnReady, StartTableAnimation, SetRobot,
        MatchCancelRejected, ReadyRejected,
        // The names the cancel reply's handler raises, for the members the match screen hears.
        Cancel = OnMatchCancel,
        CancelFail = MatchCancelRejected
    }
}
