// Stand-in of LoopScrollRect's LoopScrollPrefabSource: hands out and takes back cell objects.
namespace UnityEngine.UI
{
    public interface LoopScrollPrefabSource
    {
        GameObject GetObject(int index);

        void ReturnObject(Transform trans);
    }
}
