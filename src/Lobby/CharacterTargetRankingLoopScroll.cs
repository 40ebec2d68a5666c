/*
 * Runs a horizontal, virtualised strip of character targets. Only items whose index falls within
 * the viewport plus a buffer on each side exist; they are taken from and returned to an ObjectPool
 * and placed at their index times a fixed item width. Content width is set from the character
 * count so the ScrollRect can scroll the full range. Each scroll change recomputes the visible
 * index range and spawns or despawns items to match. Selection is held as a character ID rather
 * than an index, so it survives recycling.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Other;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    [RequireComponent(typeof(ScrollRect))]
    public class CharacterTargetRankingLoopScroll : MonoBehaviour
    {
        public GameObject Prefab;
        public Transform ItemSpawnTarget;
        public Action<int> OnCharacterSelected;

        private ScrollRect _scrollRect;
        private RectTransform _content;
        private RectTransform _viewport;
        private ObjectPool<CharacterTargetItem> _itemPool;
        private readonly List<int> _characterIDs = new List<int>();
        /// <summary>
        /// Maps each data index to the spawned item currently showing it.
        /// </summary>
        private readonly Dictionary<int, CharacterTargetItem> _activeItems = new Dictionary<int, CharacterTargetItem>();
        /// <summary>
        /// Reused each refresh to collect keys to despawn, because the dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private readonly List<int> _despawnBuffer = new List<int>(8);
        private float _itemWidth = ItemWidthFallback;
        private int _visibleCount = 6;
        /// <summary>
        /// Start of the last range drawn; -1 makes the next refresh rebuild.
        /// </summary>
        private int _firstVisibleIdx = -1;
        private int _selectedID = -1;
        private bool _isInitialized;

        private const float ItemWidthFallback = 150f;
        private const int VisibleBuffer = 2;

        private void OnEnable()
        {
            // Forces a full rebuild on re-enable so the items match the current scroll position.
            if (_isInitialized)
                RefreshVisibleRange(true);
        }

        public void Initialize()
        {
            _scrollRect = GetComponent<ScrollRect>();
            _content = _scrollRect.content;
            // Falls back to the ScrollRect's own rect when no viewport is assigned.
            _viewport = _scrollRect.viewport != null ? _scrollRect.viewport : (RectTransform)_scrollRect.transform;
            if (ItemSpawnTarget == null)
                ItemSpawnTarget = _content != null ? _content : transform;

            ReadItemWidthFromPrefab();
            _itemPool = new ObjectPool<CharacterTargetItem>(
                Prefab,
                8,
                false,
                ItemSpawnTarget);

            _scrollRect.horizontal = true;
            _scrollRect.vertical = false;
            // Removing the listener first keeps a single listener if Initialize runs more than
            // once.
            _scrollRect.onValueChanged.RemoveListener(OnScrollChanged);
            _scrollRect.onValueChanged.AddListener(OnScrollChanged);
            _isInitialized = true;
        }

        public void SetCharactersFromTable()
        {
            List<int> ids = new List<int>();
            var characters = Utility.Singleton.Singleton<Utility.CharacterTable>.Inst.GetAllCharacters();
            foreach (var c in characters)
            {
                // Only rows whose ENABLED field equals this fixed string are listed, in table
                // order.
                if (c.ENABLED == "啟用") // Check if enabled
                {
                    ids.Add(c.CHARACTERS_ID);
                }
            }
            SetCharacters(ids);
        }

        public void SetCharacters(List<int> characterIDs)
        {
            if (!_isInitialized) Initialize();
            DespawnAllItems();
            _characterIDs.Clear();
            if (characterIDs != null) _characterIDs.AddRange(characterIDs);
            // Every new list selects its first character, or -1 when it is empty.
            _selectedID = _characterIDs.Count > 0 ? _characterIDs[0] : -1;

            if (_content != null)
            {
                Vector2 size = _content.sizeDelta;
                // For example, 10 characters at 150 wide make the content 1500 wide.
                size.x = _characterIDs.Count * _itemWidth;
                _content.sizeDelta = size;
                _content.anchoredPosition = Vector2.zero; // Reset scroll
            }
            RefreshVisibleRange(true);
        }

        public int SelectedID => _selectedID;

        public void SetSelected(int characterID)
        {
            _selectedID = characterID;
            foreach (var kvp in _activeItems)
            {
                kvp.Value.SetSelected(kvp.Value.CharacterID == _selectedID);
            }
        }

        private void ReadItemWidthFromPrefab()
        {
            if (Prefab == null)
            {
                _itemWidth = ItemWidthFallback;
                return;
            }

            RectTransform itemRt = Prefab.GetComponent<RectTransform>();
            float prefabWidth = itemRt != null ? itemRt.rect.width : 0f;
            _itemWidth = prefabWidth > 0f ? prefabWidth : ItemWidthFallback;
        }

        private void OnScrollChanged(Vector2 _)
        {
            RefreshVisibleRange(false);
        }

        private void RefreshVisibleRange(bool forceRebuild)
        {
            if (!_isInitialized || _content == null || _viewport == null) return;
            if (_characterIDs.Count == 0)
            {
                DespawnAllItems();
                return;
            }

            float viewportW = _viewport.rect.width;
            // A viewport of zero width (not yet laid out) is treated as _visibleCount items wide.
            if (viewportW <= 0f) viewportW = _itemWidth * _visibleCount;
            // For example, a viewport of 600 with items of 150 gives ceil(4) plus 2 buffer items
            // per side, so 8.
            int visibleCount = Mathf.CeilToInt(viewportW / _itemWidth) + (VisibleBuffer * 2);

            float contentOffset = -_content.anchoredPosition.x;
            // Scrolling right makes anchoredPosition.x negative, so it is negated. An offset of
            // 450 at width 150 gives floor(3) minus 2, first index 1; with 20 characters the last
            // index is min(19, 1+8-1) = 8.
            int firstIdx = Mathf.FloorToInt(contentOffset / _itemWidth) - VisibleBuffer;
            firstIdx = Mathf.Clamp(firstIdx, 0, Mathf.Max(0, _characterIDs.Count - 1));
            int lastIdx = Mathf.Min(_characterIDs.Count - 1, firstIdx + visibleCount - 1);

            // Plain scroll events do nothing until the first index or the count changes.
            if (!forceRebuild && firstIdx == _firstVisibleIdx && visibleCount == _visibleCount) return;

            _despawnBuffer.Clear();
            foreach (var kvp in _activeItems)
            {
                if (kvp.Key < firstIdx || kvp.Key > lastIdx)
                    _despawnBuffer.Add(kvp.Key);
            }
            for (int i = 0; i < _despawnBuffer.Count; i++)
            {
                int tag = _despawnBuffer[i];
                _itemPool.Despawn(_activeItems[tag]);
                _activeItems.Remove(tag);
            }

            for (int idx = firstIdx; idx <= lastIdx; idx++)
            {
                if (_activeItems.ContainsKey(idx))
                {
                    // Items that are already spawned are only repositioned.
                    UpdateItemPosition(_activeItems[idx], idx);
                    continue;
                }

                CharacterTargetItem item = _itemPool.Spawn(true);
                item.transform.SetParent(ItemSpawnTarget, false);
                ResetItemAnchor(item);

                int charID = _characterIDs[idx];
                item.Setup(charID, OnItemClick);
                item.SetSelected(charID == _selectedID);
                UpdateItemPosition(item, idx);
                _activeItems[idx] = item;
            }

            _firstVisibleIdx = firstIdx;
            _visibleCount = visibleCount;
        }

        private void UpdateItemPosition(CharacterTargetItem item, int dataIdx)
        {
            RectTransform rt = item.transform as RectTransform;
            if (rt == null) return;
            Vector2 localPos = rt.anchoredPosition;
            // Anchors sit at the left edge, so adding pivot.x times the width lines the item's
            // left edge up with its slot. With pivot 0.5, index 2 at width 150 lands at 375.
            localPos.x = dataIdx * _itemWidth + (rt.pivot.x * _itemWidth);
            localPos.y = 0f;
            rt.anchoredPosition = localPos;
        }

        private void ResetItemAnchor(CharacterTargetItem item)
        {
            RectTransform rt = item.transform as RectTransform;
            if (rt == null) return;
            // Left-middle anchors make anchoredPosition.x a distance from the content's left edge,
            // which UpdateItemPosition relies on.
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        private void OnItemClick(int characterID)
        {
            // Selection changes locally before the listener is told.
            SetSelected(characterID);
            OnCharacterSelected?.Invoke(characterID);
        }

        private void DespawnAllItems()
        {
            foreach (var kvp in _activeItems)
            {
                _itemPool.Despawn(kvp.Value);
            }
            _activeItems.Clear();
            // Resetting this makes the next refresh rebuild fully.
            _firstVisibleIdx = -1;
        }
    }
}
