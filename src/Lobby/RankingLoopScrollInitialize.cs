/*
 * Sets up a pooled scroll list of ranking rows on the LoopScrollRect attached to the same object
 * and passes data through to it. Initialize must run before SetListBank, RefillData or
 * RefreshData, since those methods use the controller that Initialize creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Lobby;
using Utility.Other;

namespace Lobby
{
    public class RankingLoopScrollInitialize : MonoBehaviour
    {
        [FormerlySerializedAs("Prefab")]
        [SerializeField] private GameObject _prefab = null;
        [FormerlySerializedAs("ItemSpawnTarget")]
        [SerializeField] private Transform _itemSpawnTarget = null;

        public Action<RankingItemInfo, Transform> ShowDetailCallback = null;
        public Action<Transform> DeleteCallback = null;
        public Action<Transform> AwardGetCallback = null;

        private LoopScrollRect _loopScrollRect = null;
        private ScrollListController<RankingItemInfo, RankingItemActor> _list;

        public void Initialize()
        {
            if (_itemSpawnTarget == null)
            {
                // If no spawn parent is assigned, this object's own transform is used instead.
                _itemSpawnTarget = transform;
            }
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<RankingItemInfo, RankingItemActor>(
                _loopScrollRect,
                _prefab,
                (item, data, idx) =>
                {
                    // When a row has a LayoutElement, its preferred height is set to the row's
                    // RectTransform height, so the layout keeps the prefab's size.
                    var le = item.GetComponent<LayoutElement>();
                    if (le != null)
                    {
                        le.preferredHeight = item.GetComponent<RectTransform>().sizeDelta.y;
                    }

                    // Each bound row is prepared in this order: it receives the scroll rect, gets
                    // the viewport fade, and only then is filled with its data.
                    item.Initialize(_loopScrollRect);
                    ScrollFadeController.ApplyTo(_loopScrollRect.viewport, item);
                    item.ConfigureCell(data, idx);
                },
                _itemSpawnTarget,
                10
            );
        }

        public void RegisterEvent(Action<RankingItemInfo, Transform> detail)
        {
            // Only the detail callback is set here; the other callback fields are assigned
            // directly.
            ShowDetailCallback = detail;
        }

        public void SetListBank(List<RankingItemInfo> data)
        {
            _list.SetData(data);
        }

        public void RefillData()
        {
            _list.RefillData();
        }

        public void RefreshData()
        {
            _list.RefreshData();
        }
    }
}
