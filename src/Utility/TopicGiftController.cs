/*
 * Lists topic gift products in a scroll view, sorted by ItemSort. Only products whose store table
 * row has the ITEM_TARGET value checked in SetData are kept. Item objects come from a pool that
 * starts with ten inactive instances, grows on demand and never shrinks. Each SetData hides the
 * whole pool and reactivates only as many entries as there are products. The panel is shown and
 * hidden through its CanvasGroup, so it stays active while hidden.
 */
using System;
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class TopicGiftController : MonoBehaviour {
        [SerializeField] private GameObject _prefab;
        private const float ScrollVerticalTop = 1f;

        private readonly Dictionary<string, GameObject> _rootTransformCache = new();
        private readonly List<GameObject> _itemPool = new();
        private CanvasGroup _canvasGroup;
        private RectTransform _content;
        private ScrollRect _scrollRect;

        public void Initialize() {
            _canvasGroup = GetComponent<CanvasGroup>();
            _scrollRect = Utilities.Select(_rootTransformCache, transform, "TopicScroll")
                .GetComponent<ScrollRect>();
            _content = Utilities.Select(_rootTransformCache, transform, "Content")
                .GetComponent<RectTransform>();
            // The scroll rect and content must be found before preloading, because each instance
            // is parented to the content and given the viewport fade.
            PreloadItems(10);
            HideCanvas();
        }

        public void ShowCanvas() {
            _canvasGroup.alpha = 1;
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;
        }

        public void HideCanvas() {
            _canvasGroup.alpha = 0;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
        }

        public void SetData(List<BeginnerGiftProductInfo> products) {
            // A null list leaves the current entries untouched.
            if (products == null)
                return;

            var topicList = new List<BeginnerGiftProductInfo>();
            foreach (var data in products) {
                var storeData = StoreTable.Inst.FindDataByID(data.StoreID);
                // Products with no store table row are skipped.
                if (storeData == null) continue;
                if (storeData.ITEM_TARGET != "主題禮包") continue;
                topicList.Add(data);
            }

            // Ascending ItemSort, so lower values appear first.
            topicList.Sort((a, b) => a.ItemSort.CompareTo(b.ItemSort));

            var titleText = Utilities.Select(_rootTransformCache, transform, "img_title_box/txt_Title")
                ?.GetComponent<Text>();
            BeginnerGiftConst.ApplyText(titleText, BeginnerGiftConst.TitleTextTopic);

            // For example, if the previous list had 12 entries and this one has 5, entries 0 to 4
            // are reused and 5 to 11 stay hidden.
            HideAllItems();

            for (var i = 0; i < topicList.Count; i++) {
                var item = GetOrCreateItem(i).GetComponent<TopicGiftInfo>();
                item.Initialize();
                item.Setup(topicList[i]);
            }

            // A vertical normalized position of 1 scrolls the list back to the top.
            if (_scrollRect != null) _scrollRect.verticalNormalizedPosition = ScrollVerticalTop;
        }

        private void PreloadItems(int count) {
            for (var i = 0; i < count; i++) {
                var item = Instantiate(_prefab, _content);
                ApplyScrollFade(item);
                item.SetActive(false);
                _itemPool.Add(item);
            }
        }

        /// <summary>
        /// Index i maps to pool slot i. An index past the end adds a new instance, which starts
        /// active.
        /// </summary>
        private GameObject GetOrCreateItem(int index) {
            if (index < _itemPool.Count) {
                _itemPool[index].SetActive(true);
                return _itemPool[index];
            }

            var item = Instantiate(_prefab, _content);
            ApplyScrollFade(item);
            _itemPool.Add(item);
            return item;
        }

        private void ApplyScrollFade(GameObject item) {
            if (_scrollRect == null) return;
            ScrollFadeController.ApplyTo(_scrollRect.viewport, item.transform);
        }

        private void HideAllItems() {
            foreach (var item in _itemPool) item.SetActive(false);
        }
    }
}
