/*
 * Renders one gold exchange offer and handles its buy button. SetData fills the icon, price,
 * title, received quantity and rarity artwork from an EtherExchangeGoldClass. It then chooses
 * between the buy button and the block overlay by comparing the exchange limit with the player's
 * recorded count. OnClick checks the SkillEther balance against the price and either shows a fade
 * tip or raises an ExchangeGold workshop event carrying the stored data, so SetData must run
 * before a click.
 */
using Cysharp.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Utility
{
    public class EtherExchangeGoldCell : MonoBehaviour, PolyAndCode.UI.ICell
    {
        public Image img_icon;
        public Text txt_Title;
        public Text txt_DecompositionResult;
        public RectTransform EtherContent;
        private EtherExchangeGoldClass info;
        public GameObject img_block;
        public GameObject btn_Buy;

        [SerializeField] private Text _txtCount;
        [SerializeField] private Text _txtLimit;
        [SerializeField] private Image _imgBG;
        [SerializeField] private Sprite _spriteR;
        [SerializeField] private Sprite _spriteSR;
        [SerializeField] private Sprite _spriteSSR;
        [SerializeField] private Image _imgHint;
        [SerializeField] private Sprite _spriteHintR;
        [SerializeField] private Sprite _spriteHintSR;
        [SerializeField] private Sprite _spriteHintSSR;

        /// <summary>
        /// Returns 0 until SetData has stored data that has an exchange entry.
        /// </summary>
        public int ExchangeID
        {
            get
            {
                if (info == null || info.GachaExchangeClass == null)
                {
                    return 0;
                }
                return info.GachaExchangeClass.EXCHANGE_ID;
            }
        }

        /// <summary>
        /// Called by the loop-scroll data source before SetData; nothing is prepared here.
        /// </summary>
        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        public void SetData(EtherExchangeGoldClass info)
        {
            _txtLimit.text = "";
            this.info = info;
            img_icon.sprite = info.Sprite;
            txt_DecompositionResult.text = "x" + Singleton.Singleton<CurrencyConverter>.Inst.FormatConversion(info.GachaExchangeClass.EXCHANGE_PRICE, 2);
            txt_Title.text = Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(info.ItemClass.MESSAGE_ID ?? "");
            
            // The shown quantity comes only from the first prize setting; when the prize is not
            // found, _txtCount keeps its previous text.
            PrizeInfo prize = Singleton.Singleton<PrizeTable>.Inst.FindDataByID(info.GachaExchangeClass.PRIZE_ID);
            if (prize != null)
            {
                _txtCount.text = "x" + Singleton.Singleton<CurrencyConverter>.Inst.FormatConversion(prize.PRIZE_SETTING[0].QUANTITY, 2);
            }

            // Any rarity other than R, SR or SSR leaves both the background and hint sprites
            // unchanged.
            switch (info.ItemClass.RARITY)
            {
                case "R":
                    _imgBG.sprite = _spriteR;
                    _imgHint.sprite = _spriteHintR;
                    break;
                case "SR":
                    _imgBG.sprite = _spriteSR;
                    _imgHint.sprite = _spriteHintSR;
                    break;
                case "SSR":
                    _imgBG.sprite = _spriteSSR;
                    _imgHint.sprite = _spriteHintSSR;
                    break;
            }
            // An EXCHANGE_COUNT of 0 means no limit: the counter stays blank and buying stays
            // enabled.
            if (info.GachaExchangeClass.EXCHANGE_COUNT == 0)
            {
                _txtLimit.text = "";
                btn_Buy.SetActive(true);
                img_block.SetActive(false);
            }
            else
            {
                // A missing cached exchange record counts as 0 used. For example, 3 used of a
                // limit of 3 shows "3/3" and hides the buy button behind the block.
                long usedTimes = info.SkilletherExchange != null ? info.SkilletherExchange.ExchangeGet : 0;
                _txtLimit.text = string.Format("{0}/{1}", usedTimes, info.GachaExchangeClass.EXCHANGE_COUNT);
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
            // Rebuilds the layout now so the container sizes to the new text in this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(EtherContent);
        }

        public void RegisterEvent(System.Action<EtherExchangeGoldClass, Transform> detial)
        {
        }

        /// <summary>
        /// Raises the exchange only when the SkillEther balance covers EXCHANGE_PRICE; a balance of
        /// 40 against a price of 50 shows the localized tip and stops.
        /// </summary>
        public void OnClick()
        {
            if (info != null && info.GachaExchangeClass != null && Singleton.Singleton<ItemTool>.Inst.GetItem("SkillEther", "0") < info.GachaExchangeClass.EXCHANGE_PRICE)
            {
                var localizedMessage = Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7128");
                TipEvent.Trigger(TipEventType.Fade, localizedMessage);
                return;
            }
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeGold, 0, 0, 0, null, 0, null, null, info);
        }
    }
}
