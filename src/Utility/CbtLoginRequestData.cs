/*
 * Serializable request carrying a device ID and device token plus the device's OS name and
 * version.
 */
using System;

namespace Utility
{
    /// <summary>
    /// CbtLoginRequestData
    /// </summary>
    [Serializable]
    public class CbtLoginRequestData
    {
        public string DeviceID;
        public string DeviceToken;
        public string OsDevice;
        public string OsVersion;
    }
}
