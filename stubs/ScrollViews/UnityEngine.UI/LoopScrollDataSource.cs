// Stand-in of LoopScrollRect's LoopScrollDataSource: fills a cell for an item index.
namespace UnityEngine.UI
{
    public interface LoopScrollDataSource
    {
        void ProvideData(Transform transform, int idx);
    }
}
