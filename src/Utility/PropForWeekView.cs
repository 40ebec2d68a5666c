/*
 * Renders one weekly-card entry in the store list and turns its clicks into store or redeem
 * requests. Initialize runs once to find the sale badges and original-price label and to bind the
 * handlers. ConfigureCell then fills in the rewards of the redeem day and of a fixed "today" row
 * (ID 0) from WeeklyDayTable, along with the title, totals, remaining days, price and button
 * state. It keeps the product in Info. ShowInfo replays whichever buy or redeem button
 * ConfigureCell left visible. OnClickGetWeeklyCard checks Info, the redeemed flag and the button's
 * visibility before it sends anything.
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
    /// Initialize must run before ConfigureCell, which uses the badges and original-price actor
    /// that Initialize finds by child name.
    /// </summary>
    public class PropForWeekView : StoreBaseItem
    {
        // 每月卡剩餘X天
        private const string LocKeyMonthlyExpired = "173";

        // 兌換類型
        private const string CardTypeWeekly = "WeeklyCard";
        /// <summary>
        /// Fixed WeeklyDayTable ID that ConfigureCell reads for the PropForMonthItemNow slot,
        /// independent of the product's redeem day.
        /// </summary>
        private const int WeeklyDayTableTodayId = 0;
        private const string ResourceIconPaidDiamond = "system_item_paid_diamond";

        /// <summary>
        /// After ConfigureCell exactly one of btnBuyWeeklyCard, btnGetWeeklyCard or
        /// btnFinishWeeklyCard is active; btnBuyNextWeek is left inactive.
        /// </summary>
        public GameObject btnBuyNextWeek;
        public GameObject btnBuyWeeklyCard;
        public GameObject btnGetWeeklyCard;
        public GameObject btnFinishWeeklyCard;
        /// <summary>
        /// WeeklyCardItem1/2 show the redeem day's two rewards; PropForMonthItemNow shows item 1 of
        /// the row with ID 0.
        /// </summary>
        public GameObject WeeklyCardItem1;
        public GameObject WeeklyCardItem2;
        public GameObject PropForMonthItemNow;

        public Text txtWeeklyCardPrice;
        public Text txtPropForWeekStatus;
        public Text txtBuyNextWeek;
        public Text txtBuyNextWeekLimit;

        public Text txt_Time;
        public Text txt_Title;
        public Text txt_TitleBottom;
        public Text txt_Total;
        public Text txt_TotalBottom;

        public Image img_BuyPropForWeek;

        private StoreOriginalPriceActor txt_OriginalPrice;
        private SaleActor img_Sale;
        private SaleActor img_SaleLong;

        /// <summary>
        /// The product from the last ConfigureCell call; both click handlers read it, and
        /// OnClickGetWeeklyCard returns early while it is null.
        /// </summary>
        private ProductsInfo Info;

        public override void Initialize()
        {
            base.Initialize();

            img_Sale = Utilities.Select(RootTransformCache, transform, "img_Sale").GetComponent<SaleActor>();
            img_SaleLong = Utilities.Select(RootTransformCache, transform, "img_SaleLong").GetComponent<SaleActor>();
            img_Sale.Initialize();
            img_SaleLong.Initialize();
            txt_OriginalPrice = Utilities.Select(RootTransformCache, transform, "txt_OriginalPrice").GetComponent<StoreOriginalPriceActor>();
            txt_OriginalPrice.Initialize();

            // The next-week and buy buttons share one handler, so both send the same purchase
            // request.
            btnBuyNextWeek.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBuyWeeklyCard;
            btnBuyWeeklyCard.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBuyWeeklyCard;
            btnGetWeeklyCard.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickGetWeeklyCard;
            
        }

        /// <summary>
        /// 配置 Cell
        /// </summary>
        public void ConfigureCell(ProductsInfo info)
        {
            // Hides all four buttons so that no state from a previous product carries over; the
            // branches below switch on only the ones needed.
            ResetBtn();

            Info = info;

            // A redeem day of 0 is treated as day 1, so row 0 is never used for the redeem-day
            // slots. The value is written back into the passed ProductsInfo, so the caller's
            // object changes too.
            if(info.WeeklyCardRedeemDay == 0)
            {
                info.WeeklyCardRedeemDay = 1;
            }

            // Neither row is null-checked before its ITEM_NAME fields are read.
            WeeklyClass monthlyData = WeeklyDayTable.Inst.FindDataByID(info.WeeklyCardRedeemDay);
            WeeklyClass todayData = WeeklyDayTable.Inst.FindDataByID(WeeklyDayTableTodayId);

            img_Sale.Reset();
            img_SaleLong.Reset();

            // An unknown item name still shows the slot and its count, with the icon left
            // unchanged.
            if (monthlyData.ITEM_NAME_1 != "")
            {
                ItemClass item = ItemTable.Inst.FindDataByName(monthlyData.ITEM_NAME_1);
                if (item != null)
                {
                    Sprite icon = ResourceService.Inst.GetItem(item.PRIZE_TYPE, item.TARGET_ID);
                    Image img_Icon = WeeklyCardItem1.transform.Find("img_ProductFrame/img_Icon")?.GetComponent<Image>();

                    if (img_Icon != null)
                    {
                        img_Icon.sprite = icon;
                    }
                }
                WeeklyCardItem1.SetActive(true);

                var txt_Count = WeeklyCardItem1.transform.Find("txt_Count")?.GetComponent<Text>();
                if (txt_Count != null)
                {
                    txt_Count.text = monthlyData.AMOUNT_1.ToString();
                }
            }

            // 道具
            if (monthlyData.ITEM_NAME_2 != "")
            {
                // Slot 2 is shown only when the row names a second item; it is hidden otherwise.
                ItemClass item = ItemTable.Inst.FindDataByName(monthlyData.ITEM_NAME_2);
                if (item != null)
                {
                    Sprite icon = ResourceService.Inst.GetItem(item.PRIZE_TYPE, item.TARGET_ID);
                    Image img_Icon = WeeklyCardItem2.transform.Find("img_ProductFrame/img_Icon")?.GetComponent<Image>();

                    if (img_Icon != null)
                    {
                        img_Icon.sprite = icon;
                    }
                }
                WeeklyCardItem2.SetActive(true);

                var txt_Count = WeeklyCardItem2.transform.Find("txt_Count")?.GetComponent<Text>();
                if (txt_Count != null)
                {
                    txt_Count.text = monthlyData.AMOUNT_2.ToString();
                }
            }
            else
            {
                WeeklyCardItem2.SetActive(false);
            }

            // The "today" slot is hidden when row 0 has no first item.
            if (todayData.ITEM_NAME_1 != "")
            {
                ItemClass item = ItemTable.Inst.FindDataByName(todayData.ITEM_NAME_1);
                if (item != null)
                {
                    Sprite icon = ResourceService.Inst.GetItem(item.PRIZE_TYPE, item.TARGET_ID);
                    Image img_Icon = PropForMonthItemNow.transform.Find("img_ProductFrame/img_Icon")?.GetComponent<Image>();

                    if (img_Icon != null)
                    {
                        img_Icon.sprite = icon;
                    }
                }
                PropForMonthItemNow.SetActive(true);

                var txt_Count = PropForMonthItemNow.transform.Find("txt_Count")?.GetComponent<Text>();
                if (txt_Count != null)
                {
                    txt_Count.text = todayData.AMOUNT_1.ToString();
                }
            }
            else
            {
                PropForMonthItemNow.SetActive(false);
            }

            // If the item is not found, both titles keep their earlier text; a null MESSAGE_ID is
            // looked up as an empty key.
            ItemClass info1 = ItemTable.Inst.FindDataByName(Info.ItemName);
            if (info1 != null)
            {
                txt_TitleBottom.text = LocalizationMGR.Inst.GetLocalizedString(info1.MESSAGE_ID ?? "");
                txt_Title.text = LocalizationMGR.Inst.GetLocalizedString(info1.MESSAGE_ID ?? "");
            }
            // The total is the sum of AMOUNT_1 over the rows that WeeklyDayTable reports.
            txt_TotalBottom.text = string.Format("{0}", WeeklyDayTable.Inst.GetDataCount());
            // Both total labels show the plain number that WeeklyDayTable.GetDataCount returns.
            txt_Total.text = string.Format("{0}", WeeklyDayTable.Inst.GetDataCount());

            // This localized text is kept only when there is no end time; the active branch
            // overwrites it.
            txt_Time.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyMonthlyExpired);

            // WeeklyCardTimeup is a Unix time in milliseconds; zero or less means no active card.
            if (info.WeeklyCardTimeup > 0)
            {
                // Uses the truncating day count, e.g. 2 days 20 hours left shows "剩餘2日", and 20
                // hours left shows 0.
                txt_Time.text = string.Format("剩餘{0}日", GetRemainingDays(info.WeeklyCardTimeup));

                txtPropForWeekStatus.text = LocalizationMGR.Inst.GetLocalizedStringFormat("7122", GetRemainingDays(info.WeeklyCardTimeup));

                // Permitted is set only in this branch; when there is no active card it keeps its
                // previous value.
                if (info.WeeklyCardRedeemed)
                {
                    Permitted = false;
                    btnFinishWeeklyCard.SetActive(true);
                    btnGetWeeklyCard.SetActive(false);
                }
                else
                {
                    Permitted = true;
                    btnFinishWeeklyCard.SetActive(false);
                    btnGetWeeklyCard.SetActive(true);
                }

                btnBuyWeeklyCard.SetActive(false);
            }
            else
            {
                txtPropForWeekStatus.text = LocalizationMGR.Inst.GetLocalizedString("7123");

                btnBuyWeeklyCard.SetActive(true);
                btnBuyNextWeek.SetActive(false);
            }

            // A positive PriceOffIcon picks the long badge, otherwise the short one; the parent is
            // rebuilt so the new badge size applies in this frame.
            if (info.PriceOffIcon > 0)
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

            txtBuyNextWeek.text = "NT$" + CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2);
            // Remaining over total purchases, e.g. PurchaseCount 5 and PurchaseMadeCount 2 give
            // "(3/5)".
            txtBuyNextWeekLimit.text = "(" + (info.PurchaseCount - info.PurchaseMadeCount).ToString() + "/" + info.PurchaseCount.ToString() + ")";



            // SetPriceUnit runs last and writes txtWeeklyCardPrice and the currency icon.
            SetPriceUnit(info);
            SetStoreState(info);
        }

        public override void ShowInfo()
        {
            base.ShowInfo();
            // The buy button takes priority; with only the finished marker shown, nothing beyond
            // the base call runs.
            if (btnBuyWeeklyCard.activeSelf)
            {
                OnClickBuyWeeklyCard();
            }
            else if (btnGetWeeklyCard.activeSelf)
            {
                OnClickGetWeeklyCard();
            }
        }

        /// <summary>
        /// 點擊立即購買
        /// </summary>
        private void OnClickBuyWeeklyCard()
        {
            // A found prize sends the full product with amount 1; a missing prize sends null and
            // 0.
            var prize = PrizeTable.Inst.FindDataByID(Info.PrizeID);
            
            // 取得IOS商品品項編號
            string iosProductId = "";
            // An environment not listed leaves the iOS product ID empty.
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

        private void OnClickGetWeeklyCard()
        {
            // Returns without sending when no product is configured, when the card is already
            // redeemed, or when the redeem button is hidden. ShowInfo calls this only while the
            // button is active, so the third check mainly stops stray calls.
            if(Info == null) 
                return;

            if(Info.WeeklyCardRedeemed)
                return;

            // 是「活動道具商店兌換周卡」的時候，按鈕不會是「兌換」(只會是「立即購買」或「補交道具」)
            if (btnGetWeeklyCard.activeSelf==false)
                return;

            // Sends the redeem request with an empty first argument and the weekly card type.
            ClientSend.Inst.StoreuserCardredeem("", CardTypeWeekly);
        }

        /// <summary>
        /// TimeSpan.Days drops the fractional day and is not clamped. E.g. 47 hours left gives 1,
        /// and an end time 30 hours past gives -1, which the labels then show as is.
        /// </summary>
        int GetRemainingDays(long timestamp)
        {
            DateTimeOffset targetTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
            DateTimeOffset now = DateTimeOffset.UtcNow;

            return (targetTime - now).Days;
        }

        /// <summary>
        /// 按鈕重置
        /// </summary>
        private void ResetBtn()
        {
            // Hides every action button; ConfigureCell calls this first.
            btnBuyNextWeek.SetActive(false);
            btnBuyWeeklyCard.SetActive(false);
            btnGetWeeklyCard.SetActive(false);
            btnFinishWeeklyCard.SetActive(false);
        }

        /// <summary>
        /// 設定價格單位
        /// </summary>
        /// <param name="info"></param>
        private void SetPriceUnit(ProductsInfo info)
        {
            // 先設定預設為非顯示貨幣的版本
            img_BuyPropForWeek.gameObject.SetActive(true);
            // The default text has no prefix, and a null format result becomes an empty string; it
            // is kept for non-real-money units.
            string price = CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2) ?? "";

            // Real money hides the icon and prefixes NT$; the other known units swap the icon
            // sprite.
            if (info.PriceUnit == "真錢")
            {
                img_BuyPropForWeek.gameObject.SetActive(false);
                price = "NT$" + CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2);
            }
            else if (info.PriceUnit == "鑽石")
            {
                img_BuyPropForWeek.sprite = ResourceService.Inst.GetItem(ResourceIconPaidDiamond);
            }
            else if (info.PriceUnit == "金幣")
            {
                img_BuyPropForWeek.sprite = ResourceService.Inst.GetItem("system_item_coin1");
            }
            else if (info.PriceUnit == "時裝卷")
            {
                // An unmatched unit keeps the icon visible with its previous sprite.
                img_BuyPropForWeek.sprite = ResourceService.Inst.GetItem("system_item_skin_1");
            }

            txtWeeklyCardPrice.text = price;
            // Rebuilds the price label's layout so its size follows the new text immediately.
            LayoutRebuilder.ForceRebuildLayoutImmediate(txtWeeklyCardPrice.GetComponent<RectTransform>());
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
