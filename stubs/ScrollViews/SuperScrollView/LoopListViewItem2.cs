// Stand-in of SuperScrollView's LoopListViewItem2: an item of a LoopListView2 and the index it shows.
using UnityEngine;

namespace SuperScrollView
{
    public class LoopListViewItem2 : MonoBehaviour
    {
        private RectTransform _cachedRectTransform;

        public int ItemIndex { get; set; } = -1;

        public string ItemPrefabName { get; set; }

        public LoopListView2 ParentListView { get; set; }

        public RectTransform CachedRectTransform => _cachedRectTransform ??= GetComponent<RectTransform>();
    }
}
