// Stand-in of Unity's AudioSource: holds clip and settings; Play/Stop keep isPlaying (true until the clip's length has passed unless looping). No sound is made.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private bool _playing;
        private double _endTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying => _playing && (loop || Time.unscaledTimeAsDouble < _endTime);

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _endTime = Time.unscaledTimeAsDouble + clip.length;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        // One-shots mix over the source's own clip and do not change isPlaying.
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        public void Stop() => _playing = false;
    }
}
