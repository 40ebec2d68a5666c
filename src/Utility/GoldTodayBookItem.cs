/*
 * Drives one card in the daily store list, showing a product's icon, rarity frame, price, count,
 * purchase limit and blocked state, and routing taps to free claims or purchase flows. Initialize
 * caches child components and must run before ConfigureCell, which fills the card from a
 * ProductsInfo. When a daily random skill matches the store ID, it replaces the icon, rarity
 * frame, price and count with the skill's data. Skill sprites load asynchronously, so each
 * ConfigureCell bumps a version counter and late callbacks from an earlier configuration are
 * dropped. BuyTodayBook, ShowInfo and ShowLongInfo read the Info and Permitted state that
 * ConfigureCell leaves behind.
 */
using System;
using System.Linq;
using Lobby;
using Spine.Unity;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;

namespace Utility
{
    public class GoldTodayBookItem : StoreBaseItem
    {
        private const string SpriteCardUr = "05_ui_shop_bk_b3_ssr_v04";
        private const string SpriteCardSsr = "05_ui_shop_bk_b3_ssr_v04";
        private const string SpriteCardSr = "05_ui_shop_bk_b3_sr_v04";
        private const string SpriteCardR = "05_ui_shop_bk_b3_r_v04";
        private const string SpriteIconBoxSsr = "05_ui_shop_bk_b3_item_ssr_v04";
        private const string SpriteIconBoxSr = "05_ui_shop_bk_b3_item_sr_v04";
        private const string SpriteIconBoxR = "05_ui_shop_bk_b3_item_r_v04";
        private const string RarityUr = "UR";
        private const string RaritySsr = "SSR";
        private const string RaritySr = "SR";
        private const string RarityR = "R";
        internal const float DailySkillFrameInnerWidth = 176;
        /// <summary>
        /// Prefix joined with three digits of a skill ID to form the character ID passed to the
        /// skill sprite loaders.
        /// </summary>
        private const int CharacterIdPrefix = 100;
        /// <summary>
        /// Start index and length of the Substring taken from the decimal skill ID; the ID text
        /// needs at least four characters or Substring throws.
        /// </summary>
        private const int SkillIdSubstringStart = 1;
        private const int SkillIdSubstringLength = 3;
        /// <summary>
        /// These three values must match ProductsInfo.ResetTimeType exactly; SetTimeType maps each
        /// to the localization key declared below it.
        /// </summary>
        private const string ResetTypeDaily = "每日重置";
        private const string ResetTypeWeekly = "每週重置";
        private const string ResetTypeMonthly = "每月重置";
        private const string LocKeyResetDaily = "194";
        private const string LocKeyResetWeekly = "195";
        private const string LocKeyResetMonthly = "196";
        private const string ItemNameSkillFormat = "技能";
        private const string LocKeyPriceFree = "174";
        private const string CountPrefix = "x";
        private const string AddressSkillSilhouetteFormat = "shop_v09_skill_{0}";

        public SpriteAtlas showSpriteAtlas;

        private Image img_Icon;
        private Image img_icon_bg;
        private Text txt_TodayBookPrice;
        private Image img_Block;
        private Image img_BG;
        private SaleActor img_Sale;
        private Text txt_Limit;
        private Text txt_Count;
        private Text txt_NameCurrent;
        private RectTransform layout_Today;
        private GameObject img_TodayBookPrice;
        private SkeletonGraphic spine_ProductFrame;
        private StoreOriginalPriceActor txt_OriginalPrice;
        /// <summary>
        /// Neither callback is invoked anywhere in this class.
        /// </summary>
        public Action<int> ProductIDCallback;
        public Action<int, int> CurrencyIDCallback;
        /// <summary>
        /// Last product passed to ConfigureCell; the purchase and info handlers read it, so they
        /// are only valid after a configure.
        /// </summary>
        private ProductsInfo Info;
        /// <summary>
        /// Incremented by each ConfigureCell; async sprite callbacks capture the value current when
        /// they were issued and ignore their result if it has since changed.
        /// </summary>
        private int _configVersion;
        /// <summary>
        /// Price shown on the card, copied from Info.ItemPrice after any daily skill cost has
        /// overwritten it; BuyTodayBook branches on it.
        /// </summary>
        private int ItemPrice;
        private RectTransform rect_Icon;
        private Image img_SkillBk;
        private Image img_skillCard;
        private Image img_bookPriceFrame;
        private GameObject img_RedPoint;
        private static readonly Vector2 IconSizeRegular = new Vector2(160f, 160f);
        /// <summary>
        /// Factor applied on top of SkillCellActor.PoolIconScale when sizing the daily skill icon.
        /// </summary>
        internal static readonly float DailySkillScaleToPool = 0.84615386f;

