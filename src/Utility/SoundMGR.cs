/*
 * Plays clips on AudioSources that are created on demand under this object and grouped by track.
 * PlaySound reuses an idle source of the track or makes a new one. A per-source SourceInfo records
 * the source's id, whether it is reserved and whether it is paused, and the stop, pause and resume
 * methods read and update those flags. Each track keeps a volume and a mute flag; new plays copy
 * them, and SetVolume and SetMute push them to all of the track's sources.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Plays clips on AudioSources grouped in tracks (music, SFX, UI, ...). Each track has a
    /// volume and a mute flag that its sources follow.
    /// </summary>
    public class SoundMGR : MonoSingleton<SoundMGR>
    {
        public enum SoundManagerTracks
        {
            Music,
            SFX,
            UI,
            Track1,
            Track2,
            Create,
        }

        /// <summary>
        /// Per-track state, created lazily by GetTrack at full volume and unmuted; Sources lists
        /// every source the track created, including its one-shot source.
        /// </summary>
        class Track
        {
            public float Volume = 1f;
            public bool Muted;
            public readonly List<AudioSource> Sources = new List<AudioSource>();
            public AudioSource OneShot;
        }

        /// <summary>
        /// Bookkeeping for one AudioSource; every source made by CreateSource gets an entry, so
        /// indexing by a track's source cannot miss.
        /// </summary>
        class SourceInfo
        {
            public SoundManagerTracks Track;
            public int ID;
            public bool Persistent;
            public bool Paused;
        }

        readonly Dictionary<SoundManagerTracks, Track> _tracks = new Dictionary<SoundManagerTracks, Track>();
        readonly Dictionary<AudioSource, SourceInfo> _sources = new Dictionary<AudioSource, SourceInfo>();

        #region Play

        public AudioSource PlaySound(AudioClip clip, SoundMGRPlayOptions options)
        {
            if (clip == null) return null;
            var track = GetTrack(options.Track);

            AudioSource source = null;
            if (!options.NewAudioSource)
            {
                foreach (var candidate in track.Sources)
                {
                    var info = _sources[candidate];
                    // A source is free only when it is not reserved as persistent, not paused and
                    // not playing; a stopped or disabled source qualifies.
                    if (!info.Persistent && !info.Paused && !candidate.isPlaying)
                    {
                        source = candidate;
                        break;
                    }
                }
            }
            if (source == null)
                source = CreateSource(options.Track, track);

            // The chosen source's flags are rewritten, so a reused source drops its old id and a
            // paused flag never survives a new play.
            var sourceInfo = _sources[source];
            sourceInfo.ID = options.ID;
            sourceInfo.Persistent = options.Persistent;
            sourceInfo.Paused = false;

            // Re-enables a source that DisableSound turned off.
            source.enabled = true;
            source.clip = clip;
            source.loop = options.Loop;
            source.volume = track.Volume;
            source.mute = track.Muted;
            source.Play();
            return source;
        }

        public void PlayOneShotSfx(AudioClip clip, SoundManagerTracks trackType)
        {
            if (clip == null) return;
            var track = GetTrack(trackType);
            // The one-shot source is made once per track and marked persistent so PlaySound never
            // picks it; because it sits in Sources, SetVolume and SetMute reach it too.
            if (track.OneShot == null)
            {
                track.OneShot = CreateSource(trackType, track);
                _sources[track.OneShot].Persistent = true;
            }
            track.OneShot.mute = track.Muted;
            track.OneShot.PlayOneShot(clip, track.Volume);
        }

        #endregion

        #region Single sources

        public void MuteSound(AudioSource source)
        {
            if (source != null) source.mute = true;
        }

        public void UnmuteSound(AudioSource source)
        {
            if (source != null) source.mute = false;
        }

        public void StopSound(AudioSource source)
        {
            if (source == null) return;
            source.Stop();
            // StopSound clears only the paused flag; a persistent source stays reserved until
            // DisableSound.
            if (_sources.TryGetValue(source, out var info)) info.Paused = false;
        }

        /// <summary>
        /// Stops the source and frees it for the next PlaySound of its track.
        /// </summary>
        public void DisableSound(AudioSource source)
        {
            if (source == null) return;
            StopSound(source);
            source.enabled = false;
            if (_sources.TryGetValue(source, out var info)) info.Persistent = false;
        }

        public void PauseSound(AudioSource source)
        {
            if (source == null || !source.isPlaying) return;
            // Uses Stop rather than Pause, so ResumeSound starts the clip again from its
            // beginning; the Paused flag keeps the source out of PlaySound's reuse.
            source.Stop();
            if (_sources.TryGetValue(source, out var info)) info.Paused = true;
        }

        public void ResumeSound(AudioSource source)
        {
            // Only sources paused through PauseSound resume; a stopped or never-paused source is
            // left alone.
            if (source == null || !_sources.TryGetValue(source, out var info) || !info.Paused) return;
            info.Paused = false;
            source.Play();
        }

        public void StopSoundsByID(int id)
        {
            foreach (var pair in _sources)
            {
                // Stops every source whose last play used this id; with id 0 that includes all
                // sources never given an id.
                if (pair.Value.ID == id) StopSound(pair.Key);
            }
        }

        #endregion

        #region Tracks

        public void StopTrack(SoundManagerTracks trackType)
        {
            foreach (var source in GetTrack(trackType).Sources) StopSound(source);
        }

        public void PauseTrack(SoundManagerTracks trackType)
        {
            // Only sources that are currently playing get marked paused, so ResumeSound later
            // skips the idle ones.
            foreach (var source in GetTrack(trackType).Sources) PauseSound(source);
        }

        public void SetVolumeMusic(float volume) => SetVolume(SoundManagerTracks.Music, volume);
        public void SetVolumeSfx(float volume) => SetVolume(SoundManagerTracks.SFX, volume);
        public void SetVolumeUI(float volume) => SetVolume(SoundManagerTracks.UI, volume);

        public void MuteMusic() => SetMute(SoundManagerTracks.Music, true);
        public void MuteSfx() => SetMute(SoundManagerTracks.SFX, true);
        public void MuteUI() => SetMute(SoundManagerTracks.UI, true);

        /// <summary>
        /// The volume is applied before unmuting, so the sources come back at the new level.
        /// </summary>
        public void UnmuteMusic(float volume) { SetVolume(SoundManagerTracks.Music, volume); SetMute(SoundManagerTracks.Music, false); }
        public void UnmuteSfx(float volume) { SetVolume(SoundManagerTracks.SFX, volume); SetMute(SoundManagerTracks.SFX, false); }
        public void UnmuteUI(float volume) { SetVolume(SoundManagerTracks.UI, volume); SetMute(SoundManagerTracks.UI, false); }

        #endregion

        #region Private

        Track GetTrack(SoundManagerTracks trackType)
        {
            if (!_tracks.TryGetValue(trackType, out var track))
            {
                track = new Track();
                _tracks[trackType] = track;
            }
            return track;
        }

        AudioSource CreateSource(SoundManagerTracks trackType, Track track)
        {
            // Named after the track and an index; for example, the third SFX source is named
            // SFX_2.
            var go = new GameObject($"{trackType}_{track.Sources.Count}");
            go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            track.Sources.Add(source);
            _sources[source] = new SourceInfo { Track = trackType };
            return source;
        }

        void SetVolume(SoundManagerTracks trackType, float volume)
        {
            var track = GetTrack(trackType);
            track.Volume = volume;
            foreach (var source in track.Sources) source.volume = volume;
        }

        void SetMute(SoundManagerTracks trackType, bool muted)
        {
            var track = GetTrack(trackType);
            track.Muted = muted;
            foreach (var source in track.Sources) source.mute = muted;
        }

        #endregion
    }
}
