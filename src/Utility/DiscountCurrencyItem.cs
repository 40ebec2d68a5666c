/*
 * Fills one store cell for a currency or item product and turns a tap into a store selection
 * event. Initialize finds the child UI parts by name once. ConfigureCell then writes the icon,
 * count, purchase limit, price, badges and lock state from a ProductsInfo, and keeps that product
 * in Info. OnBuy and the callback built in ShowInfo read Info, prizeID, itemName, Permitted and
 * isFullPurchaseCount, so Initialize must run first and ConfigureCell must run before either of
 * them.
 */
using Cysharp.Text;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Spine.Unity;
using Utility.Other;
using System;
using UnityEngine.Events;
using Lobby;

namespace Utility
{
    public class DiscountCurrencyItem : StoreBaseItem
    {
        private const string CountPrefix = "x";
        /// <summary>
        /// Hex colour put into a rich-text color tag around the bonus part of the count text.
        /// </summary>
        private const string FirstBuyBonusColor = "#FFD84A";
        private const string LocKeyFirstBuyDoubleTag = "7174";
        private const string TxtFirstBuyDoubleTagZh = "首購加倍";
        private const string TxtFirstBuyDoubleTagEn = "1st Buy x2";
        /// <summary>
        /// Vertical offset passed to img_Sale.SetMarkText together with the first-buy label.
        /// </summary>
        private const float FirstBuyDoubleTagOffsetY = 30f;

        [SerializeField] private Image img_Icon;
        [SerializeField] private Image img_Block;
        [SerializeField] private Text txt_TodayBookPrice;
        [SerializeField] private SaleActor img_Sale;
        [SerializeField] private Text txt_Limit;
        [SerializeField] private Text txt_Count;
        [SerializeField] private Text txt_NameCurrent;
        [SerializeField] private StoreOriginalPriceActor txt_OriginalPrice;
        [SerializeField] private RectTransform layout_Today;
        [SerializeField] private SkeletonGraphic spine_ProductFrame;
        public System.Action<int> ProductIDCallback;
        private ProductsInfo Info;
        /// <summary>
        /// Set by ConfigureCell when the purchase cap is reached; it gates the buy button and the
        /// buy option in ShowInfo.
        /// </summary>
        private bool isFullPurchaseCount;
        private Image img_skillCard;
        private GameObject txt_PriceUnit;
        private const string UiNamePriceUnit = "txt_TodayBookPrice (1)";
        private const string UiNameBtnBuy = "btn_BuyTodayBook";
        private ButtonScaleEffect _buyScaleEffect;

        public override void Initialize()
        {
            base.Initialize();
            ForwardScaleEffectPointerToScroll();
            // Each lookup goes through RootTransformCache by child name and replaces whatever the
            // serialized field held.
            img_skillCard = Utilities.Select(RootTransformCache, this.transform, "img_skillCard").GetComponent<Image>();
            img_Icon = Utilities.Select(RootTransformCache, this.transform, "img_Icon").GetComponent<Image>(); ;
            txt_TodayBookPrice = Utilities.Select(RootTransformCache, this.transform, "txt_TodayBookPrice").GetComponent<Text>();
            txt_PriceUnit = Utilities.Select(RootTransformCache, this.transform, UiNamePriceUnit);
            img_Block = Utilities.Select(RootTransformCache, this.transform, "img_Block").GetComponent<Image>(); ;
            img_Sale = Utilities.Select(RootTransformCache, this.transform, "img_Sale").GetComponent<SaleActor>();
            txt_Limit = Utilities.Select(RootTransformCache, this.transform, "txt_Limit").GetComponent<Text>(); ;
            txt_Count = Utilities.Select(RootTransformCache, this.transform, "txt_Count").GetComponent<Text>(); ;
            txt_NameCurrent = Utilities.Select(RootTransformCache, this.transform, "txt_NameCurrent").GetComponent<Text>();
            layout_Today = Utilities.Select(RootTransformCache, this.transform, "layout_Today").GetComponent<RectTransform>();
            spine_ProductFrame = Utilities.Select(RootTransformCache, this.transform, "spine_ProductFrame").GetComponent<SkeletonGraphic>();
            txt_OriginalPrice = Utilities.Select(RootTransformCache, this.transform, "txt_OriginalPrice").GetComponent<StoreOriginalPriceActor>();
            GameObject btnBuy = Utilities.Select(RootTransformCache, this.transform, UiNameBtnBuy);
            // The buy button may be absent, so the scale effect stays null and ConfigureCell
            // checks it before use.
            _buyScaleEffect = btnBuy != null ? btnBuy.GetComponent<ButtonScaleEffect>() : null;

            SceneType = SceneType.Carnival;
            SoundName = "select_item";
            // These two children are initialized here because ConfigureCell calls Reset,
            // SetSpineSale and SetOriginalPrice on them.
            img_Sale.Initialize();
            txt_OriginalPrice.Initialize();
        }

