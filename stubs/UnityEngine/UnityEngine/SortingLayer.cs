// Stand-in of Unity's SortingLayer: only the "Default" layer (id 0, value 0) exists.
namespace UnityEngine
{
    public struct SortingLayer
    {
        public static int GetLayerValueFromID(int id) => 0;
    }
}
