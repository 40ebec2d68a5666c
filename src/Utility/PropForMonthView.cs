/*
 * Renders one monthly-card entry in the store list and turns its button clicks into store or
 * redeem requests. Initialize runs once to find the sale badges and original-price label and to
 * bind the click handlers. ConfigureCell then fills in the reward slots, title, totals, remaining
 * days, price and button state from a ProductsInfo and a MonthlyDayTable row. It keeps the product
 * in Info for the click handlers. ShowInfo replays whichever buy or redeem button ConfigureCell
 * left visible, so the buttons' active flags double as the cell's state.
 */
using DG.Tweening;
using Lobby;
using SuperScrollView;
using System;
using System.Linq;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using Spine.Unity;

namespace Utility
{
    /// <summary>
    /// Initialize must run before ConfigureCell, because ConfigureCell calls Reset and SetSpineSale
    /// on the sale badges and the original-price actor that Initialize looks up.
    /// </summary>
    public class PropForMonthView : StoreBaseItem
    {
        // 每月卡剩餘X天
        private const string LocKeyMonthlyExpired = "173";

        // 兌換類型
        private const string CardTypeMonthly = "MonthlyCard";
        /// <summary>
        /// Icon key that SetPriceUnit loads when the price unit is "鑽石".
        /// </summary>
        private const string ResourceIconPaidDiamond = "system_item_paid_diamond";

        /// <summary>
        /// After a successful ConfigureCell exactly one of btnBuyMonthlyCard, btnGetMonthlyCard or
        /// btnFinishMonthlyCard is active, and btnBuyNextMonth is left inactive; after the early
        /// return all four are inactive.
        /// </summary>
        public GameObject btnBuyNextMonth;
        public GameObject btnBuyMonthlyCard;
        public GameObject btnGetMonthlyCard;
        public GameObject btnFinishMonthlyCard;
        /// <summary>
        /// Reward slots filled from ITEM_NAME_1/AMOUNT_1 and ITEM_NAME_2/AMOUNT_2 of the
        /// MonthlyDayTable row; each holds an img_ProductFrame/img_Icon image and a txt_Count
        /// label.
        /// </summary>
        public GameObject MonthlyCardItem1;
        public GameObject MonthlyCardItem2;

        public Text txtMonthlyCardPrice;
        public Text txtPropForMonthStatus;
        public Text txtBuyNextMonth;
        public Text txtBuyNextMonthLimit;

        public Text txt_Time;
        public Text txt_Title;
        public Text txt_TitleBottom;
        public Text txt_Total;
        public Text txt_TotalBottom;

        public Image img_BuyPropForMonth;

        /// <summary>
        /// Found by child name in Initialize rather than set in the inspector.
        /// </summary>
        private StoreOriginalPriceActor txt_OriginalPrice;
        private SaleActor img_Sale;
        private SaleActor img_SaleLong;

        /// <summary>
        /// The product from the last ConfigureCell call; the click handlers read its store ID,
        /// product codes and prize ID.
        /// </summary>
        private ProductsInfo Info;

        public override void Initialize()
        {
            base.Initialize();

            // Each badge is initialized once here; ConfigureCell only resets it and sets it again
            // for each product.
            img_Sale = Utilities.Select(RootTransformCache, transform, "img_Sale").GetComponent<SaleActor>();
            img_Sale.Initialize();
            img_SaleLong = Utilities.Select(RootTransformCache, transform, "img_SaleLong").GetComponent<SaleActor>();
            this.img_SaleLong.Initialize();
            txt_OriginalPrice = Utilities.Select(RootTransformCache, transform, "txt_OriginalPrice").GetComponent<StoreOriginalPriceActor>();
            txt_OriginalPrice.Initialize();

            // btnFinishMonthlyCard gets no handler, so the finished state has no click action.
            btnBuyNextMonth.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBuyNextMonthlyCard;
            btnBuyMonthlyCard.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBuyMonthlyCard;
            btnGetMonthlyCard.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickGetMonthlyCard;
        }

