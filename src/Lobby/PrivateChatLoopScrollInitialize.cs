/*
 * Sets up a recycled scroll list of recent chat rooms: ScrollListController creates ChatItemActor
 * cells under ItemSpawnTarget, and every bind calls the cell's Initialize and then ConfigureCell.
 * Initialize must run before SetListBank, RefillData or RefrashData, because those forward to the
 * controller it creates.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 最近聊天循环列表入口，挂在带 LoopScrollRect 的游戏对象上。
    /// ChatRoomItem——列表条目 prefab（ChatItemActor）
    /// ItemSpawnTarget——条目生成的父节点，未配置时用自身
    /// </summary>
    public class PrivateChatLoopScrollInitialize : MonoBehaviour
    {
        public GameObject ChatRoomItem;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<ChatRoomInfo, ChatItemActor> _list;

        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                // Falls back to this object, so cells spawn under the scroll object itself.
                ItemSpawnTarget = transform;
            }

            // Expects a LoopScrollRect on this same object; the binding lambda hands it to every
            // cell.
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<ChatRoomInfo, ChatItemActor>(
                _loopScrollRect,
                ChatRoomItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx);
                },
                ItemSpawnTarget,
                10);
        }

        // 设置列表数据
        public void SetListBank(List<ChatRoomInfo> data)
        {
            _list.SetData(data);
        }

        public void RefillData()
        {
            _list.RefillData();
        }

        public void RefrashData()
        {
            _list.RefreshData();
        }
    }
}