        // 限時優惠「免費」時價格框套用 #FEEB95
        private static readonly Color PriceFrameFreeColor = new Color32(254, 235, 149, 255);

        public override void Initialize()
        {
            base.Initialize();
            ForwardScaleEffectPointerToScroll();

            // Every lookup searches by child name through RootTransformCache, and rect_Icon below
            // points at the same img_Icon object.
            img_skillCard = Utilities.Select(RootTransformCache, transform, "img_skillCard").GetComponent<Image>();
            img_Icon = Utilities.Select(RootTransformCache, transform, "img_Icon").GetComponent<Image>();
            img_icon_bg = Utilities.Select(RootTransformCache, transform, "img_icon_bg").GetComponent<Image>();
            txt_TodayBookPrice = Utilities.Select(RootTransformCache, transform, "txt_TodayBookPrice").GetComponent<Text>();
            img_Block = Utilities.Select(RootTransformCache, transform, "img_Block").GetComponent<Image>();
            img_BG = Utilities.Select(RootTransformCache, transform, UiNameImgBg).GetComponent<Image>();
            img_Sale = Utilities.Select(RootTransformCache, transform, "img_Sale").GetComponent<SaleActor>();
            txt_Limit = Utilities.Select(RootTransformCache, transform, "txt_Limit").GetComponent<Text>();
            txt_Count = Utilities.Select(RootTransformCache, transform, "txt_Count").GetComponent<Text>();
            txt_NameCurrent = Utilities.Select(RootTransformCache, transform, "txt_NameCurrent").GetComponent<Text>();
            layout_Today = Utilities.Select(RootTransformCache, transform, "layout_Today").GetComponent<RectTransform>();
            img_TodayBookPrice = Utilities.Select(RootTransformCache, transform, "img_TodayBookPrice");
            spine_ProductFrame = Utilities.Select(RootTransformCache, transform, "spine_ProductFrame").GetComponent<SkeletonGraphic>();
            txt_OriginalPrice = Utilities.Select(RootTransformCache, transform, "txt_OriginalPrice").GetComponent<StoreOriginalPriceActor>();
            rect_Icon = Utilities.Select(RootTransformCache, transform, "img_Icon").GetComponent<RectTransform>();
            img_SkillBk = Utilities.Select(RootTransformCache, transform, "img_SkillBk").GetComponent<Image>();
            // Only this lookup goes through a child's Find, so img_bookPriceFrame depends on the
            // img_BuyTodayBook hierarchy and is null-checked in SetFreeHighlight.
            img_bookPriceFrame = Utilities.Select(RootTransformCache, transform, "img_BuyTodayBook").transform.Find("img_bookPriceFrame").GetComponent<Image>();
            img_RedPoint = Utilities.Select(RootTransformCache, transform, "img_RedPoint");

            SceneType = SceneType.Daily;
            SoundName = "select_item";

            img_Sale.Initialize();
            txt_OriginalPrice.Initialize();
        }

        public void ConfigureCell(ProductsInfo info)
        {
            Info = info;
            // Captured version lets the sprite callbacks started in this call recognise when a
            // later ConfigureCell has reused the card.
            var version = ++_configVersion;
            prizeID = 0;
            itemName = "";
            var countQuantity = 0;

            img_Sale.Reset();

            // Start from the R frame and regular icon size so values from a previous product never
            // carry over; rarity branches below may replace them.
            img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
            img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);

            ResetIcon();

