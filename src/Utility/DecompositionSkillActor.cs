/*
 * Renders one skill entry in the ether decomposition list. SetData fills in the level and name,
 * the currency progress toward the next upgrade, the rarity scaling and the hint and tag sprites,
 * starts the asynchronous icon loads, and then shows the current selection count. Each
 * asynchronous load captures a token from _spriteToken. Reset or a later SetData bumps that token,
 * so callbacks that arrive for stale data are dropped. Clicking raises a DecompositionSkillSelect
 * event that carries the bound data, and counts come back through SetDecompositionSelectCount or
 * ResetSelect. Selection dims the entry by tinting cached child graphics gray, leaving the select
 * box and count view untouched.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class DecompositionSkillActor : MonoBehaviour
    {
        /// <summary>
        /// Data bound by the last SetData; it stays null before that, in which case SkillID reports
        /// 0 and UnSelect does nothing.
        /// </summary>
        private EtherSkillClass etherExchangeSkillClass;
        
        public Image img_icon;
        public Image img_Buff;
        public Text txt_level;
        public Text txt_name;
        public Button btn_Click;
        public GameObject Img_SelectBox;
        public GameObject SelectView;
        public Text txt_SelectCount;

        /// <summary>R 稀有度技能圖示的縮放倍率。</summary>
        [SerializeField] private float _iconScaleR = 1f;

        /// <summary>SR 稀有度技能圖示的縮放倍率。</summary>
        [SerializeField] private float _iconScaleSR = 1f;

        /// <summary>SSR 稀有度技能圖示的縮放倍率。</summary>
        [SerializeField] private float _iconScaleSSR = 1f;

        [field: SerializeField] private Image _imgHint;
        [field: SerializeField] private Text _txtCount;
        [field: SerializeField] private Image _fillCount;
        [field: SerializeField] private Image _imgFillValue;
        [field: SerializeField] private Sprite _spriteFillNormal;
        [field: SerializeField] private Sprite _spriteFillFull;

        // ── 非同步圖示 token，避免列表清空/換人後舊圖覆蓋 ──
        private int _spriteToken;

        // ── SkillBk 快取引用 ──
        private Image _imgSkillBk;

        /// <summary>選技能區 Dim 的 Graphic 快取，用於選取時整體變暗。</summary>
        private List<Graphic> _dimGraphics;
        /// <summary>
        /// Runs parallel to _dimGraphics: index i holds the colour graphic i had when first cached,
        /// so each tint multiplies that original colour rather than compounding.
        /// </summary>
        private List<Color> _dimBaseColors;

        private const float FillFull = 1f;
        /// <summary>
        /// Path relative to this transform, resolved with Transform.Find by the SkillBk getter.
        /// </summary>
        private const string SkillBkPath = "img_SkillMask/img_SkillBk";
        
        public int SkillID => etherExchangeSkillClass == null ? 0 : etherExchangeSkillClass.SkillID;

        /// <summary>
        /// Removes earlier listeners first so repeated Init calls on a reused actor don't stack
        /// OnClick, and makes sure the button carries an EtherUIMotion.
        /// </summary>
        public void Init()
        {
            btn_Click.onClick.RemoveAllListeners();
            btn_Click.onClick.AddListener(OnClick);
            btn_Click.gameObject.GetOrAddComponent<EtherUIMotion>();
        }

        public void SetData(EtherSkillClass info)
        {
            etherExchangeSkillClass = info;
            int skillID = info.SkillID;
            int characterID = info.CharacterID;
            int level = info.Level;
            // A fresh token here invalidates callbacks still pending from any earlier SetData on
            // this actor.
            int token = ++_spriteToken;

            txt_level.text = $"Lv.{level}";
            txt_name.text = SkillTipTable.Inst.FindName(skillID, level);

            // Owned currency is looked up per skill and character, keyed as skillID-characterID,
            // and truncated to int.
            int currency = (int)ItemTool.Inst.GetItem("SkillCurrency", $"{skillID}-{characterID}");

            SkillTextureCacheData.Inst.LoadTagSprite(info.SkillClass.MARK, (sprite) =>
            {
                // this == null catches a destroyed Unity object; a token mismatch means the actor
                // was reset or rebound since the request.
                if (token != _spriteToken || this == null) return;
                img_Buff.sprite = sprite;
                img_Buff.gameObject.SetActive(sprite != null);
            });

            var listData = SkillTable.Inst.FindDataByIDs(skillID);
            // The last row of the skill's entries is taken as the top level; at or above it only
            // the owned count is shown, with a full bar.
            var maxLevelModel = listData[listData.Count - 1];
            if (level >= maxLevelModel.SKILL_LEVEL)
            {
                _txtCount.text = $"{currency}";
                _fillCount.fillAmount = FillFull;
                SetFillSprite(true);
            }
            else
            {
                // Below top level, the cost comes from rarity, rank and current level; e.g.
                // currency 30 against cost 50 shows "30/50", fill 0.6 and the normal sprite, while
                // 50 or more switches to the full sprite and fillAmount clamps at 1.
                var upData = SkillUpLevelTable.Inst
                    .FindDataByID(info.SkillClass.RARITY, info.SkillClass.SKILL_RANK, level);
                int cost = upData.SKILL_CURRENCY;
                _txtCount.text = $"{currency}/{cost}";
                _fillCount.fillAmount = (float)currency / cost;
                SetFillSprite(currency >= cost);
            }

            SetIconScale(info.SkillClass.RARITY);
            CharacterItem ci = ResourceService.Inst.GetCharacterItem(characterID);

            // Type 10 gets the character's attack hint and 20 to 24 the defense hint; any other
            // type leaves whatever sprite _imgHint already had.
            switch (info.SkillClass.SKILL_TYPE)
            {
                case 10:
                    _imgHint.sprite = ci.Sprite_Skill_Attack;
                    break;
                case 20: case 21: case 22: case 23: case 24:
                    _imgHint.sprite = ci.Sprite_Skill_Defense;
                    break;
            }

            // Passes the same token so the icon and background callbacks are discarded the same
            // way.
            LoadSkillIcon(characterID, skillID, info.SkillClass.RARITY, token);

            UpdateSelectCount(info.DecompositionCount);
        }
        
        /// <summary>
        /// May be called on every actor; only the actor bound to that skill ID stores the count and
        /// refreshes its selection visuals.
        /// </summary>
        public void SetDecompositionSelectCount(int skillID, int count)
        {
            if (etherExchangeSkillClass != null && etherExchangeSkillClass.SkillID == skillID)
            {
                etherExchangeSkillClass.DecompositionCount = count;
                UpdateSelectCount(count);
            }
        }

        /// <summary>
        /// Hides the actor and bumps the token so no pending load writes onto it; the icon callback
        /// of a later SetData makes it visible again.
        /// </summary>
        public void Reset()
        {
            _spriteToken++;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Raises DecompositionSkillUnSelect with the bound character and skill IDs plus the data
        /// object itself.
        /// </summary>
        public void UnSelect()
        {
            if (etherExchangeSkillClass == null) return;
            
            var skillID = etherExchangeSkillClass.SkillID;
            var characterID = etherExchangeSkillClass.CharacterID;
            
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionSkillUnSelect, 0, characterID, skillID, null, 0,
                etherExchangeSkillClass);
        }

        /// <summary>
        /// Clears the count and re-reads Currency from the item store only when the bound skill
        /// appears in skillIDs; the visuals are restored to undimmed and unselected even when no
        /// data is bound.
        /// </summary>
        public void ResetSelect(List<int> skillIDs)
        {
            if (etherExchangeSkillClass != null)
            {
                etherExchangeSkillClass.DecompositionCount = 0;
                
                if (skillIDs != null)
                {
                    foreach (var skillID in skillIDs)
                    {
                        if (etherExchangeSkillClass.SkillID == skillID)
                        {
                            etherExchangeSkillClass.Currency =
                                ItemTool.Inst.GetItem("SkillCurrency", $"{skillID}-{etherExchangeSkillClass.CharacterID}");
                        }
                    }
                }
            }
            
            SetIconColor(Color.white);
            Img_SelectBox.SetActive(false);
            SelectView.SetActive(false);
        }

        // ── 輔助方法 ──

        private void SetFillSprite(bool isFull)
        {
            // The current sprite is kept when either the image or the chosen sprite is unassigned.
            var sprite = isFull ? _spriteFillFull : _spriteFillNormal;
            if (_imgFillValue != null && sprite != null)
                _imgFillValue.sprite = sprite;
        }

        /// <summary>依稀有度縮放技能圖示（R / SR / SSR 可於 Inspector 調整）。</summary>
        private void SetIconScale(string rarity)
        {
            // Unrecognised rarity strings fall back to 1, so the icon keeps its natural size.
            float factor = rarity switch
            {
                "R"   => _iconScaleR,
                "SR"  => _iconScaleSR,
                "SSR" => _iconScaleSSR,
                _     => 1f
            };

            // Z stays 1 so only the 2D size changes; the background, when found, is scaled to
            // match the icon.
            var scale = new Vector3(factor, factor, 1f);
            img_icon.rectTransform.localScale = scale;
            if (SkillBk != null)
                SkillBk.rectTransform.localScale = scale;
        }

        /// <summary>
        /// 讀取技能左側圖示：
        /// • 非 SSR → 使用技能左側圖。
        /// • SSR → 使用技能前景圖。
        /// 同時管理 SkillBk 的讀取與顯示。
        /// </summary>
        private void LoadSkillIcon(int characterID, int skillID, string rarity, int token)
        {
            // Shared by both loads; activating the game object here means an actor hidden by Reset
            // reappears only once a current icon arrives.
            System.Action<Sprite> applyIcon = (sprite) =>
            {
                if (token != _spriteToken || this == null) return;
                img_icon.sprite = sprite;
                gameObject.SetActive(true);
            };

            if (rarity == "SSR")
                SkillTextureCacheData.Inst.LoadSkillFgSprite(characterID, skillID, applyIcon);
            else
                SkillTextureCacheData.Inst.LoadSkillLeftSprite(characterID, skillID, applyIcon);

            // SkillBk：仅 SSR 显示
            var bk = SkillBk;
            if (bk == null) return;

            // Hidden first so a reused actor never shows a previous SSR background for a non-SSR
            // skill or while the new one loads.
            bk.gameObject.SetActive(false);
            if (rarity != "SSR") return;

            SkillTextureCacheData.Inst.LoadSkillBkSprite(characterID, skillID, (sprite) =>
            {
                if (token != _spriteToken || this == null) return;
                bk.sprite = sprite;
                bk.gameObject.SetActive(sprite != null);
            });
        }

        /// <summary>設定圖示色（套用到快取的 Dim 子元件 Graphic）。</summary>
        private void SetIconColor(Color color)
        {
            // The cache is filled on first use, so the base colours are whatever the graphics had
            // at that moment.
            CacheDimGraphics();
            for (int i = 0; i < _dimGraphics.Count; i++)
                _dimGraphics[i].color = _dimBaseColors[i] * color;
        }

        private void CacheDimGraphics()
        {
            if (_dimGraphics != null) return;

            _dimGraphics = new List<Graphic>();
            _dimBaseColors = new List<Color>();

            // Inactive children are included, and anything under the select box or the count view
            // is skipped so those stay at full brightness while the rest dims.
            foreach (var g in GetComponentsInChildren<Graphic>(true))
            {
                var t = g.transform;
                if (t.IsChildOf(Img_SelectBox.transform) || t.IsChildOf(SelectView.transform))
                    continue;
                _dimGraphics.Add(g);
                _dimBaseColors.Add(g.color);
            }
        }

        /// <summary>SkillBk 快取取得器。</summary>
        private Image SkillBk
        {
            get
            {
                // A failed lookup leaves the field null, so Find runs again on the next access.
                if (_imgSkillBk == null)
                {
                    var child = transform.Find(SkillBkPath);
                    if (child != null) _imgSkillBk = child.GetComponent<Image>();
                }
                return _imgSkillBk;
            }
        }
        
        
        private void OnClick()
        {
            // Only entries whose Currency is above zero can be selected; the whole data object
            // travels with the event.
            if (etherExchangeSkillClass.Currency > 0)
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionSkillSelect, 0, 0, 0, null, 0,
                    this.etherExchangeSkillClass);
        }

        private void UpdateSelectCount(int count)
        {
            // Zero means unselected; any other count dims the entry, shows the box and the view,
            // and formats the count with localization key 8330.
            if (count == 0)
            {
                Img_SelectBox.SetActive(false);
                SelectView.SetActive(false);
                SetIconColor(Color.white);
            }
            else
            {
                SetIconColor(Color.gray);
                Img_SelectBox.SetActive(true);
                SelectView.SetActive(true);
                txt_SelectCount.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8330", count);
            }
        }
    }
}
