/*
 * Runs the first-recharge gift page for a single product. SetData stores the product, writes the
 * buy label from a localized store price or a converted ItemPrice, and rebuilds the reward list
 * with one prefab instance per prize setting under Layout. ShowCanvas refreshes the localized
 * labels and title sprite each time it reveals the page. A buy click reaches OnBuy, which raises a
 * product-selection store event from the stored product, so SetData must run before the button is
 * used.
 */
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 首充禮包牆
    /// </summary>
    public class FirstRechargeGiftController : MonoBehaviour
    {
        private readonly Dictionary<string, GameObject>       _rootTransformCache = new Dictionary<string, GameObject>();

        private const int DefaultBuyAmount = 1; // 首充禮包固定購買數量

        /// <summary>
        /// Reward entry prefab. It must carry a GiftAwardActor, because SetData uses the
        /// GetComponent result of each instance directly.
        /// </summary>
        [SerializeField]
        private GameObject   _prefab;

        private CanvasGroup              _canvasGroup;
        private RectTransform            _layout;
        private Button                  _btnBuy;
        private Text                    _txtBuy;
        private BeginnerGiftProductInfo _info;

        private Text  txt_Limit;
        private Text  txt_ItemTitle;
        private Text  txt_discountTitle;
        private Image  _imgFirstTitle;

        public void Initialize()
        {
            _canvasGroup = GetComponent<CanvasGroup>();

            _btnBuy    = Utilities.Select(_rootTransformCache, transform, "btn_Buy").GetComponent<Button>();
            _txtBuy    = Utilities.Select(_rootTransformCache, transform, "txt_Buy").GetComponent<Text>();
            _layout    = Utilities.Select(_rootTransformCache, transform, "Layout").GetComponent<RectTransform>();
            txt_Limit  = Utilities.Select(_rootTransformCache, transform, "txt_Limit").GetComponent<Text>();
            txt_ItemTitle = Utilities.Select(_rootTransformCache, transform, "txt_ItemTitle").GetComponent<Text>();
            txt_discountTitle = Utilities.Select(_rootTransformCache, transform, "txt_discountTitle").GetComponent<Text>();
            _imgFirstTitle = Utilities.Select(_rootTransformCache, transform, "img_title").GetComponent<Image>();

            // The buy button is wired through ClickEventWithSound with ClickCooldown 1, not
            // through Button.onClick.
            ClickEventWithSound clickEventWithSound =_btnBuy.gameObject.GetOrAddComponent<ClickEventWithSound>();
            clickEventWithSound.ClickCooldown = 1f;
            clickEventWithSound.OnClickCall = OnBuy;

            HideCanvas();
        }

        /// <summary>
        /// Texts and the title sprite are set on every show, so a language change made while the
        /// page is hidden appears the next time it opens.
        /// </summary>
        public void ShowCanvas()
        {
            txt_Limit.text = LocalizationMGR.Inst.GetLocalizedString("8245");
            txt_ItemTitle.text = LocalizationMGR.Inst.GetLocalizedString("8185");
            txt_discountTitle.text = LocalizationMGR.Inst.GetLocalizedString("8246");
            ApplyLocalizedTitleSprite();

            _canvasGroup.alpha          = 1f;
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable   = true;
        }

        public void HideCanvas()
        {
            _canvasGroup.alpha          = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable   = false;
        }

        public void SetData(BeginnerGiftProductInfo data)
        {
            // Stored before any lookup. OnBuy therefore uses this product even when its store or
            // prize row is missing, in which case the label and rewards keep their previous
            // content.
            _info = data;

            StoreClass store = Singleton<StoreTable>.Inst.FindDataByID(data.StoreID);
            if (store == null)
                return;

            PrizeInfo prize = Singleton<PrizeTable>.Inst.FindDataByID(store.PRIZE_ID);
            if (prize == null)
                return;

            // Picks the code for the current platform from the Android code and the three iOS
            // codes. When no localized price is known for that code, the label falls back to
            // ItemPrice formatted by CurrencyConverter.
            string productCode = StoreConst.GetPlatformProductCode(data.AndroidProductCode, data.IosProductDev, data.IosProductQa, data.IosProductPrd);
            _txtBuy.text = StoreConst.TryGetLocalizedPrice(productCode, out string localizedPrice)
                ? string.Format(BeginnerGiftConst.FirstRechargeBuyLocalizedTextFormat, localizedPrice)
                : string.Format(BeginnerGiftConst.FirstRechargeBuyTextFormat, Singleton<CurrencyConverter>.Inst.FormatConversion(data.ItemPrice, 0));

            // Old rewards are removed first so entries from an earlier SetData do not pile up.
            // Each PRIZE_SETTING entry then adds one GiftAwardActor with its type, target and
            // quantity.
            ClearLayout();
            foreach (var item in prize.PRIZE_SETTING)
            {
                GiftAwardActor giftAwardActor = Instantiate(_prefab, _layout).GetComponent<GiftAwardActor>();
                giftAwardActor.SetItemAwardInfo(item.PRIZE_TYPE, item.TARGET_ID, item.QUANTITY);
            }
        }

        // img_title：key 依當前語系換 suffix，無對應變體走 _tw fallback
        private void ApplyLocalizedTitleSprite()
        {
            if (_imgFirstTitle == null)
                return;

            string suffix = LocalizationMGR.Inst.CurrentImageSuffix;
            Singleton<TextureCacheData>.Inst.LoadDataWithFallback(
                "limited_time_pack_first_title" + suffix,
                "limited_time_pack_first_title_tw",
                sprite =>
                {
                    if (sprite != null && _imgFirstTitle != null)
                        _imgFirstTitle.sprite = sprite;
                });
        }

        private void ClearLayout()
        {
            // Walks from the last child down. Destroy takes effect at the end of the frame, so old
            // children still count until then and the new rewards are appended after them.
            for (int i = _layout.childCount - 1; i >= 0; i--)
            {
                Destroy(_layout.GetChild(i).gameObject);
            }
        }

        private void OnBuy()
        {
            string productCode;
            // Only the iOS code depends on the build environment; an unrecognized environment
            // sends an empty iOS code. The Android code is passed unchanged.
            switch (Singleton<StaticData>.Inst.Environment)
            {
                case Environment.Development: productCode = _info.IosProductDev; break;
                case Environment.QA:          productCode = _info.IosProductQa;  break;
                case Environment.Production:  productCode = _info.IosProductPrd; break;
                default:                      productCode = "";                   break;
            }

            // Raises the store event with both product codes, StoreID, ResetTime, a ProductsInfo
            // copy and a quantity of DefaultBuyAmount. _info must already have been set by
            // SetData.
            StoreEvent.Trigger(StoreType.StoreSelectProduct, null,
                _info.AndroidProductCode,//AOS購買代碼
                productCode,//IOS購買代碼
                _info.StoreID,
                0,
                0,
                0,
                _info.ResetTime,
                null, null, null, null, null, null, null, null,
                ToProductsInfo(),
                DefaultBuyAmount, false, false, false, SpecialBoxMode.View, 0, null);
        }


        /// <summary>
        /// Copies the stored product field by field into a new ProductsInfo. A field added to
        /// BeginnerGiftProductInfo reaches the store event only if it is also copied here.
        /// </summary>
        private ProductsInfo ToProductsInfo()
        {
            return new ProductsInfo
            {
                StoreID = _info.StoreID,
                ItemType = _info.ItemType,
                ItemSort = _info.ItemSort,
                PurchaseCount = _info.PurchaseCount,
                PurchaseMadeCount = _info.PurchaseMadeCount,
                ResetTimeType = _info.ResetTimeType,
                PurchaseCondition = _info.PurchaseCondition,
                PriceUnit = _info.PriceUnit,
                ItemPriceShow = _info.ItemPriceShow,
                PriceOffIcon = _info.PriceOffIcon,
                ItemPrice = _info.ItemPrice,
                PrizeID = _info.PrizeID,
                PrizeAmount = _info.PrizeAmount,
                ItemName = _info.ItemName,
                ItemAmount = _info.ItemAmount,
                ResetTime = _info.ResetTime,
                AndroidProductCode = _info.AndroidProductCode,
                IosProductDev = _info.IosProductDev,
                IosProductQa = _info.IosProductQa,
                IosProductPrd = _info.IosProductPrd,
            };
        }
    }
}
