using System;

namespace Utility
{
    /// <summary>One award of a character story chapter claim.</summary>
    [Serializable]
    public class ChapterCharacterAwardInfo
    {
        public string PrizeType;
        public string TargetID;
        public int Amount;
    }
}
