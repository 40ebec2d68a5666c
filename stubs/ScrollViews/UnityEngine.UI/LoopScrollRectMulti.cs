// Stand-in of LoopScrollRect's LoopScrollRectMulti: a loop scroll whose cells are filled by a LoopScrollMultiDataSource.
namespace UnityEngine.UI
{
    public class LoopScrollRectMulti : LoopScrollRectBase
    {
        public LoopScrollMultiDataSource dataSource;

        protected override void ProvideData(Transform transform, int index)
        {
            dataSource?.ProvideData(transform, index);
        }
    }
}
