/*
 * Serializable shape of the appointment push; Role arrives as a plain int.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 社員任命的推播。Role 為任命後的職位。
    /// </summary>

    [Serializable]
    public class SocietiesTableAppointInfo
    {
        public int e;
        public long PlayerID;
        public int Role;
        public string ErrString = "";
    }
}
