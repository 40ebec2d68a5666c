// Stand-in of Firebase Crashlytics: settings are kept, custom keys go to the log.
using UnityEngine;

namespace Firebase.Crashlytics
{
    public static class Crashlytics
    {
        public static bool IsCrashlyticsCollectionEnabled { get; set; }

        public static bool ReportUncaughtExceptionsAsFatal { get; set; }

        public static void SetCustomKey(string key, string value)
        {
            Debug.Log($"[Crashlytics] {key} = {value}");
        }
    }
}
