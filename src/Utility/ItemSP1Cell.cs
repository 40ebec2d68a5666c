/*
 * Renders one row of the SP1 exchange list. When clicked, it raises an SP1Event of type Exchange
 * carrying its SP1ExchangeClass, which the exchange panel uses to open. SetData fills the price,
 * title, icon, rarity frame and hint sprites, then shows either a buy button or a sold-out block
 * based on the exchange limit and the count already taken, and finally rebuilds the layout.
 */
using DG.Tweening;
using SuperScrollView;
using System;
using UnityEngine;
using UnityEngine.UI;

using Random = UnityEngine.Random;
using Utility.Singleton;
using Utility.Localization;
using PolyAndCode.UI;
using UnityEngine.EventSystems;
using Utility.Event;

namespace Utility
{
    public class ItemSP1Cell : MonoBehaviour, ICell
    {
        public Image img_icon;
        public Text txt_Title;
        public Text txt_DecompositionResult;
        /// <summary>
        /// Rebuilt at the end of SetData so its size follows the new texts.
        /// </summary>
        public RectTransform EtherContent;
        /// <summary>
        /// Entry sent with the Exchange event on click, replaced on each SetData.
        /// </summary>
        SP1ExchangeClass info;

        public GameObject img_block;
        public GameObject btn_Buy;

        [SerializeField]
        private Text _txtCount;

        [SerializeField]
        private Text _txtLimit;

        [SerializeField]
        private Image _imgBG;

        [SerializeField]
        private Sprite _spriteR;

        [SerializeField]
        private Sprite _spriteSR;

        [SerializeField]
        private Sprite _spriteSSR;

        [SerializeField]
        private Image _imgHint;

        [SerializeField]
        private Sprite _spriteHintR;

        [SerializeField]
        private Sprite _spriteHintSR;

        [SerializeField]
        private Sprite _spriteHintSSR;

        [SerializeField]
        private RectTransform _rectIcon;

        public void Initialize(LoopScrollRect parentScrollRect)
        {

        }

        /// <summary>
        /// Requires GachaExchangeClass, and the non-prize branch also needs ItemClass.
        /// </summary>
        public void SetData(SP1ExchangeClass info)
        {
            _txtLimit.text = "";
            this.info = info;
            txt_DecompositionResult.text = $"{info.GachaExchangeClass.EXCHANGE_PRICE}";

            // Prize rows take the prize name and show EXCHANGE_COUNT in the count text when it is
            // above 0; other rows leave that text empty.
            if (info.isPrize && info.PrizeInfo != null)
            {
                txt_Title.text = LocalizationMGR.Inst.GetLocalizedString($"{info.PrizeInfo.NAME_ID}");
                img_icon.sprite = info.Sprite;
                _rectIcon.sizeDelta = new Vector2(150, 150);
                _txtCount.text = info.GachaExchangeClass.EXCHANGE_COUNT > 0
                    ? $"{info.GachaExchangeClass.EXCHANGE_COUNT}"
                    : "";
            }
            else
            {
                txt_Title.text = LocalizationMGR.Inst.GetLocalizedString(info.ItemClass.MESSAGE_ID ?? "");
                _txtCount.text = "";
                if (info.ItemClass.PRIZE_TYPE == "SkillCurrency")
                {
                    // Reads TARGET_ID the same way as the exchange panel: "12-3" loads index 3 of
                    // skill 12, with the wider 220 by 230 frame.
                    string[] parts = info.ItemClass.TARGET_ID.Split("-");
                    int index = int.Parse(parts[1]);
                    int skillId = int.Parse(parts[0]);
                    SkillTextureCacheData.Inst.LoadSkillLeftSprite(index, skillId, spr =>
                    {
                        img_icon.sprite = spr;
                    });
                    _rectIcon.sizeDelta = new Vector2(220, 230);
                }
                else
                {
                    img_icon.sprite = info.Sprite;
                    _rectIcon.sizeDelta = new Vector2(150, 150);
                }
            }

            // Rarities other than R, SR and SSR keep the sprites already on this cell.
            if (info.ItemClass != null)
            {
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
            }
            
            // EXCHANGE_COUNT 0 means no limit, so there is no counter and the buy button shows.
            // Otherwise, e.g. a limit of 3 with 3 taken shows 3/3 and replaces the button with the
            // block.
            if (info.GachaExchangeClass.EXCHANGE_COUNT == 0)
            {
                _txtLimit.text = "";
                btn_Buy.SetActive(true);
                img_block.SetActive(false);
            }
            else
            {
                int getCount = info.ActivityExchangeData?.ExchangeGet ?? 0;
                _txtLimit.text = $"{getCount}/{info.GachaExchangeClass.EXCHANGE_COUNT}";
                bool soldOut = getCount >= info.GachaExchangeClass.EXCHANGE_COUNT;
                btn_Buy.SetActive(!soldOut);
                img_block.SetActive(soldOut);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(EtherContent);
        }

        public void RegisterEvent(Action<SP1ExchangeClass, Transform> detial)
        {
        }

        public void OnClick()
        {
            SP1Event.Trigger(SP1EventType.Exchange, info);
        }
    }
}
