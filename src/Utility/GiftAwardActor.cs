/*
 * Displays one reward entry with its icon, rarity frame, rarity slot, localized name and a
 * shortened count, and opens the item info view when tapped. SetItemAwardInfo first resets every
 * visual to its default, so a reused entry shows nothing stale. It then fills the visuals from the
 * item table row for the prize type and target. A sequence number, raised on every call, lets an
 * icon callback from an earlier call be ignored.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Utility {
    public class GiftAwardActor : MonoBehaviour {
        [SerializeField] private Image _imgItem;
        [SerializeField] private Image _imgBox;
        [SerializeField] private Text _txtCount;
        [SerializeField] private Sprite _spriteR;
        [SerializeField] private Sprite _spriteSR;
        [SerializeField] private Sprite _spriteSSR;
        [SerializeField] private Image _imgSlot;
        [SerializeField] private Sprite _slotR;
        [SerializeField] private Sprite _slotSR;
        [SerializeField] private Sprite _slotSSR;
        [SerializeField] private Text _txtName;
        /// <summary>
        /// 點擊獎勵時，道具資訊使用的名稱 key。
        /// </summary>
        private string _itemName;
        /// <summary>
        /// Incremented on each SetItemAwardInfo call; asynchronous skill icon callbacks compare
        /// their captured value with it.
        /// </summary>
        private int _seq;
        private const string RarityR = "R";
        private const string RaritySr = "SR";
        private const string RaritySsr = "SSR";
        private const int CountThousandThreshold = 1000;
        private const string CountPrefix = "x";

        private void Awake() {
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAward;
            gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        public void SetItemAwardInfo(string prizeType, string targetID, int count) {
            _itemName = null;
            _seq++;
            if (_imgItem != null) {
                // 取消上一個可能仍在進行中的 icon 請求
                ResourceService.Inst.CancelItemIcon(_imgItem);
                _imgItem.sprite = null;
            }
            if (_imgBox != null) {
                _imgBox.sprite = _spriteR;
            }
            if (_imgSlot != null) {
                _imgSlot.sprite = _slotR;
            }
            if (_txtName != null) {
                _txtName.text = string.Empty;
            }

            // When no row matches, the entry keeps the defaults set above: no icon, no name and a
            // null name key. Only the count is shown.
            var itemData = ItemTable.Inst.FindDataByType(prizeType, targetID);
            if (itemData != null) {
                _itemName = itemData.ITEM_NAME;
                // A rarity other than R, SR or SSR leaves the box at the R sprite set above.
                switch (itemData.RARITY) {
                    case RarityR:
                        _imgBox.sprite = _spriteR;
                        break;
                    case RaritySr:
                        _imgBox.sprite = _spriteSR;
                        break;
                    case RaritySsr:
                        _imgBox.sprite = _spriteSSR;
                        break;
                }
                ApplySlot(prizeType, itemData.RARITY);
                if (_txtName != null) {
                    _txtName.text = LocalizationMGR.Inst.GetLocalizedString(itemData.MESSAGE_ID ?? "");
                }
                if (prizeType == "SkillCurrency") {
                    var requestSeq = _seq;
                    ResourceService.Inst.GetSkillIconByType(prizeType, targetID, sprite => {
                        // this == null uses Unity's destroyed-object check. A callback that
                        // arrives after the entry was destroyed, or after a newer call replaced
                        // the request, changes nothing.
                        if (this == null || requestSeq != _seq || sprite == null) return;
                        _imgItem.sprite = sprite;
                    });
                } else {
                    ResourceService.Inst.SetItemIcon(_imgItem, prizeType, targetID);
                }
            }

            _txtCount.text = FormatCount(count);
        }

        private void OnClickAward() {
            BaseCreate.Inst.ShowItemInfo(0, _itemName);
        }

        private void ApplySlot(string prizeType, string rarity) {
            if (_imgSlot == null) return;

            // Currency prizes use the R slot whatever rarity the table gives them.
            if (prizeType == "GammaCoin" || prizeType == "GoldCoin") {
                _imgSlot.sprite = _slotR;
                return;
            }

            switch (rarity) {
                case RaritySr:
                    _imgSlot.sprite = _slotSR;
                    return;
                case RaritySsr:
                    _imgSlot.sprite = _slotSSR;
                    return;
                default:
                    _imgSlot.sprite = _slotR;
                    return;
            }
        }

        /// <summary>
        /// Counts below 1000 are shown as they are. Larger counts are divided by 1000 and get one
        /// decimal only when there is a remainder: 999 gives x999, 2000 gives x2K, 1500 gives x1.5K
        /// and 12345 gives x12.3K. The invariant culture keeps the decimal point a dot on any
        /// device locale.
        /// </summary>
        private string FormatCount(int count) {
            if (count >= CountThousandThreshold) {
                var value = count / (float)CountThousandThreshold;
                if (value % 1 != 0) {
                    return CountPrefix + value.ToString("F1", CultureInfo.InvariantCulture) + "K";
                }
                return $"{CountPrefix}{(int)value}K";
            }

            return $"{CountPrefix}{count}";
        }
    }
}
