/*
 * Builds and shows the gold exchange list as plain instantiated cells under a ScrollRect. SetData
 * stores the exchange table rows. ShowCanvas calls UpdateData, which turns each gold row into
 * EtherExchangeGoldClass entries, sorts them and replaces every cell; it then makes the
 * CanvasGroup visible and interactive. HideCanvas hides the group and destroys the cells, so each
 * show rebuilds from the current rows and cache. BuildGuideTarget uses the same rows to pick a
 * single entry without touching the cells.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;

namespace Utility
{
    public class EtherExchangeGoldViewMGR : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        
        public ScrollRect _scrollRect;
        public GameObject _prefab;
        
        public SpriteAtlas spriteAtlas;
        /// <summary>
        /// Holds the rows given through SetData; the list is kept by reference, not copied.
        /// </summary>
        List<GachaExchangeClass> exchangeList = new List<GachaExchangeClass>();
        
        /// <summary>
        /// Tracks the cells created by SetExchangeList so ClearExchangeList can destroy them.
        /// </summary>
        List<EtherExchangeGoldCell> exchangeGoldList = new List<EtherExchangeGoldCell>();
    
        public void InitializeUI()
        {
            // A normalized vertical position of 1 scrolls the view to the top.
            _scrollRect.verticalNormalizedPosition = 1;
        }
        public void SetData(List<GachaExchangeClass> exchangeList)
        {
            this.exchangeList = exchangeList;
        }
    
        public void ShowCanvas()
        {
            UpdateData();
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }
    
        public void HideCanvas()
        {
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            ClearExchangeList();
        }
    
        /// <summary>
        /// Produces one entry per prize setting whose item is found, so a prize with two known
        /// items yields two cells for the same exchange row. Each entry carries the cached exchange
        /// record with the same EXCHANGE_ID, or null when the cache or the record is absent.
        /// List.Sort is not stable, so entries sharing an EXCHANGE_SORT may appear in any order.
        /// </summary>
        public void UpdateData()
        {
            var lists= new List<EtherExchangeGoldClass>();
    
            foreach(var item in exchangeList)
            {
                // Only rows with an empty ITEM_NAME and a non-zero PRIZE_ID are treated as gold
                // offers; all other rows are skipped.
                if (item.ITEM_NAME == "" && item.PRIZE_ID != 0)
                {
                    var prize=Singleton.Singleton<PrizeTable>.Inst.FindDataByID(item.PRIZE_ID);
                    if (prize != null)
                    {
                        foreach (var prizeSetting in prize.PRIZE_SETTING)
                        {
                            var item_t=Singleton.Singleton<ItemTable>.Inst.FindDataByName(prizeSetting.ITEM_NAME);
                            if (item_t != null)
                            {
                                EtherExchangeGoldClass etherExchangeClass = new EtherExchangeGoldClass();
                                etherExchangeClass.GachaExchangeClass = item;
                                etherExchangeClass.ItemClass = item_t;
                                etherExchangeClass.Sprite = spriteAtlas.GetSprite(item_t.ICON);
                                if (Singleton.Singleton<CacheData>.Inst.SkilletherExchangelistnfo != null)
                                {
                                    etherExchangeClass.SkilletherExchange = Singleton.Singleton<CacheData>.Inst
                                       .SkilletherExchangelistnfo.List.Find(x =>
                                            x.ExchangeID == item.EXCHANGE_ID);
                                }
                                lists.Add(etherExchangeClass);
                            }
                        }
                    }
                }
            }
            //lists根據SORT排序
            lists.Sort((a, b) => a.GachaExchangeClass.EXCHANGE_SORT.CompareTo(b.GachaExchangeClass.EXCHANGE_SORT));
            SetExchangeList(lists);
        }

        /// <summary>
        /// 建構當前最低排序的金幣交換項目供教學引導使用。
        /// 規則依照 UpdateData()，「無 ITEM_NAME + 有大獎 PRIZE」為金幣；排序以 EXCHANGE_SORT 最小者優先。
        /// 任何資料缺失（找不到大獎 / 物品）會略過該項，若無可建則回傳 null。
        /// </summary>
        public EtherExchangeGoldClass BuildGuideTarget()
        {
            // A null row list yields null.
            if (exchangeList == null)
            {
                return null;
            }
            GachaExchangeClass best = null;
            foreach (var item in exchangeList)
            {
                if (item.ITEM_NAME != "" || item.PRIZE_ID == 0)
                {
                    continue;
                }
                // Rows whose prize or items cannot be resolved never become the target; the
                // winning entry is built again below.
                if (BuildGoldClass(item) == null)
                {
                    continue;
                }
                // Strict less-than keeps the earliest row on ties: with sort values 5, 2, 2 the
                // first 2 is selected.
                if (best == null || item.EXCHANGE_SORT < best.EXCHANGE_SORT)
                {
                    best = item;
                }
            }
            return best == null ? null : BuildGoldClass(best);
        }

        /// <summary>
        /// 將單一 GachaExchangeClass 轉為 EtherExchangeGoldClass（與 UpdateData 內 prizeSetting 迴圈行為一致）。
        /// 若大獎或道具表查不到，回傳 null。
        /// </summary>
        EtherExchangeGoldClass BuildGoldClass(GachaExchangeClass item)
        {
            var prize = Singleton.Singleton<PrizeTable>.Inst.FindDataByID(item.PRIZE_ID);
            if (prize == null)
            {
                return null;
            }
            // Stops at the first prize setting whose item exists, so the result uses that item
            // even when later settings also resolve.
            foreach (var prizeSetting in prize.PRIZE_SETTING)
            {
                var item_t = Singleton.Singleton<ItemTable>.Inst.FindDataByName(prizeSetting.ITEM_NAME);
                if (item_t != null)
                {
                    var etherExchangeClass = new EtherExchangeGoldClass
                    {
                        GachaExchangeClass = item,
                        ItemClass = item_t,
                        Sprite = spriteAtlas.GetSprite(item_t.ICON),
                    };
                    if (Singleton.Singleton<CacheData>.Inst.SkilletherExchangelistnfo != null)
                    {
                        etherExchangeClass.SkilletherExchange = Singleton.Singleton<CacheData>.Inst
                           .SkilletherExchangelistnfo.List.Find(x => x.ExchangeID == item.EXCHANGE_ID);
                    }
                    return etherExchangeClass;
                }
            }
            return null;
        }

        void SetExchangeList(List<EtherExchangeGoldClass> lists)
        {
            // Old cells are destroyed first so repeated calls do not stack duplicates.
            ClearExchangeList();
            foreach (var item in lists)
            {
                // Each cell is parented under the scroll content; only those with an
                // EtherExchangeGoldCell are bound and tracked.
                var exchangeCell = Instantiate(_prefab, _scrollRect.content).GetComponent<EtherExchangeGoldCell>();
                if (exchangeCell != null)
                {
                    exchangeCell.SetData(item);
                    exchangeGoldList.Add(exchangeCell);
                }
            }
        }
        
        private void ClearExchangeList()
        {
            foreach (var item in exchangeGoldList)
            {
                // Unity's null check skips cells that were already destroyed elsewhere.
                if (item != null)
                {
                    Destroy(item.gameObject);
                }
            }
            exchangeGoldList.Clear();
        }
    }
}
