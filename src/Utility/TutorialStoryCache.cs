/*
 * Keeps tutorial and story progress in one singleton: part-2 tutorial status, season, and the last
 * main-story chapter and scene and character plot reached.
 */
using UnityEngine;
using Firebase.Analytics;

namespace Utility
{
    public class TutorialStoryCache : Singleton.Singleton<TutorialStoryCache>
    {
        public int TutorialPart2Status = -1;
        public int SeasonID = 0;
        public string LastMainStoryChapterKey = "";
        public int LastMainStorySceneIndex = 0;
        public string LastCharacterPlotKey = "";
        public int LastCharacterPlotCharacterId = 0;
        public bool IsTestToolNickname = false;

        public void Reset()
        {
            // Reset sets the status to 0, not to the initial -1, so a reset cache differs from a
            // fresh one.
            TutorialPart2Status = 0;
            SeasonID = 0;
            LastMainStoryChapterKey = "";
            LastMainStorySceneIndex = 0;
            LastCharacterPlotKey = "";
            LastCharacterPlotCharacterId = 0;
            IsTestToolNickname = false;
        }
    }
}
