// Stand-in of Unity's VideoClip (Video): a clip's size, length and tracks as plain values (a placeholder is 0 long).
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        public uint width { get; set; }
        public uint height { get; set; }
        public double length { get; set; }
        public ulong frameCount { get; set; }
        public double frameRate { get; set; }
        public ushort audioTrackCount { get; set; }
    }
}
