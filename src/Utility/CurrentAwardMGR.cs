/*
 * Keeps a pool of CurrentRankActor rows under _content, one row per award group. UpdateData grows
 * the pool from the prefab as needed, fills and activates the first N rows, and deactivates the
 * rest. Rows are never destroyed, so later calls reuse them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

namespace Utility
{
    public class CurrentAwardMGR : MonoBehaviour
    {
        [SerializeField]
        private CanvasGroup _canvasGroup;

        [SerializeField]
        private SpriteAtlas _spriteAtlas;

        [SerializeField]
        private GameObject _prefab;

        [SerializeField]
        private RectTransform _content;

        [SerializeField]
        private List<CurrentRankActor> _currentRankActors = new List<CurrentRankActor>();

        public void Show()
        {
        }

        public void Hide()
        {
        }

        public void UpdateData(List<GroupAwardData> groupAwardDataList)
        {
            for (var i = 0; i < groupAwardDataList.Count; i++)
            {
                // The pool grows one row at a time; with 3 pooled rows and 5 groups, two new rows
                // are instantiated.
                if (i >= _currentRankActors.Count)
                {
                    var obj = Instantiate(_prefab, _content);
                    var actor = obj.GetComponent<CurrentRankActor>();
                    _currentRankActors.Add(actor);
                }

                _currentRankActors[i].gameObject.SetActive(true);
                _currentRankActors[i].UpdateData(groupAwardDataList[i], _spriteAtlas);
            }

            // Rows beyond the current group count are deactivated but kept for reuse.
            for (var i = groupAwardDataList.Count; i < _currentRankActors.Count; i++)
                _currentRankActors[i].gameObject.SetActive(false);
        }

        public void Reset()
        {
            foreach (var actor in _currentRankActors)
            {
                // Null entries in the serialized list are skipped.
                if (actor != null)
                    actor.gameObject.SetActive(false);
            }
        }
    }
}
