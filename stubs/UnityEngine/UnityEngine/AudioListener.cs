// Stand-in of Unity's AudioListener: the global pause and volume.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }
}