        /// <summary>
        /// 配置 Cell
        /// </summary>
        public void ConfigureCell(ProductsInfo info)
        {

            // Buttons are hidden first so that no button state from a previous product carries
            // over; the branches below then switch on only the buttons the new state needs.
            ResetBtn();

            Info = info;
            // The row is keyed by the day the card is redeemed on, so the rewards shown are that
            // day's.
            MonthlyClass monthlyData = MonthlyDayTable.Inst.FindDataByID(info.MonthlyCardRedeemDay);
            if (monthlyData == null)
            {
                Debug.LogError(String.Format("[Store] MonthlyDayTable 查無 Day:{0} StoreID:{1}", info.MonthlyCardRedeemDay, info.StoreID));
                // The early return leaves badges, texts, price and Permitted as the previous
                // configuration set them, with all buttons hidden.
                return;
            }

            img_Sale.Reset();
            img_SaleLong.Reset();
            // Defaults to allowed; only the already-redeemed branch below sets it back to false.
            Permitted = true;

            // 道具
            if (monthlyData.ITEM_NAME_1 != "")
            {
                // If the item name is not in ItemTable, the icon keeps its old sprite but the slot
                // is still shown with its count.
                ItemClass item = ItemTable.Inst.FindDataByName(monthlyData.ITEM_NAME_1);
                if(item != null)
                {
                    Sprite icon = ResourceService.Inst.GetItem(item.PRIZE_TYPE, item.TARGET_ID);
                    // The null-conditional skips the icon when the child path is missing, and does
                    // not throw.
                    Image img_Icon = MonthlyCardItem1.transform.Find("img_ProductFrame/img_Icon")?.GetComponent<Image>();

                    if (img_Icon != null)
                    {
                        img_Icon.sprite = icon;
                    }
                }
                MonthlyCardItem1.SetActive(true);
                    
                var txt_Count = MonthlyCardItem1.transform.Find("txt_Count")?.GetComponent<Text>();
                if (txt_Count != null)
                {
                    txt_Count.text = monthlyData.AMOUNT_1.ToString();
                }
            }

            // 道具
            if (monthlyData.ITEM_NAME_2 != "")
            {
                ItemClass item = ItemTable.Inst.FindDataByName(monthlyData.ITEM_NAME_2);
                if (item != null)
                {
                    Sprite icon = ResourceService.Inst.GetItem(item.PRIZE_TYPE, item.TARGET_ID);
                    Image img_Icon = MonthlyCardItem2.transform.Find("img_ProductFrame/img_Icon")?.GetComponent<Image>();

                    if (img_Icon != null)
                    {
                        img_Icon.sprite = icon;
                    }
                }
                // Slot 2 is shown only when the row names a second item; it is hidden otherwise.
                MonthlyCardItem2.SetActive(true);

                var txt_Count = MonthlyCardItem2.transform.Find("txt_Count")?.GetComponent<Text>();
                if (txt_Count != null)
                {
                    txt_Count.text = monthlyData.AMOUNT_2.ToString();
                }
            }
            else
            {
                MonthlyCardItem2.SetActive(false);
            }
                
        
            // If the product's item is not found, both title labels keep their earlier text; a
            // null MESSAGE_ID is looked up as an empty key.
            ItemClass itemClass = ItemTable.Inst.FindDataByName(this.Info.ItemName);
            if (itemClass != null)
            {
                this.txt_TitleBottom.text = LocalizationMGR.Inst.GetLocalizedString(itemClass.MESSAGE_ID ?? "");
                this.txt_Title.text = LocalizationMGR.Inst.GetLocalizedString(itemClass.MESSAGE_ID ?? "");
            }
            // The total is the sum of AMOUNT_1 over the rows that MonthlyDayTable reports.
            this.txt_TotalBottom.text = string.Format("{0}", MonthlyDayTable.Inst.GetDataCount());
            // Both total labels show the plain number that MonthlyDayTable.GetDataCount returns,
            // with no localization.
            this.txt_Total.text = string.Format("{0}", MonthlyDayTable.Inst.GetDataCount());

            // This localized text is kept only when the card has no end time; the active branch
            // overwrites it.
            txt_Time.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyMonthlyExpired);

