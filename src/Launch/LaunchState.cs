namespace Launch
{
    /// <summary>
    /// Launch 相關系統狀態
    /// </summary>
    public enum LaunchState
    {
        /// <summary>
        /// 狀態安裝
        /// </summary>
        Installed,

        /// <summary>
        /// 系統事件註冊
        /// </summary>
        Register,

        /// <summary>
        /// 語系套用
        /// </summary>
        Language,

        /// <summary>
        /// Addressables 初始化
        /// </summary>
        Addressables,

        /// <summary>
        /// 檢查熱更清單
        /// </summary>
        HotFix,

        /// <summary>
        /// 加載資源
        /// </summary>
        LoadAddressable,

        /// <summary>
        /// 達成狀態
        /// </summary>
        Complate,

        /// <summary>
        /// 失敗
        /// </summary>
        Failed,

        /// <summary>
        /// 解除安裝
        /// </summary>
        UnInstall,
    }
}
