using System;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Device identifiers for the guest login. The persistent UUID is made once and kept in
    /// PlayerPrefs; there is no IDFV outside iOS, so it is empty here.
    /// </summary>
    public static class NativeDeviceBridge
    {
        const string PersistentUuidKey = "NativeDeviceBridge.PersistentUuid";

        public static string GetPersistentUuid()
        {
            var uuid = PlayerPrefs.GetString(PersistentUuidKey, string.Empty);
            if (string.IsNullOrEmpty(uuid))
            {
                uuid = Guid.NewGuid().ToString();
                PlayerPrefs.SetString(PersistentUuidKey, uuid);
                PlayerPrefs.Save();
            }
            return uuid;
        }

        public static string GetIdfv()
        {
            return string.Empty;
        }
    }
}
