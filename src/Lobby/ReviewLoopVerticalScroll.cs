/*
 * Wires each created ReviewItem: it is initialized with the scroll rect, its Cancel is forwarded
 * to this list's Cancel, and its selection changes feed the base class's account set.
 */
using PolyAndCode.UI;
using System;
using Utility.Singleton;
using UnityEngine.UI;
using UnityEngine;
using Utility.Extensions;
namespace Lobby
{
    [RequireComponent(typeof(LoopScrollRect))]
    public class ReviewLoopVerticalScroll : SelectableFriendLoopScrollBase<ReviewItem>
    {
        public System.Action<FriendInfo> Cancel;

        protected override void OnCreateItem(ReviewItem item)
        {
            item.Initialize(Scroll);
            item.Cancel = info => Cancel?.Invoke(info);
            item.SelectChanged = OnItemSelectChanged;
        }

    }
}
