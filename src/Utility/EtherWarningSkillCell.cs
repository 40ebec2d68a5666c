/*
 * Fills one reused row of the warning list of skills that must be decomposed: name with character,
 * level, piece count, sell total, rarity art and a skill icon loaded asynchronously. ConfigureCell
 * finds the tip text once, writes the texts, picks the R, SR or SSR sprite set, scales the icon
 * and then requests the sprite. A counter incremented on every configuration lets the icon
 * callback drop its result when the row has since been given to another skill or destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class EtherWarningSkillCell : MonoBehaviour, PolyAndCode.UI.ICell
    {
        [SerializeField] private Image _imgBG;
        [SerializeField] private Image _imgBox;
        [SerializeField] private Image _imgIcon;
        [SerializeField] private Image _imgRarity;
        [SerializeField] private Text _txtName;
        [SerializeField] private Text _txtLevel;
        [SerializeField] private Text _txtRarityCount;
        [SerializeField] private Text _txtCount;
        [SerializeField] private Sprite _spriteR;
        [SerializeField] private Sprite _spriteSR;
        [SerializeField] private Sprite _spriteSSR;
        [SerializeField] private Sprite _spriteBoxR;
        [SerializeField] private Sprite _spriteBoxSR;
        [SerializeField] private Sprite _spriteBoxSSR;
        [SerializeField] private Sprite _spriteRarityR;
        [SerializeField] private Sprite _spriteRaritySR;
        [SerializeField] private Sprite _spriteRaritySSR;
        // 防止異步回調覆蓋到被回收複用後的舊技能，僅最新一次請求有效
        private int _spriteToken;
        private Text _txtWarningTip; 

        public void Initialize(LoopScrollRect parentScrollRect)
        {

        }

        private static readonly float IconScaleToPool = 0.596153843f;
        private const float FrameInnerWidth = 124f;
        public void ConfigureCell(EtherWarningSkillClass info, int cellIndex)
        {

            Reset();
            // The tip label is found once by name among all child texts, inactive ones included,
            // and cached for later configurations.
            if (_txtWarningTip == null)
            {
                var allTexts = GetComponentsInChildren<Text>(true);
                for (int i = 0; i < allTexts.Length; i++)
                {
                    if (allTexts[i].name == "txt_WarningTip")
                    {
                        _txtWarningTip = allTexts[i];
                        break;
                    }
                }
            }

            if (_txtWarningTip != null)
            {
                _txtWarningTip.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8321");//物品尚未解鎖，以下為必須分解之物品
            }
            int skillID = info.SkillID;
            int characterID = info.CharacterID;
            // 只認這次配置的技能：重點綴入身分、清舊圖，請求晚到時不會錯套到別的技能
            int token = ++_spriteToken;
            string skillName = SkillTipTable.Inst.FindName(skillID, 10);

            string charName = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{CharacterTable.Inst.FindDataByID(characterID)?.CHARACTERS_NAME_ID}");

            _txtName.text = $"{skillName}（{charName}）";
            // The skill currency item is keyed as skill-character, so skill 1203 of character 5 is
            // "1203-5"; the shown total is its SELL_PRICE times DecompositionCount, such as 20 × 3
            // = 60.
            ItemClass itemClass = ItemTable.Inst.FindDataByType("SkillCurrency", $"{skillID}-{characterID}");
            _txtLevel.text = $"Lv.{info.Level}";
            // When no such item exists the count text is not written, so a reused row keeps its
            // previous value.
            if (itemClass != null)
                _txtCount.text = $"{itemClass.SELL_PRICE * info.DecompositionCount}";

            SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);


            _txtRarityCount.text = LocalizationMGR.FormatNamed(EtherWorkshopConst.LocalizeOrDefault("8410", "{0} 片"), info.DecompositionCount);
            // skillClass must exist, as RARITY is read without a null check; a rarity other than
            // the three listed leaves the sprites from the row's previous use.
            switch (skillClass.RARITY)
            {
                case "R":
                    _imgBG.sprite = _spriteR;
                    _imgBox.sprite = _spriteBoxR;
                    _imgRarity.sprite = _spriteRarityR;
                    break;
                case "SR":
                    _imgBG.sprite = _spriteSR;
                    _imgBox.sprite = _spriteBoxSR;
                    _imgRarity.sprite = _spriteRaritySR;
                    break;
                case "SSR":
                    _imgBG.sprite = _spriteSSR;
                    _imgBox.sprite = _spriteBoxSSR;
                    _imgRarity.sprite = _spriteRaritySSR;
                    break;

            }

            ApplyIconScale(skillClass.RARITY);
            // The icon is cleared and hidden before the request so the previous skill's icon never
            // shows while loading.
            _imgIcon.sprite = null;
            _imgIcon.enabled = false;

            SkillTextureCacheData.Inst.LoadSkillLeftSprite(characterID, skillID, (sprite) =>
            {
                // 此格已被回收配置給其他技能，丟棄過期回調
                if (token != _spriteToken || this == null) return;

                // The icon is shown only when a sprite came back, and the row's object is
                // activated whenever a current result arrives, even a null one.
                _imgIcon.sprite = sprite;
                _imgIcon.enabled = sprite != null;
                gameObject.SetActive(true);
            });


        }

        public void RegisterEvent(Action<EtherWarningSkillClass, Transform> detial)
        {
        }

        void Reset()
        {
        }

        void ApplyIconScale(string rarity)
        {
            // The scale is the pool scale for that rarity times IconScaleToPool, applied to the
            // icon's RectTransform alone.
            float specific = Lobby.SkillCellActor.PoolIconScale(rarity) * IconScaleToPool;
            _imgIcon.rectTransform.localScale = new Vector3(specific, specific, 1f);
        }
    }
}