            // MonthlyCardTimeup is read as a Unix time in milliseconds; zero or less means no
            // active card, so the buy button is offered.
            if (info.MonthlyCardTimeup > 0)
            {
                // E.g. an end time 36 hours ahead gives 1.5 days, which GetRemainingDays rounds up
                // to 2, so the label reads "剩餘2日".
                txt_Time.text = string.Format("剩餘{0}日", GetRemainingDays(info.MonthlyCardTimeup));

                txtPropForMonthStatus.text = LocalizationMGR.Inst.GetLocalizedStringFormat("7120", GetRemainingDays(info.MonthlyCardTimeup));

                // Redeemed for today: show the finished marker and clear Permitted; otherwise
                // offer the redeem button.
                if (info.MonthlyCardRedeemed)
                {
                    Permitted = false;
                    btnFinishMonthlyCard.SetActive(true);
                    btnGetMonthlyCard.SetActive(false);
                }
                else
                {
                    btnFinishMonthlyCard.SetActive(false);
                    btnGetMonthlyCard.SetActive(true);
                }

                btnBuyMonthlyCard.SetActive(false);
            }
            else
            {
                txtPropForMonthStatus.text = LocalizationMGR.Inst.GetLocalizedString("7121");

                btnBuyMonthlyCard.SetActive(true);
                btnBuyNextMonth.SetActive(false);
            }

            // A positive PriceOffIcon uses the long badge, otherwise the short one; the badge not
            // chosen stays in the state Reset left it in. The parent layout is rebuilt at once so
            // the badge's new size takes effect in the same frame.
            if(info.PriceOffIcon > 0)
            {
                img_SaleLong.SetSpineSale(info);
                LayoutRebuilder.ForceRebuildLayoutImmediate(this.img_SaleLong.transform.parent.GetComponent<RectTransform>());
            }
            else
            {
                img_Sale.SetSpineSale(info);
                LayoutRebuilder.ForceRebuildLayoutImmediate(this.img_Sale.transform.parent.GetComponent<RectTransform>());
            }
            
            this.txt_OriginalPrice.SetOriginalPrice(info);
            txtBuyNextMonth.text = "NT$" + CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2);
            // Shows remaining over total purchases, e.g. PurchaseCount 3 and PurchaseMadeCount 1
            // give "(2/3)".
            txtBuyNextMonthLimit.text = "(" + (info.PurchaseCount - info.PurchaseMadeCount).ToString() + "/" + info.PurchaseCount.ToString() + ")";



