/*
 * A recycled scroll cell that shows one shop item. ConfigureCell takes the item, the current coin
 * and a bought count, and fills name, icon, amount, price, rarity frame, limit label and owned or
 * sold-out badge from SocietiesShopDefine. It tints the whole cell gray when sold out and the
 * price red when coin is short. Because cells are reused, each call rewrites every visual and
 * rebinds the click handlers, which read _info and _onClickBuy at click time. Initialize attaches
 * the scroll fade at most once per cell.
 */
using System;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.UI;

namespace Lobby
{
    public class SocietiesShopItemActor : MonoBehaviour, ICell
    {
        private static readonly Color TintOpen = Color.white;
        private static readonly Color TintSoldOut = new Color(0.62f, 0.62f, 0.62f, 1f);
        private static readonly Color InkNormal = new Color32(53, 53, 53, 255);   // #353535
        private static readonly Color PriceLack = new Color32(191, 98, 93, 255);  // #BF625D

        [SerializeField] private Image _imgBg;
        [SerializeField] private Image _imgIcon;
        [SerializeField] private Text _txtName;
        [SerializeField] private Text _txtAmount;
        [SerializeField] private Text _txtPrice;
        [SerializeField] private GameObject _objBought;
        [SerializeField] private Text _txtLimit;
        [SerializeField] private Image _imgCoin;
        [SerializeField] private GameObject _imgClock;
        [SerializeField] private Sprite _spriteFrameR;
        [SerializeField] private Sprite _spriteFrameSR;
        [SerializeField] private Sprite _spriteFrameSSR;
        [SerializeField] private Image _imgItemFrame;
        [SerializeField] private Sprite _spriteItemFrameR;
        [SerializeField] private Sprite _spriteItemFrameSR;
        [SerializeField] private Sprite _spriteItemFrameSSR;
        [SerializeField] private Image _imgPriceFrame;

        private SocietiesShopItemInfo _info;
        private Action<SocietiesShopItemInfo> _onClickBuy;
        /// <summary>
        /// The prefab's icon, captured on the first ApplyIcon before any item sprite replaces it. A
        /// later item with no resolvable icon reverts to this sprite rather than to the previous
        /// item's.
        /// </summary>
        private Sprite _defaultIcon;
        private bool _defaultIconCaptured;
        private bool _scrollFadeApplied;
        /// <summary>
        /// 0 means the original name size has not been recorded yet.
        /// </summary>
        private int _nameMaxSize;

        /// <summary>
        /// Smallest font size tried on one line before ApplyName switches to wrapping.
        /// </summary>
        private const int NameSingleLineMinSize = 26;

        public void Initialize(UnityEngine.UI.LoopScrollRect parentScrollRect)
        {
            // The flag only becomes true when ApplyTo succeeds, so a failed attempt is retried on
            // the next Initialize.
            if (_scrollFadeApplied || parentScrollRect == null)
            {
                return;
            }

            _scrollFadeApplied = ScrollFadeController.ApplyTo(parentScrollRect.viewport, this);
        }

        public void ConfigureCell(SocietiesShopItemInfo info, int cellIndex, long coin, int boughtCount,
            Action<SocietiesShopItemInfo> onClickBuy)
        {
            // A null info returns early and leaves the cell showing its previous item.
            if (info == null)
            {
                return;
            }

            _info = info;
            _onClickBuy = onClickBuy;

            string displayName = SocietiesShopDefine.DisplayName(info);
            ApplyName(displayName);
            ApplyIcon(SocietiesShopDefine.IconKeyOf(info), displayName);
            SetText(_txtAmount, SocietiesShopDefine.AmountLabel(info.Amount));
            SetText(_txtPrice, SocietiesShopDefine.PriceLabel(info.Price));
            ApplyFrame(SocietiesShopDefine.RarityOf(info));

            bool soldOut = SocietiesShopDefine.IsSoldOut(info);
            bool lack = SocietiesShopDefine.IsCoinLack(info, coin);
            ApplyCoinIcon(SocietiesShopDefine.TabOf(info));
            // The owned badge applies only to bought cosmetics and takes precedence over the
            // sold-out text. A bought non-cosmetic shows a badge only once it is sold out.
            bool ownedBadge = info.Bought && SocietiesShopDefine.IsCosmetic(info);
            SetActive(_objBought, ownedBadge || soldOut);
            if ((ownedBadge || soldOut) && _objBought != null)
            {
                // Searches inactive children too, so the label is found regardless of its own
                // active state.
                SetText(_objBought.GetComponentInChildren<Text>(true),
                    ownedBadge ? SocietiesShopDefine.BoughtText : SocietiesShopDefine.SoldOutBadgeText);
            }

            string limit = SocietiesShopDefine.LimitLabel(info, boughtCount);
            SetText(_txtLimit, limit);
            if (_txtLimit != null)
            {
                // An empty limit label hides both the limit text and the clock icon.
                _txtLimit.gameObject.SetActive(limit.Length > 0);
            }

            SetActive(_imgClock, limit.Length > 0);
            Color tint = soldOut ? TintSoldOut : TintOpen;
            SetColor(_imgBg, tint);
            SetColor(_imgItemFrame, tint);
            SetColor(_imgPriceFrame, tint);
            SetColor(_imgIcon, tint);
            SetColor(_imgCoin, tint);
            // Colors multiply per channel. Sold-out ink becomes about (33,33,33) from 53 times
            // 0.62, and a red lack price is also dimmed rather than replaced.
            SetColor(_txtName, InkNormal * tint);
            SetColor(_txtAmount, TintOpen * tint);
            SetColor(_txtPrice, (lack ? PriceLack : InkNormal) * tint);

            BindBuy();
            BindIconInfo();
        }

