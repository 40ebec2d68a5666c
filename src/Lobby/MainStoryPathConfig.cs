/*
 * A designer asset that holds per-chapter waypoint paths for the main-story map, matched by
 * background image key. GetWaypoints returns the first entry with that key and at least two
 * points. Failing that, it returns the first entry's points if there are two or more, and
 * otherwise null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lobby
{
    [CreateAssetMenu(fileName = "MainStoryPathConfig", menuName = "TALDEVAN/MainStory/PathConfig")]
    public class MainStoryPathConfig : ScriptableObject
    {
        [SerializeField] private List<ChapterPath> _chapters = new List<ChapterPath>();

        // 取得指定章節的自訂路徑點；找不到該章節（或該章未設定）時改用第一個章節的設定，
        // 都沒有有效設定才回 null
        public List<Vector2> GetWaypoints(string backgroundImageKey)
        {
            if (_chapters == null || _chapters.Count == 0) return null;

            if (!string.IsNullOrEmpty(backgroundImageKey))
            {
                foreach (ChapterPath entry in _chapters)
                {
                    // An entry with a matching key but fewer than two points is skipped, and later
                    // entries with the same key are still tried.
                    if (entry.BackgroundImageKey == backgroundImageKey && entry.Waypoints != null && entry.Waypoints.Count >= 2)
                        return entry.Waypoints;
                }
            }

            // A null or empty key comes straight here. The list returned is the asset's own
            // instance, so changes the caller makes alter the asset data.
            ChapterPath fallback = _chapters[0];
            return fallback != null && fallback.Waypoints != null && fallback.Waypoints.Count >= 2
                ? fallback.Waypoints
                : null;
        }

        [System.Serializable]
        public class ChapterPath
        {
            [Tooltip("對應章節的 BACKGROUND_IMAGE key，例如 story_chapter_1_map")]
            public string BackgroundImageKey;

            [Tooltip("該章節地圖的自訂路徑點（至少 2 個），所有 Group 共用同一份路徑")]
            public List<Vector2> Waypoints = new List<Vector2>();
        }
    }
}
