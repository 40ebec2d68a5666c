namespace Utility
{
    /// <summary>
    /// How SoundMGR.PlaySound plays a clip. A value type: callers copy a default and change it.
    /// </summary>
    public struct SoundMGRPlayOptions
    {
        /// <summary>Track whose volume and mute the sound follows.</summary>
        public SoundMGR.SoundManagerTracks Track;
        /// <summary>Sound id, used by StopSoundsByID (0 = none).</summary>
        public int ID;
        public bool Loop;
        /// <summary>A persistent source is never reused for another clip.</summary>
        public bool Persistent;
        /// <summary>Play on a source of its own rather than an idle one of the track.</summary>
        public bool NewAudioSource;

        public static SoundMGRPlayOptions DefaultMusic => new SoundMGRPlayOptions { Track = SoundMGR.SoundManagerTracks.Music, Loop = true };
        public static SoundMGRPlayOptions DefaultSfx => new SoundMGRPlayOptions { Track = SoundMGR.SoundManagerTracks.SFX };
        public static SoundMGRPlayOptions DefaultUI => new SoundMGRPlayOptions { Track = SoundMGR.SoundManagerTracks.UI };
    }
}
