/*
 * Drives the pass-purchase panel. ShowCanvas records which store IDs the server says are on sale,
 * plays the character scale-in, localizes the section titles and places their sparkles. It then
 * calls SetPassInfo, which picks and price-sorts the store rows, chooses the advanced-only or
 * two-card layout, fills the two reward lists and sets the buy buttons from the player's rank.
 * Initialization must run once before any of this: it resolves every UI node, wires the button and
 * tip callbacks, measures the card layout and starts hidden. Buy clicks are re-checked against the
 * stored rank and layout before invoking the externally supplied BuyAdvancedPass or BuyLuxuryPass,
 * and HideCanvas reverses the show after a short delay and empties both lists.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Object = UnityEngine.Object;

namespace Lobby
{
    /// <summary>
    /// 進階通行證購買
    /// </summary>
    public class AdvancedRewardsManage : MonoBehaviour
    {
        private const string NodeTxtBuyStep1 = "txt_BuyStep1";
        private const string NodeTxtBuyStep2 = "txt_BuyStep2";
        private const string NodeTxtEXPCount = "txt_EXPCount";

        private const string NodeTxtAward = "txt_Award";
        private const string NodeTxtHighAward = "txt_HighAward";

        private const string NodeBtnBuyStep1 = "btn_BuyStep1";
        private const string NodeBtnBuyStep2 = "btn_BuyStep2";

        private const string NodeAwardLoopHorizontalScroll = "AwardLoopHorizontalScroll";
        private const string NodeHighAwardLoopHorizontalScroll = "HighAwardLoopHorizontalScroll";

        /// <summary>
        /// Compared against BattlePassInfo.Rank in SetPassInfo and the click handlers; a rank
        /// matching none of the three leaves both buy buttons as they were.
        /// </summary>
        private const string RankFree = "PassTicketRankFree";
        private const string RankBuy = "PassTicketRankBuy";
        private const string RankBuyHigh = "PassTicketRankBuyHigh";

        /// <summary>
        /// Names handed to PassTicketInfoListComment.IsPassItem to pick store rows: basic for the
        /// advanced button, and all or diff for the luxury button depending on rank.
        /// </summary>
        private const string ItemNameBasic = "通行證基礎";
        private const string ItemNameAll = "通行證全部";
        private const string ItemNameDiff = "通行證差價";

        /// <summary>道具介紹浮動框（獨立節點常駐場景，由本面板額外控制顯示）。</summary>
        private const string NodeImgPerkTip = "img_PerkTip";

        private const string NodeTxtPerkTip = "txt_PerkTip";

        /// <summary>道具介紹開啟時才顯示的全螢幕透明按鈕，點擊關閉介紹（本面板自己管理開關）。</summary>
        private const string NodeBtnPerkTipClose = "btn_PerkTipClose";

        /// <summary>「開通豪華通行證」標籤，文字走 Localization Table。</summary>
        private const string NodeTxtIconAllLabel = "txt_IconAllLabel";

        /// <summary>「開通豪華通行證」本地化 Key。</summary>
        private const string LocalizationKeyIconAllLabel = "8438";

        /// <summary>「額外獎勵」本地化 Key（Table 第 8436 筆）。</summary>
        private const string LocalizationKeyAwardTitle = "8436";

        /// <summary>「更多道具」本地化 Key（Table 第 8437 筆）。</summary>
        private const string LocalizationKeyHighAwardTitle = "8437";

        /// <summary>已購買本地化 Key（Table 第 83 筆）。</summary>
        private const string LocalizationKeyPurchased = "83";

        /// <summary>售價格式本地化 Key（Table 第 7147 筆）；格式內 {0} 由貨幣轉換結果填入。</summary>
        private const string LocalizationKeyPriceFallback = "7147";

        /// <summary>查不到本地化售價格式時的保底格式（正常走本地化 Key 7147）。</summary>
        private const string PriceFallbackFormat = "NT$ {0}";

        /// <summary>售價貨幣符號縮小字級；固定值而非 relativeSize，與 UI 內容縮放無關。</summary>
        private const int PriceCurrencyFontSize = 29;

        private const string NodeImgSectionLabel = "img_SectionLabel";
        private const string NodeImgSectionSparkleL = "img_SectionSparkleL";
        private const string NodeImgSectionSparkleR = "img_SectionSparkleR";
        /// <summary>星星與文字之間的安全間距（像素）。</summary>
        private const float SectionSparkleGap = 26f;

        private const string NodeImgLuxuryCard = "img_Background";
        private const string NodeImgAdvancedCard = "img_TopBackground";

        /// <summary>
        /// Milliseconds HideCanvas waits after starting the scale-out before making the canvas
        /// group invisible.
        /// </summary>
        private const int HideAnimationDelayMs = 200;
        private Text _txtBuyStep1;
        private Text _txtBuyStep2;
        private Text _txtEXPCount;
        private Text _txtAward;
        private Text _txtHighAward;
        private Text _txtIconAllLabel;

        // 容器
        private AwardLoopVerticalScroll _awardLoopVerticalScroll;
        private AwardLoopVerticalScroll _awardLoopVerticalScrollHigh;

        private CanvasGroup _canvasGroup;

        private Button _btnBuyStep1;
        private Button _btnBuyStep2;

        // 道具介紹浮動框（本面板自己顯示/隱藏）
        private RectTransform _rectPerkTip;
        private Text _txtPerkTip;
        private GameObject _objPerkTipClose;

        // 整組豪華會員卡；「僅進階」時由版型隱藏整組
        private GameObject _objLuxuryCard;

        // 由外部傳入購買行為（不依賴單例）
        public Action BuyAdvancedPass;
        /// <summary>
        /// Both callbacks are optional; a null action makes the click do nothing.
        /// </summary>
        public Action BuyLuxuryPass;
        /// <summary>
        /// Last rank applied by SetPassInfo; the click handlers re-check it independently of
        /// whether the buttons are interactable.
        /// </summary>
        private string _rank;
        private Character _character;

        /// <summary>補簽月卡特權圖示。</summary>
        [SerializeField]
        private Sprite _monthlySignPerkIcon;

        /// <param name="battlePassInfo">進階通行證與升級資訊</param>
        /// <param name="products">伺服端回傳的在售檔位（GetPassTicketState.Products）。
        /// SeasonPass 場景依此過濾檔位；傳 null 代表無法篩選；
        /// 空清單代表無在售檔位。</param>
        public void ShowCanvas(BattlePassInfo battlePassInfo, List<ProductsInfo> products)
        {
            // Rebuilt on every show so IDs from an earlier opening never carry over; null products
            // leaves the set empty.
            _onSaleStoreIds.Clear();
            if (products != null)
            {
                foreach (ProductsInfo product in products)
                {
                    _onSaleStoreIds.Add(product.StoreID);
                }
            }

            // DoScale on each CharacterScale module starts the open animation; the scroll areas
            // only reach their final size once it has played.
            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
            {
                characterScale.DoScale();
            }

            _txtAward.text = FallbackText.Get(LocalizationKeyAwardTitle, "額外獎勵", "额外奖励", "Extra Rewards");
            _txtHighAward.text = FallbackText.Get(LocalizationKeyHighAwardTitle, "更多道具", "更多道具", "More Items");
            _txtIconAllLabel.text = FallbackText.Get(LocalizationKeyIconAllLabel, "開通豪華通行證", "开通豪华通行证", "Activate Luxury Pass");
            // Sparkles are placed after the text is assigned because their offset comes from the
            // text's preferred width.
            LayoutSectionSparkles(_txtAward);
            LayoutSectionSparkles(_txtHighAward);

            SetPassInfo(battlePassInfo);
            // 開啟動畫結束後滾動區才有最終尺寸，屆時再刷新一次列表。
            RefillScrollsAfterScaleIn().Forget();
            // Alpha, raycast blocking and interactability are switched together so the panel both
            // shows and takes clicks.
            _canvasGroup.alpha = 1;
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;
        }

        public async UniTaskVoid HideCanvas()
        {
            // The tip is closed first so it does not stay floating while the panel shrinks.
            ClosePerkTip();

            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
            {
                characterScale.DoScaleOut();
            }

            // Gives the scale-out animation time to play before the panel turns invisible.
            await UniTask.Delay(HideAnimationDelayMs);

            _canvasGroup.alpha = 0;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;

            // Both lists are emptied while hidden; the next ShowCanvas fills them again through
            // SetPassInfo.
            _awardLoopVerticalScroll.SetListBank(new List<BattlePassAwardItemInfo>());
            _awardLoopVerticalScrollHigh.SetListBank(new List<BattlePassAwardItemInfo>());
        }

        /// <summary>
        /// 等開啟動畫讓滾動區縮放恢復為正值後再補一次刷新；
        /// 物件銷毀時取消等待。
        /// </summary>
        private async UniTaskVoid RefillScrollsAfterScaleIn()
        {
            // Only the high list's lossyScale is polled, every Update, and both lists are refilled
            // once its x is above zero, since a zero scale during the open animation leaves the
            // scrolls without a usable size.
            Transform scrollTransform = _awardLoopVerticalScrollHigh.transform;
            bool isCanceled = await UniTask
                .WaitUntil(() => scrollTransform.lossyScale.x > 0f, PlayerLoopTiming.Update,
                    this.GetCancellationTokenOnDestroy())
                .SuppressCancellationThrow();
            // Cancellation comes from this component being destroyed; SuppressCancellationThrow
            // turns it into true so the refill is skipped without an exception.
            if (isCanceled)
            {
                return;
            }

            _awardLoopVerticalScroll.RefillData();
            _awardLoopVerticalScrollHigh.RefillData();
        }

        /// <summary>
        /// 售價文字：商店有同步本地化售價用之（如 $1.99、¥150、NT$ 50），由貨幣符號縮小；
        /// 查不到時以本地化格式 + <see cref="CurrencyConverter"/> 顯示參考當地貨幣，同樣縮小貨幣符號。
        /// </summary>
        private static string FormatPrice(StoreClass item)
        {
            // iPhone builds look the price up by the iOS product code, every other platform by the
            // Android code.
            string productId = RuntimePlatform.IPhonePlayer == Application.platform
                ? item.GetIosProductCode()
                : item.ANDROID_PRODUCT_CODE;
            string localizedPrice = IapManager.Inst.GetLocalizedPrice(productId);
            // A null from IapManager falls back to a locally formatted reference price built from
            // ITEM_PRICE.
            if (localizedPrice != null)
            {
                return ShrinkCurrency(localizedPrice);
            }

            string priceFormat = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyPriceFallback);
            // A missing or empty localized format uses PriceFallbackFormat, whose {0} receives the
            // converted amount.
            if (string.IsNullOrEmpty(priceFormat))
            {
                priceFormat = PriceFallbackFormat;
            }

            return ShrinkCurrency(LocalizationMGR.FormatNamed(priceFormat,
                CurrencyConverter.Inst.FormatConversion(item.ITEM_PRICE)));
        }

        /// <summary>
        /// Group 1 is any non-digit prefix, group 2 the amount, starting and ending with a digit
        /// and possibly holding dots, commas and spaces, and group 3 any non-digit suffix; text
        /// with no digit does not match.
        /// </summary>
        private static readonly Regex PricePattern = new Regex(@"^(\D*?)\s*(\d[\d.,\s]*\d|\d)\s*(\D*)$");

        /// <summary>
        /// 把貨幣符號改為縮小字級：前綴接在金額前（$3.99、NT$ 50），後綴接在金額後（3.99 €）。
        /// 無法拆出金額時原樣回傳。
        /// </summary>
        private static string ShrinkCurrency(string price)
        {
            // Trace: "NT$ 50" gives prefix "NT$", amount "50" and no suffix, producing
            // "<size=29>NT$</size> 50"; "3.99 €" gives amount "3.99" and suffix "€", producing
            // "3.99 <size=29>€</size>".
            Match match = PricePattern.Match(price.Trim());
            if (!match.Success)
            {
                // Unmatched text is returned untrimmed and without size tags.
                return price;
            }

            string prefix = match.Groups[1].Value.Trim();
            string suffix = match.Groups[3].Value.Trim();
            string amount = match.Groups[2].Value;
            if (prefix.Length > 0)
            {
                amount = $"<size={PriceCurrencyFontSize}>{prefix}</size> {amount}";
            }

            if (suffix.Length > 0)
            {
                amount = $"{amount} <size={PriceCurrencyFontSize}>{suffix}</size>";
            }

            return amount;
        }

        /// <summary>
        /// 依文字 preferred 寬把星星擺到文字兩側。由 <see cref="ShowCanvas"/> 內每次重算。
        /// </summary>
        private static void LayoutSectionSparkles(Text label)
        {
            // The label's sibling named img_SectionLabel holds both sparkles; a title without that
            // sibling is left unchanged, as is a missing sparkle in SetSparkleX.
            Transform root = label.transform.parent.Find(NodeImgSectionLabel);
            if (root == null)
            {
                return;
            }

            // For example, a preferred width of 200 gives an offset of 100 + 26 = 126, so the left
            // sparkle goes to x = -126 and the right one to x = 126.
            float offset = label.preferredWidth * 0.5f + SectionSparkleGap;
            SetSparkleX(root.Find(NodeImgSectionSparkleL), -offset);
            SetSparkleX(root.Find(NodeImgSectionSparkleR), offset);
        }

        private static void SetSparkleX(Transform sparkle, float x)
        {
            if (sparkle == null)
            {
                return;
            }

            RectTransform rect = (RectTransform)sparkle;
            // Only x changes; the y set in the layout is kept.
            rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
        }

        private void SetPassInfo(BattlePassInfo battlePassInfo)
        {
            List<StoreClass> tableData;
            // A positive ViewPassTicketID selects the season-pass store rows, which are then
            // limited to the server's on-sale IDs, so an empty set removes every row; otherwise
            // the regular pass cards are used unfiltered.
            if (PassTicketInfoListComment.ViewPassTicketID > 0)
            {
                tableData = Singleton<StoreTable>.Inst.FindSeasonPassCards();

                // 依伺服端 GetPassTicketState.Products 過濾 Store 的 IAP 檔位。
                // _onSaleStoreIds 由 ShowCanvas 於開啟時帶入。
                tableData.RemoveAll(store => !_onSaleStoreIds.Contains(store.STORE_ID));
            }
            else
            {
                tableData = Singleton<StoreTable>.Inst.FindPassCard();
            }

            // Ascending price order; because FindPassStore keeps the last match, the most
            // expensive row wins when several rows match one name.
            tableData.Sort((a, b) => a.ITEM_PRICE.CompareTo(b.ITEM_PRICE));

            // Shows the high pass's experience bonus with a leading plus, e.g. 500 becomes "+500".
            _txtEXPCount.text = $"+{battlePassInfo.PassTicketConf.HIGH_PASS_EXP}";

            _rank = battlePassInfo.Rank;

            // 跨季（SeasonPass）配置時只顯示進階區塊、不顯示豪華區塊。
            bool advancedOnly =
                battlePassInfo.PassTicketConf.IsSeasonPass;
            // The layout is applied before the rank branches, so it holds even when the early
            // returns below are taken.
            SetAdvancedOnly(advancedOnly);

            // Both reward lists are filled whatever the rank, before any return.
            SetDataFree(battlePassInfo.BattlePassItemInfos);
            SetDataHighPass(battlePassInfo.BattlePassItemInfos);

            StoreClass passItem;
            StoreClass passAllItem;
            // Fully bought: both buttons show the purchased text and are disabled.
            if (RankBuyHigh == battlePassInfo.Rank)
            {
                _txtBuyStep2.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyPurchased);
                _txtBuyStep1.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyPurchased);

                _btnBuyStep1.interactable = false;
                _btnBuyStep2.interactable = false;

                return;
            }

            // Advanced pass already bought: the luxury button offers the price-difference row, and
            // with no such row it shows empty text and stays disabled.
            if (RankBuy == battlePassInfo.Rank)
            {
                passAllItem = FindPassStore(tableData, ItemNameDiff);

                _txtBuyStep2.text = passAllItem != null ? FormatPrice(passAllItem) : string.Empty;
                _txtBuyStep1.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyPurchased);

                _btnBuyStep1.interactable = false;
                _btnBuyStep2.interactable = passAllItem != null;
                return;
            }

            // Free rank: each button shows its own row's price and is enabled only when that row
            // exists.
            if (RankFree == battlePassInfo.Rank)
            {
                passItem = FindPassStore(tableData, ItemNameBasic);
                passAllItem = FindPassStore(tableData, ItemNameAll);

                _txtBuyStep1.text = passItem != null ? FormatPrice(passItem) : string.Empty;
                _txtBuyStep2.text = passAllItem != null ? FormatPrice(passAllItem) : string.Empty;

                _btnBuyStep1.interactable = passItem != null;
                _btnBuyStep2.interactable = passAllItem != null;
            }
        }

        /// <summary>
        /// 初始化版型引用（整組會員卡節點）；版型由 <see cref="SetAdvancedOnly"/> 依檔位切換。
        /// </summary>
        private void InitAdvancedOnlyLayout()
        {
            // The luxury card is recognised only when the luxury button's direct parent is named
            // img_Background; otherwise it stays null and SetAdvancedOnly leaves it alone.
            _objLuxuryCard = _btnBuyStep2.transform.parent != null &&
                             _btnBuyStep2.transform.parent.name == NodeImgLuxuryCard
                ? _btnBuyStep2.transform.parent.gameObject
                : null;

            Transform parent = _btnBuyStep1.transform.parent;
            _rectAdvancedCard = parent != null && parent.name == NodeImgAdvancedCard
                ? (RectTransform)parent
                : null;
            // Without the advanced card there is nothing to reposition, so both stored positions
            // keep their default value.
            if (_rectAdvancedCard == null)
            {
                return;
            }

            // Must run while the card sits at its designed position, because this captures the
            // base that SetAdvancedOnly restores; running after SetAdvancedOnly(true) would record
            // the shifted spot as the base.
            _advancedCardPos = _rectAdvancedCard.anchoredPosition;
            _advancedCardSoloPos = _advancedCardPos;

            // 進階卡改為「僅進階」定位：垂直置中於進階卡與豪華卡合起來的整體高度。
            // 僅在兩張卡同屬一個父節點時計算。
            if (_objLuxuryCard == null || _objLuxuryCard.transform.parent != _rectAdvancedCard.parent)
            {
                return;
            }

            RectTransform luxuryCard = (RectTransform)_objLuxuryCard.transform;
            // Top and bottom of the two cards together, in their shared parent's space;
            // centerDelta moves the advanced card's center onto that span's center. For example,
            // an advanced card spanning 100 to 300 (center 200) and a luxury card spanning -250 to
            // 50 give a span of -250 to 300 with center 25, so the card moves by -175.
            float top = Mathf.Max(LocalTop(_rectAdvancedCard), LocalTop(luxuryCard));
            float bottom = Mathf.Min(LocalBottom(_rectAdvancedCard), LocalBottom(luxuryCard));
            float centerDelta = (top + bottom) * 0.5f
                                - (LocalTop(_rectAdvancedCard) + LocalBottom(_rectAdvancedCard)) * 0.5f;
            _advancedCardSoloPos = new Vector2(_advancedCardPos.x, _advancedCardPos.y + centerDelta);
        }

        private static float LocalTop(RectTransform rect)
        {
            // Uses localPosition plus the rect's own yMax or yMin, so edges are in the parent's
            // space and ignore the card's scale.
            return rect.localPosition.y + rect.rect.yMax;
        }

        private static float LocalBottom(RectTransform rect)
        {
            return rect.localPosition.y + rect.rect.yMin;
        }

        /// <summary>
        /// 僅有進階通行證可購買時：隱藏整張豪華會員卡、把進階特權卡移到置中位置。
        /// </summary>
        private void SetAdvancedOnly(bool advancedOnly)
        {
            // Stored for OnBuyLuxuryPass, which refuses the purchase while it is set.
            _isAdvancedOnly = advancedOnly;

            if (_objLuxuryCard != null)
            {
                _objLuxuryCard.SetActive(!advancedOnly);
            }

            if (_rectAdvancedCard != null)
            {
                // Switches between the two positions computed in InitAdvancedOnlyLayout; false
                // restores the designed position.
                _rectAdvancedCard.anchoredPosition = advancedOnly ? _advancedCardSoloPos : _advancedCardPos;
            }
        }

        private static StoreClass FindPassStore(List<StoreClass> tableData, string normalItemName)
        {
            StoreClass store = null;
            // There is no early exit: every row is checked and the last match wins, and the result
            // is null when none matches.
            foreach (StoreClass storeClass in tableData)
            {
                if (!PassTicketInfoListComment.IsPassItem(storeClass.ITEM_NAME, normalItemName))
                {
                    continue;
                }

                store = storeClass;
            }

            return store;
        }

        private bool _isAdvancedOnly;
        private RectTransform _rectAdvancedCard;
        /// <summary>
        /// The designed and the centered advanced-card positions, both set once in
        /// InitAdvancedOnlyLayout.
        /// </summary>
        private Vector2 _advancedCardPos;
        private Vector2 _advancedCardSoloPos;

        private void SetDataFree(List<BattlePassItemInfo> battlePassItemInfos)
        {
            var data = new List<BattlePassAwardItemInfo>();

            // The free-track reward is element 0 of each level's BuyGitItemInfos; SetDataHighPass
            // reads element 1.
            var index = 0;

            var allPassItems = battlePassItemInfos;
            // A null list returns before SetListBank, so the scroll keeps whatever it showed
            // before.
            if (allPassItems == null)
            {
                return;
            }
            
            // 用字典累加相同類型和ID的Class
            // 再生成PassAwardItem到data
            var combinedDict = new Dictionary<(string prizeType, string targetId), int>();
            var itemClassDict = new Dictionary<(string prizeType, string targetId), ItemClass>();

            foreach (var passItem in allPassItems)
            {
                // Levels at zero or below, and levels without rewards, are skipped.
                if (passItem.SelfLevel <= 0 || passItem.BuyGitItemInfos.Count <= 0)
                {
                    continue;
                }

                var item = passItem.BuyGitItemInfos[index];
                if (item.ItemClass == null) continue;

                string prizeType = item.ItemClass?.PRIZE_TYPE;
                string targetId = item.ItemClass?.TARGET_ID ?? "";
                string levelAmount = item.LevelAmonut;

                if (string.IsNullOrEmpty(prizeType) || string.IsNullOrEmpty(levelAmount))
                    continue;

                // Rows with the same prize type and target ID merge, with a null target ID counted
                // as "". For example, two levels giving 100 and 50 under one key yield a single
                // row showing "150".
                var key = (prizeType, targetId);
                
                // 解析 LevelAmount 為整數
                if (!int.TryParse(levelAmount, out int amountValue))
                {
                    // Non-integer amounts are logged and dropped without stopping the list.
                    Debug.LogWarning($"[SetDataFree] LevelAmonut 解析失敗: {levelAmount}");
                    continue;
                }

                // 累加相同類型和ID的數值
                if (combinedDict.ContainsKey(key))
                {
                    combinedDict[key] += amountValue;
                }
                else
                {
                    combinedDict[key] = amountValue;
                }

                // 保留第一個 ItemClass 實例
                if (!itemClassDict.ContainsKey(key))
                {
                    // Only the first ItemClass seen for a key is kept and attached to the merged
                    // row.
                    itemClassDict[key] = item.ItemClass;
                }
            }

            // 根據字典生成 PassAwardItem
            foreach (var kvp in combinedDict)
            {
                var (prizeType, targetId) = kvp.Key;

                // The icon is looked up from the key, not from the kept ItemClass.
                var icon = BattlePassItem.GetPassItemIcon(prizeType, targetId);

                data.Add(new BattlePassAwardItemInfo
                {
                    SpriteLevelIcon = icon,
                    LevelAmonut = kvp.Value.ToString(),
                    ItemClass = itemClassDict[kvp.Key],
                });
            }

            // The monthly sign perk goes only into the free list, after all merged rows.
            AddMonthlySignPerk(data);

            // SetListBank also refills the cells, so the new rows show at once.
            _awardLoopVerticalScroll.SetListBank(data);
        }

        private void SetDataHighPass(List<BattlePassItemInfo> battlePassItemInfos)
        {
            var data = new List<BattlePassAwardItemInfo>();

            // The high-track reward is element 1, so levels with fewer than two entries are
            // skipped below.
            var index = 1;

            var allPassItems = battlePassItemInfos;
            if (allPassItems == null)
            {
                return;
            }

            // 用字典累加相同類型和ID的Class
            // 再生成PassAwardItem到data
            var combinedDict = new Dictionary<(string prizeType, string targetId), int>();
            var itemClassDict = new Dictionary<(string prizeType, string targetId), ItemClass>();

            foreach (var passItem in allPassItems)
            {
                if (passItem.SelfLevel <= 0 || passItem.BuyGitItemInfos.Count < 2)
                {
                    continue;
                }

                var item = passItem.BuyGitItemInfos[index];
                if (item.ItemClass == null) continue;

                string prizeType = item.ItemClass?.PRIZE_TYPE;
                string targetId = item.ItemClass?.TARGET_ID ?? "";
                string levelAmount = item.LevelAmonut;

                if (string.IsNullOrEmpty(prizeType) || string.IsNullOrEmpty(levelAmount))
                    continue;

                var key = (prizeType, targetId);
                
                // 解析 LevelAmount 為整數
                if (!int.TryParse(levelAmount, out int amountValue))
                {
                    Debug.LogWarning($"[SetDataHighPass] LevelAmonut 解析失敗: {levelAmount}");
                    continue;
                }

                // 累加相同類型和ID的數值
                if (combinedDict.ContainsKey(key))
                {
                    combinedDict[key] += amountValue;
                }
                else
                {
                    combinedDict[key] = amountValue;
                }

                // 保留第一個 ItemClass 實例
                if (!itemClassDict.ContainsKey(key))
                {
                    itemClassDict[key] = item.ItemClass;
                }
            }

            // 根據字典生成 PassAwardItem
            foreach (var kvp in combinedDict)
            {
                var (prizeType, targetId) = kvp.Key;

                var icon = BattlePassItem.GetPassItemIcon(prizeType, targetId);

                data.Add(new BattlePassAwardItemInfo
                {
                    SpriteLevelIcon = icon,
                    LevelAmonut = kvp.Value.ToString(),
                    ItemClass = itemClassDict[kvp.Key],
                });
            }

            // No extra perk row is appended here, unlike the free list.
            _awardLoopVerticalScrollHigh.SetListBank(data);
        }

        /// <summary>
        /// 簽到開啟且設定了補簽月卡數量時，把補簽月卡特權加到列表尾；
        /// 浮動框文字由 MonthlySignDefine.PassPerk 提供。
        /// </summary>
        private void AddMonthlySignPerk(List<BattlePassAwardItemInfo> data)
        {
            SignInviteSettingClass setting = Singleton<SignInviteSettingTable>.Inst.Setting;
            // Added only when signing is enabled and the make-up count is positive; that count
            // also becomes the row's amount.
            if (!setting.SIGN_ENABLE || setting.SIGN_MAKEUP_FREE_PASS <= 0)
            {
                return;
            }

            // Unlike the merged reward rows, this row has an icon, an amount and TipText but no
            // ItemClass.
            data.Add(new BattlePassAwardItemInfo
            {
                SpriteLevelIcon = _monthlySignPerkIcon,
                LevelAmonut = setting.SIGN_MAKEUP_FREE_PASS.ToString(),
                TipText = MonthlySignDefine.PassPerk(setting.SIGN_MAKEUP_FREE_PASS),
            });
        }

        /// <summary>
        /// 列表子項點擊：賦值外層介紹浮動框 Text、定位到該格子上緣中點後開啟。
        /// </summary>
        private void OnOpenPerkTip(RectTransform cell, string tipText)
        {
            // Text is set before activation so the tip appears with its new content.
            _txtPerkTip.text = tipText;

            // The full-screen close button is shown together with the tip, so a tap anywhere
            // dismisses it.
            _objPerkTipClose.SetActive(true);
            _rectPerkTip.gameObject.SetActive(true);

            Rect rect = cell.rect;
            // Anchors the tip at the cell's top center: the local point (center x, yMax) is
            // converted to world space and assigned as the tip's world position.
            _rectPerkTip.position =
                cell.TransformPoint(new Vector3(rect.center.x, rect.yMax, 0f));
        }

        /// <summary>關閉道具介紹（含透明按鈕），初始化、頁面隱藏與點擊透明按鈕時呼叫。</summary>
        private void ClosePerkTip()
        {
            _rectPerkTip.gameObject.SetActive(false);
            _objPerkTipClose.SetActive(false);
        }

        private void OnBuyAdvancedPass()
        {
            // Only a free-rank player can buy the advanced pass; any other rank ignores the click.
            if (_rank != RankFree)
            {
                return;
            }

            BuyAdvancedPass?.Invoke();
        }

        private void OnBuyLuxuryPass()
        {
            // A luxury purchase is allowed for the free and advanced ranks and blocked once fully
            // bought.
            if (_rank == RankBuyHigh)
            {
                return;
            }

            // 僅進階版型：無法購買豪華通行證
            if (_isAdvancedOnly)
            {
                return;
            }

            BuyLuxuryPass?.Invoke();
        }

        // ===== 生命週期 =====

        public void Initialization()
        {
            // Character is initialized first because ShowCanvas and HideCanvas drive its
            // CharacterScale modules.
            _character = GetComponent<Character>();
            _character.Initialization();

            _canvasGroup = GetComponent<CanvasGroup>();

            // 一次性取得所有需要的節點
            _txtBuyStep1 = Utilities.Select(RootTransformCache, transform, NodeTxtBuyStep1).GetComponent<Text>();
            // Every node is found by name through Utilities.Select with the shared
            // RootTransformCache.
            _txtBuyStep2 = Utilities.Select(RootTransformCache, transform, NodeTxtBuyStep2).GetComponent<Text>();
            _txtEXPCount = Utilities.Select(RootTransformCache, transform, NodeTxtEXPCount).GetComponent<Text>();
            _txtAward = Utilities.Select(RootTransformCache, transform, NodeTxtAward).GetComponent<Text>();
            _txtHighAward = Utilities.Select(RootTransformCache, transform, NodeTxtHighAward).GetComponent<Text>();
            _txtIconAllLabel = Utilities.Select(RootTransformCache, transform, NodeTxtIconAllLabel).GetComponent<Text>();

            _btnBuyStep1 = Utilities.Select(RootTransformCache, transform, NodeBtnBuyStep1).GetComponent<Button>();
            _btnBuyStep2 = Utilities.Select(RootTransformCache, transform, NodeBtnBuyStep2).GetComponent<Button>();

            _awardLoopVerticalScroll = Utilities.Select(RootTransformCache, transform, NodeAwardLoopHorizontalScroll).GetComponent<AwardLoopVerticalScroll>();
            _awardLoopVerticalScrollHigh = Utilities.Select(RootTransformCache, transform, NodeHighAwardLoopHorizontalScroll).GetComponent<AwardLoopVerticalScroll>();

            // The buy buttons call the rank-checking handlers, not the external callbacks
            // directly.
            Utilities.Select(RootTransformCache, transform, NodeBtnBuyStep1).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBuyAdvancedPass;
            Utilities.Select(RootTransformCache, transform, NodeBtnBuyStep2).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBuyLuxuryPass;

            // 道具介紹浮動框（獨立節點、本面板僅控制顯示）；透明按鈕點擊關閉
            _rectPerkTip = Utilities.Select(RootTransformCache, transform, NodeImgPerkTip).GetComponent<RectTransform>();
            _txtPerkTip = Utilities.Select(RootTransformCache, transform, NodeTxtPerkTip).GetComponent<Text>();
            _objPerkTipClose = Utilities.Select(RootTransformCache, transform, NodeBtnPerkTipClose);
            _objPerkTipClose.GetOrAddComponent<ClickEventWithSound>().OnClickCall = ClosePerkTip;
            // Tip requests are forwarded from the free list, the only list that receives the
            // monthly perk row.
            _awardLoopVerticalScroll.OpenTip = OnOpenPerkTip;

            // Runs after both buy buttons are resolved, since it finds the cards through their
            // parents, and before any SetAdvancedOnly, so the designed position is what gets
            // captured.
            InitAdvancedOnlyLayout();

            ClosePerkTip();

            // Not awaited: its list clearing only runs after the delay, by which time the two
            // scroll Initialization calls below have created their lists.
            HideCanvas().Forget();

            _awardLoopVerticalScroll.Initialization();
            _awardLoopVerticalScrollHigh.Initialization();
        }

        /// <summary>
        /// Shared lookup cache handed to every Utilities.Select call in Initialization.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// 本次伺服端回傳的「在售檔位」Store 內部識別碼集合（每次 ShowCanvas 重建）。
        /// 非 SeasonPass 場景不使用。
        /// </summary>
        private readonly HashSet<int> _onSaleStoreIds = new HashSet<int>();
    }
}
