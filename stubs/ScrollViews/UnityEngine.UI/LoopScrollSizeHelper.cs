// Stand-in of LoopScrollRect's LoopScrollSizeHelper: the summed size of the items in [itemStart, itemEnd).
namespace UnityEngine.UI
{
    public interface LoopScrollSizeHelper
    {
        float GetItemsSize(int itemStart, int itemEnd);
    }
}
