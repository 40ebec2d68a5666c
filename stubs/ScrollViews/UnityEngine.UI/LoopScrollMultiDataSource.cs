// Stand-in of LoopScrollRect's LoopScrollMultiDataSource: fills a cell of LoopScrollRectMulti.
namespace UnityEngine.UI
{
    public interface LoopScrollMultiDataSource
    {
        void ProvideData(Transform transform, int idx);
    }
}
