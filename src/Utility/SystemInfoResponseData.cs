using System;

namespace Utility
{
    /// <summary>
    /// SystemInfoResponseData
    /// </summary>
    [Serializable]
    public class SystemInfoResponseData : ResponseData
    {
        /// <summary>
        /// 內容數據
        /// </summary>
        public SystemInfoData c;
        /// <summary>
        /// 內容數據
        /// </summary>
        [Serializable]
        public class SystemInfoData
        {
            /// <summary>
            /// 是否可登入
            /// </summary>
            public int System;
            /// <summary>
            /// 維護倒數時間(0=不倒數, 其他數值為Year2038格式)
            /// </summary>
            public long MaintenanceTimeup;
            /// <summary>
            /// CBT開始時間
            /// </summary>
            public long CbtStart;
            /// <summary>
            /// CBT結束時間
            /// </summary>
            public long CbtEnd;

            /// <summary>
            /// ServerTime is a long like MaintenanceTimeup, CbtStart and CbtEnd. Note that System
            /// above is an int, not a bool.
            /// </summary>
            public long ServerTime;
        }
    }
}
