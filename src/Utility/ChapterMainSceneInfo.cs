using System;

namespace Utility
{
    /// <summary>One scene of a main story chapter and whether it is done.</summary>
    [Serializable]
    public class ChapterMainSceneInfo
    {
        public int ID;
        public bool IsDone;
    }
}
