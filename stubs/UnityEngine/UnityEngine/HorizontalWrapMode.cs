// Stand-in of Unity's HorizontalWrapMode enum.
namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap, Overflow,
    }
}
