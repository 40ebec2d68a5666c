/*
 * Shows one prize entry: a rarity frame, an icon loaded through ResourceService, an optional
 * shortened quantity, and a lock or claimed overlay chosen by level state. Initialize must run
 * once before Bind; it records the icon size, moves the icon pivot to the centre and wires the
 * clicks. Bind stores the setting in _setting. The async icon callbacks compare against _setting
 * to drop results for an entry the slot no longer shows, and the icon click uses it to open item
 * info.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class AccountUpLvRewardSlot : MonoBehaviour
    {
        private const float SKILL_ICON_SCALE = 1.6f;
        private static readonly Vector2 CenterPivot = new Vector2(0.5f, 0.5f);

        [SerializeField]
        private Image _imgFrame;
        [SerializeField]
        private Image _imgRarity;
        [SerializeField]
        private Image _imgIcon;
        [SerializeField]
        private Text _txtQuantity;
        [SerializeField]
        private GameObject _objLock;
        [SerializeField]
        private GameObject _objClaimed;
        [SerializeField]
        private Sprite _spriteRarityR;
        [SerializeField]
        private Sprite _spriteRaritySR;
        [SerializeField]
        private Sprite _spriteRaritySSR;
        [SerializeField]
        private Sprite _spriteRarityCoin;

        private PrizeSetting _setting;
        private Vector2 _iconSize;
        private bool _isInitialized;

        public void Initialize(Action onFrameClick)
        {
            if (_isInitialized)
                return;

            _isInitialized = true;
            // Recorded before any scaling, so each Bind sizes the icon from the original size and
            // the 1.6 scale never compounds.
            _iconSize = _imgIcon.rectTransform.sizeDelta;
            // With the pivot at the centre, the skill-icon enlargement grows evenly around the
            // icon's middle.
            CenterIconPivot();
            _imgFrame.gameObject.AddComponent<ClickEventWithSound>().OnClickCall = () => onFrameClick?.Invoke();
            // GetOrAddComponent keeps an existing click or scale component instead of adding a
            // second one.
            _imgIcon.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickIcon;
            _imgIcon.gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        public void Bind(PrizeSetting setting, int levelState)
        {
            _setting = setting;
            // The lock shows only for UnPrize, and the claimed mark only for ClaimedPrize; any
            // other state shows neither.
            _objLock.SetActive(levelState == AccountUpLvType.UnPrize);
            _objClaimed.SetActive(levelState == AccountUpLvType.ClaimedPrize);
            _imgRarity.sprite = ResolveRaritySprite(setting);
            ApplyIcon(setting);

            // A quantity of zero hides the label entirely.
            var hasQuantity = setting.QUANTITY != 0;
            _txtQuantity.gameObject.SetActive(hasQuantity);
            if (hasQuantity)
                _txtQuantity.text = "x" + FormatQuantity(setting.QUANTITY);
        }

        /// <summary>
        /// Requires a non-null setting with non-empty PRIZE_TYPE and TARGET_ID. The preview drops
        /// every setting that fails this check.
        /// </summary>
        public static bool IsValid(PrizeSetting setting)
        {
            return setting != null
                && !string.IsNullOrEmpty(setting.PRIZE_TYPE)
                && !string.IsNullOrEmpty(setting.TARGET_ID);
        }

        private void ApplyIcon(PrizeSetting setting)
        {
            // Cancels any icon load still pending for this image and hides the image until the new
            // load finishes.
            ResourceService.Inst.CancelItemIcon(_imgIcon);
            _imgIcon.enabled = false;

            if (setting.PRIZE_TYPE == "SkillCurrency")
            {
                _imgIcon.rectTransform.sizeDelta = _iconSize * SKILL_ICON_SCALE;
                ResourceService.Inst.GetSkillIconByType(setting.PRIZE_TYPE, setting.TARGET_ID, (sprite) =>
                {
                    // this == null catches a destroyed slot through Unity's equality; a changed
                    // _setting means the slot was rebound while the icon was loading.
                    if (this == null || _setting != setting || sprite == null)
                        return;
                    _imgIcon.sprite = sprite;
                    _imgIcon.enabled = true;
                });
            }
            else
            {
                _imgIcon.rectTransform.sizeDelta = _iconSize;
                ResourceService.Inst.SetItemIcon(_imgIcon, setting.PRIZE_TYPE, setting.TARGET_ID, (isSuccess) =>
                {
                    if (this != null && _setting == setting)
                        _imgIcon.enabled = _imgIcon.sprite != null;
                });
                // If the image already has a sprite when SetItemIcon returns, the icon shows at
                // once instead of waiting for the callback.
                _imgIcon.enabled = _imgIcon.sprite != null;
            }
        }

        private void CenterIconPivot()
        {
            var iconRect = _imgIcon.rectTransform;
            // Shifts the position by the pivot change times the size, so the icon stays where it
            // was. A 100 by 100 icon with pivot (0, 0) moves by (50, 50).
            var offset = CenterPivot - iconRect.pivot;
            iconRect.anchoredPosition += Vector2.Scale(offset, iconRect.sizeDelta);
            iconRect.pivot = CenterPivot;
        }

        private Sprite ResolveRaritySprite(PrizeSetting setting)
        {
            // GoldCoin uses the coin frame with no table lookup. Other types use the item's
            // RARITY, and an unknown item or rarity falls back to the R frame.
            if (setting.PRIZE_TYPE == "GoldCoin")
                return _spriteRarityCoin;

            var item = ItemTable.Inst.FindDataByType(setting.PRIZE_TYPE, setting.TARGET_ID);
            switch (item?.RARITY)
            {
                case "SSR":
                    return _spriteRaritySSR;
                case "SR":
                    return _spriteRaritySR;
                default:
                    return _spriteRarityR;
            }
        }

        private static string FormatQuantity(int quantity)
        {
            // Below 1000 the number prints as it is. From 1000 up it is shown in thousands with up
            // to two decimals: 1000 gives 1K and 2500 gives 2.5K.
            if (quantity < 1000)
                return quantity.ToString();
            return (quantity / 1000f).ToString("0.##", CultureInfo.InvariantCulture) + "K";
        }

        private void OnClickIcon()
        {
            if (_setting == null)
                return;

            // An empty ITEM_NAME falls back to the item table name, which is null when no item
            // matches.
            var itemName = !string.IsNullOrEmpty(_setting.ITEM_NAME)
                ? _setting.ITEM_NAME
                : ItemTable.Inst.FindDataByType(_setting.PRIZE_TYPE, _setting.TARGET_ID)?.ITEM_NAME;
            BaseCreate.Inst.ShowItemInfo(
                prizeID: 0,
                itemName: itemName,
                buttonState: ItemInfoButtonState.None);
        }
    }
}
