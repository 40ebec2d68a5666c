/*
 * Displays one item exchange offer inside the item loop scroll and raises an ExchangeItem workshop
 * event when clicked. ConfigureCell shows the atlas icon or loads one asynchronously, then writes
 * the price, title and tip text. It also toggles the buy button and block overlay by comparing the
 * exchange limit with the recorded count.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Utility
{
    //道具兌換
    public class EtherExchangeItemCell : MonoBehaviour, PolyAndCode.UI.ICell
    {
        public Image img_icon;
        public Text txt_Title;
        public Text txt_Info;
        public Text txt_Count;
        public Text txt_DecompositionResult;
        public RectTransform EtherContent;
        private EtherExchangeItemClass info;
        public GameObject img_block;
        public GameObject btn_Buy;
        /// <summary>
        /// 每次 ConfigureCell +1。Sprite async load 完 callback 比對不上代表 cell 已 reuse，
        /// 跳過 img_icon.sprite 寫入避免顯示舊資料貼圖。
        /// </summary>
        private int _spriteToken;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }
        
       
        public void ConfigureCell(EtherExchangeItemClass info, int cellIndex)
        {
            this.info = info;

            int token = ++_spriteToken;
            // Assigned even when null so a reused cell drops the previous item's icon while the
            // load runs.
            img_icon.sprite = info.Sprite;
            // Loads only when the atlas had no sprite and the item names an icon.
            if (info.Sprite == null && info.ItemClass.ICON != null)
            {
                Singleton.Singleton<TextureCacheData>.Inst.LoadData(
                    info.ItemClass.ICON,
                    sprite =>
                    {
                        // this == null uses Unity's destroyed-object check, so a callback that
                        // arrives after the cell is destroyed does nothing.
                        if (token != _spriteToken || this == null) { return; }
                        img_icon.sprite = sprite;
                    });
            }
            // The price is shown as the raw number, with no formatting.
            txt_DecompositionResult.text = $"{info.GachaExchangeClass.EXCHANGE_PRICE}";
            txt_Title.text = Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(info.ItemClass.MESSAGE_ID ?? "");
            
            txt_Info.text = Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{info.ItemClass.TIP_ID}");
            // An EXCHANGE_COUNT of 0 means no limit and shows the "^" marker instead of a counter.
            if (info.GachaExchangeClass.EXCHANGE_COUNT == 0)
            {
                txt_Count.text = "^";
                btn_Buy.SetActive(true);
                img_block.SetActive(false);

            }
            else
            {
                // A missing cached record counts as 0 used; 2 used of a limit of 5 shows "2/5" and
                // keeps buying enabled.
                long usedTimes =info.SkilletherExchange != null ?info.SkilletherExchange.ExchangeGet:0;
                txt_Count.text = string.Format("{0}/{1}", usedTimes,
                    info.GachaExchangeClass.EXCHANGE_COUNT);
                if (usedTimes >= info.GachaExchangeClass.EXCHANGE_COUNT)
                {
                    btn_Buy.SetActive(false);
                    img_block.SetActive(true);
                }
                else
                {
                    img_block.SetActive(false);
                    btn_Buy.SetActive(true);
                }
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(EtherContent);
        }
        public void RegisterEvent(System.Action<EtherExchangeItemClass, Transform> detial)
        {
            
        }
        
        public void OnClick()
        {
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeItem, 0, 0, 0, null, 0, null, null, null,
                info);
        }
    }
}