            // A prize ID takes priority over an item name; when the prize row is missing, the icon
            // keeps its old sprite, but the ID and count are still used.
            if (info.PrizeID != 0)
            {
                PrizeInfo prizeInfo = PrizeTable.Inst.FindDataByID(info.PrizeID);
                if (prizeInfo == null)
                {
                    Debug.LogError($"[Store] PrizeTable 查無 PrizeID:{info.PrizeID} StoreID:{info.StoreID}");
                }
                else
                {
                    img_Icon.sprite = ResourceService.Inst.GetItem(prizeInfo.ICON_ID ?? "");
                }
                prizeID = info.PrizeID;
                countQuantity = info.PrizeAmount;
            }
            else if (info.PrizeID == 0 && info.ItemName != "")
            {
                if (ItemTable.Inst.FindDataByName(info.ItemName) != null && ItemTable.Inst.FindDataByName(info.ItemName).ICON != "")
                {
                    img_Icon.sprite = ResourceService.Inst.GetItem(ItemTable.Inst.FindDataByName(info.ItemName).ICON ?? "");
                }
                itemName = info.ItemName;
                countQuantity = info.ItemAmount;
            }

            img_Sale.SetSpineSale(info);
            txt_OriginalPrice.SetOriginalPrice(info);

            // An empty purchase condition means blocking depends only on the limit: for example
            // PurchaseCount 3 with PurchaseMadeCount 3 blocks, while PurchaseCount 0 means no cap.
            if (info.PurchaseCondition == "")
            {
                Permitted = true;
                img_Block.gameObject.SetActive(false);
                img_Icon.transform.parent.gameObject.SetActive(true);

                if (info.PurchaseCount != 0 && info.PurchaseCount <= info.PurchaseMadeCount)
                {
                    Permitted = false;
                    img_Block.gameObject.SetActive(true);
                }
                else
                {
                    Permitted = true;
                    img_Block.gameObject.SetActive(false);
                }
            }
            else
            {
                // Any purchase condition blocks the card and hides the icon's parent entirely.
                Permitted = false;
                img_Block.gameObject.SetActive(true);
                img_Icon.transform.parent.gameObject.SetActive(false);
            }

            img_skillCard.gameObject.SetActive(false);
            SetSpineProductFrame(info);

