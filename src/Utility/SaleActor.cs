/*
 * Drives a sale corner badge that sits on this GameObject's own Image. Initialize finds the child
 * text and image nodes, records the badge's original size, position and image type once, then
 * calls Reset, which restores those originals and hides everything. SetSpineSale then shows either
 * a "N% OFF" figure or a HOT/NEW/SALE mark for a product, and skips products that are used up,
 * mid-purchase or in certain store states. SetMarkText shows caller-supplied text and stretches
 * the badge to fit it. Initialize must run before the other public methods, since they use the
 * looked-up components.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;
using Spine.Unity;

namespace Utility
{
    public class SaleActor : MonoBehaviour
    {
        public SpriteAtlas showSpriteAtlas;
        [SerializeField] private Sprite _tagSprite;
        /// <summary>
        /// Cache handed to Utilities.Select for each named child lookup in Initialize.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        private Text txt_Sale; //折扣數字
        private Image img_Sale;
        private Image img_SaleTag;
        private Text txt_SaleMark; //HOT、NEW 折扣標籤文字
        private GameObject img_SaleOff; //math off圖示
        private Vector2 _tagSize; //折扣本體原始大小
        private Vector2 _tagPosition; //折扣本體原始位置
        private Image.Type _tagImageType; //折扣本體原始繪製型態
        /// <summary>
        /// Guards the capture so that a second Initialize, after SetMarkText has stretched the
        /// badge, does not record the stretched size as the original.
        /// </summary>
        private bool _tagOriginCaptured;

        private const float MarkTagPadding = 50f; //文字超出原圖時，標籤的水平留白(拉伸)
        private const float MarkTagPaddingY = 24f; // 文字超出原圖時，垂直方向的留白(拉伸)
        private const string SpriteShopTagBg = "shop_tag_bg";
        private const string TxtMarkHot = "HOT";
        private const string TxtMarkNew = "NEW";
        private const string TxtMarkSale = "SALE";
        private const string MarkHot = "熱門";
        private const string MarkNew = "新上架";
        private const string MarkSale = "折扣";

        private const string UiNameTxtSale = "txt_Sale";
        private const string UiNameImgSaleTag = "img_SaleTag";
        private const string UiNameTxtSaleMark = "txt_SaleMark";
        private const string UiNameImgSaleOff = "img_SaleOFF";
        private const string PercentOffSuffix = "% OFF";

        public void Initialize()
        {
            img_Sale = gameObject.GetComponent<Image>();
            txt_Sale = Utilities.Select(RootTransformCache, transform, UiNameTxtSale).GetComponent<Text>();
            img_SaleTag = Utilities.Select(RootTransformCache, transform, UiNameImgSaleTag).GetComponent<Image>();
            // The mark text and the off icon are optional: FindChild returns null when a node is
            // missing, and every later use of these two fields checks for that first.
            txt_SaleMark = FindChild(UiNameTxtSaleMark)?.GetComponent<Text>();
            img_SaleOff = FindChild(UiNameImgSaleOff);
            if (!_tagOriginCaptured)
            {
                _tagOriginCaptured = true;
                _tagSize = img_Sale.rectTransform.sizeDelta;
                _tagPosition = img_Sale.rectTransform.anchoredPosition;
                _tagImageType = img_Sale.type;
            }
            // Reset leaves the badge hidden until SetSpineSale or SetMarkText shows it again.
            Reset();
        }

        public void Reset()
        {
            ResetAnimation();
            img_Sale.sprite = TagSprite();
            // Undoes any stretch from FitTagSize by restoring the captured type, size and
            // position, so the next badge starts from the original shape.
            img_Sale.type = _tagImageType;
            img_Sale.rectTransform.sizeDelta = _tagSize;
            img_Sale.rectTransform.anchoredPosition = _tagPosition;
            txt_Sale.text = "";
            txt_Sale.gameObject.SetActive(false);
            if (txt_SaleMark != null)
            {
                txt_SaleMark.text = "";
                txt_SaleMark.gameObject.SetActive(false);
            }
            if (img_SaleOff != null)
            {
                img_SaleOff.SetActive(false); //不顯示math symbol
            }
            img_SaleTag.gameObject.SetActive(false);
            // img_Sale comes from this GameObject, so this deactivates the component's own
            // GameObject and hides the whole badge.
            img_Sale.gameObject.SetActive(false);
        }

        public void SetSpineSale(ProductsInfo info)
        {
            // A nonzero PurchaseCount that PurchaseMadeCount has reached leaves the badge hidden;
            // a PurchaseCount of 0 skips this check.
            if (info.PurchaseCount != 0 && info.PurchaseCount <= info.PurchaseMadeCount)
            {
                return;
            }
            // Any PurchaseCondition other than the empty string, null included, also leaves the
            // badge as Reset left it.
            if (info.PurchaseCondition != "")
            {
                return; //resolve spine issue while process is in middle for purchase 
            }
            switch (info.StoreState)
            {
                case "ItemIsHave":
                case "SpecNotItem":
                case "NotHaveCharacter":
                    return;
            }
            var markText = MarkToText(info.Mark);
            // The percentage takes precedence over the mark: with PriceOffIcon 20 and Mark equal
            // to MarkHot, the badge reads "20% OFF" and the mark text stays hidden.
            var showOffPercent = info.PriceOffIcon > 0;
            var showMarkText = !showOffPercent && markText != null && txt_SaleMark != null;
            // With no discount, and either an unknown mark or no mark Text node, there is nothing
            // to show and the badge stays hidden.
            if (!showOffPercent && !showMarkText)
                return;
            img_Sale.gameObject.SetActive(true);
            img_Sale.sprite = TagSprite();
            if (showOffPercent)
            {
                txt_Sale.gameObject.SetActive(true);
                txt_Sale.text = info.PriceOffIcon.ToString() + PercentOffSuffix;
            }
            else
            {
                txt_SaleMark.gameObject.SetActive(true);
                txt_SaleMark.text = markText;
            }
        }

        /// <summary>
        /// 外部自訂折扣角標文字
        /// 角標本體依文字實際寬高撐大（長文字不會被截斷），再依 offsetY 垂直位移。
        /// </summary>
        public void SetMarkText(string text, float offsetY = 0f)
        {
            // Null or empty text, or a missing mark node, returns without touching the badge, so
            // whatever was showing stays.
            if (txt_SaleMark == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            img_Sale.gameObject.SetActive(true);
            img_Sale.sprite = TagSprite();
            // Hides the percent text so only the custom mark shows, even if SetSpineSale displayed
            // a percentage earlier.
            txt_Sale.gameObject.SetActive(false);
            txt_SaleMark.gameObject.SetActive(true);
            txt_SaleMark.text = text;
            FitTagSize();
            // When FitTagSize returns early it leaves the position unchanged, so the offset is
            // added to the current position; Reset restores the original.
            img_Sale.rectTransform.anchoredPosition += new Vector2(0, offsetY);
        }

        /// <summary>
        /// 伺服器角標代號轉成英文呈現，未知或為空時回傳 null。
        /// </summary>
        private static string MarkToText(string mark)
        {
            // Exact string match against the server mark; null and unknown marks fall to default.
            switch (mark)
            {
                case MarkHot:
                    return TxtMarkHot;
                case MarkNew:
                    return TxtMarkNew;
                case MarkSale:
                    return TxtMarkSale;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 依照文字實際寬高加大角標(不會發生截斷)
        /// 文字超出原圖尺寸時，本體改為 Sliced 模式拉伸：
        ///   - 角標本體 X：文字寬度 + MarkTagPadding
        ///   - 角標本體 Y：文字高度 + MarkTagPaddingY，並依 pivot 往上推使底邊維持原位
        /// </summary>
        private void FitTagSize()
        {
            // Worked example with an original badge of 100x40: text of 80x20 gives width max(100,
            // 130) = 130 and height max(40, 44) = 44, so the badge stretches; text of 40x10 gives
            // 100x40 and returns early.
            var desiredWidth = Mathf.Max(_tagSize.x, txt_SaleMark.preferredWidth + MarkTagPadding);
            var desiredHeight = Mathf.Max(_tagSize.y, txt_SaleMark.preferredHeight + MarkTagPaddingY);
            // Both desired values are at least the original, so this returns only when text plus
            // padding fits the original size in both directions.
            if (desiredWidth <= _tagSize.x && desiredHeight <= _tagSize.y)
                return;
            // Sliced mode stretches the sprite using its nine-slice borders instead of scaling the
            // whole image.
            img_Sale.type = Image.Type.Sliced;
            img_Sale.rectTransform.sizeDelta = new Vector2(desiredWidth, desiredHeight);
            var pivotY = img_Sale.rectTransform.pivot.y;
            // The upward shift is the height growth times (1 - pivot.y): with pivot.y 0.5 and
            // height going from 40 to 44 the badge rises 2, which keeps its bottom edge in place
            // for a centred pivot.
            img_Sale.rectTransform.anchoredPosition = _tagPosition + new Vector2(0, (desiredHeight - _tagSize.y) * (1 - pivotY));
        }

        /// <summary>
        /// 角標圖片：Inspector 有指定時優先使用，否則取 atlas 內的預設圖
        /// </summary>
        private Sprite TagSprite()
        {
            // With no Inspector sprite, showSpriteAtlas must be assigned for the fallback lookup.
            return _tagSprite != null ? _tagSprite : showSpriteAtlas.GetSprite(SpriteShopTagBg);
        }

        private GameObject FindChild(string name)
        {
            // Passing true includes inactive children and this object itself; the first name match
            // in hierarchy order is returned.
            var transforms = GetComponentsInChildren<Transform>(true);
            foreach (var transform in transforms)
            {
                if (transform.name == name)
                {
                    return transform.gameObject;
                }
            }
            return null;
        }

        private void ResetAnimation()
        {
            // Puts the badge's scale back to 1 so an earlier scale change does not carry into the
            // next display.
            img_Sale.transform.localScale = Vector3.one;
        }
    }
}
