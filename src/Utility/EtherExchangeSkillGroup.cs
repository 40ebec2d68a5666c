/*
 * Lays out skill exchange groups in rows of three and reuses row objects through a simple pool.
 * Init fixes the content RectTransform and pre-creates pooled rows, and it must run before
 * SetData. SetData returns every active row to the pool, splits the data into rows, binds each row
 * to an EtherExchangeSkillCell and rebuilds the layout. When the data is empty, it shows the
 * Nothing_Rank placeholder with a localized title instead.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using UnityEngine.U2D;
using Cysharp.Text;
using Newtonsoft.Json;

namespace Utility
{
    public class EtherExchangeSkillGroup : MonoBehaviour
    {
        public GameObject Nothing_Rank;
        public GameObject Prefab;

        public RectTransform content;
        public RectTransform targetContent;

        // Object Pool
        private Queue<GameObject> _pool = new Queue<GameObject>();
        /// <summary>
        /// Holds the rows currently shown; all of them go back to the pool on the next SetData.
        /// </summary>
        private List<GameObject> _activeObjects = new List<GameObject>();
        private const int InitialPoolSize = 8;
        private const int ItemsPerRow = 3;  // 每行顯示的技能數量

        private const string LOC_KEY_NOTHING_TITLE = "8418";
        private const string FALLBACK_NOTHING_TITLE = "暫無可兌換技能";
        private const string NODE_NOTHING_TITLE = "txt_NothingTitle";


        public void Init()
        {
            // Overrides any inspector value with this object's own RectTransform.
            content=this.GetComponent<RectTransform>();
            if (targetContent == null)
            {
                // When targetContent equals content, pooled rows stay inactive under the content
                // itself.
                targetContent=content;
            }
            Prewarm(InitialPoolSize);
        }

        public void SetData(List<ExchangeSkillGroup> data)
        {
            // Return all active objects to pool
            ReturnAllToPool();

            if (data.Count > 0)
            {
                Nothing_Rank.SetActive(false);

                // Split data into rows of ItemsPerRow
                List<List<ExchangeSkillGroup>> rowData = new List<List<ExchangeSkillGroup>>();
                List<ExchangeSkillGroup> currentRow = new List<ExchangeSkillGroup>();

                // A row closes once it holds ItemsPerRow entries; 7 entries give rows of 3, 3 and
                // 1.
                for (int i = 0; i < data.Count; i++)
                {
                    if (currentRow.Count >= ItemsPerRow)
                    {
                        rowData.Add(currentRow);
                        currentRow = new List<ExchangeSkillGroup>();
                    }
                    currentRow.Add(data[i]);
                }
                // Add remaining items in the last row
                if (currentRow.Count > 0)
                {
                    rowData.Add(currentRow);
                }

                // Create rows
                for (int i = 0; i < rowData.Count; i++)
                {
                    GameObject obj = GetOrCreateItem();
                    // Passing false for worldPositionStays keeps the row's local layout values
                    // when it moves from the pool parent.
                    obj.transform.SetParent(content, false);

                    EtherExchangeSkillCell infoItem = obj.GetComponent<EtherExchangeSkillCell>();
                    if (infoItem != null)
                    {
                        infoItem.SetData(rowData[i]);
                    }

                    // Added even when it has no EtherExchangeSkillCell, so it still returns to the
                    // pool.
                    _activeObjects.Add(obj);
                }
            }
            else
            {
                Nothing_Rank.SetActive(true);
                ApplyNothingTitle();
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }

        private void ApplyNothingTitle()
        {
            // Does nothing if the placeholder has no child of that name with a Text.
            var titleText = Nothing_Rank.transform.Find(NODE_NOTHING_TITLE)?.GetComponent<Text>();
            if (titleText == null) return;
            var locText = Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_NOTHING_TITLE);
            // An empty or null localization result falls back to the built-in title.
            titleText.text = string.IsNullOrEmpty(locText) ? FALLBACK_NOTHING_TITLE : locText;
        }

        private GameObject GetOrCreateItem()
        {
            GameObject obj;
            if (_pool.Count > 0)
            {
                obj = _pool.Dequeue();
                obj.SetActive(true);
            }
            else
            {
                // New rows are given unit scale and identity rotation under content.
                obj = Instantiate(Prefab, content);
                obj.transform.localScale = Vector3.one;
                obj.transform.localRotation = Quaternion.identity;
            }

            return obj;
        }

        private void ReturnAllToPool()
        {
            foreach (var obj in _activeObjects)
            {
                obj.SetActive(false);
                // Reparented while inactive, so the pooled row no longer sits among the shown rows
                // unless targetContent is content.
                obj.transform.SetParent(targetContent, false);
                _pool.Enqueue(obj);
            }
            _activeObjects.Clear();
        }

        private void Prewarm(int count)
        {
            if (Prefab == null || targetContent == null)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // Created under this object, then deactivated and moved to targetContent to wait
                // in the pool.
                GameObject obj = Instantiate(Prefab, transform);
                obj.SetActive(false);
                obj.transform.SetParent(targetContent, false);
                _pool.Enqueue(obj);
            }
        }
    }
}
