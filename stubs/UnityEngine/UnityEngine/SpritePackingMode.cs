// Stand-in of Unity's SpritePackingMode enum.
namespace UnityEngine
{
    public enum SpritePackingMode
    {
        Tight, Rectangle,
    }
}
