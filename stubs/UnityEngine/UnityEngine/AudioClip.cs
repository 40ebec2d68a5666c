// Stand-in of Unity's AudioClip: a named clip of a given length (no samples are kept).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private int _samples;
        private int _channels = 1;
        private int _frequency = 44100;

        internal AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency };

        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;
        public int samples => _samples;
        public int channels => _channels;
        public int frequency => _frequency;
    }
}