        public void ConfigureCell(ProductsInfo info)
        {
            Info = info;
            // Permitted is reset on every call because SetStoreState may clear it, and a reused
            // cell would otherwise stay locked.
            Permitted = true;

            // Prize and item state from the previous product is cleared, so only the branch taken
            // below sets them.
            prizeID = 0;
            itemName = string.Empty;
            int prizeQuantity = 0;
            img_Sale.Reset();

            // A nonzero PrizeID wins; the item-name branch runs only when there is no prize.
            if (info.PrizeID != 0)
            {
                prizeID = info.PrizeID;
                PrizeInfo spznInfo = PrizeTable.Inst.FindDataByID(info.PrizeID);
                if (spznInfo != null)
                {
                    // When ICON_ID is empty the sprite is not assigned and keeps its previous
                    // value.
                    if (spznInfo.ICON_ID != "")
                    {
                        img_Icon.sprite = ResourceService.Inst.GetItem(spznInfo.ICON_ID ?? "");
                    }
                    // The count is the sum of QUANTITY over every PRIZE_SETTING entry, not just
                    // the first.
                    prizeQuantity = GetPrizeTotalQuantity(spznInfo);
                }
            }
            else if (info.PrizeID == 0 && !string.IsNullOrEmpty(info.ItemName))
            {
                ItemClass spznItemInfo = ItemTable.Inst.FindDataByName(info.ItemName);
                if (spznItemInfo != null)
                {
                    img_Icon.sprite = ResourceService.Inst.GetItem(spznItemInfo.ICON ?? "");
                }
                itemName = info.ItemName;
                prizeQuantity = info.ItemAmount;
            }

            // Example: the base prize sums to 100 and the prize to 200. The count becomes "x",
            // then the abbreviated 100, then "+" and the abbreviated 100 wrapped in the bonus
            // colour tag.
            bool hasFirstBuyBonus = info.FirstBuyBasePrizeID != 0;
            int basePrizeQuantity = hasFirstBuyBonus
                ? GetPrizeTotalQuantity(PrizeTable.Inst.FindDataByID(info.FirstBuyBasePrizeID))
                : 0;
            // If the base total is 0 or not smaller than the prize total, the plain count below is
            // used instead.
            if (hasFirstBuyBonus && basePrizeQuantity > 0 && prizeQuantity > basePrizeQuantity)
            {
                txt_Count.text = ZString.Concat(
                    CountPrefix,
                    CurrencyConverter.Inst.FormatAbbreviation(basePrizeQuantity),
                    "+<color=",
                    FirstBuyBonusColor,
                    ">",
                    CurrencyConverter.Inst.FormatAbbreviation(prizeQuantity - basePrizeQuantity),
                    "</color>");
            }
            else
            {
                // A zero quantity gives an empty count text.
                txt_Count.text = prizeQuantity > 0
                    ? ZString.Concat(CountPrefix, CurrencyConverter.Inst.FormatAbbreviation(prizeQuantity))
                    : string.Empty;
            }

            // The limit is hidden for first-buy products, or when there is no cap and no reset
            // type. Example: PurchaseCount 3, PurchaseMadeCount 1 and a daily reset give the
            // localized daily label plus "1/3".
            if (hasFirstBuyBonus || (info.PurchaseCount == 0 && info.ResetTimeType == ""))
            {
                txt_Limit.gameObject.SetActive(false);
            }
            else
            {
                txt_Limit.gameObject.SetActive(true);
                txt_Limit.text = string.Format("{0}{1}/{2}",
                            SetTimeType(info.ResetTimeType),
                            info.PurchaseMadeCount,
                            info.PurchaseCount
                            );
            }

            img_Sale.SetSpineSale(info);

            if (hasFirstBuyBonus)
            {
                img_Sale.SetMarkText(
                    LocalizedOrFallback(LocKeyFirstBuyDoubleTag, TxtFirstBuyDoubleTagZh, TxtFirstBuyDoubleTagEn),
                    FirstBuyDoubleTagOffsetY);
            }

            // PurchaseCount 0 means no cap. Otherwise the cell is blocked once the made count
            // reaches the cap, e.g. 3 made of 3.
            if (info.PurchaseCount != 0 && info.PurchaseCount <= info.PurchaseMadeCount)
            {
                isFullPurchaseCount = true;
                img_Block.gameObject.SetActive(true);
            }
            else
            {
                isFullPurchaseCount = false;
                img_Block.gameObject.SetActive(false);
            }

            // When the platform store returns a localized price for this product code, that price
            // is shown and the unit label and original price are hidden. Otherwise ItemPrice is
            // formatted with 2 and the original price is shown.
            bool usesIapPrice = Lobby.StoreConst.TryGetLocalizedPrice(
                Lobby.StoreConst.GetPlatformProductCode(info.AndroidProductCode, info.IosProductDev, info.IosProductQa, info.IosProductPrd),
                out string iapPrice);
            if (txt_PriceUnit != null)
                txt_PriceUnit.SetActive(!usesIapPrice);
            txt_TodayBookPrice.text = usesIapPrice
                ? iapPrice
                : (CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2) ?? string.Empty);

