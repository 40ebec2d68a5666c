/*
 * Serializable request carrying an int QuicklyLoginMode, a LoginModeToken string, the QuicklyToken
 * and OS device and version.
 */
using System;

namespace Utility
{
    /// <summary>
    /// QuicklyLoginRequestData
    /// </summary>
    [Serializable]
    public class QuicklyLoginRequestData
    {
        public int QuicklyLoginMode;
        public string LoginModeToken;

        /// <summary>
        /// 快速登入碼
        /// </summary>
        public string QuicklyToken;
        public string OsDevice;
        public string OsVersion;
    }
}
