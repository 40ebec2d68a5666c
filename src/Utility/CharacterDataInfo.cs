using System;

namespace Utility
{
    /// <summary>One owned character: level, experience, score and the skin, match effect and victory pose it uses.</summary>
    [Serializable]
    public class CharacterDataInfo
    {
        public int CharacterID;
        public int SkinID;
        public int Level;
        public int Exp;
        public int Score;
        public int MatchEffectID;
        public string VictoryPoseID;
        public int CardID;
    }
}
