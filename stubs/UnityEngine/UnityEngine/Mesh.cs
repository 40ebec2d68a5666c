// Stand-in of Unity's Mesh: an asset type only named as a type argument.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
    }
}
