/*
 * Declares the season rank event codes and three payload classes. Each payload copies its
 * constructor arguments into public fields without checks, so null lists, null statistics or an
 * empty message reach the receiver unchanged.
 */
using System.Collections.Generic;
using Game.Network.NetScok;

namespace Lobby
{
    /// <summary>
    /// 賽季賽 Canvas 事件類型
    /// 用於在 Canvas 與狀態機之間通訊，驅動 CanvasSeasonRank 的狀態轉換
    /// </summary>
    public enum CanvasSeasonRankEventType
    {
        //相容CanvasLobbyRankData
        OpenWatting = 0,
        /// <summary>
        /// Members after OpenWatting take implicit sequential values, so OpenRankView is 1,
        /// OpenPanel is 8 and ClosePanel is 9. Inserting a member in the middle renumbers every
        /// later one.
        /// </summary>
        OpenRankView,
        OpenRankViewFailed,
        OpenRankMoveTop,
        OpenRankMoveTopFailed,
        OpenCleanBan,
        OpenCleanBanFailed,        
        OpenCleanBanSuccess,
        //自己用
        OpenPanel,  // 打開面板（重設 UI 並開啟 Canvas）
        ClosePanel, // 關閉面板（淡出動畫後隱藏 Canvas）
    }

    /// <summary>
    /// 賽季賽 Canvas 淡入前事件
    /// 在 Canvas 執行淡入動畫前發送，用於通知狀態機更新所有 UI 資料
    /// </summary>
    public sealed class CanvasSeasonRankOpenEvent
    {
        // 傳入所有需要顯示的資料
        public List<PlayerData> SeasonRankList;
        public List<PlayerData> GoalClearList;
        public long ClimberTrophy;
        public long ClimberDiff;
        public PacketRankStatisticsACK RankStatistics;

        /// <summary>
        /// Parameter names differ from the fields: climbers fills SeasonRankList, record fills
        /// GoalClearList, climbTrophy fills ClimberTrophy and nextDifference fills ClimberDiff. The
        /// lists are stored by reference, not copied, so later changes by the sender show up in the
        /// event.
        /// </summary>
        public CanvasSeasonRankOpenEvent(List<PlayerData> climbers,
                                         List<PlayerData> record,
                                         long climbTrophy,
                                         long nextDifference,
                                         PacketRankStatisticsACK statistics)
        {
            SeasonRankList = climbers;
            GoalClearList = record;
            ClimberTrophy = climbTrophy;
            ClimberDiff = nextDifference;
            RankStatistics = statistics;
        }
    }

    /// <summary>
    /// 賽季賽洗白失敗事件
    /// 當封鎖到期洗白服務呼叫失敗時，將錯誤訊息回傳給 Canvas 處理
    /// </summary>
    public sealed class CanvasSeasonRankCleanBanFailedEvent
    {
        public string ErrorMessage;

        public CanvasSeasonRankCleanBanFailedEvent(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// 賽季賽排行榜搜尋失敗事件
    /// 當跳轉到自己排名的服務呼叫失敗時，將當前頁碼和錯誤訊息回傳
    /// </summary>
    public sealed class CanvasSeasonRankOpenRankMoveTopFailedEvent
    {
        public int CurrentPageIndex;
        public string ErrorMessage;

        public CanvasSeasonRankOpenRankMoveTopFailedEvent(int currentPage, string errorMessage)
        {
            CurrentPageIndex = currentPage;
            ErrorMessage = errorMessage;
        }
    }
}