            if (CacheData.Inst.DailyRandomSkills != null && CacheData.Inst.DailyRandomSkills.Count > 0)
            {
                // Daily skills are matched to this card by comparing their No to the store ID.
                DailyRandomSkill dailyRandomSkill = CacheData.Inst.DailyRandomSkills.FirstOrDefault(skill => skill.No == info.StoreID);
                if (dailyRandomSkill != null)
                {
                    var skillInfo = SkillTable.Inst.FindDataByID(dailyRandomSkill.SkillID);
                    if (skillInfo == null)
                    {
                        Debug.LogError($"[Store] SkillTable 查無 SkillID:{dailyRandomSkill.SkillID} StoreID:{info.StoreID}");
                    }

                    // Worked case: SkillID 1234567 gives text "1234567", substring "234", and
                    // character ID 100234; the silhouette address uses the same "234".
                    var skillIdString = dailyRandomSkill.SkillID.ToString().Substring(SkillIdSubstringStart, SkillIdSubstringLength);
                    var characterId = int.Parse($"{CharacterIdPrefix}{skillIdString}");
                    // A missing skill row leaves rarity empty, so no rarity branch below matches
                    // and the R frame set earlier stays.
                    var skillRarity = skillInfo != null ? skillInfo.RARITY : "";

                    TextureCacheData.Inst.LoadData(string.Format(AddressSkillSilhouetteFormat, skillIdString), (sprite) =>
                    {
                        // The this == null check drops the callback when the Unity object has been
                        // destroyed; the version check drops it after the card was reconfigured.
                        if (this == null || version != _configVersion) return;
                        img_skillCard.sprite = sprite;
                        img_skillCard.gameObject.SetActive(true);
                    }, true);

                    ApplyDailySkillIcon(characterId, dailyRandomSkill.SkillID, skillRarity, version);

                    // Checks go from UR to R because Contains overlaps: "SSR" contains "SR" and
                    // "R", and "UR" contains "R", so a different order would pick the lower frame.
                    if (skillRarity.Contains(RarityUr)) // 神級
                    {
                        img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardUr);
                        img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSsr);
                    }
                    else if (skillRarity.Contains(RaritySsr)) // 傳奇
                    {
                        img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSsr);
                        img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSsr);
                    }
                    else if (skillRarity.Contains(RaritySr)) // 稀有
                    {
                        img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardSr);
                        img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxSr);
                    }
                    else if (skillRarity.Contains(RarityR)) // 平凡
                    {
                        img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
                        img_icon_bg.sprite = showSpriteAtlas.GetSprite(SpriteIconBoxR);
                    }
                    // This writes the skill cost into the shared ProductsInfo, so ItemPrice below
                    // and later purchase calls see the skill cost, not the table price.
                    info.ItemPrice = dailyRandomSkill.Cost;

                    countQuantity = dailyRandomSkill.Amount;

                    // Reaching the limit marks the skill as purchased on the cached skill object
                    // itself, and that flag persists across configures.
                    if (info.PurchaseCount > 0 && info.PurchaseCount == info.PurchaseMadeCount)
                        dailyRandomSkill.Purchased = true;

                    var isBlock = !string.IsNullOrEmpty(info.PurchaseCondition);
                    img_Block.gameObject.SetActive(dailyRandomSkill.Purchased || isBlock);
                    // Permitted only when the skill is not purchased and there is no purchase
                    // condition.
                    Permitted = dailyRandomSkill.Purchased ? false : isBlock ? false : true;
                    if (dailyRandomSkill.Purchased) //如果商品已銷購
                        info.PurchaseMadeCount = info.PurchaseCount; //則已購買數量會與可購買數量同步,以使不滿足商品的購買條件

                    // This built name is later looked up in ItemTable by SetItemInfo to set the
                    // displayed name.
                    itemName = $"{ItemNameSkillFormat}{dailyRandomSkill.SkillID}";
                }
                // A product of this type with no matching daily skill is blocked rather than shown
                // as a normal item.
                if (dailyRandomSkill == null && info.ItemType.Contains("真錢買每日碎片"))
                {
                    Permitted = false;
                    img_Block.gameObject.SetActive(true);
                }
            }
            else
            {
                // With no cached daily skills at all, the icon is returned to its regular size.
                ResetIcon();
            }

            ItemPrice = info.ItemPrice;
            if (img_TodayBookPrice != null)
            {
                // The price object is hidden for free items, even though the free label text is
                // still written below.
                img_TodayBookPrice.SetActive(ItemPrice != 0);
            }

            if (ItemPrice == 0)
            {
                txt_TodayBookPrice.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyPriceFree);
            }
            else
            {
                // The literal "x" here equals CountPrefix; the price passes through
                // FormatConversion with argument 2.
                txt_TodayBookPrice.text = "x" + CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 2);
            }

            if (countQuantity > 0)
            {
                txt_Count.text = $"{CountPrefix}{countQuantity}";
            }
            else
            {
                txt_Count.text = "";
            }

            // With no cap and no reset type, the limit text is hidden and the frame is forced back
            // to R, overriding any rarity frame chosen above.
            if (info.PurchaseCount == 0 && info.ResetTimeType == "")
            {
                txt_Limit.gameObject.SetActive(false);
                img_BG.sprite = showSpriteAtlas.GetSprite(SpriteCardR);
            }
            else
            {
                txt_Limit.gameObject.SetActive(true);
                // For example a daily reset with 1 of 3 bought shows the localized daily label
                // with its number gap, then "1/3".
                txt_Limit.text = $"{SetTimeType(info.ResetTimeType)}{info.PurchaseMadeCount}/{info.PurchaseCount}";
            }

            if (info.PrizeID != 0)
            {
                SetPrizeInfo(info.PrizeID);
                // Prize cards always return to the regular icon size, undoing any skill sizing
                // applied earlier in this call.
                ResetIcon();
            }
            else if (itemName != "")
            {
                SetItemInfo(itemName);
            }
            // Store state runs after all other blocking logic, so it can only add a block; the
            // free highlight then uses the final Permitted value.
            SetStoreState(info);
            SetFreeHighlight(ItemPrice == 0 && Permitted);
            // Forced rebuild makes layout_Today pick up the new text widths in this frame rather
            // than the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout_Today);
        }

        private void ResetIcon()
        {
            rect_Icon.sizeDelta = IconSizeRegular;
            rect_Icon.localScale = Vector3.one;
            img_SkillBk.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sizes both the icon and the skill background with the pool icon size, scaled by
        /// PoolIconScale(rarity) times DailySkillScaleToPool, then loads sprites guarded by the
        /// version.
        /// </summary>
        private void ApplyDailySkillIcon(int characterID, int skillID, string rarity, int version)
        {
            var iconScale = Lobby.SkillCellActor.PoolIconScale(rarity) * DailySkillScaleToPool;
            rect_Icon.sizeDelta = Lobby.SkillCellActor.ICON_SIZE;
            rect_Icon.localScale = new Vector3(iconScale, iconScale, 1f);
            img_SkillBk.rectTransform.sizeDelta = Lobby.SkillCellActor.ICON_SIZE;
            img_SkillBk.rectTransform.localScale = new Vector3(iconScale, iconScale, 1f);

            Action<Sprite> onSprite = sprite =>
            {
                if (this == null || version != _configVersion)
                {
                    return;
                }
                img_Icon.sprite = sprite;
            };

            // This is an exact comparison, unlike the Contains checks in ConfigureCell, so only
            // rarity "SSR" gets the layered foreground and background; all others, "UR" included,
            // get a single left sprite.
            if (rarity != RaritySsr)
            {
                SkillTextureCacheData.Inst.LoadSkillLeftSprite(characterID, skillID, onSprite);
                return;
            }

            SkillTextureCacheData.Inst.LoadSkillFgSprite(characterID, skillID, onSprite);
            SkillTextureCacheData.Inst.LoadSkillBkSprite(characterID, skillID, sprite =>
            {
                if (this == null || version != _configVersion)
                {
                    return;
                }
                img_SkillBk.sprite = sprite;
                // The background is shown only when a sprite actually loaded; ResetIcon hides it
                // again on the next configure.
                img_SkillBk.gameObject.SetActive(sprite != null);
            });
        }


        public void BuyTodayBook()
        {
            // Free items or single-purchase products go straight to product selection with
            // platform product codes; everything else opens the plural purchase view with the
            // whole Info.
            if (ItemPrice == 0 || Info.PurchaseCount == 1)
            {
                string iosProductCode = "";
                // Environments other than the three listed leave the iOS code empty.
                switch (StaticData.Inst.Environment)
                {
                    case Environment.Prd:
                        iosProductCode = Info.IosProductPrd;
                        break;
                    case Environment.Dev:
                        iosProductCode = Info.IosProductDev;
                        break;
                    case Environment.Qa:
                        iosProductCode = Info.IosProductQa;
                        break;
                }

                StoreEvent.Trigger(StoreType.StoreSelectProduct, null, Info.AndroidProductCode, iosProductCode, Info.StoreID, 0, 0, 0, Info.ResetTime,
                    null, null, null, null, null, null, null, null, null, 0, false, false, false, SpecialBoxMode.View, 0, null);
            }
            else
            {
                StoreEvent.Trigger(StoreType.OpenPlural, null, null, null, 0, 0, 0, 0, 0L,
                    null, null, null, null, null, null, null, null, Info, 0, false, false, false, SpecialBoxMode.View, 0, null);
            }
        }

        public override void ShowInfo()
        {
            base.ShowInfo();
            // A permitted free item is claimed on tap without any dialog; otherwise the buy info
            // panel opens, passing Permitted along.
            if (Permitted && Info.ItemPrice == 0)
            {
                ClaimFree(Info);
                return;
            }
            OpenBuyInfo();
        }

        /// <summary>
        /// A long press always opens the info panel, even for free items.
        /// </summary>
        public override void ShowLongInfo()
        {
            OpenBuyInfo();
        }

        private void OpenBuyInfo()
        {
            // Copying Info into a local pins the product, so a later ConfigureCell that replaces
            // Info cannot change what the confirm callback buys.
            var info = Info;
            ShowBuyInfo(Permitted, () => Purchase(info));
        }

        // 免費商品直接領取，其餘開啟購買確認
        private void Purchase(ProductsInfo info)
        {
            // Uses the price as stored in the ProductsInfo, which may be the overwritten daily
            // skill cost.
            if (info.ItemPrice == 0)
            {
                ClaimFree(info);
                return;
            }
            StoreEvent.Trigger(StoreType.OpenCheckBuy, null, null, null, 0, 0, 0, 0, 0L,
                null, null, null, null, null, null, null, null, info, 0, false, false, false, SpecialBoxMode.View, 0, null);
        }

        private void ClaimFree(ProductsInfo info)
        {
            // Sends empty product codes with the info object and the flag set that the store event
            // uses for free claims.
            StoreEvent.Trigger(StoreType.StoreSelectProduct, null, "", "", info.StoreID, 0, 0, 0, info.ResetTime,
                null, null, null, null, null, null, null, null, info, 1, false, true, false, SpecialBoxMode.View, 0, null);
        }

        /// <summary>
        /// Free and permitted cards get the tinted price frame and red point; every other card
        /// resets to white and hides the point.
        /// </summary>
        private void SetFreeHighlight(bool isFree)
        {
            if (img_bookPriceFrame != null)
            {
                img_bookPriceFrame.color = isFree ? PriceFrameFreeColor : Color.white;
            }

            // SetActive is called only when the state actually changes.
            if (img_RedPoint != null && img_RedPoint.activeSelf != isFree)
            {
                img_RedPoint.SetActive(isFree);
            }

        }

        private void SetSpineProductFrame(ProductsInfo info)
        {
            // Hidden first so a reused card never keeps the frame; only products with isMax show
            // it and re-initialize the skeleton.
            spine_ProductFrame.gameObject.SetActive(false);

            if (info.isMax)
            {
                spine_ProductFrame.gameObject.SetActive(true);
                spine_ProductFrame.Initialize(true);
            }
        }

        private void SetPrizeInfo(int id)
        {
            // A missing prize row leaves txt_NameCurrent with whatever text it held before.
            var prizeInfo = PrizeTable.Inst.FindDataByID(id);
            if (prizeInfo == null) return;
            var nameCurrent = LocalizationMGR.Inst.GetLocalizedString(prizeInfo.NAME_ID.ToString());
            txt_NameCurrent.text = nameCurrent;
        }

        private void SetItemInfo(string id)
        {
            // Items are looked up by name, and a missing row leaves the previous name text in
            // place.
            var itemClass = ItemTable.Inst.FindDataByName(id);
            if (itemClass == null) return;
            var nameCurrent = LocalizationMGR.Inst.GetLocalizedString(itemClass.MESSAGE_ID.ToString());
            txt_NameCurrent.text = nameCurrent;
        }

        private string SetTimeType(string id)
        {
            // Unknown or empty reset types produce an empty label, which still passes through
            // WithNumberGap.
            string type = "";
            switch (id)
            {
                case ResetTypeDaily:
                    type = LocalizationMGR.Inst.GetLocalizedString(LocKeyResetDaily);
                    break;
                case ResetTypeWeekly:
                    type = LocalizationMGR.Inst.GetLocalizedString(LocKeyResetWeekly);
                    break;
                case ResetTypeMonthly:
                    type = LocalizationMGR.Inst.GetLocalizedString(LocKeyResetMonthly);
                    break;
            }
            return StoreConst.WithNumberGap(type);
        }

        private void SetStoreState(ProductsInfo info)
        {
            // Only these three states block the card; any other state leaves Permitted as
            // ConfigureCell set it and never re-enables it.
            switch (info.StoreState)
            {
                case "NotHaveCharacter":
                case "SpecNotItem":
                case "ItemIsHave":
                    Permitted = false;
                    img_Block.gameObject.SetActive(true);
                    break;
            }
        }
    }
}
