// Stand-in of Unity's SystemInfo: plain facts of this machine; deviceUniqueIdentifier is a GUID kept under persistentDataPath.
using System;
using System.IO;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static string s_DeviceId;

        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId != null) return s_DeviceId;
                string file = Path.Combine(Application.persistentDataPath, "device-id.txt");
                if (File.Exists(file)) s_DeviceId = File.ReadAllText(file).Trim();
                if (string.IsNullOrEmpty(s_DeviceId))
                {
                    s_DeviceId = Guid.NewGuid().ToString("N");
                    File.WriteAllText(file, s_DeviceId);
                }
                return s_DeviceId;
            }
        }

        public static string deviceModel => "PC";
        public static string operatingSystem => Environment.OSVersion.ToString();
        /// <summary>
        /// This is the memory the .NET GC reports as available, in MB, where Unity reports the
        /// device's RAM.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 1024;
    }
}