            if (usesIapPrice)
                txt_OriginalPrice.Reset();
            else
                txt_OriginalPrice.SetOriginalPrice(info);

            SetSpineProductFrame(info);

            // If there is neither a prize nor an item, txt_NameCurrent keeps its previous text.
            if (info.PrizeID != 0)
            {
                SetPrizeInfo(info.PrizeID);
            }
            else if (!string.IsNullOrEmpty(itemName))
            {
                SetItemInfo(itemName);
            }

            //判定購買條件
            SetStoreState(info);

            // This must come after SetStoreState, which can clear Permitted.
            if (_buyScaleEffect != null)
                _buyScaleEffect.isInteractable = Permitted && !isFullPurchaseCount;

            // Forces an immediate rebuild so layout_Today fits the texts just written in this same
            // frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout_Today);
        }

        /// <summary>
        /// Sends the selection using the stored Info. The iOS code is chosen by environment and
        /// stays empty for any environment not listed.
        /// </summary>
        public void OnBuy()
        {
            string iosCode = "";
            switch (StaticData.Inst.Environment)
            {
                case Environment.AWS_PRD:
                    iosCode = Info.IosProductPrd;
                    break;
                case Environment.AWS_DEV:
                    iosCode = Info.IosProductDev;
                    break;
                case Environment.AWS_QA:
                    iosCode = Info.IosProductQa;
                    break;
            }
            StoreEvent.Trigger(StoreType.StoreSelectProduct,
                       null,
                       Info.AndroidProductCode,
                       iosCode,
                       Info.StoreID,
                       resetTime: Info.ResetTime);
        }

        /// <summary>
        /// Shows the first-buy base prize when there is one, and otherwise prizeID. The buy option
        /// is enabled under the same rule as the button, and the lambda captures the product Info
        /// held at this moment.
        /// </summary>
        public override void ShowInfo()
        {
            base.ShowInfo();
            ProductsInfo pinfo = Info;
            int firstBuyPrizeID = pinfo != null && pinfo.FirstBuyBasePrizeID != 0
                ? pinfo.FirstBuyBasePrizeID
                : prizeID;
            ShowBuyInfo(firstBuyPrizeID, itemName, Permitted && !isFullPurchaseCount, () => Purchase(pinfo));
        }

        public override void ShowLongInfo()
        {
            ShowInfo();
        }

