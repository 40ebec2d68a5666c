// Stand-in of FancyScrollView's FancyScrollView: a pool of cells over the items, each placed by its distance from the
// scroll position; cells outside the view are hidden.
using System.Collections.Generic;
using UnityEngine;

namespace FancyScrollView
{
    public abstract class FancyScrollView<TItemData, TContext> : MonoBehaviour where TContext : class, new()
    {
        [SerializeField, Range(1e-2f, 1f)] protected float cellInterval = 0.2f;
        [SerializeField, Range(0f, 1f)] protected float scrollOffset = 0.5f;
        [SerializeField] protected bool loop = false;
        [SerializeField] protected Transform cellContainer = default;

        private readonly List<FancyCell<TItemData, TContext>> _pool = new List<FancyCell<TItemData, TContext>>();

        protected bool initialized;
        protected float currentPosition;

        protected abstract GameObject CellPrefab { get; }

        protected IList<TItemData> ItemsSource { get; set; } = new List<TItemData>();

        protected TContext Context { get; } = new TContext();

        protected virtual void Initialize()
        {
        }

        protected virtual void UpdateContents(IList<TItemData> itemsSource)
        {
            ItemsSource = itemsSource;
            Refresh();
        }

        protected virtual void Relayout() => UpdatePosition(currentPosition, false);

        protected virtual void Refresh() => UpdatePosition(currentPosition, true);

        protected virtual void UpdatePosition(float position) => UpdatePosition(position, false);

        private void UpdatePosition(float position, bool forceRefresh)
        {
            if (!initialized)
            {
                Initialize();
                initialized = true;
            }

            currentPosition = position;
            int count = ItemsSource?.Count ?? 0;
            float interval = Mathf.Max(cellInterval, 1e-2f);

            // The first cell in view is the one at or just after the start of the view (position 0).
            float p = position - scrollOffset / interval;
            int firstIndex = Mathf.CeilToInt(p);
            float firstPosition = (firstIndex - p) * interval;
            int needed = Mathf.FloorToInt((1f - firstPosition) / interval) + 1;
            while (_pool.Count < needed && CreateCell())
            {
            }

            for (int i = 0; i < _pool.Count; i++)
            {
                // Cell i always shows the i-th slot counted from the first visible index, so each
                // time the view scrolls past an item every cell is given a new item and
                // UpdateContent runs again; FancyScrollView instead picks the pool cell by the
                // item index modulo the pool size, so an item keeps its cell while in view.
                var cell = _pool[i];
                int index = firstIndex + i;
                float cellPosition = firstPosition + i * interval;
                int itemIndex = loop && count > 0 ? ((index % count) + count) % count : index;
                if (i >= needed || itemIndex < 0 || itemIndex >= count || cellPosition > 1f)
                {
                    cell.SetVisible(false);
                    continue;
                }

                if (forceRefresh || cell.Index != itemIndex || !cell.IsVisible)
                {
                    cell.Index = itemIndex;
                    cell.SetVisible(true);
                    cell.UpdateContent(ItemsSource[itemIndex]);
                }

                cell.UpdatePosition(cellPosition);
            }
        }

        private bool CreateCell()
        {
            if (CellPrefab == null) return false;
            var parent = cellContainer != null ? cellContainer : transform;
            var cell = Instantiate(CellPrefab, parent).GetComponent<FancyCell<TItemData, TContext>>();
            // A prefab without the cell component is logged and no cell is made, where
            // FancyScrollView throws a MissingComponentException.
            if (cell == null)
            {
                Debug.LogError($"[FancyScrollView] {CellPrefab.name} has no FancyCell<{typeof(TItemData).Name}, {typeof(TContext).Name}>");
                return false;
            }

            cell.SetContext(Context);
            cell.Initialize();
            cell.SetVisible(false);
            _pool.Add(cell);
            return true;
        }
    }
}
