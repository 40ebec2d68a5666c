// Stand-in of Unity's VideoAudioOutputMode (Video): where a VideoPlayer sends its sound.
namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2,
        APIOnly = 3
    }
}
