/*
 * Loop-scroll list of FriendItem cells that forwards each cell's detail, delete and selection
 * callbacks up to the list.
 */
using UnityEngine;
using System;

namespace Lobby
{
    public class FriendLoopScrollInitialize : SelectableFriendLoopScrollBase<FriendItem>
    {
        public Action<FriendInfo> Detail;
        public Action<FriendInfo> Delete;

        protected override void OnCreateItem(FriendItem item)
        {
            item.Initialize(Scroll);
            // These lambdas read Detail and Delete only when they fire, so assigning the actions
            // after the cells exist still works.
            item.Detail = (info) => Detail?.Invoke(info);
            item.Delete = (info) => Delete?.Invoke(info);
            item.SelectChanged = OnItemSelectChanged;
        }
    }
}