        /// <summary>
        /// A null product is ignored.
        /// </summary>
        private void Purchase(ProductsInfo info)
        {
            if (info == null)
                return;

            string iosCode = "";
            switch (StaticData.Inst.Environment)
            {
                case Environment.AWS_PRD:
                    iosCode = info.IosProductPrd;
                    break;
                case Environment.AWS_DEV:
                    iosCode = info.IosProductDev;
                    break;
                case Environment.AWS_QA:
                    iosCode = info.IosProductQa;
                    break;
            }

            // The product and View mode are added to the event only when PrizeID resolves in
            // PrizeTable; otherwise the event matches the one sent by OnBuy.
            if (PrizeTable.Inst.FindDataByID(info.PrizeID) != null)
            {
                StoreEvent.Trigger(StoreType.StoreSelectProduct,
                            null,
                            info.AndroidProductCode,
                            iosCode,
                            info.StoreID,
                            resetTime: info.ResetTime,
                            productsInfo: info,
                            specialBoxMode: SpecialBoxMode.View);
            }
            else
            {
                StoreEvent.Trigger(StoreType.StoreSelectProduct,
                           null,
                           info.AndroidProductCode,
                           iosCode,
                           info.StoreID,
                           resetTime: info.ResetTime);
            }
        }

        /// <summary>
        /// A null prize gives 0, and an empty PRIZE_SETTING list also gives 0.
        /// </summary>
        private static int GetPrizeTotalQuantity(PrizeInfo prizeInfo)
        {
            if (prizeInfo == null)
                return 0;

            int totalQuantity = 0;
            for (int i = 0; i < prizeInfo.PRIZE_SETTING.Count; i++)
            {
                totalQuantity += prizeInfo.PRIZE_SETTING[i].QUANTITY;
            }
            return totalQuantity;
        }

        /// <summary>
        /// A null or empty key skips the lookup. An empty lookup result falls back to the first
        /// string under a CJK locale and to the second one otherwise.
        /// </summary>
        private static string LocalizedOrFallback(string key, string fallbackZh, string fallbackEn)
        {
            string resolved = string.IsNullOrEmpty(key) ? null : LocalizationMGR.Inst.GetLocalizedString(key);
            return !string.IsNullOrEmpty(resolved) ? resolved : (LocalizationMGR.IsCjkLocale ? fallbackZh : fallbackEn);
        }

        //商品芯片
        private void SetSpineProductFrame(ProductsInfo info)
        {
            // The frame is hidden first and shown only for isMax products, so a reused cell does
            // not keep it.
            spine_ProductFrame.gameObject.SetActive(false);
            if (info.isMax)
            {
                spine_ProductFrame.gameObject.SetActive(true);
                spine_ProductFrame.Initialize(true);
            }
        }

        //顯示獎勵
        private void SetPrizeInfo(int id)
        {
            // An unknown ID leaves the name text unchanged.
            PrizeInfo cinfo = PrizeTable.Inst.FindDataByID(id);
            if (cinfo == null)
                return;

            string _name = LocalizationMGR.Inst.GetLocalizedString(cinfo.NAME_ID.ToString());
            txt_NameCurrent.text = _name;
        }

        //顯示物品
        private void SetItemInfo(string id)
        {
            // Same as SetPrizeInfo, but it looks the item up by name and takes its MESSAGE_ID as
            // the localization key.
            ItemClass cinfo = ItemTable.Inst.FindDataByName(id);
            if (cinfo == null)
                return;

            string _name = LocalizationMGR.Inst.GetLocalizedString(cinfo.MESSAGE_ID.ToString());
            txt_NameCurrent.text = _name;
        }

        /// <summary>
        /// Maps the three reset-type strings to localized labels. Any other value gives an empty
        /// string, which is still passed through WithNumberGap.
        /// </summary>
        private string SetTimeType(string id)
        {
            string str = "";
            switch (id)
            {
                case "每日重置":
                    str = LocalizationMGR.Inst.GetLocalizedString("194");
                    break;
                case "每週重置":
                    str = LocalizationMGR.Inst.GetLocalizedString("195");
                    break;
                case "每月重置":
                    str = LocalizationMGR.Inst.GetLocalizedString("196");
                    break;
            }
            return StoreConst.WithNumberGap(str);
        }

        /// <summary>
        /// Only the two listed states lock the cell and show the block. This can lock a cell that
        /// has not reached its purchase cap; "NotHaveCharacter" and unknown states change nothing.
        /// </summary>
        private void SetStoreState(ProductsInfo info)
        {
            string state = info.StoreState;

            switch (state)
            {
                case "ItemIsHave":
                    Permitted = false;
                    img_Block.gameObject.SetActive(true);
                    break;
                case "NotHaveCharacter":
                    break;
                case "SpecNotItem":
                    Permitted = false;
                    img_Block.gameObject.SetActive(true);
                    break;
                default:
                    break;
            }
        }
    }
}
