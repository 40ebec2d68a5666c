/*
 * Builds one rank cell of the exchange scroll: a title plus rows of three ExchangeRankItem slots
 * taken from the cell's own content hierarchy. Initialize collects the rows and items once and
 * hides all of them on every call. ConfigureCell then shows just enough rows and fills items in
 * order. Finally it raises RebuildExchange so CanvasGachaExchange re-lays out the scroll content.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using Utility.Event;
using PolyAndCode.UI;
namespace Utility
{
    public class ExchangeRankCell : MonoBehaviour, ICell
    {
        #region Animator Variables

        [SerializeField] private Text txt_Title;

        [SerializeField] private GameObject prefab;

        //直向的內容
        [SerializeField] private RectTransform content;

        [SerializeField] private List<ExchangeRankItem> _exchangeRankItems = new List<ExchangeRankItem>();

        [SerializeField] private List<GameObject> _itemObj = new List<GameObject>();

        //初始化安全旗幟
        private bool _isInitialized;

        #endregion Animator Variables

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            // Rows are the direct children of content, and items are the children of each row's
            // Layout. Collection and each item's click listener are set up only once.
            if (!_isInitialized)
            {
                _isInitialized = true;
                _itemObj.Clear();
                _exchangeRankItems.Clear();
                //初始化第一次裁切與資料填充
                foreach (Transform item in content)
                {
                    _itemObj.Add(item.gameObject);
                    var list = item.transform.Find("Layout")?.GetComponent<RectTransform>();
                    foreach (Transform child in list)
                    {
                        _exchangeRankItems.Add(child.GetComponent<ExchangeRankItem>());
                    }
                }
                foreach (var rank in _exchangeRankItems)
                {
                    rank.Initialize();
                }
            }

            // Hiding every row and item on each call keeps a reused cell from showing the previous
            // rank's items.
            ResetAll();
            //更新填充後的高度
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }

        public void ConfigureCell(List<GachaExchangeClass> contactInfo, int cellIndex)
        {

            // Three items per row, so 7 items need ceil(7/3) = 3 rows. contactInfo must not hold
            // more items than were collected.
            int value = (int)Math.Ceiling(contactInfo.Count / 3d);
            for (int i = 0; i < value; i++)
            {
                _itemObj[i].SetActive(true);
            }
            for (int i = 0; i < contactInfo.Count; i++)
            {
                _exchangeRankItems[i].SetData(contactInfo[i]);
            }
            //更新填充後的高度
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            // The title number is the cell's position in the scroll, starting at 1.
            txt_Title.text = $"RANK {cellIndex + 1}";
            // Lets CanvasGachaExchange rebuild the whole content now that this cell's height has
            // changed.
            GachaEvent.Trigger(GachaEventType.RebuildExchange, null, null, null, 0, null);
        }

        public void RegisterEvent(Action<List<GachaExchangeClass>, Transform> detial)
        {

        }
        private void ResetAll()
        {
            foreach (var item in _exchangeRankItems)
            {
                item.Reset();
            }
            foreach (var item in _itemObj)
            {
                item.SetActive(false);
            }
        }
    }
}
