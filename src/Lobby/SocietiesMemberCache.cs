/*
 * Keeps club members in CacheData.ClubMembers, keyed by PlayerID. Set replaces the whole map, and
 * Find looks up one member. On a miss, Find may request a member-list refresh, at most once every
 * 30 seconds and only while the player is in the club room. Clear empties the map and resets that
 * throttle. When CacheData or its map is absent, reads return null or an empty list and writes do
 * nothing.
 */
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 社團成員本地快取 (以 playerID 為索引，暫存於 CacheData.ClubMembers；覆寫而非合併)。
    /// </summary>
    public static class SocietiesMemberCache
    {
        /// <summary>成員快取 (playerID → 成員資料)</summary>
        private static Dictionary<long, SocietiesMemberInfo> Map
        {
            get { return Singleton<CacheData>.Inst?.ClubMembers; }
        }

        /// <summary>以成員列表覆寫成員快取。</summary>
        public static void Set(List<SocietiesMemberInfo> members)
        {
            Dictionary<long, SocietiesMemberInfo> map = Map;
            if (map == null)
            {
                return;
            }

            // The map is emptied before the null check, so Set(null) clears the cache.
            map.Clear();
            if (members == null)
            {
                return;
            }

            for (int i = 0; i < members.Count; i++)
            {
                SocietiesMemberInfo member = members[i];
                // Members without a positive PlayerID are dropped, and for a repeated ID the later
                // entry wins.
                if (member != null && member.PlayerID > 0)
                {
                    map[member.PlayerID] = member;
                }
            }
        }

        /// <summary>取得成員資料 (未命中回傳 null)。</summary>
        public static SocietiesMemberInfo Find(long playerID)
        {
            // An ID of zero or below never hits and never triggers a refresh.
            if (playerID <= 0)
            {
                return null;
            }

            Dictionary<long, SocietiesMemberInfo> map = Map;
            if (map == null)
            {
                return null;
            }

            SocietiesMemberInfo member;
            if (map.TryGetValue(playerID, out member))
            {
                return member;
            }

            RequestRefreshThrottled(playerID);
            return null;
        }

        /// <summary>取得全部成員 (新列表，可自行排序)。</summary>
        public static List<SocietiesMemberInfo> GetAll()
        {
            Dictionary<long, SocietiesMemberInfo> map = Map;
            // Builds a new list, so sorting or editing it leaves the map untouched, though the
            // member objects themselves are shared.
            return (map != null) ? new List<SocietiesMemberInfo>(map.Values) : new List<SocietiesMemberInfo>();
        }

        /// <summary>清除成員快取 (離開社團等情境)。</summary>
        public static void Clear()
        {
            Map?.Clear();
            // Resetting the timestamp to 0 lets the next miss refresh at once.
            _lastMissRefreshTime = 0f;
        }

        /// <summary>未命中時請求重新整理的最小間隔秒數。</summary>
        private const float MissRefreshCooldown = 30f;

        /// <summary>上次因未命中觸發的重新整理時間。</summary>
        private static float _lastMissRefreshTime;

        /// <summary>
        /// 成員快取未命中：在社團房間內時限流請求成員列表重新整理。
        /// </summary>
        private static void RequestRefreshThrottled(long playerID)
        {
            if (Singleton<CacheData>.Inst == null || !Singleton<CacheData>.Inst.InClubRoom)
            {
                return;
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            // A zero timestamp means no refresh has happened yet, so the first miss always passes.
            // For example, a refresh at 100s blocks misses until 130s, and a miss at 131s
            // refreshes again.
            if (_lastMissRefreshTime > 0f && now - _lastMissRefreshTime < MissRefreshCooldown)
            {
                return;
            }

            _lastMissRefreshTime = now;
            SocietiesRefresh.MemberList();
        }
    }
}
