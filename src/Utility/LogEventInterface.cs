using UnityEngine;
using UnityEngine.SceneManagement;

namespace Utility {
    /// <summary> Api任務分類 </summary>
    public enum LogEventType {
        /// <summary> Api的Log </summary>
        DoLogAPI
    }

    /// <summary>
    /// 事件
    /// </summary>
    public enum LogResponseEventType {
        /// <summary> API成功回應 </summary>
        OnLogComplete,

        /// <summary> API失敗回應 </summary>
        OnLogFailed
    }

    /// <summary> API回调回應 </summary>
    public enum LogUploadResult {
        /// <summary> 成功 </summary>
        Success,

        /// <summary> 网络错误 </summary>
        NetworkError,

        /// <summary> 其他错误 </summary>
        Rejected,
    }
}
