// Stand-in of SuperScrollView's ItemPrefabConfData: one item template of a LoopListView2 and the gap after its items.
using System;
using UnityEngine;

namespace SuperScrollView
{
    [Serializable]
    public class ItemPrefabConfData
    {
        public GameObject mItemPrefab;
        public float mPadding;
    }
}