        /// <summary>
        /// 用後端給商品的 IconKey 讀素材；讀不到時以名稱對照表補圖，仍無則保留預設圖示。
        /// </summary>
        private void ApplyIcon(string iconKey, string displayName)
        {
            if (_imgIcon == null)
            {
                return;
            }

            if (!_defaultIconCaptured)
            {
                _defaultIcon = _imgIcon.sprite;
                _defaultIconCaptured = true;
            }

            Sprite sprite = GetItemSprite(iconKey);
            if (sprite == null)
            {
                // The name table is only consulted when the backend key yields no sprite.
                sprite = GetItemSprite(SocietiesShopDefine.IconKeyByName(displayName));
            }

            Sprite fallback = sprite != null ? sprite : _defaultIcon;
            if (Utility.Singleton.Singleton<ResourceService>.Inst == null)
            {
                _imgIcon.sprite = fallback;
                return;
            }

            // With ResourceService present, the final assignment goes through SetSkinAvatarIcon.
            // It receives the skin ID from SkinIDOf and the resolved or default sprite.
            Utility.Singleton.Singleton<ResourceService>.Inst.SetSkinAvatarIcon(_imgIcon, SocietiesShopDefine.SkinIDOf(_info), fallback);
        }

        private void ApplyCoinIcon(SocietiesShopTab tab)
        {
            if (_imgCoin == null)
            {
                return;
            }

            Sprite sprite = GetItemSprite(SocietiesShopDefine.CoinIconKey(tab));
            // If no coin sprite is found, the current one stays.
            if (sprite != null)
            {
                _imgCoin.sprite = sprite;
            }
        }

        private void ApplyFrame(string rarity)
        {
            // Any rarity other than "SSR" or "SR", including empty, picks the R sprites. SetSprite
            // leaves the image unchanged when that serialized sprite is null.
            SetSprite(_imgBg, rarity == "SSR" ? _spriteFrameSSR : rarity == "SR" ? _spriteFrameSR : _spriteFrameR);
            SetSprite(_imgItemFrame, rarity == "SSR" ? _spriteItemFrameSSR : rarity == "SR" ? _spriteItemFrameSR : _spriteItemFrameR);
        }

        private static void SetSprite(Image image, Sprite sprite)
        {
            if (image != null && sprite != null)
            {
                image.sprite = sprite;
            }
        }

        private static Sprite GetItemSprite(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName) || Utility.Singleton.Singleton<ResourceService>.Inst == null)
            {
                return null;
            }

            return Utility.Singleton.Singleton<ResourceService>.Inst.GetItem(spriteName);
        }

        private void BindBuy()
        {
            // Reuses the same component on every reconfigure, and the assignment below replaces
            // the handler, so clicks do not stack.
            ClickEventWithSound trigger = gameObject.GetOrAddComponent<ClickEventWithSound>();
            trigger.SoundType = SoundType.ButtonClick;
            // The lambda reads the fields at click time, so a reused cell buys its current item.
            trigger.OnClickCall = () => _onClickBuy?.Invoke(_info);
        }

        private void BindIconInfo()
        {
            if (_imgIcon == null)
            {
                return;
            }

            SocietiesAwardInfo.BindItemInfo(_imgIcon.gameObject, OnClickIcon);
        }

        private void OnClickIcon()
        {
            SocietiesShopItemInfo info = _info;
            if (info == null)
            {
                return;
            }

            string itemName = Utility.Singleton.Singleton<ItemTable>.Inst?.FindDataByType(info.PrizeType, info.TargetID)?.ITEM_NAME;
            // No info popup opens when there is neither a PrizeID nor an item name.
            if (info.PrizeID == 0 && string.IsNullOrEmpty(itemName))
            {
                return;
            }

            Utility.Singleton.Singleton<BaseCreate>.Inst.ShowItemInfo(info.PrizeID, itemName);
        }

        private void ApplyName(string value)
        {
            if (_txtName == null)
            {
                return;
            }

            // Read before the loop below changes fontSize and turns off best fit; reading it
            // afterwards would record the shrunken size.
            if (_nameMaxSize <= 0)
            {
                _nameMaxSize = _txtName.resizeTextForBestFit ? _txtName.resizeTextMaxSize : _txtName.fontSize;
            }

            if (value == null)
            {
                value = string.Empty;
            }

            _txtName.text = value;
            // A width of 0, for a rect not yet laid out, skips the loop and goes straight to
            // wrapping.
            float width = _txtName.rectTransform.rect.width;
            _txtName.resizeTextForBestFit = false;
            _txtName.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Example: a maximum of 32 tries 32, 31, down to 26 and keeps the first size whose
            // single-line preferred width fits. If none fit, the name returns to 32 and wraps with
            // best fit.
            for (int candidate = _nameMaxSize; candidate >= NameSingleLineMinSize && width > 0f; candidate--)
            {
                _txtName.fontSize = candidate;
                if (_txtName.preferredWidth <= width)
                {
                    return;
                }
            }

            _txtName.fontSize = _nameMaxSize;
            _txtName.horizontalOverflow = HorizontalWrapMode.Wrap;
            _txtName.resizeTextForBestFit = true;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void SetColor(Graphic target, Color color)
        {
            if (target != null)
            {
                target.color = color;
            }
        }
    }
}
