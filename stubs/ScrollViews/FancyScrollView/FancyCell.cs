// Stand-in of FancyScrollView's FancyCell: a cell that shows one item at a position in [0, 1] of the view.
using UnityEngine;

namespace FancyScrollView
{
    public abstract class FancyCell<TItemData, TContext> : MonoBehaviour where TContext : class, new()
    {
        public int Index { get; set; } = -1;

        public virtual bool IsVisible => gameObject.activeSelf;

        protected TContext Context { get; private set; }

        public virtual void SetContext(TContext context) => Context = context;

        public virtual void Initialize()
        {
        }

        public virtual void SetVisible(bool visible) => gameObject.SetActive(visible);

        public abstract void UpdateContent(TItemData itemData);

        public abstract void UpdatePosition(float position);
    }
}
