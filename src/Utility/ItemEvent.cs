using System;
using System.Collections.Generic;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 道具相關事件類型
    /// </summary>

    /// <summary>
    /// 道具事件
    /// </summary>
    public struct ItemEvent
    {
        /// <summary>
        /// 事件類型
        /// </summary>
        public ItemEventType Type;

        /// <summary>
        /// 道具 ID
        /// </summary>
        public int PrizeID;

        /// <summary>
        /// 道具名稱（用於直接指定名稱顯示，替代 PrizeID 查詢）
        /// </summary>
        public string ItemName;

        /// <summary>
        /// 是否顯示為圖片模式
        /// </summary>
        public bool IsPicture;

        /// <summary>
        /// 是否禁止背景點擊關閉（需透過按鈕才能關閉）
        /// </summary>
        public bool SuppressBackgroundClose;

        /// <summary>
        /// 是否顯示確認按鈕
        /// </summary>
        public bool ShowConfirm;

        /// <summary>
        /// 標題 LocalizationKey
        /// </summary>
        public string TitleKey;

        /// <summary>
        /// 動作按鈕 LocalizationKey（空則隱藏動作按鈕）
        /// </summary>
        public string ActionKey;

        /// <summary>
        /// 動作按鈕回調（空則只關閉）
        /// </summary>
        public Action OnAction;

        /// <summary>
        /// 按鈕狀態
        /// </summary>
        public ItemInfoButtonState ButtonState;

        /// <summary>Bingo 方塊碎片固定顯示的數量圖示。</summary>
        public bool HexShardIcon;

        /// <summary>
        /// 道具資訊列表（null 或空代表 itemList 為 0）
        /// </summary>
        public List<GetItemInfo> GetItemInfos;

        /// <summary>
        /// One shared static instance serves every Trigger call.
        /// </summary>
        private static ItemEvent _event;

        /// <summary>
        /// 發送道具事件
        /// </summary>
        /// <param name="type">事件類型</param>
        /// <param name="prizeID">道具 ID</param>
        /// <param name="itemName">道具名稱</param>
        /// <param name="getItemInfos">玩家獲得的道具列表</param>
        /// <param name="isPicture">是否顯示圖片模式</param>
        /// <param name="suppressBackgroundClose">是否禁止背景點擊關閉</param>
        /// <param name="showConfirm">是否顯示確認按鈕</param>
        /// <param name="titleKey">標題 LocalizationKey</param>
        /// <param name="actionKey">動作按鈕 LocalizationKey</param>
        /// <param name="onAction">動作按鈕回調</param>
        public static void Trigger(ItemEventType type, int prizeID = 0, string itemName = null, List<GetItemInfo> getItemInfos = null, bool isPicture = false, bool suppressBackgroundClose = false, bool showConfirm = false, string titleKey = null, string actionKey = null, Action onAction = null, ItemInfoButtonState buttonState = ItemInfoButtonState.None, bool hexShardIcon = false)
        {
            // Every field is assigned on each call, defaults included, so nothing from an earlier
            // Trigger carries over.
            _event.Type = type;
            _event.PrizeID = prizeID;
            _event.ItemName = itemName;
            // The list reference is stored as given.
            _event.GetItemInfos = getItemInfos;
            _event.IsPicture = isPicture;
            _event.SuppressBackgroundClose = suppressBackgroundClose;
            _event.ShowConfirm = showConfirm;
            _event.TitleKey = titleKey;
            _event.ActionKey = actionKey;
            _event.OnAction = onAction;
            _event.ButtonState = buttonState;
            _event.HexShardIcon = hexShardIcon;
            EventMGR.SendNotify(_event);
        }
    }

    /// <summary>
    /// 道具項目
    /// </summary>
    [Serializable]
    public class GetItemInfo
    {
        /// <summary>
        /// Prize 資料表 ID
        /// </summary>
        public int PrizeID;

        /// <summary>
        /// 道具名稱（用於查詢道具資料表）
        /// </summary>
        public string ItemName;

        /// <summary>
        /// 道具類型（用於查詢技能專屬道具）
        /// </summary>
        public string PrizeType;

        /// <summary>
        /// 目標 ID（用於查詢技能專屬道具）
        /// </summary>
        public string TargetID;

        /// <summary>
        /// 數量
        /// </summary>
        public long Amount;
    }
}
