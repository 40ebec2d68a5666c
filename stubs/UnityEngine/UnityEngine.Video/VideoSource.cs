// Stand-in of Unity's VideoSource (Video): where a VideoPlayer reads from.
namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }
}
