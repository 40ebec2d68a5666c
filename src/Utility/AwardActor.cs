/*
 * Fills one reward slot in a UI list with an item icon, a rarity frame and an "x"-prefixed count
 * formatted by CurrencyConverter. A slot is set up from a prize ID (SetAwardInfo, SetPrizeInfo) or
 * from an ItemTable row found by item name or by prize type plus target ID (SetItemInfo). A click
 * reports Index with the prize ID when one is set, otherwise with the item name. SetPrizeInfo,
 * SetItemInfo and Reset each raise _iconVersion, so an icon callback from an earlier setup is
 * ignored.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public class AwardActor : MonoBehaviour
    {
        [FormerlySerializedAs("showSpriteAtlas")] [SerializeField] private UnityEngine.U2D.SpriteAtlas _showSpriteAtlas;
        [FormerlySerializedAs("img_Item")] [SerializeField] private Image _imgItem;
        [FormerlySerializedAs("img_BG")] [SerializeField] private Image _imgBg;
        [FormerlySerializedAs("txt_Count")] [SerializeField] private Text _txtCount;
        [FormerlySerializedAs("btn_Click")] [SerializeField] private Button _btnClick;

        /// <summary>
        /// Receives (Index, prize ID) and is fired by OnClick whenever _prizeID is nonzero.
        /// </summary>
        public Action<int, int> ActionPrize;
        /// <summary>
        /// Receives (Index, item name) and is fired by OnClick when _prizeID is 0, which
        /// SetItemInfo always sets.
        /// </summary>
        public Action<int, string> ActionItem;
        public int Index;

        private bool _isInitialized;
        private int _prizeID;
        private string _itemName;
        /// <summary>
        /// Generation counter for icon loads: the skill-icon callback in SetItemInfo compares its
        /// captured value with this one and drops the sprite if a later setup or Reset has moved it
        /// on.
        /// </summary>
        private int _iconVersion;
        /// <summary>
        /// SetItemInfo applies these to the item image's RectTransform: 241 by 225 for
        /// skill-currency items and 153 by 153 for every other item.
        /// </summary>
        private static readonly Vector2 SkillIconSize = new Vector2(241f, 225f);
        private static readonly Vector2 DefaultIconSize = new Vector2(153f, 153f);

        /// <summary>
        /// Captures the run of digits after a fixed prefix in an item name, which SetItemClass
        /// parses as a skill ID.
        /// </summary>
        private const string SkillNamePattern = @"技能(\d+)";
        private const string SpriteBoxSsr = "system_item_box_ssr";
        private const string SpriteBoxSr = "system_item_box_sr";
        private const string SpriteBoxR = "system_item_box_r";
        private const string SpriteBoxN = "system_item_box_n";
        private const string RaritySsr = "SSR";
        private const string RaritySr = "SR";
        private const string RarityR = "R";

        public void Initialized()
        {
            if (_btnClick != null && !_isInitialized)
            {
                _isInitialized = true;
            }
        }

        public void SetAwardInfo(int id, int count)
        {
            _prizeID = id;
            _txtCount.text = "x" + CurrencyConverter.Inst.FormatConversion(count, 0);
            gameObject.SetActive(true);
        }

        public void SetPrizeInfo(int prizeID, string prizeType, string targetID, long count)
        {
            _iconVersion++;
            _prizeID = prizeID;
            ResourceService.Inst.SetPrizeIcon(_imgItem, prizeID, null);
            _txtCount.text = "x" + CurrencyConverter.Inst.FormatConversion(count, 0);
            gameObject.SetActive(true);
        }

        public void SetItemInfo(string itemName = null, string prizeType = null, string targetID = null, long count = 0, bool enableClick = true)
        {
            int version = ++_iconVersion;
            // Clearing first keeps repeated setups from stacking several OnClick handlers on the
            // same button.
            _btnClick.onClick.RemoveAllListeners();
            if (enableClick)
            {
                _btnClick.onClick.AddListener(OnClick);
            }

            _prizeID = 0;
            _itemName = itemName;

            // A non-empty name takes precedence, and prizeType and targetID are used only when
            // itemName is null or empty.
            ItemClass itemClass = !string.IsNullOrEmpty(itemName)
                ? ItemTable.Inst.FindDataByName(itemName)
                : ItemTable.Inst.FindDataByType(prizeType, targetID);

            // An unknown item hides the slot and returns before the icon, frame, name or count are
            // touched.
            if (itemClass == null)
            {
                Debug.LogError($"[AwardActor] ItemTable 查無道具 itemName:{itemName} prizeType:{prizeType} targetID:{targetID}");
                gameObject.SetActive(false);
                return;
            }

            if (itemClass.PRIZE_TYPE == "SkillCurrency")
            {
                ResourceService.Inst.CancelItemIcon(_imgItem);
                ResourceService.Inst.GetSkillIconByType(itemClass.PRIZE_TYPE, itemClass.TARGET_ID, (sprite) =>
                {
                    // `this == null` is true once the Unity object is destroyed. A version
                    // mismatch happens when, for example, this call captured 3 but Reset or
                    // another SetItemInfo has since raised _iconVersion to 4, so the stale sprite
                    // is discarded.
                    if (this == null || version != _iconVersion) return;
                    _imgItem.sprite = sprite;
                });
                _imgItem.GetComponent<RectTransform>().sizeDelta = SkillIconSize;
            }
            else
            {
                ResourceService.Inst.SetItemIcon(_imgItem, itemClass.PRIZE_TYPE, itemClass.TARGET_ID, null);
                _imgItem.GetComponent<RectTransform>().sizeDelta = DefaultIconSize;
            }
            SetItemClass(itemClass);
            // When the item was found by type and target, the table's name is stored so that
            // ActionItem still receives a name.
            if (string.IsNullOrEmpty(_itemName))
            {
                _itemName = itemClass.ITEM_NAME;
            }
            _txtCount.text = "x" + CurrencyConverter.Inst.FormatConversion(count, 0);
            gameObject.SetActive(true);
        }

        public void ClickAward()
        {
        }

        public void Reset()
        {
            Index = 0;
            _iconVersion++;
            gameObject.SetActive(false);
        }

        private void OnClick()
        {
            if (_prizeID != 0)
            {
                ActionPrize?.Invoke(Index, _prizeID);
                return;
            }
            ActionItem?.Invoke(Index, _itemName);
        }

        private void SetItemClass(ItemClass itemClass)
        {
            if (itemClass == null || _imgBg == null) return;

            // The item name is the rarity source unless it names a skill whose table row has a
            // non-null RARITY, which then replaces it.
            string rarity = itemClass.ITEM_NAME ?? "";
            var match = Regex.Match(rarity, SkillNamePattern);
            if (match.Success)
            {
                if (int.TryParse(match.Groups[1].Value, out var skillID))
                {
                    var skillClass = SkillTable.Inst.FindDataByID(skillID);
                    if (skillClass != null && skillClass.RARITY != null)
                    {
                        rarity = skillClass.RARITY;
                    }
                }
            }

            // Order matters because "SSR" also contains "SR" and "R", so an SSR rarity must hit
            // this branch before the SR test, and SR must be caught before the R test. A value
            // with none of the tokens gets the N frame.
            if (rarity.Contains(RaritySsr))
            {
                _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxSsr);
                return;
            }
            if (rarity.Contains(RaritySr))
            {
                _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxSr);
                return;
            }
            if (rarity.Contains(RarityR))
            {
                _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxR);
                return;
            }
            _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxN);
        }
    }
}
