using System;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// ReqDisband 的回應。
    /// 有 ErrString 時照「有文字先 modal」的慣例顯示。
    /// </summary>
    [Serializable]
    public class SocietiesDisbandInfo
    {
        /// <summary>
        /// Field names must match the reply keys. JsonUtility maps by name and leaves absent keys
        /// at their defaults.
        /// </summary>
        public int e;
        public long DisbandAt;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s = "";
    }
}
