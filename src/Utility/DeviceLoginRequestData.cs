/*
 * Serializable request holding a device ID, a device token and the OS device and version strings.
 */
using System;

namespace Utility
{
    /// <summary>
    /// DeviceLoginRequestData
    /// </summary>
    [Serializable]
    public class DeviceLoginRequestData
    {
        public string DeviceID;
        public string DeviceToken;
        public string OsDevice;
        public string OsVersion;
    }
}
