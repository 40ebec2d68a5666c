// Stand-in of Unity's FilterMode enum.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point, Bilinear, Trilinear,
    }
}
