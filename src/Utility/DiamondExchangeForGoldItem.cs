/*
 * Renders one store product into a reused list cell and sends that product to the purchase
 * confirmation when the cell is clicked or long-pressed. Initialize caches the child UI components
 * and must run before ConfigureCell. ConfigureCell takes one of two paths. When isDay is set and
 * the cached daily random skills contain the StoreID, it builds a skill card. Otherwise it builds
 * a prize, item or currency card. Sprite loads finish asynchronously and are dropped when the cell
 * has since been configured again. Both paths end with the product frame, the name lookup, the
 * store state and a layout rebuild.
 */
using Newtonsoft.Json;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Lobby;
using Spine.Unity;

namespace Utility
{
    /// <summary>
    /// Inherits Permitted, PermittedLongInfo, prizeID, itemName, SceneType, SoundName and the info
    /// dialogs from StoreBaseItem. One instance is reused for whatever product the list assigns it,
    /// so every configure must reset state left by the previous product.
    /// </summary>
    public class DiamondExchangeForGoldItem : StoreBaseItem
    {
        // 了解 - UI 子節點名稱（實機 Hierarchy）
        private const string UiNameImgIcon = "img_Icon";
        /// <summary>
        /// Child node names are resolved once in Initialize, so renaming a node in the cell prefab
        /// means changing the matching constant here.
        /// </summary>
        private const string UiNameImgIconBg = "img_icon_bg";
        private const string UiNameImgSkillBk = "img_SkillBk";
        private const string UiNameTxtTodayBookPrice = "txt_TodayBookPrice";
        private const string UiNameImgBlock = "img_Block";
        private const string UiNameImgSale = "img_Sale";
        private const string UiNameTxtLimit = "txt_Limit";
        private const string UiNameTxtCount = "txt_Count";
        private const string UiNameTxtNameCurrent = "txt_NameCurrent";
        private const string UiNameLayoutToday = "layout_Today";
        private const string UiNameSpineProductFrame = "spine_ProductFrame";
        private const string UiNameTxtOriginalPrice = "txt_OriginalPrice";

        // ─── 了解 - 精靈名稱 ───
        private const string SpriteCardUr = "05_ui_shop_bk_b3_ssr_v04";
        /// <summary>
        /// These background names are read from showSpriteAtlas. In every place below, a card
        /// background and its icon-box sprite are switched together as a pair.
        /// </summary>
        private const string SpriteCardSsr = "05_ui_shop_bk_b3_ssr_v04";
        private const string SpriteCardSr = "05_ui_shop_bk_b3_sr_v04";
        private const string SpriteCardR = "05_ui_shop_bk_b3_r_v04";
        private const string SpriteIconBoxSsr = "05_ui_shop_bk_b3_item_ssr_v04";
        private const string SpriteIconBoxSr = "05_ui_shop_bk_b3_item_sr_v04";
        private const string SpriteIconBoxR = "05_ui_shop_bk_b3_item_r_v04";
        private const string SpriteCardN = "05_ui_shop_bk_b3_n_v04";
        private const string SpriteIconBoxN = "05_ui_shop_bk_b3_item_n_v04";
        /// <summary>
        /// These icon names go through ResourceService.GetItem rather than the atlas. The shard
        /// icon replaces a prize's own icon when the prize is a random skill currency, and the
        /// treasure icon stands in for an empty icon name.
        /// </summary>
        private const string SpriteRandomSkillShardAll = "system_item_random_skill_shard_all";
        private const string SpriteFallbackTreasure = "system_item_treasure1";

        // 了解 - 稀有度標籤（UR 與 SSR 背景相同）
        private const string RarityUr = "UR";
        /// <summary>
        /// ConfigureCell matches these with Contains, checking SSR before SR and SR before R,
        /// because "SSR" contains "SR" and both contain "R". ApplyShardRarityBackground and
        /// ApplyDailySkillIcon compare exactly instead.
        /// </summary>
        private const string RaritySsr = "SSR";
        private const string RaritySr = "SR";
        private const string RarityR = "R";

