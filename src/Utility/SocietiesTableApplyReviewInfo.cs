/*
 * Serializable shape of the application review push, which JsonUtility fills by field name.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 入社申請審核結果的推播。Accept=true 表示已同意加入。
    /// </summary>

    [Serializable]
    public class SocietiesTableApplyReviewInfo
    {
        public int e;
        public long ApplyID;
        public bool Accept;
        public string ErrString = "";
    }
}
