// Stand-in of Unity's TextureWrapMode enum.
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat, Clamp, Mirror, MirrorOnce,
    }
}