        // 了解 - Spine 動畫
        private const string SpineAnimCoin = "coin";

        // 了解 - 每日 / 每週 / 每月重置時間類型
        private const string ResetTypeDaily = "每日重置";
        /// <summary>
        /// SetTimeType compares info.ResetTimeType against these values. Any other value, including
        /// an empty string, gives an empty label.
        /// </summary>
        private const string ResetTypeWeekly = "每週重置";
        private const string ResetTypeMonthly = "每月重置";

        // 了解 - 商品格限購次數「重置為每日 / 每週 / 每月 / 每」對應 i18n 編號
        private const string LocKeyResetDaily = "194";
        /// <summary>
        /// These are localization keys passed to LocalizationMGR.GetLocalizedString, one for each
        /// reset type above.
        /// </summary>
        private const string LocKeyResetWeekly = "195";
        private const string LocKeyResetMonthly = "196";

        // 了解 - 隨機技能格 ID 換算
        private const int CharacterIdPrefix = 100;
        private const int SkillIdSubstringStart = 1;
        private const int SkillIdSubstringLength = 3;

        // 了解 - 技能商品名稱與黑卡地址格式
        private const string ItemNameSkillFormat = "技能";
        /// <summary>
        /// CountPrefix goes before both the price and the amount text. The silhouette address
        /// reuses the same three-digit slice, so "105" gives "shop_v09_skill_105".
        /// </summary>
        private const string CountPrefix = "x";
        private const string AddressSkillSilhouetteFormat = "shop_v09_skill_{0}";

        // 限購條件（等級／角色／裝備合成等）字級與行距（略縮小）
        private const int LimitConditionFontSize = 18;
        private const float LimitConditionLineSpacing = 0.8f;

        // 了解 - 預設音效
        private const string DefaultSoundName = "select_item";

        // ─── Inspector 可設定圖集 ───
        public UnityEngine.U2D.SpriteAtlas showSpriteAtlas;

        // 了解 - 購物格 Hierarchy 課金兌換常用 UI
        private Image img_Icon;
        private Image img_icon_bg;
        private RectTransform rect_Icon;
        private Image img_SkillBk;
        private Text txt_TodayBookPrice;
        private Image img_Block;
        private Image img_BG;
        private SaleActor img_Sale;
        private Text txt_Limit;
        /// <summary>
        /// These hold txt_Limit's prefab font size and line spacing, so the reset in ConfigureCell
        /// can undo the condition styling.
        /// </summary>
        private int _limitDefaultFontSize;
        private float _limitDefaultLineSpacing;
        private Text txt_Count;
        private Text txt_NameCurrent;
        private RectTransform layout_Today;
        private SkeletonGraphic spine_ProductFrame;
        private StoreOriginalPriceActor txt_OriginalPrice;

        /// <summary>
        /// ResetIcon restores this size after a daily skill icon has changed the icon's size and
        /// scale.
        /// </summary>
        private static readonly Vector2 IconSizeRegular = new Vector2(160f, 160f);

        // ─── 外部訂閱 ───
        public System.Action<int> ProductIDCallback;

        // ─── 資料 ───
        ProductsInfo Info;
        /// <summary>
        /// Incremented by each ConfigureCell. Async sprite callbacks capture the value and discard
        /// their result on a mismatch. Example: product A is configured at version 5 and its loads
        /// start. The cell is recycled to B at version 6 before A's sprite arrives, so A's callback
        /// sees 5 != 6 and returns.
        /// </summary>
        private int _configVersion;

        /// <summary>
        /// Holds the StoreID of the most recently configured product.
        /// </summary>
        public int ID;
        /// <summary>
        /// Only when this is true does ConfigureCell search DailyRandomSkills. When it is false,
        /// every product takes the regular path.
        /// </summary>
        public bool isDay;
        /// <summary>
        /// Hidden at every configure and shown only when the silhouette load for the current
        /// version returns.
        /// </summary>
        private Image img_skillCard;