            // SetPriceUnit runs last and writes txtMonthlyCardPrice and the currency icon.
            SetPriceUnit(info);
            SetStoreState(info);
        }

        public override void ShowInfo()
        {
            base.ShowInfo();
            // The buy button is checked before the redeem button; if only the finished marker is
            // shown, nothing beyond the base call happens.
            if (btnBuyMonthlyCard.activeSelf)
            {
                OnClickBuyMonthlyCard();
            }
            else if (btnGetMonthlyCard.activeSelf)
            {
                OnClickGetMonthlyCard();
            }
        }

        /// <summary>
        /// 點擊立即購買
        /// </summary>
        private void OnClickBuyMonthlyCard()
        {
            // The prize lookup decides whether the full product and an amount of 1 are sent, or
            // null and 0.
            var prize = PrizeTable.Inst.FindDataByID(Info.PrizeID);

            // 取得IOS商品品項編號
            string iosProductId = "";
            // An environment not listed leaves the iOS product ID as an empty string.
            switch (StaticData.Inst.Environment)
            {
                case Environment.Production: iosProductId = Info.IosProductPrd; break;
                case Environment.Develop: iosProductId = Info.IosProductDev; break;
                case Environment.QA: iosProductId = Info.IosProductQa; break;
            }

            if (prize != null)
            {
                StoreEvent.Trigger(
                    type: StoreType.StoreSelectProduct,
                    androidProductCode: Info.AndroidProductCode,
                    iosProductCode: iosProductId,
                    storeID: Info.StoreID,
                    resetTime: Info.ResetTime,
                    productsInfo: Info,
                    amount: 1
                );
            }
            else
            {
                StoreEvent.Trigger(
                    type: StoreType.StoreSelectProduct,
                    androidProductCode: Info.AndroidProductCode,
                    iosProductCode: iosProductId,
                    storeID: Info.StoreID,
                    resetTime: Info.ResetTime,
                    productsInfo: null,
                    amount: 0
                );
            }
        }

        private void OnClickBuyNextMonthlyCard()
        {
            // 取得IOS商品品項編號
            string iosProductId = "";
            switch (StaticData.Inst.Environment)
            {
                case Environment.Production: iosProductId = Info.IosProductPrd; break;
                case Environment.Develop: iosProductId = Info.IosProductDev; break;
                case Environment.QA: iosProductId = Info.IosProductQa; break;
            }
            // Sends null and 0 whether or not the prize exists.
            StoreEvent.Trigger(
                        type: StoreType.StoreSelectProduct,
                        androidProductCode: Info.AndroidProductCode,
                        iosProductCode: iosProductId,
                        storeID: Info.StoreID,
                        resetTime: Info.ResetTime,
                        productsInfo: null,
                        amount: 0
                    );
        }

        private void OnClickGetMonthlyCard()
        {
            // Asks the server to redeem the monthly card, passing an empty first argument and the
            // card type.
            ClientSend.Inst.StoreuserCardredeem("", CardTypeMonthly);
        }

        /// <summary>
        /// Converts the millisecond timestamp to UTC and rounds the time left up to whole days,
        /// e.g. 23 hours gives 0.96 and shows 1; a time already past gives 0.
        /// </summary>
        int GetRemainingDays(long timestamp)
        {
            DateTimeOffset targetTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
            DateTimeOffset now = DateTimeOffset.UtcNow;

            double days = (targetTime - now).TotalDays;

            // 如果已經過期，剩餘天數應該是 0
            if (days <= 0) return 0;

            // 無條件進位，例如剩 23 小時就顯示 1 天
            return (int)Math.Ceiling(days);
        }

        /// <summary>
        /// 按鈕重置
        /// </summary>
        private void ResetBtn()
        {
            btnBuyNextMonth.SetActive(false);
            btnBuyMonthlyCard.SetActive(false);
            btnGetMonthlyCard.SetActive(false);
            btnFinishMonthlyCard.SetActive(false);
        }

        /// <summary>
        /// 設定價格單位
        /// </summary>
        /// <param name="info"></param>
        private void SetPriceUnit(ProductsInfo info)
        {
            // 先設定預設為非顯示貨幣的版本
            img_BuyPropForMonth.gameObject.SetActive(true);
            // The price is first formatted without a prefix, and a null result becomes an empty
            // string; this text stays when the unit is not real money.
            string price = CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2) ?? "";

            // Real-money prices hide the currency icon and carry an NT$ prefix instead.
            if (info.PriceUnit == "真錢")
            {
                img_BuyPropForMonth.gameObject.SetActive(false);
                price = "NT$" + CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2);
            }
            else if (info.PriceUnit == "鑽石")
            {
                // Units not matched below keep the icon visible with whatever sprite it already
                // had.
                img_BuyPropForMonth.sprite = ResourceService.Inst.GetItem(ResourceIconPaidDiamond);
            }
            else if (info.PriceUnit == "金幣")
            {
                img_BuyPropForMonth.sprite = ResourceService.Inst.GetItem("system_item_coin1");
            }
            else if (info.PriceUnit == "時裝卷")
            {
                img_BuyPropForMonth.sprite = ResourceService.Inst.GetItem("system_item_skin_1");
            }

            txtMonthlyCardPrice.text = price;
            // Rebuilds the label's own layout so its size follows the new price text at once.
            LayoutRebuilder.ForceRebuildLayoutImmediate(txtMonthlyCardPrice.GetComponent<RectTransform>());
        }

        /// <summary>
        /// 設定商品狀態
        /// </summary>
        /// <param name="info"></param>
        private void SetStoreState(ProductsInfo info)
        {
            switch (info.StoreState)
            {
                //商品限制狀態
                //卡不夠
                case "NotHaveCharacter":
                    break;
                case "ItemIsHave":
                    break;
                case "SpecNotItem":
                    break;
            }
        }
    }
}
