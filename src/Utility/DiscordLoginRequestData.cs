/*
 * Serializable request pairing a State string with the device's OS name and version.
 */
using System;

namespace Utility
{
    /// <summary>
    /// DiscordLoginRequestData
    /// </summary>
    [Serializable]
    public class DiscordLoginRequestData
    {
        public string State;
        public string OsDevice;
        public string OsVersion;
    }
}
