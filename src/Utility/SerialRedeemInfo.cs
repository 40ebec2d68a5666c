using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// EnterSerialNumber 伺服端回傳
    /// e 碼／錯誤對照見 SerialRedeemComment.ErrorKeys
    /// </summary>
    [Serializable]
    public class SerialRedeemInfo
    {
        public int e;                                 // 0 成功；非 0 失敗
        public string s;                              // 透傳送出的參數
        public bool IsOk;                             // 成功旗標
        public List<MailPrizesInfo> Prizes;           // 實際入帳
        /// <summary>
        /// Read only when Prizes is null or empty.
        /// </summary>
        public List<MailPrizesInfo> Awards;           // 備援欄位（Prizes 缺失時 fallback）
        /// <summary>
        /// Defaults to "" so a reply that has no ErrString is not treated as a failure on that
        /// count.
        /// </summary>
        public string ErrString = "";                 // 空 = 成功、非空 = 失敗
    }
}
