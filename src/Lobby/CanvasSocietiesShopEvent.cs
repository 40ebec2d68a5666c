namespace Lobby
{
    /// <summary>
    /// 俱樂部商店 Canvas 事件類型
    /// <para>
    /// 責任：定義 Canvas 呼叫狀態機的意圖（請求服務、關閉視窗、請求購買）
    /// 與狀態機廣播回 Canvas 的商店列表/購買結果快照（事件值承載可序列化快照而非上下文參考）
    /// </para>
    /// </summary>
    public enum SocietiesShopEventType
    {
        // Canvas → 狀態機：請求商店列表 → 狀態機回應 SetShopList
        OpenShop,

        // Canvas → 狀態機：關閉商店
        CloseShop,

        // 狀態機 → Canvas：商店列表結果
        SetShopList,

        // 狀態機 → Canvas：購買結果
        SetShopBuy,

        // 狀態機 → Canvas：該分頁當前已上架的商品
        ShelfChanged,

        // 操作回應 → Canvas：購買失敗
        BuyFailed,

        //交易所的關閉
        CloseExchange,



    }

    /// <summary>商店分頁</summary>
    public enum SocietiesShopTab
    {
        /// <summary>
        /// Club is 0 and Race 1, so a tab field left unset reads as Club.
        /// </summary>
        Club,
        Race,
    }

}