        #region implements

        /// <summary>
        /// Every UI reference used by ConfigureCell, ShowInfo and the private helpers is resolved
        /// here. Calling ConfigureCell before Initialize would hit unassigned fields.
        /// </summary>
        public override void Initialize()
        { 
            base.Initialize(); // 保留 StoreBaseItem 的 Initialize 基底流程
            ForwardScaleEffectPointerToScroll();

            img_skillCard = Utilities.Select(RootTransformCache, transform, "img_skillCard").GetComponent<Image>();

            img_Icon = Utilities.Select(RootTransformCache, transform, UiNameImgIcon).GetComponent<Image>();
            rect_Icon = Utilities.Select(RootTransformCache, transform, UiNameImgIcon).GetComponent<RectTransform>();
            img_SkillBk = Utilities.Select(RootTransformCache, transform, UiNameImgSkillBk).GetComponent<Image>();
            img_icon_bg = Utilities.Select(RootTransformCache, transform, UiNameImgIconBg).GetComponent<Image>();
            txt_TodayBookPrice = Utilities.Select(RootTransformCache, transform, UiNameTxtTodayBookPrice).GetComponent<Text>();
            img_Block = Utilities.Select(RootTransformCache, transform, UiNameImgBlock).GetComponent<Image>();
            img_BG = Utilities.Select(RootTransformCache, transform, UiNameImgBg).GetComponent<Image>();
            img_Sale = Utilities.Select(RootTransformCache, transform, UiNameImgSale).GetComponent<SaleActor>();
            txt_Limit = Utilities.Select(RootTransformCache, transform, UiNameTxtLimit).GetComponent<Text>();
            // Captured before any configure changes them, so the reset in ConfigureCell restores
            // the prefab values.
            _limitDefaultFontSize = txt_Limit.fontSize;
            _limitDefaultLineSpacing = txt_Limit.lineSpacing;
            txt_Count = Utilities.Select(RootTransformCache, transform, UiNameTxtCount).GetComponent<Text>();
            txt_NameCurrent = Utilities.Select(RootTransformCache, transform, UiNameTxtNameCurrent).GetComponent<Text>();
            layout_Today = Utilities.Select(RootTransformCache, transform, UiNameLayoutToday).GetComponent<RectTransform>();
            spine_ProductFrame = Utilities.Select(RootTransformCache, transform, UiNameSpineProductFrame).GetComponent<SkeletonGraphic>();
            txt_OriginalPrice = Utilities.Select(RootTransformCache, transform, UiNameTxtOriginalPrice).GetComponent<StoreOriginalPriceActor>();
            SceneType = SceneType.HomePage;
            SoundName = DefaultSoundName;
            // The sale badge and the original-price label need their own Initialize before
            // SetSpineSale and SetOriginalPrice are called from ConfigureCell.
            img_Sale.Initialize();
            txt_OriginalPrice.Initialize();
        }

