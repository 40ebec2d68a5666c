using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>One main story chapter of a chapter|mainList answer, with its scenes.</summary>
    [Serializable]
    public class ChapterMainStory
    {
        public string ChapterMainKey;
        public bool IsDone;
        public List<ChapterMainSceneInfo> ChapterScenes = new List<ChapterMainSceneInfo>();

        /// <summary>ID of the last scene done, 0 when none is.</summary>
        public int LastChapterSceneID
        {
            get
            {
                int last = 0;
                foreach (ChapterMainSceneInfo scene in ChapterScenes)
                    if (scene != null && scene.IsDone && scene.ID > last) last = scene.ID;
                return last;
            }
        }
    }
}
