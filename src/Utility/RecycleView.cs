/*
 * Sizes the content to count times CellHeight and keeps at most VisibleCount template copies,
 * placed at the rows now in view. Init must run first: it takes and hides the template and makes
 * each scroll call Refresh, which skips the work unless the first visible row has changed.
 * ShowList sets the count, adds cells and forces a full refill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// Vertical list over a ScrollRect that keeps only the cells in view: a few copies of the
    /// cell template (the content's first child) are moved and re-filled, through the callback
    /// (cell, index), as the list scrolls.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class RecycleView : MonoBehaviour
    {
        public float CellHeight = 100f;
        public int VisibleCount = 10;

        private ScrollRect _scroll;
        private GameObject _template;
        private Action<GameObject, int> _onCell;
        private readonly List<GameObject> _cells = new List<GameObject>();
        private int _count;
        private int _first = -1;

        public void Init(Action<GameObject, int> onCell)
        {
            _onCell = onCell;
            _scroll = GetComponent<ScrollRect>();
            if (_template == null && _scroll.content.childCount > 0)
            {
                _template = _scroll.content.GetChild(0).gameObject;
                _template.SetActive(false);
            }
            _scroll.onValueChanged.AddListener(_ => Refresh(false));
        }

        public void ShowList(int count)
        {
            _count = count;
            _scroll.content.sizeDelta = new Vector2(_scroll.content.sizeDelta.x, count * CellHeight);
            // The cell pool only grows; cells beyond a shorter list are hidden in Refresh.
            while (_cells.Count < Mathf.Min(VisibleCount, count))
                _cells.Add(Instantiate(_template, _scroll.content));
            Refresh(true);
        }

        private void Refresh(bool force)
        {
            // The scroll offset picks the first row, capped so the cells still reach the end:
            // CellHeight 100 and offset 250 give row 2, and 30 rows over 10 cells cap it at 20.
            int first = Mathf.Clamp((int)(_scroll.content.anchoredPosition.y / CellHeight), 0, Mathf.Max(0, _count - _cells.Count));
            if (!force && first == _first) return;
            _first = first;
            for (int i = 0; i < _cells.Count; i++)
            {
                int index = first + i;
                var cell = _cells[i];
                bool show = index < _count;
                cell.SetActive(show);
                if (!show) continue;
                ((RectTransform)cell.transform).anchoredPosition = new Vector2(0f, -index * CellHeight);
                _onCell?.Invoke(cell, index);
            }
        }
    }
}
