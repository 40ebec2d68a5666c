/*
 * Serializable request holding only the device's OS name and OS version strings.
 */
using System;

namespace Utility
{
    /// <summary>
    /// DiscordStateRequestData
    /// </summary>
    [Serializable]
    public class DiscordStateRequestData
    {
        public string OsDevice;
        public string OsVersion;
    }
}
