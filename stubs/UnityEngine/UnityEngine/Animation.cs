// Stand-in of Unity's legacy Animation component: holds its settings; Play marks it playing.
namespace UnityEngine
{
    public class Animation : Behaviour
    {
        private bool _playing;

        public bool playAutomatically { get; set; } = true;
        public bool isPlaying => _playing && isActiveAndEnabled;

        public bool Play()
        {
            _playing = true;
            return true;
        }

        public void Stop() => _playing = false;
    }
}