        /// <summary>
        /// 了解 - 當列表要把這格變成某個商品時，scroller會呼叫此函式
        /// 這是「資料 -> UI」的入口
        /// </summary>
        public void ConfigureCell(ProductsInfo info)
        {
            Info = info;
            // The local copy ties every async callback started below to this configuration.
            int version = ++_configVersion;
            // 初始化狀態
            prizeID = 0;
            itemName = "";
            PermittedLongInfo = true;
            int skillAmount = 0;
            img_Sale.Reset();
            ID = info.StoreID;
            img_skillCard.gameObject.SetActive(false);
            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);
            ResetIcon();
            txt_Limit.fontSize = _limitDefaultFontSize;
            txt_Limit.lineSpacing = _limitDefaultLineSpacing;
            // 此判斷是為了「每日隨機技能」這類特殊商品
            // 若為每日隨機技能，去DailyRandomSkills裡找No與StoreID相同的物件
            DailyRandomSkill skill = isDay ? Singleton<CacheData>.Inst.DailyRandomSkills?.FirstOrDefault(dailySkill => dailySkill.No == info.StoreID) : null;
            if (skill != null) // 每日隨機技能
            {
                SkillClass skillClass = Singleton<SkillTable>.Inst.FindDataByID(skill.SkillID);

                // A missing skill only logs and carries on. Rarity becomes empty, so no rarity
                // branch matches, the R defaults stay, and ApplyDailySkillIcon takes the
                // left-sprite path.
                if (skillClass == null)
                {
                    Debug.LogError($"[Store] SkillTable 查無 SkillID:{skill.SkillID} StoreID:{info.StoreID}");
                }
                string strSub = skill.SkillID.ToString().Substring(SkillIdSubstringStart, SkillIdSubstringLength);
                int skillCharacterID = int.Parse($"{CharacterIdPrefix}{strSub}");
                string rarity = skillClass != null ? skillClass.RARITY : "";
                skillAmount = skill.Amount;

                // 每日隨機技能的黑卡（顯示於 img_skillCard）
                // 略過舊請求回傳，避免卡片一閃而過
                {
                    string addressSkillSilhouette = string.Format(AddressSkillSilhouetteFormat, strSub);
                    // The `this == null` check uses Unity's overloaded equality, which is true
                    // once the component has been destroyed, so a late load does not touch a
                    // destroyed cell.
                    Singleton<TextureCacheData>.Inst.LoadData(addressSkillSilhouette, (sprite) =>
                    {
                        if (this == null || version != _configVersion)
                        {
                            return;
                        }

                        img_skillCard.sprite = sprite;
                        img_skillCard.gameObject.SetActive(true);
                    }, true);
                }

                // Shares the same version as the silhouette request, so a stale icon is discarded
                // the same way.
                ApplyDailySkillIcon(skillCharacterID, skill.SkillID, rarity, version);

                // 使用技能稀有度來判斷背景圖示（看 SkillTable 配置）
                // 如果背景會換，ICON 相框也會換
                if (rarity.Contains(RarityUr))
                {
                    img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSsr);
                    img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSsr);
                }
                // SSR
                else if (rarity.Contains(RaritySsr))
                {
                    img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSsr);
                    img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSsr);
                }
                // SR
                else if (rarity.Contains(RaritySr))
                {
                    img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSr);
                    img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSr);
                }
                // R
                else if (rarity.Contains(RarityR))
                {
                    img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
                    img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);
                }
                // Writes the skill's cost into the shared ProductsInfo, so a later ShowInfo and
                // Purchase carry this price.
                info.ItemPrice = skill.Cost;

                // 檢查購買次數結果上限
                if (info.PurchaseCount > 0 && info.PurchaseCount == info.PurchaseMadeCount)
                {
                    skill.Purchased = true;
                }

                // 檢查條件限制
                bool hasCondition = !string.IsNullOrEmpty(info.PurchaseCondition); // 布林值 改為有條件限制

                // 購買結果 顯示區塊圖示 = 已經購買 | 條件限止
                img_Block.gameObject.SetActive(skill.Purchased || hasCondition);

                // 允許按鈕 = 沒購買 + 沒有條件限制
                Permitted = !skill.Purchased && !hasCondition;

                // 區塊 skillPurchase true = 購買次數 = 購買次數結果上限
                if (skill.Purchased)
                {
                    // Writes the limit back into info, so a purchased skill reads as full, for
                    // example "3/3", even if PurchaseMadeCount was lower.
                    info.PurchaseMadeCount = info.PurchaseCount;
                }

                // 商品 技能＋換算技能 ICON
                itemName = $"{ItemNameSkillFormat}{skill.SkillID}";
                // The daily path formats the price with a second argument of 2, while the regular
                // path uses 0.
                txt_TodayBookPrice.text = CountPrefix + Singleton<CurrencyConverter>.Inst.FormatConversion(info.ItemPrice, 2);

                // When the amount is 0, this path leaves txt_Count as it is.
                if (skillAmount > 0)
                {
                    txt_Count.text = CountPrefix + Singleton<CurrencyConverter>.Inst.FormatConversion(skillAmount, 0);
                }
                // 限制區塊
                // 檢查購買限制 是否有數值
                if (info.PurchaseCount == 0 && info.ResetTimeType == "")
                {
                    // 不限時購    
                    txt_Limit.gameObject.SetActive(false); // 關閉區塊限制文字
                    img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
                    img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);
                }
                // 限時購
                else
                {
                    txt_Limit.gameObject.SetActive(true);
                    // Example: a daily reset with 1 bought out of 3 shows the localized daily
                    // label, the number gap, then "1/3".
                    txt_Limit.text = $"{SetTimeType(info.ResetTimeType)}{info.PurchaseMadeCount}/{info.PurchaseCount}";
                }
            }
            else
            {                     
                // ItemTarget 為 0.Currency 貨幣時不開放長按資訊
                if(info.ItemTarget == StoreItemTarget.Currency)
                {
                    PermittedLongInfo = false;
                }
                // 有獎勵ID
                if (info.PrizeID != 0)
                {
                    PrizeInfo prize = Singleton<PrizeTable>.Inst.FindDataByID(info.PrizeID);
                    // A missing prize returns early and leaves the cell blocked. This skips the
                    // frame, name, store state and layout rebuild below.
                    if (prize == null)
                    {
                        Debug.LogError($"[Store] PrizeTable 查無 PrizeID:{info.PrizeID} StoreID:{info.StoreID}");
                        Permitted = false;
                        img_Block.gameObject.SetActive(true);
                        return;
                    }
                    string itemIcon = prize.ICON_ID;
                    // 名稱
                    itemName = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{prize.NAME_ID}") ?? "";

                    // A non-null result marks a random skill currency prize. Its rarity then picks
                    // the background, and the generic shard icon replaces the prize's own icon.
                    string skillCurrencyRarity = PrizeTable.FindRandSkillCurrencyRarity(prize);

                    if (skillCurrencyRarity != null)
                    {
                        itemIcon = SpriteRandomSkillShardAll;
                        ApplyShardRarityBackground(skillCurrencyRarity);
                    }
                    else if (itemIcon == "")
                    {
                        itemIcon = SpriteFallbackTreasure;
                    }

                    // The `?? ""` covers a null ICON_ID, which the empty-string check above does
                    // not catch.
                    img_Icon.sprite = Singleton<ResourceService>.Inst.GetItem(itemIcon ?? "");
                  
                    prizeID = info.PrizeID;
                    skillAmount = info.PrizeAmount;
                }
                // 無PrizeID，有ItemName
                else if (info.PrizeID == 0 && info.ItemName != "")
                {
                    // The icon is updated only when ItemTable has an entry for this name.
                    if (Singleton<ItemTable>.Inst.FindDataByName(info.ItemName) != null)
                    {
                        string itemName = Singleton<ItemTable>.Inst.FindDataByName(info.ItemName).ITEM_NAME;
                        string itemIcon = (Singleton<ItemTable>.Inst.FindDataByName(info.ItemName)).ICON;
                        if (itemIcon == "")
                        {
                            itemIcon = SpriteFallbackTreasure;
                        }
                        img_Icon.sprite = Singleton<ResourceService>.Inst.GetItem(itemIcon ?? "");
                    }
                    itemName = info.ItemName;
                    skillAmount = info.ItemAmount;
                    // Rarity is read from the item name text. A name containing "SSR" gets the SSR
                    // pair, one containing only "SR" gets the SR pair, and anything else gets the
                    // R pair. Both sides of the purchase-limit check choose the same pair.
                    string itemRarity = itemName;
                    if (itemRarity.Contains(RaritySsr))
                    {
                        if (info.PurchaseCount == 0 && info.ResetTimeType == "")
                        {
                            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSsr);
                            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSsr);
                        }
                        else
                        {
                            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSsr);
                            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSsr);
                        }
                    }
                    else if (itemRarity.Contains(RaritySr))
                    {
                        if (info.PurchaseCount == 0 && info.ResetTimeType == "")
                        {
                            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSr);
                            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSr);
                        }
                        else
                        {
                            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSr);
                            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSr);
                        }
                    }
                    else
                    {
                        if (info.PurchaseCount == 0 && info.ResetTimeType == "")
                        {
                            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
                            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);
                        }
                        else
                        {
                            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
                            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);
                        }
                    }
                }

                // 0.Currency 貨幣 
                if (info.ItemTarget == StoreItemTarget.Currency)
                {
                    img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardN);
                    img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxN);
                }

                // The regular path abbreviates amounts, while the daily path uses
                // FormatConversion. A zero amount clears the text.
                if (skillAmount > 0)
                {
                    txt_Count.text = CountPrefix + Singleton<CurrencyConverter>.Inst.FormatAbbreviation(skillAmount);
                }
                else
                {
                    txt_Count.text = "";
                }

                // 檢查購買限制 是否有數值
                txt_Limit.gameObject.SetActive(info.PurchaseCount > 0);
                if (info.PurchaseCount > 0)
                {
                    txt_Limit.text = $"{SetTimeType(info.ResetTimeType)}{info.PurchaseMadeCount}/{info.PurchaseCount}";
                }

                // 根據購買結果 顯示區塊
                // 了解 - 檔期折扣與原價
                img_Sale.SetSpineSale(info);
                txt_OriginalPrice.SetOriginalPrice(info);

                // 需解鎖 = 空
                if (info.PurchaseCondition == "")
                {
                    Permitted = true; // 開啟允許按鈕
                    img_Block.gameObject.SetActive(false); // 關閉區塊圖示
                    img_Icon.transform.parent.gameObject.SetActive(true); // 開啟ICON物件

                    // 購買次數結果 與 購買次數時=> 區塊圖示 = 已經購買
                    if (info.PurchaseCount != 0 && info.PurchaseCount <= info.PurchaseMadeCount)
                    {
                        Permitted = false;
                        img_Block.gameObject.SetActive(true); // 開啟區塊圖示
                    }
                    else
                    {
                        Permitted = true;
                        img_Block.gameObject.SetActive(false); // 關閉區塊圖示
                    }
                }
                else
                {
                    Permitted = false;
                    img_Block.gameObject.SetActive(true);

                    // 需解鎖 與 空 不等於
                    img_Icon.transform.parent.gameObject.SetActive(false); // 關閉ICON物件
                    // Re-activates the parent of txt_Limit so the condition text can appear in
                    // place of the hidden icon.
                    txt_Limit.transform.parent.gameObject.SetActive(true);

                    // An empty resolved text hides the limit line, while the cell stays blocked.
                    string conditionText = PluralMessageBox.ResolvePurchaseConditionText(info.PurchaseCondition);

                    // 購買條件 = 沒有該數值
                    txt_Limit.gameObject.SetActive(!string.IsNullOrEmpty(conditionText));
                    txt_Limit.text = conditionText;
                    txt_Limit.fontSize = LimitConditionFontSize;
                    txt_Limit.lineSpacing = LimitConditionLineSpacing;
                }
                txt_TodayBookPrice.text = CountPrefix + Singleton<CurrencyConverter>.Inst.FormatConversion(info.ItemPrice,0);
            }
            // From here both paths share the same tail: frame, name, store state and layout.
            SetSpineProductFrame(info);

            // The prize name takes priority. For a daily skill, PrizeID of 0 leads to an ItemTable
            // lookup of the built skill name. When the lookup fails, the name text is left as it
            // was.
            if (info.PrizeID != 0)
            {
                SetPrizeInfo(info.PrizeID);
            }
            else if (itemName != "")
            {
                SetItemInfo(itemName);
            }

            // 增加商品狀態
            SetStoreState(info);
            // Rebuilds immediately so the changed price, count and limit texts are laid out in
            // this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout_Today);
        }
        
        /// <summary>
        /// Copies Info into a local before building the confirm callback, so the purchase uses the
        /// product shown when the dialog opened, even if the cell is reconfigured before
        /// confirmation.
        /// </summary>
        override public void ShowInfo()
        {
            base.ShowInfo();
            ProductsInfo buyInfo = Info;
            ShowBuyInfo(Permitted, () => Purchase(buyInfo));
        }

        /// <summary>
        /// A null info is ignored. Otherwise this raises the OpenCheckBuy store event, with the
        /// product as the only meaningful argument and defaults for the rest.
        /// </summary>
        void Purchase(ProductsInfo info)
        {
            if (info == null) return;
            Lobby.StoreEvent.Trigger(Lobby.StoreType.OpenCheckBuy, null, null, null, 0, 0, 0, 0, 0L, null, null, null, null, null, null, null, null, info, 0, false, false, false, SpecialBoxMode.View, 0, null);
        }
        
        #endregion

        #region implement of LongInfoActor

        /// <summary>
        /// A long press opens the same buy dialog as a click. ConfigureCell may have cleared
        /// PermittedLongInfo for currency products.
        /// </summary>
        override public void ShowLongInfo()
        {
            ShowInfo();
        }
        #endregion
        #region private method
        /// <summary>
        /// Undoes the size, scale and background layer that ApplyDailySkillIcon sets, before the
        /// next product is drawn.
        /// </summary>
        void ResetIcon()
        {
            rect_Icon.sizeDelta = IconSizeRegular;
            rect_Icon.localScale = Vector3.one;
            img_SkillBk.gameObject.SetActive(false);
        }

        /// <summary>
        /// The scale is the pool icon scale for the rarity times
        /// GoldTodayBookItem.DailySkillScaleToPool. It is applied to both the icon and its
        /// background layer so the two stay aligned. Only an exact "SSR" loads a foreground and a
        /// separate background. Every other rarity, "UR" included, loads a single left sprite.
        /// </summary>
        void ApplyDailySkillIcon(int characterID, int skillID, string rarity, int version)
        {
            // 每日隨機技能格 Icon 僅略縮小，避免左右溢出黑卡
            float dailyScale = SkillCellActor.PoolIconScale(rarity) * GoldTodayBookItem.DailySkillScaleToPool;
            Vector3 skillIconScale = new Vector3(dailyScale, dailyScale, 1f);
            rect_Icon.sizeDelta = SkillCellActor.ICON_SIZE;
            rect_Icon.localScale = skillIconScale;
            img_SkillBk.rectTransform.sizeDelta = SkillCellActor.ICON_SIZE;
            img_SkillBk.rectTransform.localScale = skillIconScale;

            System.Action<Sprite> applyLeft = (sprite) =>
            {
                if (this == null || version != _configVersion) return;
                img_Icon.sprite = sprite;
            };

            if (rarity != RaritySsr)
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, applyLeft);
                return;
            }

            Singleton<SkillTextureCacheData>.Inst.LoadSkillFgSprite(characterID, skillID, applyLeft);
            Singleton<SkillTextureCacheData>.Inst.LoadSkillBkSprite(characterID, skillID, (sprite) =>
            {
                if (this == null || version != _configVersion) return;
                img_SkillBk.sprite = sprite;
                // The background layer stays hidden when the loaded sprite is null.
                img_SkillBk.gameObject.SetActive(sprite != null);
            });
        }

        /// <summary>
        /// Hidden first so a reused cell does not keep a previous product's frame. Initialize(true)
        /// rebuilds the skeleton so a newly set starting animation takes effect.
        /// </summary>
        void SetSpineProductFrame(ProductsInfo info)
        {
            spine_ProductFrame.gameObject.SetActive(false);

            // 了解 - isMax 商品才顯示 Spine 外框
            if (info.isMax)
            {
                spine_ProductFrame.gameObject.SetActive(true);
                // The coin animation is used only for currency products whose PriceUnit matches
                // this literal. Otherwise startingAnimation keeps its current value.
                if (info.ItemTarget == StoreItemTarget.Currency && info.PriceUnit == "鑽石")
                {
                    spine_ProductFrame.startingAnimation = SpineAnimCoin;
                }
                spine_ProductFrame.Initialize(true);
            }
        }

        /// <summary>
        /// Shows the localized NAME_ID of the prize. When the prize is missing, the name text is
        /// left unchanged.
        /// </summary>
        void SetPrizeInfo(int id)
        {
            var prize = Singleton<PrizeTable>.Inst.FindDataByID(id);
            if (prize == null)
            {
                return;
            }

            string name = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(prize.NAME_ID.ToString());
            txt_NameCurrent.text = name;
        }

        /// <summary>
        /// Looks up the item by name and shows its localized MESSAGE_ID. When the item is missing,
        /// the name text is left unchanged.
        /// </summary>
        void SetItemInfo(string id)
        {
            var itemClass = Singleton<ItemTable>.Inst.FindDataByName(id);
            if (itemClass == null)
            {
                return;
            }

            string name = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(itemClass.MESSAGE_ID.ToString());
            txt_NameCurrent.text = name;
        }

        /// <summary>
        /// Uses exact comparison, so "UR" and "SSR" share the SSR pair, "SR" gets the SR pair, and
        /// any other string gets the R pair.
        /// </summary>
        void ApplyShardRarityBackground(string rarity)
        {
            if (rarity == RaritySsr || rarity == RarityUr)
            {
                img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSsr);
                img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSsr);
            }
            else if (rarity == RaritySr)
            {
                img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSr);
                img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSr);
            }
            else
            {
                img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
                img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);
            }
        }

        // 了解 - 商城格限購顯示「XXX」+ 間距 + 「A/B」
        // XXX 由重置類型解析：
        // - 每日重置 -> LocalizationMGR.GetLocalizedString(LocKeyResetDaily) 取得
        // - 每週重置 -> LocalizationMGR.GetLocalizedString(LocKeyResetWeekly) 取得
        // - 每月重置 -> LocalizationMGR.GetLocalizedString(LocKeyResetMonthly) 取得
        string SetTimeType(string id)
        {
            string resetTimeType = "";
            switch (id)
            {
                case ResetTypeDaily:
                    resetTimeType = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyResetDaily);
                    break;
                case ResetTypeWeekly:
                    resetTimeType = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyResetWeekly);
                    break;
                case ResetTypeMonthly:
                    resetTimeType = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyResetMonthly);
                    break;
            }
            return StoreConst.WithNumberGap(resetTimeType);
        }

        /// <summary>
        /// "ItemIsHave" and "SpecNotItem" block the cell and disable buying. "NotHaveCharacter" and
        /// any other state leave the earlier result unchanged.
        /// </summary>
        void SetStoreState(ProductsInfo info)
        {
            switch (info.StoreState)
            {
                case "ItemIsHave":
                    Permitted = false; // 不允許
                    img_Block.gameObject.SetActive(true);
                    break;
                case "NotHaveCharacter":
                    break;
                case "SpecNotItem":
                    Permitted = false; // 不允許
                    img_Block.gameObject.SetActive(true);
                    break;
            }
        }
        #endregion
    }
}
