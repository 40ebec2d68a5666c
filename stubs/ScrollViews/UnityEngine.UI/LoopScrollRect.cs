// Stand-in of LoopScrollRect's LoopScrollRect: a loop scroll whose cells are filled by a LoopScrollDataSource.
using System.Reflection;

namespace UnityEngine.UI
{
    public class LoopScrollRect : LoopScrollRectBase
    {
        public LoopScrollDataSource dataSource;

        protected override void ProvideData(Transform transform, int index)
        {
            if (dataSource != null)
            {
                dataSource.ProvideData(transform, index);
                return;
            }

            // Without a data source the cell's scripts get the "ScrollCellIndex" message.
            foreach (var behaviour in transform.GetComponents<MonoBehaviour>())
            {
                var method = behaviour.GetType().GetMethod("ScrollCellIndex",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
                method?.Invoke(behaviour, new object[] { index });
            }
        }
    }
}
