/*
 * Groups sound ids in nested constant classes; each value equals its constant's name and is the
 * string SoundListSO.ReadData compares with ClipInfo.Name.
 */
namespace Utility
{
    /// <summary>Sound ids, as the sound lists name them.</summary>
    public static class SoundName
    {
        public static class Sfx
        {
            public static class Event
            {
                public const string Aim_Caution = "Aim_Caution";
                public const string dissociation = "dissociation";
                public const string fire_ambience = "fire_ambience";
            }
        }
    }
}
