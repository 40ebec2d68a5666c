/*
 * Shows a purchase confirmation for one store product with its total price, a currency icon and a
 * prompt split around the price, and passes a confirmed purchase on as a store event. Initialize
 * must run first: it finds the child UI by name, wires the confirm and cancel handlers and hides
 * the box. SetData, then optionally SetCount, fill in the price. On confirm, the balance for the
 * price unit is checked. A shortfall shows an error dialog and closes the box; enough funds raise
 * a store selection event and lock the confirm button until SetData or ResetButtonStatus runs.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;


namespace Utility {
    public class CheckBuyMessageBox : MonoBehaviour {
        public enum BoxResult {
            None,
            Close,
            Confirm,
            Cancel
        }

        /// <summary>
        /// Invoked after cancel and after a failed balance check, so the owner can close the box.
        /// </summary>
        public Action CloseCallback;

        private const string UiNameMiddleLayout = "MiddleLayout";
        private const string UiNameTipCoinContent = "tipCoinContent";
        private const string UiNameTxtCoin = "txt_Coin";
        private const string UiNameTxtBody = "txt_Body";
        private const string UiNameTxtBody2 = "txt_Body2";
        private const string UiNameImgConfirmBuy = "img_ConfirmBuy";
        private const string UiNameObjConfirmBuy = "obj_ConfirmBuy";
        private const string UiNameBtnConfirm = "btn_Confirm";
        private const string UiNameBtnCancel = "btn_Cancel";
        private const string ResourceIconPaidDiamond = "system_item_paid_diamond";
        /// <summary>
        /// Localization message IDs for the shortfall dialog; StoreErrorMessageAsync also compares
        /// against LocKeyGammaCoinNotEnough to choose which store page to open.
        /// </summary>
        private const int LocKeyGoldNotEnough = 163;
        private const int LocKeyGammaCoinNotEnough = 45;

        private int _count = 1;

        /// <summary>
        /// Price unit from the last SetContent call; OnConfirm uses it to decide which balance, if
        /// any, to check.
        /// </summary>
        private string _priceUnit = "";
        private RectTransform middleLayout;
        private RectTransform tipCoinContent;
        private Text txt_Coin;
        private Text txt_Body;
        private Text txt_Body2;
        private Image img_ConfirmBuy;
        private GameObject obj_ConfirmBuy;
        private ProductsInfo Info;
        private GameObject btn_Confirm;
        private GameObject btn_Cancel;
        private Character character;
        protected readonly Dictionary<string, GameObject> RootTransformCache = new();
        /// <summary>
        /// Set on the first confirm click so repeated clicks are ignored until SetData,
        /// ResetButtonStatus or HideCanvas clears it.
        /// </summary>
        private bool _isClick;

        public void SetData(ProductsInfo info) {
            _count = 1;
            Info = info;
            // The count is reset to one just above, so a quantity from a previous product is not
            // carried over, and the cast makes price times count a 64-bit multiplication.
            var fromatPrice = CurrencyConverter.Inst.FormatConversion((long)info.ItemPrice * _count);
            SetContent(info.PriceUnit, fromatPrice);
            btn_Confirm.GetComponent<Button>().interactable = true;
            _isClick = false;
        }

        public void ResetButtonStatus() {
            btn_Confirm.GetComponent<Button>().interactable = true;
            _isClick = false;
        }

        /// <summary>
        /// Needs SetData to have run first, since the price comes from Info; for example, an
        /// ItemPrice of 50 and a count of 3 shows the formatted value of 150.
        /// </summary>
        public void SetCount(int count) {
            _count = count;
            var fromatPrice = CurrencyConverter.Inst.FormatConversion((long)Info.ItemPrice * _count);
            SetContent(Info.PriceUnit, fromatPrice);
        }

        public void SetContent(string priceUnit, string body) {
            // Re-enabled on each call because the real-money branch hides it; a unit matching no
            // branch keeps the previous sprite.
            obj_ConfirmBuy.SetActive(true);
            _priceUnit = priceUnit;
            if (priceUnit == "金幣") {
                img_ConfirmBuy.sprite = ResourceService.Inst.GetItem("system_item_coin1");
            } else if (priceUnit == "鑽石") {
                img_ConfirmBuy.sprite = ResourceService.Inst.GetItem(ResourceIconPaidDiamond);
            } else if (priceUnit == "時裝卷") {
                img_ConfirmBuy.sprite = ResourceService.Inst.GetItem("system_item_skin_1");
            } else if (priceUnit == "真錢") {
                obj_ConfirmBuy.SetActive(false);
                body = "$" + body;
            }

            txt_Coin.text = body;
            
            if (txt_Body != null) {
                var thoughtText = LocalizationMGR.Inst.GetLocalizedString("8159");
                // Parentheses around the placeholder, ASCII or full-width, are removed so the
                // price sits directly between the two halves. For example, "Buy for ({0})?"
                // becomes "Buy for " in txt_Body and "?" in txt_Body2. If no "{0}" is found, both
                // texts keep their old content.
                thoughtText = thoughtText.Replace("({0})", "{0}").Replace("（{0}）", "{0}");
                var placeholderPos = thoughtText.IndexOf("{0}", StringComparison.Ordinal);
                if (placeholderPos >= 0) {
                    txt_Body.text = thoughtText.Substring(0, placeholderPos);
                    if (txt_Body2 != null) {
                        // Adding 3 skips the three characters of "{0}" itself.
                        txt_Body2.text = thoughtText.Substring(placeholderPos + 3);
                    }
                }
            }

            // The inner price row is rebuilt before the outer layout, so the outer layout measures
            // the row at its new text width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(tipCoinContent);
            LayoutRebuilder.ForceRebuildLayoutImmediate(middleLayout);
        }

        public void ResetData() {
            HideCanvas();
        }

        public void ShowCanvas() {
            // Any running scale tween is killed before the new one starts, so a show and a hide
            // never run together on the same module.
            foreach (CharacterScale item in character.FindModules<CharacterScale>()) {
                item.Kill();
                item.DoScale();
            }
        }

        public void HideCanvas() {
            foreach (CharacterScale item in character.FindModules<CharacterScale>()) {
                item.Kill();
                item.DoScaleOut();
            }

            _isClick = false;
        }


        public void Initialize() {
            // The Character is initialized before ShowCanvas and HideCanvas search its modules;
            // the ResetData call at the end relies on this.
            character = transform.GetComponent<Character>();
            character.Initialization();
            middleLayout = Utilities.Select(RootTransformCache, transform, UiNameMiddleLayout)
                .GetOrAddComponent<RectTransform>();
            tipCoinContent = Utilities.Select(RootTransformCache, transform, UiNameTipCoinContent)
                .GetOrAddComponent<RectTransform>();
            txt_Coin = Utilities.Select(RootTransformCache, transform, UiNameTxtCoin).GetOrAddComponent<Text>();
            // These two texts are optional: a missing child leaves the field null, and SetContent
            // then skips the prompt text for it.
            txt_Body = Utilities.Select(RootTransformCache, transform, UiNameTxtBody)?.GetOrAddComponent<Text>();
            txt_Body2 = Utilities.Select(RootTransformCache, transform, UiNameTxtBody2)?.GetOrAddComponent<Text>();
            img_ConfirmBuy = Utilities.Select(RootTransformCache, transform, UiNameImgConfirmBuy)
                .GetOrAddComponent<Image>();
            obj_ConfirmBuy = Utilities.Select(RootTransformCache, transform, UiNameObjConfirmBuy);

            btn_Confirm = Utilities.Select(RootTransformCache, transform, UiNameBtnConfirm);
            btn_Confirm.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnConfirm;

            btn_Cancel = Utilities.Select(RootTransformCache, transform, UiNameBtnCancel);
            btn_Cancel.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCancel;
            ResetData();
        }

        private void OnCancel() {
            ResetData();
            CloseCallback?.Invoke();
        }

        private void OnConfirm() {
            if (_isClick) return;
            _isClick = true;
            var goldCoin = ItemTool.Inst.GetItem("GoldCoin", "0");
            var gammaCoin = ItemTool.Inst.GetItem("GammaCoin", "1");
            var gammaCoinPaid = ItemTool.Inst.GetItem("GammaCoin", "2");
            // A gold price is checked only against the GoldCoin balance. The box closes at once,
            // while the error dialog is shown asynchronously.
            if (_priceUnit == "金幣" && Info.ItemPrice * _count > goldCoin) {
                StoreErrorMessageAsync(LocKeyGoldNotEnough).Forget();
                ResetData();
                CloseCallback();
                return;
            }

            // A diamond price may be paid from the sum of both GammaCoin balances. Units with no
            // branch here, such as real money, skip the balance check.
            if (_priceUnit == "鑽石" && Info.ItemPrice * _count > (gammaCoin + gammaCoinPaid)) {
                StoreErrorMessageAsync(LocKeyGammaCoinNotEnough).Forget();
                ResetData();
                CloseCallback();
                return;
            }

            var sku = "";
            // The iOS product ID depends on the build environment; any other environment leaves
            // the SKU empty.
            switch (StaticData.Inst.Environment) {
                case Environment.Production:
                    sku = Info.IosProductPrd;
                    break;
                case Environment.Develop:
                    sku = Info.IosProductDev;
                    break;
                case Environment.Qa:
                    sku = Info.IosProductQa;
                    break;
            }

            StoreEvent.Trigger(StoreType.StoreSelectProduct, null, Info.AndroidProductCode, sku, Info.StoreID, 0, 0, 0,
                Info.ResetTime, null, null, null, null, null, null, null, null, Info, _count, isCheckBuy: true);
            btn_Confirm.GetComponent<Button>().interactable = false;
        }
        
        /// <summary>
        /// Started with Forget, so the caller closes the box without waiting for the player's
        /// answer; only an explicit confirm opens the store.
        /// </summary>
        private async UniTaskVoid StoreErrorMessageAsync(int messageID) {
            var content = LocalizationMGR.Inst.GetLocalizedString($"{messageID}");
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            var result = await messageBox.ShowStoreOKWindowResult("", content);
            if (result == MessageBox.BoxResult.Confirm) {
                if (messageID == LocKeyGammaCoinNotEnough) // 鑽石不足：進入商店購買鑽石頁面
                    UICreationService.Inst.OpenStore(StoreTarget.BuyDiamond, null, true);
                else
                    UICreationService.Inst.OpenStore(StoreTarget.BuyGold, null, true);
            }
        }
    }
}
