/*
 * Drives a popup for choosing how many of one store product to buy. Initialize finds the child
 * widgets by name and wires the buttons, and it must run before Reset, SetData or any show/hide
 * call. SetData fills the icon, title, amount and tip from a ProductsInfo and sets the per-product
 * upper limit. The add, remove, MAX and text-entry handlers then keep _count between one and that
 * limit, and every change goes through SetInputFieldCount. Confirm hands the count to
 * OpenMessageBox, and cancel raises CloseCallback.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility {
    public class PluralMessageBox : MonoBehaviour {
        /// <summary>
        /// Lookup cache handed to every Utilities.Select call in this class.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private const int MinCount = 1;
        /// <summary>
        /// Per-product upper bound written by SetData; MaxCount stays the absolute ceiling and also
        /// sizes the text cache.
        /// </summary>
        private int maxCount = 999;
        private const int MaxCount = 999;
        private const string UiNameTxtTitle = "txt_Title";
        private const string UiNameTxtIconCount = "txt_IconCount";
        private const string UiNameTxtCount = "txt_Count";
        private const string UiNameTxtTip = "txt_Tip";
        private const string UiNameImgIcon = "img_Icon";
        private const string UiNameInputFieldCount = "inputField_Count";
        private const string UiNameBtnAdd = "btn_Add";
        private const string UiNameBtnRemove = "btn_Remove";
        private const string UiNameBtnMax = "btn_MAX";
        private const string UiNameBtnCancel = "btn_Cancel";
        private const string UiNameBtnConfirm = "btn_Confirm";
        private const string ResourceIconRandomSkillShardAll = "system_item_random_skill_shard_all";
        private const string ResourceIconFallbackTreasure = "system_item_treasure1";
        private const string ItemTypeContainsBuyResource = "買資源";
        private const string LocKeyTip = "172";
        private const string LocKeyPurchaseCondition = "7117";
        private const string SoundNameMax = "Max";

        public Action CloseCallback;
        public Action<int> OpenMessageBox;

        private Text txt_Title;
        private Text txt_IconCount;
        private Text txt_Tip;
        private Image img_Icon;
        private InputField inputField_Count;

        private int _count = MinCount;
        /// <summary>
        /// Formatted count strings indexed by count and filled lazily by GetCountText; slot 0 is
        /// never used because counts start at one.
        /// </summary>
        private readonly string[] _countTextCache = new string[MaxCount + 1];
        /// <summary>
        /// Count last written into the input field; -1 never matches a valid count, so assigning it
        /// forces the next SetInputFieldCount to rewrite the text.
        /// </summary>
        private int _shownCount = -1;
        private Character character;
        private bool isHoldAdd;
        private bool isHoldRemove;

        private const string PurchaseConditionLevelPrefix = "Account_LV";

        /// <summary>
        /// Product currently shown; it is null until SetData and again after Reset, which
        /// OnClickIcon checks.
        /// </summary>
        private ProductsInfo Info;

        protected void InitializeUI() {
            // The Character component is initialized here because ShowCanvas and HideCanvas,
            // including the call inside Reset, iterate its CharacterScale modules.
            this.character = this.transform.GetComponent<Character>();
            this.character.Initialization();
            txt_Title = Utilities.Select(RootTransformCache, this.transform, UiNameTxtTitle).GetComponent<Text>();
            txt_IconCount = Utilities.Select(RootTransformCache, this.transform, UiNameTxtIconCount).GetComponent<Text>();
            txt_Tip = Utilities.Select(RootTransformCache, this.transform, UiNameTxtTip).GetComponent<Text>();
            img_Icon = Utilities.Select(RootTransformCache, this.transform, UiNameImgIcon).GetComponent<Image>();
            img_Icon.gameObject.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickIcon;
            img_Icon.gameObject.GetOrAddComponent<ButtonScaleEffect>();
            inputField_Count = Utilities.Select(RootTransformCache, this.transform, UiNameInputFieldCount).GetComponent<InputField>();
        }

        protected void InitializeUIClickEvent() {
            var addButton =
                Utilities.Select(RootTransformCache, this.transform, UiNameBtnAdd).GetComponent<PluralMessageBoxHoldActorButton>();
            var removeButton =
                Utilities.Select(RootTransformCache, this.transform, UiNameBtnRemove).GetComponent<PluralMessageBoxHoldActorButton>();
            // Clearing the delegates before adding keeps repeated calls from stacking duplicate
            // handlers on the hold buttons.
            addButton._clickCallBack = null;
            removeButton._clickCallBack = null;
            addButton._isHoldCallBack = null;
            removeButton._isHoldCallBack = null;
            addButton._isHoldUpCallBack = null;
            removeButton._isHoldUpCallBack = null;
            addButton._clickCallBack += OnAdd;
            removeButton._clickCallBack += OnRemove;
            addButton._isHoldCallBack += OnHoldAdd;
            removeButton._isHoldCallBack += OnHoldRemove;
            addButton._isHoldUpCallBack += OnHoldUpAdd;
            removeButton._isHoldUpCallBack += OnHoldUpRemove;
            var maxButton = Utilities.Select(RootTransformCache, this.transform, UiNameBtnMax)
                .GetOrAddComponent<Utility.UI.ClickEventWithSound>();
            maxButton.SceneType = SceneType.PopupMessageBox;
            maxButton.SoundName = SoundNameMax;
            maxButton.OnClickCall = OnMAX;
            Utilities.Select(RootTransformCache, this.transform, UiNameBtnCancel).GetOrAddComponent<Utility.UI.ClickEventWithSound>()
                .OnClickCall = OnCancel;
            Utilities.Select(RootTransformCache, this.transform, UiNameBtnConfirm).GetOrAddComponent<Utility.UI.ClickEventWithSound>()
                .OnClickCall = OnConfirm;
            inputField_Count.onEndEdit.AddListener(OnInputEnd);
            // Reset touches the input field, the texts and the character, so it relies on
            // InitializeUI having run first.
            Reset();
        }

        public void Initialize() {
            InitializeUI();
            InitializeUIClickEvent();
        }

        public void Reset() {
            Info = null;
            _count = 1;
            inputField_Count.text = "";
            _shownCount = -1;
            txt_IconCount.text = "";
            txt_Title.text = "";
            HideCanvas();
        }

        public void SetData(ProductsInfo info, bool isShowTip = false) {
            Info = info;
            var itemName = "";

            _count = 1;

            // When the product has a limit, the remaining purchases bound the count: PurchaseCount
            // 10 with 3 already made gives 7. If none remain, the clamp still yields 1, and a
            // limit of zero or less means 999.
            maxCount = info.PurchaseCount > 0
                ? Mathf.Clamp(info.PurchaseCount - info.PurchaseMadeCount, MinCount, MaxCount)
                : MaxCount;

            if (info.PrizeID != 0) {
                var prizeData = PrizeTable.Inst.FindDataByID(info.PrizeID);
                // On a missing prize entry the method stops here, so Info and maxCount are already
                // updated but the icon, texts and tip keep their previous values.
                if (prizeData == null) {
                    Debug.LogError(
                        $"[Store] 複數彈窗查無 PrizeTable 資料 StoreID:{info.StoreID} PrizeID:{info.PrizeID}");
                    return;
                }

                var iconId = prizeData.ICON_ID;
                itemName = LocalizationMGR.Inst.GetLocalizedString($"{prizeData.NAME_ID}") ?? "";
                // Random skill currency prizes share one icon; other prizes fall back to the
                // treasure icon when their icon id is empty.
                if (PrizeTable.FindRandSkillCurrencyRarity(prizeData) != null) {
                    iconId = ResourceIconRandomSkillShardAll;
                } else if (iconId == "") {
                    iconId = ResourceIconFallbackTreasure;
                }

                img_Icon.sprite = ResourceService.Inst.GetItem(iconId ?? "");
            } else if (info.PrizeID == 0 && info.ItemName != "" && ItemTable.Inst.FindDataByName(info.ItemName) != null) {
                itemName = ItemTable.Inst.FindDataByName(info.ItemName).ITEM_NAME;
                var iconId = ItemTable.Inst.FindDataByName(info.ItemName).ICON;
                if (iconId == "") {
                    iconId = ResourceIconFallbackTreasure;
                }

                img_Icon.sprite = ResourceService.Inst.GetItem(iconId ?? "");
            }

            // The title shows the item name only for item types containing the buy-resource
            // marker; otherwise it is blanked.
            if (info.ItemType.Contains(ItemTypeContainsBuyResource)) {
                txt_Title.text = itemName;
            } else {
                txt_Title.text = "";
            }

            txt_IconCount.text = info.ItemAmount > 0 ? $"x{info.ItemAmount}" : "x1";

            // Both branches show the icon and amount containers; a purchase condition only
            // replaces the amount text with the resolved condition text, which may be empty.
            if (info.PurchaseCondition == "") {
                img_Icon.transform.parent.gameObject.SetActive(true);
                txt_IconCount.transform.parent.gameObject.SetActive(true);
            } else {
                img_Icon.transform.parent.gameObject.SetActive(true);
                txt_IconCount.transform.parent.gameObject.SetActive(true);
                txt_IconCount.text = ResolvePurchaseConditionText(info.PurchaseCondition);
            }

            // Forces the input field to show 1 even if the previous product also left the count at
            // 1.
            _shownCount = -1;
            SetInputFieldCount();
            if (isShowTip) {
                txt_Tip.gameObject.SetActive(true);
                var text = LocalizationMGR.Inst.GetLocalizedString(LocKeyTip);
                txt_Tip.text = "【" + text + "】";
            } else {
                txt_Tip.gameObject.SetActive(false);
            }
        }

        public void Refresh() {
        }

        public void ShowCanvas() {
            // Showing and hiding are done by scaling each CharacterScale module in or out.
            foreach (var charSca in character.FindModules<CharacterScale>()) {
                charSca.DoScale();
            }
        }

        public void HideCanvas() {
            foreach (var charSca in character.FindModules<CharacterScale>()) {
                charSca.DoScaleOut();
            }
        }

        private void OnRemove() {
            SetCount(false);
        }

        private void OnAdd() {
            SetCount();
        }

        private void OnHoldRemove() {
            isHoldRemove = true;
        }

        private void OnHoldAdd() {
            isHoldAdd = true;
        }

        private void OnHoldUpAdd() {
            isHoldAdd = false;
        }

        private void OnHoldUpRemove() {
            isHoldRemove = false;
        }

        private void OnMAX() {
            SetMax();
        }

        /// <summary>
        /// While a button is held past its threshold, the count steps once per frame; holding both
        /// buttons moves up and down in the same frame, which cancels out.
        /// </summary>
        private void Update() {
            if (!isHoldAdd && !isHoldRemove)
                return;
            if (isHoldRemove) {
                SetCount(false);
            }

            if (isHoldAdd) {
                SetCount();
            }
        }

        private void OnConfirm() {
            // The chosen count goes to the caller before the popup scales out.
            OpenMessageBox(_count);
            HideCanvas();
        }

        private void OnClickIcon() {
            if (Info == null) return;
            // Prizes are identified by id alone; items without a prize id are looked up by name
            // with id 0.
            BaseCreate.Inst.ShowItemInfo(Info.PrizeID,
                Info.PrizeID != 0 ? null : Info.ItemName);
        }

        private void OnCancel() {
            CloseCallback?.Invoke();
        }

        private void OnInputEnd(string count) {
            if (count != "") {
                // Unparseable text becomes 1, and the result is then clamped: "5000" with maxCount
                // 7 becomes 7, and "-3" becomes 1.
                if (!int.TryParse(count, out _count)) {
                    _count = 1;
                }

                if (_count < MinCount) {
                    _count = MinCount;
                } else if (_count > maxCount) {
                    _count = maxCount;
                }
            } else {
                // 空字串：一律重置為 1
                _count = MinCount;
            }

            // Resetting the shown value rewrites the field even when the clamped count equals the
            // old one, which replaces whatever the player typed.
            _shownCount = -1;
            SetInputFieldCount();
        }

        /// <summary>
        /// Stepping wraps at both ends: with maxCount 5, adding at 5 gives 1, and removing at 1
        /// jumps to the affordable maximum computed by SetMax.
        /// </summary>
        private void SetCount(bool isAdd = true) {
            if (isAdd) {
                _count++;
            } else {
                _count--;
            }

            if (_count > maxCount) {
                _count = MinCount;
            }

            if (_count < MinCount) {
                SetMax();
            }

            SetInputFieldCount();
        }

        private void SetInputFieldCount() {
            if (_count == _shownCount) return;

            _shownCount = _count;
            inputField_Count.text = GetCountText(_count);
        }

        private string GetCountText(int count) {
            // Counts 1 to 999 are formatted once and then served from the cache; any count outside
            // that range is formatted on every call.
            if (count >= MinCount && count < _countTextCache.Length) {
                var cached = _countTextCache[count];
                if (cached != null) return cached;

                var text = CurrencyConverter.Inst.FormatConversion(count);
                _countTextCache[count] = text;
                return text;
            }

            return CurrencyConverter.Inst.FormatConversion(count);
        }

        private void SetMax() {
            // Gold comes from one ItemTool lookup and diamonds are the sum of two lookups. These
            // are matched against the product's price unit below, and any other unit leaves the
            // available currency at zero.
            var goldCoin = ItemTool.Inst.GetItem("GoldCoin", "0");
            var paidDiamond = ItemTool.Inst.GetItem("GammaCoin", "1");
            var freeDiamond = ItemTool.Inst.GetItem("GammaCoin", "2");
            var diamonds = paidDiamond + freeDiamond;

            var availableCurrency = 0L;
            if (Info.PriceUnit == "金幣") {
                availableCurrency = goldCoin;
            } else if (Info.PriceUnit == "鑽石") {
                availableCurrency = diamonds;
            }

            if (availableCurrency > 0) {
                // The cap is what the player can afford, limited by maxCount and at least 1: 100
                // gold at price 30 gives 3. A price of zero or less allows maxCount.
                var max = Info.ItemPrice > 0 ? availableCurrency / Info.ItemPrice : maxCount;
                _count = (int)Math.Max(MinCount, Math.Min(maxCount, max));
            } else {
                _count = MinCount;
            }

            SetInputFieldCount();
        }

        /// <summary>
        /// Turns a condition such as "Account_LV12" into the localized requirement text, with 12
        /// filling placeholder {0}. A different prefix, a non-numeric suffix or a missing localized
        /// string yields an empty string.
        /// </summary>
        public static string ResolvePurchaseConditionText(string condition)
        {
            if (string.IsNullOrEmpty(condition))
            {
                return string.Empty;
            }

            if (!condition.StartsWith(PurchaseConditionLevelPrefix))
            {
                return string.Empty;
            }

            if (!int.TryParse(condition.Substring(PurchaseConditionLevelPrefix.Length), out var level))
            {
                return string.Empty;
            }

            var text = LocalizationMGR.Inst.GetLocalizedString(LocKeyPurchaseCondition);
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // Literal backslash-n sequences in the localized text become real line breaks before
            // formatting.
            return string.Format(text.Replace("\\n", "\n"), level);
        }
    }
}
