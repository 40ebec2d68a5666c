/*
 * Shows a row of buff icons. A pool of seven StateItem characters is built from a prefab under
 * this transform, and SetData copies buff data into those slots in order and clears any slots
 * beyond the data.
 */
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using Utility;
using Utility.Other;

namespace GameCharacter
{
    /// <summary>
    /// 状态模块
    /// </summary>
    public class StateController : CharacterModule
    {
        [SerializeField]
        private GameObject item;
        private List<StateItem> _state = new List<StateItem>();
        private Transform _pointCreat;
        private int _creatCount;
        private ObjectPool<Character> _pool;
        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            _creatCount = 7;
            _pointCreat = GetComponent<Transform>();
            // _state is filled by OnCreateItem as the pool creates each item, so its length
            // follows how many items the pool has created.
            _pool = new ObjectPool<Character>(item, _creatCount, true, _pointCreat, "", OnCreateItem);
        }

        public void SetData(List<BuffItems> stateItemInfos = null , List<int> RemoveBuffReleaseID = null)
        {
            // A null list returns early and leaves the previously shown buffs unchanged. An empty
            // list clears them all below.
            if (stateItemInfos == null)
            {
                return;
            }


            // Example: 3 buffs and 7 slots update slots 0 to 2 and clear slots 3 to 6; 9 buffs and
            // 7 slots show only the first 7.
            int itemCount = Mathf.Min(stateItemInfos.Count, _state.Count);

            // 先更新已有资料的状态
            for (int i = 0; i < itemCount; i++)
            {
                var stateItemInfo = stateItemInfos[i];
                var stateItem = _state[i];

                // A null entry on either side leaves that slot's previous content in place.
                if (stateItemInfo == null || stateItem == null)
                    continue;

                stateItem.TimeDuration = stateItemInfo.TimeDuration;
                stateItem._endTime = stateItemInfo.EndTime;
                stateItem.SpriteState = stateItemInfo.SpriteState;
                stateItem.StackCount = stateItemInfo.Stack;
                // A Stack of -1 hides the count; otherwise Count plus one is shown, so Count 2
                // displays "3".
                stateItem.CurCount = stateItemInfo.Stack == -1 ? "" : $"{stateItemInfo.Count + 1}";
            }

            // 如果有旧的多出来的状态，要清空
            for (int i = itemCount; i < _state.Count; i++)
            {
                if (_state[i] == null)
                    continue;
                // The icon is cleared explicitly as well as through Reset.
                _state[i].SpriteState = null;
                _state[i].Reset();
            }
        }

        public void Refresh()
        {
            if (!Authorized)
            {
                return;
            }

            for (int i = 0; i < _state.Count; i++)
            {
                if (_state[i] != null)
                {
                    _state[i].Refresh();
                }
            }
        }

        public void Reset()
        {
            for (int i = 0; i < _state.Count; i++)
            {
                if (_state[i] != null)
                {
                    _state[i].Reset();
                }
            }
        }

        private void OnCreateItem(Character obj)
        {
            // Each pooled item is initialized before its StateItem module is looked up. The result
            // is added even if null, and the loops above skip null slots.
            obj.Initialization();
            _state.Add(obj.FindModule<StateItem>());
        }
    }
}
