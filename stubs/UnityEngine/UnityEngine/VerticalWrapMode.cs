// Stand-in of Unity's VerticalWrapMode enum.
namespace UnityEngine
{
    public enum VerticalWrapMode
    {
        Truncate, Overflow,
    }
}
