using System;

namespace Utility
{
    /// <summary>One scene of a character story chapter and whether it is done.</summary>
    [Serializable]
    public class SceneData
    {
        public int ID;
        public bool IsDone;
    }
}
