// Stand-in of Unity's SpriteMeshType enum.
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect, Tight,
    }
}
