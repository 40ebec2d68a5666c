/*
 * Shows one reward entry with an icon, a rarity box and a count label. The entry is filled either
 * from a prize id or from an item looked up by name in ItemTable. Both Set methods bump a version
 * counter, so a skill icon that loads asynchronously for an earlier item is ignored once the entry
 * has been reassigned. Clicking opens the shared item-info view for whichever prize id or item
 * name was stored last, and SetIsDone greys out the background and the icon.
 */
using Utility.Extensions;
using Utility.UI;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class PlotStoryAwardActor : MonoBehaviour
    {
        [SerializeField] private Image _imgItem;
        [SerializeField] private Image _imgBox;
        [SerializeField] private Text _txtCount;

        [SerializeField] private Sprite _spriteN;
        [SerializeField] private Sprite _spriteR;
        [SerializeField] private Sprite _spriteSR;
        [SerializeField] private Sprite _spriteSSR;

        private int _prizeId;
        private string _itemName;
        private bool _isDone;
        private Image _bgImage;
        /// <summary>
        /// Incremented by every Set call. An icon callback compares the value it captured with this
        /// one to detect that the entry now shows something else.
        /// </summary>
        private int _iconVersion;

        private const int COUNT_THOUSAND_THRESHOLD = 1000;
        private const string RarityR = "R";
        private const string RaritySr = "SR";
        private const string RaritySsr = "SSR";
        private static readonly Color32 COLOR_DONE = new Color32(180, 180, 180, 255);
        private static readonly Color32 COLOR_NORMAL = new Color32(255, 255, 255, 255);

        private void Awake()
        {
            // SetIsDone tints the background Image on this same object.
            _bgImage = GetComponent<Image>();
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = ClickAward;
            gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        public void SetPrizeAwardInfo(int prizeId, int count)
        {
            _iconVersion++;
            _prizeId = prizeId;
            // Clearing the item name means ClickAward passes only the prize id.
            _itemName = null;
            Singleton<ResourceService>.Inst.SetPrizeIcon(_imgItem, prizeId, null);
            _txtCount.text = $"x{count}";
            gameObject.SetActive(true);
        }

        public void SetItemAwardInfo(string itemName, int count)
        {
            var version = ++_iconVersion;
            _prizeId = 0;
            // Both identifiers are reset first. If the name is not found in ItemTable, they stay 0
            // and null, and only the count text is updated.
            _itemName = null;
            var itemClass = ItemTable.Inst.FindDataByName(itemName);
            if (itemClass != null)
            {
                _itemName = itemClass.ITEM_NAME;
                switch (itemClass.RARITY)
                {
                    case RarityR:
                        _imgBox.sprite = _spriteR;
                        break;
                    case RaritySr:
                        _imgBox.sprite = _spriteSR;
                        break;
                    case RaritySsr:
                        _imgBox.sprite = _spriteSSR;
                        break;
                    default:
                        // For an unknown or N rarity, the previous box sprite stays when no N
                        // sprite is assigned.
                        if (_spriteN != null)
                        {
                            _imgBox.sprite = _spriteN;
                        }

                        break;
                }

                if (itemClass.PRIZE_TYPE == "SkillCurrency")
                {
                    Singleton<ResourceService>.Inst.CancelItemIcon(_imgItem);
                    Singleton<ResourceService>.Inst.GetSkillIconByType(itemClass.PRIZE_TYPE, itemClass.TARGET_ID, sprite =>
                    {
                        // Drops the sprite if another Set call has run since this request (the
                        // versions no longer match) or if the component was destroyed while the
                        // icon was loading.
                        if (version != _iconVersion || this == null) return;
                        _imgItem.sprite = sprite;
                    });
                }
                else
                {
                    Singleton<ResourceService>.Inst.SetItemIcon(_imgItem, itemClass, null);
                }
            }
            _txtCount.text = "x" + FormatCount(count);
        }

        public void SetIsDone(bool isDone)
        {
            _isDone = isDone;
            var color = isDone ? COLOR_DONE : COLOR_NORMAL;
            _bgImage.color = color;
            _imgItem.color = color;
        }

        public void ClickAward()
        {
            Singleton<BaseCreate>.Inst.ShowItemInfo(_prizeId, _itemName, null, null, null, false, ItemInfoButtonState.None, false);
        }

        private string FormatCount(int count)
        {
            if (count >= COUNT_THOUSAND_THRESHOLD)
            {
                // Counts of 1000 or more are shown in thousands. 1234 gives 1.234, which has a
                // fraction, so it prints as "1.2k" using the invariant culture's dot. 2000 gives
                // exactly 2 and prints as "2k". 999 falls through and prints as "999".
                float kValue = count / 1000f;
                if (kValue % 1 != 0)
                {
                    return kValue.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "k";
                }
                else
                {
                    return $"{(int)kValue}k";
                }
            }
            return $"{count}";
        }
    }
}
