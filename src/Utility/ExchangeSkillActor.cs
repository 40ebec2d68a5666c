/*
 * Shows one skill exchange card built from an ExchangeSkillGroup: price, prize quantity, name,
 * rarity art, skill-type hint and exchange count. A click raises the exchange event. Icons arrive
 * through callbacks that may run later. A counter that SetData and Reset raise lets each callback
 * check that the card still shows the data it was started for. The card becomes active only when
 * its icon arrives.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class ExchangeSkillActor : MonoBehaviour
    {
        public RectTransform content;
        public Text txt_Amount;
        public Image Img_Icon;
        public Text txt_Count;
        public Text txt_Title;
        public GameObject img_block;
        public GameObject btn_Buy;
        public GameObject Timer;

        /// <summary>
        /// Kept from the last SetData so that OnClick sends the group currently shown.
        /// </summary>
        private ExchangeSkillGroup info;

        [SerializeField] private Image _imgBG;
        [SerializeField] private Sprite _spriteR;
        [SerializeField] private Sprite _spriteSR;
        [SerializeField] private Sprite _spriteSSR;
        [SerializeField] private Image _imgHint;

        [SerializeField] private Image _imgBox;
        [SerializeField] private Sprite _spriteBoxR;
        [SerializeField] private Sprite _spriteBoxSR;
        [SerializeField] private Sprite _spriteBoxSSR;
        [SerializeField] private Text _txtQuantity;
        [SerializeField] private float _iconScaleR = 1f;
        [SerializeField] private float _iconScaleSR = 1f;
        [SerializeField] private float _iconScaleSSR = 1f;

        /// <summary>
        /// Raised by SetData and Reset. A sprite callback whose captured token differs is stale and
        /// does nothing.
        /// </summary>
        private int _spriteToken;
        private Image _imgSkillBk;
        private const string SkillBkPath = "Img_BG/img_SkillMask/img_SkillBk";

        public void SetData(ExchangeSkillGroup info)
        {
            this.info = info;
            var skillId = info.SkillClass.SKILL_ID;
            var characterId = info.CharacterID;
            // Example: SetData raises the token to 5 and starts a load. If Reset or another
            // SetData raises it to 6 before the sprite arrives, the token-5 callback returns
            // without touching the card.
            var token = ++_spriteToken;
            txt_Amount.text = $"x{info.GachaExchangeClass.EXCHANGE_PRICE}";

            // 數量
            SetQuantity(info.GachaExchangeClass.PRIZE_ID);

            // 技能名稱
            txt_Title.text = Singleton<SkillTipTable>.Inst.FindName(skillId, info.SkillClass.SKILL_LEVEL);

            var skillClass = Singleton<SkillTable>.Inst.FindDataByID(skillId);
            // A missing skill row, or a rarity other than R, SR or SSR, leaves the background, box
            // and icon scale from the previous data.
            if (skillClass != null)
            {
                // 稀有度底圖 + 箱子底圖 + 圖示尺寸（依稀有度切換，由 Inspector 調整）
                switch (skillClass.RARITY)
                {
                    case "R":
                        _imgBG.sprite = _spriteR;
                        _imgBox.sprite = _spriteBoxR;
                        SetIconScale(_iconScaleR);
                        break;
                    case "SR":
                        _imgBG.sprite = _spriteSR;
                        _imgBox.sprite = _spriteBoxSR;
                        SetIconScale(_iconScaleSR);
                        break;
                    case "SSR":
                        _imgBG.sprite = _spriteSSR;
                        _imgBox.sprite = _spriteBoxSSR;
                        SetIconScale(_iconScaleSSR);
                        break;
                }
            }

            var characterItem = Singleton<ResourceService>.Inst.GetCharacterItem(characterId);

            // 技能圖示
            switch (info.SkillClass.SKILL_TYPE)
            {
                case SkillCategory.Attack:
                    _imgHint.sprite = characterItem.Sprite_Skill_Attack;
                    break;

                case SkillCategory.Defend:
                case SkillCategory.StrikeBack:
                case SkillCategory.MultipleDef:
                case SkillCategory.UniqueDef:
                case SkillCategory.Recovery:
                    _imgHint.sprite = characterItem.Sprite_Skill_Defense;
                    break;
            }

            // 兌換次數
            if (info.GachaExchangeClass.EXCHANGE_COUNT == 0)
            {
                txt_Count.text = "";
                btn_Buy.SetActive(true);
                img_block.SetActive(false);
            }
            else
            {
                // With no exchange record, the used count is 0. Example: with a limit of 3, 2 used
                // shows 2/3 with the buy button, and 3 used shows 3/3 with the block in place of
                // the button.
                var usedTimes = info.SkilletherExchange != null ? info.SkilletherExchange.ExchangeGet : 0;
                txt_Count.text = $"{usedTimes}/{info.GachaExchangeClass.EXCHANGE_COUNT}";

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

            // A missing skill row passes a null rarity, which loads the left sprite and no
            // background.
            LoadSkillIcon(characterId, skillId, skillClass != null ? skillClass.RARITY : null, token);
        }

        public void Reset()
        {
            // Raising the token makes any pending load drop its result, so a late icon cannot
            // re-activate a reset card.
            _spriteToken++;
            img_block.SetActive(false);
            gameObject.SetActive(false);
            Timer.SetActive(false);
        }

        public void OnClick()
        {
            // 透過 EtherWorkshopEvent 觸發兌換
            EtherWorkshopEvent.Trigger(
                EtherWorkshopEventType.ExchangeSkill,
                exchangeSkillGroup: info);
        }

        /// <summary>
        /// Shows the first prize setting's quantity, formatted in ManWan units, or blank text when
        /// the prize row or its settings are missing. Does nothing when no quantity text is
        /// assigned.
        /// </summary>
        private void SetQuantity(int prizeID)
        {
            if (_txtQuantity == null)
            {
                return;
            }

            var prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(prizeID);
            var hasPrizeSetting = prizeInfo != null
                                  && prizeInfo.PRIZE_SETTING != null
                                  && prizeInfo.PRIZE_SETTING.Count > 0;
            _txtQuantity.text = hasPrizeSetting
                ? "x" + Singleton<CurrencyConverter>.Inst.FormatConversion(prizeInfo.PRIZE_SETTING[0].QUANTITY, CurrencyUnit.ManWan)
                : "";
        }

        /// <summary>
        /// Scales x and y only. The background image follows when it exists.
        /// </summary>
        private void SetIconScale(float scale)
        {
            var s = new Vector3(scale, scale, 1f);
            Img_Icon.rectTransform.localScale = s;
            if (SkillBk != null)
            {
                SkillBk.rectTransform.localScale = s;
            }
        }

        private void LoadSkillIcon(int characterID, int skillID, string rarity, int token)
        {
            // The this == null check uses Unity's overloaded equality to catch a destroyed
            // component, so a callback that arrives after destruction does nothing.
            global::System.Action<Sprite> setter = sprite =>
            {
                if (token != _spriteToken)
                {
                    return;
                }

                if (this == null)
                {
                    return;
                }

                Img_Icon.sprite = sprite;
                // Activating here means the card appears only once its icon is set. The layout is
                // rebuilt at once so the content size matches.
                gameObject.SetActive(true);
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            };

            // SSR cards use the foreground sprite plus a separate background. Other rarities use
            // the left sprite alone.
            if (rarity == "SSR")
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillFgSprite(characterID, skillID, setter);
            }
            else
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, setter);
            }

            var bk = SkillBk;
            if (bk == null)
            {
                return;
            }
            // The background is hidden first. It is shown again only when an SSR background sprite
            // arrives non-null.
            bk.gameObject.SetActive(false);

            if (rarity != "SSR")
            {
                return;
            }

            Singleton<SkillTextureCacheData>.Inst.LoadSkillBkSprite(characterID, skillID, sprite =>
            {
                if (token != _spriteToken)
                {
                    return;
                }
                if (this == null)
                {
                    return;
                }

                bk.sprite = sprite;
                bk.gameObject.SetActive(sprite != null);
            });
        }

        /// <summary>
        /// Searches the child path on each access until it is found, then reuses the cached image.
        /// Returns null when the path is absent.
        /// </summary>
        private Image SkillBk
        {
            get
            {
                if (_imgSkillBk == null)
                {
                    var child = transform.Find(SkillBkPath);
                    if (child != null)
                    {
                        _imgSkillBk = child.GetComponent<Image>();
                    }
                }
                return _imgSkillBk;
            }
        }
    }
}
