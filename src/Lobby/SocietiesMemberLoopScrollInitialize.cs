/*
 * Hosts the guild member LoopScrollRect: Initialize builds a ScrollListController whose per-cell
 * callback configures each row with the viewer context held in the four properties. The properties
 * are read only when a cell is configured, so changing them affects rows configured afterwards,
 * such as after RefreshData or RefillData. Until Initialize runs, SetListBank, RefillData and
 * RefreshData do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 公会成員列表的 LoopScroll 容器元件。
    /// </summary>
    public class SocietiesMemberLoopScrollInitialize : MonoBehaviour
    {
        public GameObject MemberItem;

        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private Utility.Other.ScrollListController<SocietiesMemberInfo, SocietiesMemberItemActor> _list;

        public SocietiesRole MyRole { get; set; }
        public long MyPlayerID { get; set; }
        public bool IsLastMember { get; set; }
        public bool IsFriendListFull { get; set; }

        /// <summary>初始化容器和 ScrollListController。</summary>
        public void Initialize()
        {
            // Without an assigned target, cells spawn under this object.
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new Utility.Other.ScrollListController<SocietiesMemberInfo, SocietiesMemberItemActor>(
                _loopScrollRect,
                MemberItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx, MyRole, MyPlayerID,
                        IsLastMember, IsFriendListFull);
                },
                ItemSpawnTarget,
                8);
        }

        /// <summary>设置成员列表数据。</summary>
        public void SetListBank(List<SocietiesMemberInfo> data)
        {
            _list?.SetData(data);
        }

        /// <summary>重新填充列表。</summary>
        public void RefillData()
        {
            _list?.RefillData();
        }

        /// <summary>刷新当前显示的条目。</summary>
        public void RefreshData()
        {
            _list?.RefreshData();
        }
    }
}
