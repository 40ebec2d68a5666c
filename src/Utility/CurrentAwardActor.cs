/*
 * Displays one prize cell with a count text, an icon that may be replaced by a skin avatar, and a
 * frame chosen by rarity. Tapping the cell opens item info for the stored item name. UpdateData
 * activates the cell, and Reset clears the name and deactivates it.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CurrentAwardActor : MonoBehaviour
    {
        [SerializeField]
        private Image _imgIcon;

        [SerializeField]
        private Text _txtCount;

        // Rarity frames behind the icon.
        [SerializeField]
        private Image _imgFrame;
        [SerializeField]
        private Sprite _frameR;
        [SerializeField]
        private Sprite _frameSR;
        [SerializeField]
        private Sprite _frameSSR;

        private const string RARITY_SR = "SR";
        private const string RARITY_SSR = "SSR";

        private string _itemName;

        private void Awake()
        {
            // The click handler and scale effect are attached once in Awake, and each tap reads
            // whatever _itemName holds at that moment.
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAward;
            gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        public void UpdateData(Sprite sprite, int count, string itemName, string rarity)
        {
            _itemName = itemName;
            _txtCount.text = "x" + CurrencyConverter.Inst.FormatAbbreviation(count);

            var item = string.IsNullOrEmpty(itemName) ? null : ItemTable.Inst.FindDataByName(itemName);
            // skinID stays 0 when the name is empty, the item is not found or TryGetSkinID fails;
            // the atlas sprite is passed alongside it.
            var skinID = item != null && ResourceService.TryGetSkinID(item.PRIZE_TYPE, item.TARGET_ID, out var parsed) ? parsed : 0;
            ResourceService.Inst.SetSkinAvatarIcon(_imgIcon, skinID, sprite);
            if (_imgFrame != null)
            {
                // "SSR" and "SR" pick their own frames, and any other rarity, including null, uses
                // the R frame. A null frame sprite leaves the current sprite in place.
                var frame = rarity == RARITY_SSR ? _frameSSR : rarity == RARITY_SR ? _frameSR : _frameR;
                if (frame != null) _imgFrame.sprite = frame;
            }
            gameObject.SetActive(true);
        }

        public void Reset()
        {
            _itemName = null;
            gameObject.SetActive(false);
        }

        private void OnClickAward()
        {
            // After Reset this passes a null item name.
            BaseCreate.Inst.ShowItemInfo(0, _itemName);
        }
    }
}
