// Stand-in of Unity's VideoPlayer (Video): plays nothing visible; a play lasts the clip's length (at once for an empty
// clip), then raises loopPointReached and stops, or starts over when looping.
using System;

namespace UnityEngine.Video
{
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        [field: NonSerialized] public event EventHandler loopPointReached;
        [field: NonSerialized] public event EventHandler prepareCompleted;
        [field: NonSerialized] public event EventHandler started;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public VideoClip clip { get; set; }
        public string url { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public double time { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public bool isPrepared { get; private set; }

        public double length => clip != null ? clip.length : 0;
        public long frame => clip == null || clip.frameRate <= 0 ? 0 : (long)(time * clip.frameRate);

        /// <summary>
        /// Ignores both arguments; Unity's VideoPlayer turns the given audio track on or off.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        /// <summary>
        /// Completes and raises prepareCompleted within the call; Unity's VideoPlayer prepares in
        /// the background and raises the event later.
        /// </summary>
        public void Prepare()
        {
            if (isPrepared) return;
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }

        public void Play()
        {
            if (!isActiveAndEnabled) return;
            Prepare();
            if (isPlaying) return;
            if (!isPaused) time = 0;
            isPlaying = true;
            isPaused = false;
            started?.Invoke(this);
        }

        public void Pause()
        {
            if (!isPlaying) return;
            isPlaying = false;
            isPaused = true;
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            isPrepared = false;
            time = 0;
        }

        private void OnEnable()
        {
            if (playOnAwake && (clip != null || !string.IsNullOrEmpty(url))) Play();
        }

        private void OnDisable() => Stop();

        private void Update()
        {
            if (!isPlaying) return;
            time += Time.deltaTime * playbackSpeed;
            if (time < length) return;
            loopPointReached?.Invoke(this);
            if (isLooping && length > 0) time %= length;
            else
            {
                isPlaying = false;
                time = length;
            }
        }
    }
}
