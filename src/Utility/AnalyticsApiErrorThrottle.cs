/*
 * Rate-limits reports for each endpoint key. TryPass returns true at most once per 60 seconds of
 * real time for a key, and it keeps the last pass time for each key in a static dictionary that is
 * never pruned. Null or empty endpoints share the "unknown" key. Any exception is logged and
 * counts as a refusal.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility;

namespace Utility
{
    public static class AnalyticsApiErrorThrottle
    {
        public const float IntervalSeconds = 60f;
        public const string UnknownEndpoint = "unknown";

        private static readonly Dictionary<string, PassRecord> _lastPass = new Dictionary<string, PassRecord>();

        public static bool TryPass(string endpoint)
        {
            try
            {
                string key = string.IsNullOrEmpty(endpoint) ? UnknownEndpoint : endpoint;
                float now = Time.realtimeSinceStartup;

                if (_lastPass.TryGetValue(key, out PassRecord record))
                {
                    // A refused call leaves the stored time unchanged, so the window runs from the
                    // last pass and not the last attempt. For example, a pass at 0s is followed by
                    // refusals at 30s and 59s, and the next pass comes at 60s or later.
                    if (now - record.Time < IntervalSeconds)
                    {
                        return false;
                    }

                    record.Time = now;
                    return true;
                }

                _lastPass[key] = new PassRecord { Time = now };
                return true;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[AnalyticsApiErrorThrottle] TryPass {endpoint} 失敗：{e.Message}");
                return false;
            }
        }

        private class PassRecord
        {
            public float Time;
        }
    }
}
