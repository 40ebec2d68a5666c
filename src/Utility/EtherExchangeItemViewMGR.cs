/*
 * Builds the item exchange list for the loop scroll and shows or hides its CanvasGroup.
 * InitializeUI must run once first, because it sets up the loop scroll whose bank SetListBank
 * fills. SetData stores the exchange rows. ShowCanvas rebuilds the entries from those rows before
 * making the panel visible, while HideCanvas only hides it and leaves the bound data in place.
 */
using Cysharp.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Localization;

namespace Utility
{
    public class EtherExchangeItemViewMGR : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        public LoopScrollRect loopScrollRect;

        public EtherExchangeItemLoopScrollInitialize LoopScrollInitialize;
        public SpriteAtlas spriteAtlas;
        List<GachaExchangeClass> exchangeList = new List<GachaExchangeClass>();
        public void InitializeUI()
        {
            loopScrollRect.verticalNormalizedPosition = 1;
            LoopScrollInitialize.Initialize();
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
        }

        /// <summary>
        /// Keeps every row whose ITEM_NAME resolves in ItemTable, in the rows' own order with no
        /// sorting. Each kept row gets the cached exchange record that shares its EXCHANGE_ID, or
        /// null when none is cached.
        /// </summary>
        public void UpdateData()
        {
            var lists= new List<EtherExchangeItemClass>();
            
             foreach(var item in exchangeList)
            {
                //道具兌換邏輯
                var item_t=Singleton.Singleton<ItemTable>.Inst.FindDataByName(item.ITEM_NAME);
                if (item_t != null)
                {
                    EtherExchangeItemClass etherExchangeClass = new EtherExchangeItemClass();
                    etherExchangeClass.GachaExchangeClass = item;
                    etherExchangeClass.ItemClass = item_t;
                    // The atlas may lack the icon; in that case the cell loads it asynchronously.
                    etherExchangeClass.Sprite=spriteAtlas.GetSprite(item_t.ICON);
                    if (Singleton.Singleton<CacheData>.Inst.SkilletherExchangelistnfo != null)
                    {
                        etherExchangeClass.SkilletherExchange = Singleton.Singleton<CacheData>.Inst
                           .SkilletherExchangelistnfo.List.Find(x =>
                                x.ExchangeID == item.EXCHANGE_ID);
                    }
                    lists.Add(etherExchangeClass);
                }
            }
            SetExchangeList(lists);
        }

        /// <summary>
        /// Hands the whole list to the loop scroll, which refills from it.
        /// </summary>
        void SetExchangeList(List<EtherExchangeItemClass> lists)
        {
            LoopScrollInitialize.SetListBank(lists);
        }
    }
}
