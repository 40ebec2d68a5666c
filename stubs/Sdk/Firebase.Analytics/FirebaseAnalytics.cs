// Stand-in of Firebase Analytics: events, user id and user properties go to the log.
using UnityEngine;

namespace Firebase.Analytics
{
    public static class FirebaseAnalytics
    {
        public static void LogEvent(string name, params Parameter[] parameters)
        {
            var values = parameters == null ? string.Empty : string.Join<Parameter>(", ", parameters);
            Debug.Log($"[FirebaseAnalytics] {name} {{{values}}}");
        }

        public static void SetUserId(string userId)
        {
            Debug.Log($"[FirebaseAnalytics] user id = {userId}");
        }

        public static void SetUserProperty(string name, string property)
        {
            Debug.Log($"[FirebaseAnalytics] user property {name} = {property}");
        }
    }
}
