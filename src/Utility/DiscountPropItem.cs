/*
 * Drives one discounted-product card in the lobby store. Initialize caches child references and
 * wires click handlers, and it must run before ConfigureCell. ConfigureCell then fills the card
 * from a ProductsInfo: reward icons with rarity frames, background art, price, sale badge, a
 * purchase lock and an optional countdown. Asynchronous sprite loads check _configVersion so a
 * reused cell ignores results from an earlier configuration. Update refreshes the countdown once a
 * minute and locks the card after the sale ends. Clicks reach ShowBuyInfo, Purchase or the info
 * panel through StoreEvent.Trigger.
 */
using Lobby;
using Spine.Unity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Card view for one discount product; Permitted records whether it can currently be bought.
    /// </summary>
    public class DiscountPropItem : StoreBaseItem
    {
        #region UI 資源
        /// <summary>
        /// Atlas that supplies the rarity frame sprites and the shop_000gif_card fallback
        /// background.
        /// </summary>
        [SerializeField] public UnityEngine.U2D.SpriteAtlas showSpriteAtlas;
        #endregion
        #region UI
        /// <summary>
        /// Public callback that receives a product id.
        /// </summary>
        public System.Action<int> ProductIDCallback;
        private Text txt_Title;
        private Text txt_Cost;
        private SaleActor img_Sale;
        private SaleActor img_SaleLong;
        private GameObject ItemGroup;
        private Image img_Background;
        private Image img_Block;
        private Image _soldOutMark;
        private StoreSoldOutStamp _soldOutStamp;
        public Button btnTouch;
        private Button btn_Info;
        private Button btn_BlockInfo;
        private SkeletonGraphic spine_Light;
        /// <summary>
        /// Product shown by the last ConfigureCell; stays null until then, and OnClickItem returns
        /// early while it is null.
        /// </summary>
        private ProductsInfo Info;
        private StoreOriginalPriceActor txt_OriginalPrice;
        private RectTransform costLayout;
        private GameObject img_bookPriceFrame;
        private Image img_Cost;
        private GameObject img_Time;
        private Text txt_Time, _txtTimeLabel;
        private ButtonScaleEffect _cardScaleEffect;

        /// <summary>
        /// Resolves every child through Utilities.Select against RootTransformCache.
        /// GetOrAddComponent adds the Button, SkeletonGraphic and price actor if the prefab lacks
        /// them, while plain GetComponent lookups expect the component to exist already.
        /// </summary>
        public override void Initialize()
        {
            txt_Title = Utilities.Select(RootTransformCache, transform, "txt_Title").GetComponent<Text>();
            img_Cost = Utilities.Select(RootTransformCache, transform, "img_Cost").GetComponent<Image>();
            costLayout = Utilities.Select(RootTransformCache, transform, "CostLayout").GetComponent<RectTransform>();
            img_bookPriceFrame = Utilities.Select(RootTransformCache, transform, "img_bookPriceFrame");
            txt_Cost = Utilities.Select(RootTransformCache, transform, "txt_Cost").GetComponent<Text>();
            img_Sale = Utilities.Select(RootTransformCache, transform, "img_Sale").GetComponent<SaleActor>();
            img_SaleLong = Utilities.Select(RootTransformCache, transform, "img_SaleLong").GetComponent<SaleActor>();
            ItemGroup = Utilities.Select(RootTransformCache, transform, "ItemGroup");
            img_Background = Utilities.Select(RootTransformCache, transform, "img_BackgroundInfo").GetComponent<Image>();
            _cardScaleEffect = img_Background.GetComponent<ButtonScaleEffect>();
            img_Block = Utilities.Select(RootTransformCache, transform, "img_Block").GetComponent<Image>();
            // The sold-out mark and the time label are optional, so a missing object leaves the
            // field null and later code checks for it.
            var soldOutMark = Utilities.Select(RootTransformCache, transform, UiPathSoldOutMark);
            _soldOutMark = soldOutMark != null ? soldOutMark.GetComponent<Image>() : null;
            btnTouch = Utilities.Select(RootTransformCache, transform, UiNameImgBg).GetOrAddComponent<Button>();
            btn_Info = Utilities.Select(RootTransformCache, transform, "btn_Info").GetOrAddComponent<Button>();
            btn_BlockInfo = Utilities.Select(RootTransformCache, transform, "btn_BlockInfo").GetOrAddComponent<Button>();
            spine_Light = Utilities.Select(RootTransformCache, transform, "spine_Light").GetOrAddComponent<SkeletonGraphic>();
            txt_OriginalPrice = Utilities.Select(RootTransformCache, transform, "txt_OriginalPrice").GetOrAddComponent<StoreOriginalPriceActor>();
            img_Time = Utilities.Select(RootTransformCache, transform, "img_Time");
            img_Divider = Utilities.Select(RootTransformCache, transform, "img_Divider").GetComponent<Image>();
            // The prefab's own divider and price-frame sprites are stored here so
            // ApplyCharacterParts can restore them before each reconfiguration.
            _imgPriceFrame = img_bookPriceFrame.GetComponent<Image>();
            _defaultDivider = img_Divider.sprite;
            _defaultPriceFrame = _imgPriceFrame.sprite;
            txt_Time = Utilities.Select(RootTransformCache, transform, "img_Time/txt_Time").GetComponent<Text>();
            var timeLabelObject = Utilities.Select(RootTransformCache, transform, "img_Time/txt_TimeLabel");
            _txtTimeLabel = timeLabelObject != null ? timeLabelObject.GetComponent<Text>() : null;

            // Each GetOrAddComponent call returns the same ClickEventWithSound on the second and
            // third call, so the three lines configure a single component.
            btnTouch.transform.GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
            btnTouch.transform.GetOrAddComponent<ClickEventWithSound>().SoundName = "select_item";
            btnTouch.transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickItem;

            btn_Info.transform.GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
            btn_Info.transform.GetOrAddComponent<ClickEventWithSound>().SoundName = "select_item";
            btn_Info.transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnGetInfo;
            // Must run after ItemGroup and btn_Info are resolved, because it walks their children.
            InitializeRewardAreaPress();

            btn_BlockInfo.transform.GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
            btn_BlockInfo.transform.GetOrAddComponent<ClickEventWithSound>().SoundName = "select_item";
            btn_BlockInfo.transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnGetInfo;

            var lootHint = Utilities.Select(RootTransformCache, transform, "btn_Info/Layout/txt_info")?.GetComponent<Text>();
            if(lootHint != null)
            {
                lootHint.text = LocalizationMGR.Inst.GetLocalizedString("8157");
            }

            // The sale badges and original-price actor are initialised once here, while
            // ConfigureCell calls Reset and Set on them each time.
            img_Sale.Initialize();
            img_SaleLong.Initialize();
            txt_OriginalPrice.Initialize();
        }

        /// <summary>
        /// Fills the card for one product and can be called again on the same cell. The steps run
        /// in this order: reset sale state, fill rewards and art, set price and badge, then apply
        /// purchase limits, store state and countdown, with the last two able to lock the card.
        /// </summary>
        public void ConfigureCell(ProductsInfo info)
        {
            Info = info;

            // Each configuration gets a new number; async callbacks capture it and drop their
            // result if the cell has been reconfigured before the load finishes.
            _configVersion = _configVersion + 1;
            int version = _configVersion;
            string strName = "";

            img_Sale.Reset();
            img_SaleLong.Reset();
            // Zero in both sale times means no countdown, so a product without store times never
            // shows img_Time or expires through Update.
            _saleStartTime = 0;
            _saleEndTime = 0;
            img_Time.SetActive(false);

            // Hides every item row; the prize loop below shows the ones it fills.
            foreach (Transform child in ItemGroup.transform)
            {
                child.gameObject.SetActive(false);
            }

            //獎勵包
            if (info.PrizeID != 0)
            {
                // A PrizeID with no PrizeTable row is logged, leaves the reward rows hidden and
                // leaves the title empty.
                PrizeInfo prizePack = Singleton<PrizeTable>.Inst.FindDataByID(info.PrizeID);
                if (prizePack != null)
                {
                    
                    // Rows beyond the prize setting count are hidden. Example: 4 rows and 2
                    // settings show rows 0 and 1 and hide rows 2 and 3.
                    for (int i = 0; i < ItemGroup.transform.childCount; i++)
                    {
                        var item = ItemGroup.transform.GetChild(i);
                        if (i >= prizePack.PRIZE_SETTING.Count)
                        {
                            ItemGroup.transform.GetChild(i).gameObject.SetActive(false);
                        }
                        else
                        {
                            var frame = item.transform.Find(UiNameItemIconBG)?.GetComponent<Image>();
                            var icon = item.transform.Find("img_IconBG/img_Icon")?.GetComponent<Image>();
                            var iconCanvasGroup = item.transform.Find("img_IconBG/img_Icon")?.GetComponent<CanvasGroup>();
                            var count = item.transform.Find("img_Coinframe/txt_Count")?.GetComponent<Text>();
                            var iconRectTransfrom = icon.GetComponent<RectTransform>();
                            ItemGroup.transform.GetChild(i).gameObject.SetActive(true);
                                
                            // If the item name is not in ItemTable, the row stays visible with its
                            // quantity, but its frame and icon keep whatever the previous
                            // configuration set.
                            ItemClass itemObj = Singleton<ItemTable>.Inst.FindDataByName(prizePack.PRIZE_SETTING[i].ITEM_NAME);
                            if (itemObj != null)
                            {
                                string rarity = itemObj.ITEM_NAME;
                                string itemName = "";
                                // Skill items are named with 技能 followed by a number. Example:
                                // 技能12 gives skill id 12, whose RARITY then chooses the frame.
                                // Other items are tested on their own ITEM_NAME.
                                var match = System.Text.RegularExpressions.Regex.Match(rarity, @"技能(\d+)");
                                if (match.Success)
                                {
                                    itemName = match.Groups[1].Value;
                                }

                                if (itemName != "")
                                {
                                    var skill = Singleton<SkillTable>.Inst.FindDataByID(int.Parse(itemName));
                                    if(skill != null)
                                    {
                                        rarity = skill.RARITY;
                                    }
                                }

                                // Order matters because "SSR" also contains "SR" and "R", and "SR"
                                // contains "R". Checking from the longest string first keeps an
                                // SSR item from getting the SR or R frame.
                                if (rarity.Contains("SSR"))
                                {
                                    frame.sprite = showSpriteAtlas.GetSprite("system_item_box_ssr");
                                }
                                else if (rarity.Contains("SR"))
                                {
                                    frame.sprite = showSpriteAtlas.GetSprite("system_item_box_sr");
                                }
                                else if (rarity.Contains("R"))
                                {
                                    frame.sprite = showSpriteAtlas.GetSprite("system_item_box_r");
                                }
                                else
                                {
                                    frame.sprite = showSpriteAtlas.GetSprite("system_item_box_n");
                                }

                                

                                if (itemObj.PRIZE_TYPE == "SkillCurrency")
                                {
                                    if(rarity.Contains("SSR"))
                                    {
                                        // Skill icons are scaled by ItemIconScale. Example:
                                        // 150×141 becomes about 124×117, and the non-SSR 195×183.3
                                        // becomes about 161×152.
                                        iconRectTransfrom.sizeDelta = new Vector2(150.0f, 141.0f) * ItemIconScale;
                                    }
                                    else
                                    {
                                        iconRectTransfrom.sizeDelta = new Vector2(195.0f, 183.3f) * ItemIconScale;
                                    }

                                    if (iconCanvasGroup != null)
                                    {
                                        // The icon stays transparent until the asynchronous skill
                                        // sprite arrives, so the previous icon does not show in
                                        // the meantime.
                                        iconCanvasGroup.alpha = 0.0f;
                                    }
                                    Singleton<ResourceService>.Inst.CancelItemIcon(icon);
                                    Singleton<ResourceService>.Inst.GetSkillIconByType( 
                                        itemObj.PRIZE_TYPE, 
                                        itemObj.TARGET_ID,
                                        (Sprite sprite) =>
                                        {
                                            // this == null uses Unity's overloaded check for a
                                            // destroyed component; the version check drops sprites
                                            // meant for an earlier product.
                                            if (this == null || version != _configVersion)
                                            {
                                                return;
                                            }
                                            icon.sprite = sprite;
                                            iconCanvasGroup.alpha = 1.0f;
                                        }
                                    );
                                }
                                else
                                {
                                    // Ordinary items use a square slot: 110 × ItemIconScale gives
                                    // about 91×91. Alpha is reset to 1 here because a previous
                                    // skill configuration may have left it at 0.
                                    iconRectTransfrom.sizeDelta = new Vector2(110.0f, 110.0f) * ItemIconScale;
                                    Singleton<ResourceService>.Inst.SetItemIcon(
                                        icon,
                                        itemObj.PRIZE_TYPE, 
                                        itemObj.TARGET_ID);
                                    iconCanvasGroup.alpha = 1.0f;
                                }
                            }
                            
                            var value = prizePack.PRIZE_SETTING[i].QUANTITY;
                            // Quantity is shown with the "x" prefix and an abbreviated number.
                            count.text = PricePrefix + Singleton<CurrencyConverter>.Inst.FormatAbbreviation(value);
                             
                        }
                    }
                    strName = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", prizePack.NAME_ID));
                }
                else
                {
                    UnityEngine.Debug.LogError(string.Format("獎勵包-商店狀態：{0}", info.PrizeID));
                }

                // A missing StoreTable row is logged; the card then uses the default art and gets
                // no countdown.
                var store = Singleton<StoreTable>.Inst.FindDataByID(info.StoreID);
                if (store == null)
                {
                    UnityEngine.Debug.LogError($"[Store] 特惠商品查無 StoreTable 資料，略過底圖與限時倒數 StoreID:{info.StoreID}");
                }
                var picture = store?.PICTURE ?? "";
                var defaultPictureName = "shop_000gif_card";
                // Only a custom picture is loaded asynchronously. An empty or default picture
                // takes the atlas sprite at once, so the three images never wait on a load.
                if (picture != "" && picture != defaultPictureName)
                {
                    Singleton<TextureCacheData>.Inst.LoadData(picture, (Sprite sprite) =>
                    {
                        if (version != _configVersion)
                        {
                            return;
                        }
                        img_Background.sprite = sprite;
                        btnTouch.GetComponent<Image>().sprite = sprite;
                        img_Block.sprite = sprite;
                    }, true);
                }
                else
                {
                    img_Background.sprite = showSpriteAtlas.GetSprite(defaultPictureName);
                    btnTouch.GetComponent<Image>().sprite = showSpriteAtlas.GetSprite(defaultPictureName);
                    img_Block.sprite = showSpriteAtlas.GetSprite(defaultPictureName);
                }
                // Runs with the raw picture name; the default shop_000gif_card also matches the
                // pattern and asks for the "000" divider and price sprites.
                ApplyCharacterParts(picture, version);
                // The countdown is armed only when both START_TIME and END_TIME are non-zero; a
                // single missing bound leaves the times at 0 from the reset above.
                if (store != null
                    && store.START_TIME.GetValueOrDefault() != 0 && store.END_TIME.GetValueOrDefault() != 0)
                {
                    _saleStartTime = store.START_TIME.GetValueOrDefault();
                    _saleEndTime = store.END_TIME.GetValueOrDefault();
                }
            }
            else
            {
                // A product without a prize pack uses the default card art, and
                // ApplyCharacterParts with "" only restores the default divider and price frame.
                img_Background.sprite = showSpriteAtlas.GetSprite("shop_000gif_card");
                btnTouch.GetComponent<Image>().sprite = img_Background.sprite;
                img_Block.sprite = img_Background.sprite;
                ApplyCharacterParts("", version);
            }
            
            
            txt_Title.text = strName;

            // An empty picture is replaced with "sale001" on the passed info object itself, so the
            // caller's data is changed.
            if (info.Picture == null || info.Picture == "")
                info.Picture = "sale001";
            ShowBackground(info.Picture);

            // The price text turns white again here because CloseFunction may have greyed it
            // during a previous configuration.
            SetCurrencyTextColor(txt_Cost, true);
            // 真錢 means real money: the currency icon is hidden and the text is the platform store
            // price. 金幣 (coins) and 鑽石 (diamonds) set the currency icon; any other unit keeps the
            // icon visible with its previous sprite.
            if (info.PriceUnit == "真錢")
            {
                img_Cost.gameObject.SetActive(false);
                txt_Cost.text = FormatRealMoneyPrice(info);
            }
            else
            {
                img_Cost.gameObject.SetActive(true);
                if (info.PriceUnit == "金幣")
                {
                    img_Cost.sprite = Singleton<ResourceService>.Inst.GetItem("system_item_coin1");
                }
                else if(info.PriceUnit == "鑽石")
                {
                    img_Cost.sprite = Singleton<ResourceService>.Inst.GetItem("system_item_paid_diamond");
                }
                txt_Cost.text = PricePrefix + Singleton<CurrencyConverter>.Inst.FormatConversion(info.ItemPrice, 2);
            }

            // A positive PriceOffIcon chooses the long badge. The badge parent's layout is rebuilt
            // immediately so its size is correct in this frame.
            if (info.PriceOffIcon > 0)
            {
                img_SaleLong.SetSpineSale(info);
                LayoutRebuilder.ForceRebuildLayoutImmediate(img_SaleLong.transform.parent.GetComponent<RectTransform>());
            }
            else
            {
                img_Sale.SetSpineSale(info);
                LayoutRebuilder.ForceRebuildLayoutImmediate(img_Sale.transform.parent.GetComponent<RectTransform>());
            }
            txt_OriginalPrice.SetOriginalPrice(info);

            // A PurchaseCount of 0 means no limit. Example: a limit of 3 with 3 purchases locks
            // the card and hides the price under the sold-out stamp.
            if (info.PurchaseCount > 0 && info.PurchaseMadeCount >= info.PurchaseCount)
            {
                CloseFunction(LocKeyAlreadyPurchased, hidePrice: true);
            }
            else
            {
                Permitted = true;
                SetCardScaleEnabled(true);
                img_Block.gameObject.SetActive(false);
                SetPriceVisible(true);
                spine_Light.gameObject.SetActive(true);
                // Range with integers excludes the upper bound, so it returns 0 or 1 and each
                // light animation has an even chance.
                string spineAnim = UnityEngine.Random.Range(RandomAnimMin, RandomAnimMax) == 0 ? 
                    SpineAnimValuePack01 : SpineAnimValuePack02;
                spine_Light.startingAnimation = spineAnim;
                spine_Light.Initialize(true);
            }
            // Runs after the purchase check and can lock a card that passed it. RefreshSaleTime
            // then can still lock an expired sale.
            SetStoreState(info);
            RefreshSaleTime();
            LayoutRebuilder.ForceRebuildLayoutImmediate(costLayout);
        }

        /// <summary>顯示/隱藏購買區（金額牌與貨幣圖示一起切換）</summary>
        private void SetPriceVisible(bool visible)
        {
            // The book price frame may be missing from the prefab; the cost layout is required.
            if (img_bookPriceFrame != null)
            {
                img_bookPriceFrame.SetActive(visible);
            }
            costLayout.gameObject.SetActive(visible);
        }

        public void OnPointerDown()
        {
        }

        /// <summary>
        /// Opens the product info panel with the cached Info; every reward row and both info
        /// buttons route here.
        /// </summary>
        public void OnGetInfo()
        {
            StoreEvent.Trigger(StoreType.OpenPropInfo, null, null, null, 0, 0, 0, 0, 0, null, null, null, null, null, null, null, null, Info);
        }
        private void OnClickItem()
        {
            // Captures the product in a local so the purchase callback buys the product shown at
            // click time, even if the cell is reconfigured before it runs.
            var currentInfo = Info;
            if (currentInfo == null)
            {
                return;
            }

            // The dialog receives Permitted, so a locked card still opens it.
            ShowBuyInfo(currentInfo.PrizeID, currentInfo.ItemName, Permitted, () => Purchase(currentInfo));
        }
        public void OnBuy()
        {
            // Ignores the call while the card is locked.
            if (!Permitted) return;
            Purchase(Info);
        }

        /// <summary>
        /// Sends the purchase request with the Android code and the iOS code for the current
        /// environment. Alpha uses the Prd code, and any environment not listed leaves the iOS code
        /// empty.
        /// </summary>
        private void Purchase(ProductsInfo info)
        {
            if (info == null)
            {
                return;
            }

            PrizeInfo prizePack = Singleton<PrizeTable>.Inst.FindDataByID(info.PrizeID);
            string iosProductCode = "";
            switch (Singleton<StaticData>.Inst.Environment)
            {
                case Environment.Alpha:
                    iosProductCode = info.IosProductPrd;
                    break;
                case Environment.Dev:
                    iosProductCode = info.IosProductDev;
                    break;
                case Environment.QA:
                    iosProductCode = info.IosProductQa;
                    break;
            }
            // Only when a prize pack exists is the product itself passed as the last Trigger
            // argument; otherwise the shorter overload is used.
            if (prizePack != null)
            {
                StoreEvent.Trigger(
                    StoreType.StoreSelectProduct, 
                    null, 
                    info.AndroidProductCode, 
                    iosProductCode, 
                    info.StoreID, 
                    0, 0, 0, info.ResetTime, null, null, null, null, null, null, null, null, info);
            }
            else
            {
                StoreEvent.Trigger(
                    StoreType.StoreSelectProduct, 
                    null, 
                    info.AndroidProductCode, 
                    iosProductCode, 
                    info.StoreID, 
                    0, 0, 0, info.ResetTime);
            }
        }


        private void ShowBackground(string name)
        {

        }

        /// <summary>
        /// Active text is white (#FFFFFF) and inactive text is #353535; if parsing fails the color
        /// is left unchanged.
        /// </summary>
        private void SetCurrencyTextColor(Text txt, bool isActive)
        {
            if (txt == null)
            {
                return;
            }
            Color color;
            if (ColorUtility.TryParseHtmlString(isActive ? ColorHexActive : ColorHexInactive, out color))
            {
                txt.color = color;
            }
        }

        /// <summary>
        /// Chooses the product code for the running platform from the Android code and the three
        /// iOS codes, then formats ItemPrice with it.
        /// </summary>
        private static string FormatRealMoneyPrice(ProductsInfo info)
        {
            return StoreConst.FormatRealMoneyPrice(
                StoreConst.GetPlatformProductCode(
                    info.AndroidProductCode,
                    info.IosProductDev,
                    info.IosProductQa,
                    info.IosProductPrd),
                info.ItemPrice
            );
        }

        /// <summary>依 <c>StoreState</c> 點亮賣光的章。</summary>
        private void SetStoreState(ProductsInfo info)
        {
            // ItemIsHave and NotHaveCharacter change nothing. SpecNotItem locks the card with the
            // "obtained" label and keeps the price area visible.
            switch (info.StoreState)
            {
                case "ItemIsHave":
                case "NotHaveCharacter":
                    break;
                case "SpecNotItem":
                    CloseFunction(LocKeyAlreadyObtained, hidePrice: false);
                    break;
            }
        }

        /// <summary>
        /// Resets the divider and price frame to the prefab sprites, then loads character-specific
        /// ones for a picture such as shop_111gif_card, which gives divider and price addresses
        /// ending in _111.
        /// </summary>
        private void ApplyCharacterParts(string picture, int version)
        {
            img_Divider.sprite = _defaultDivider;
            _imgPriceFrame.sprite = _defaultPriceFrame;

            var match = PictureCharacterRegex.Match(picture ?? "");
            if (!match.Success)
            {
                return;
            }

            var characterId = match.Groups[1].Value;
            Singleton<TextureCacheData>.Inst.LoadData(string.Format(AddressDividerFormat, characterId), sprite =>
            {
                // A null sprite or a stale version keeps the default sprite that was restored
                // above.
                if (version == _configVersion && sprite != null)
                {
                    img_Divider.sprite = sprite;
                }
            });
            Singleton<TextureCacheData>.Inst.LoadData(string.Format(AddressPriceFormat, characterId), sprite =>
            {
                if (version == _configVersion && sprite != null)
                {
                    _imgPriceFrame.sprite = sprite;
                }
            });
        }

        /// <summary>
        /// 關閉商品：顯示遮罩與章，停止光效。
        /// </summary>
        private void CloseFunction(string cost, bool hidePrice)
        {
            // Locks the card. When hidePrice is true the price area is hidden and the stamp reads
            // sold out; otherwise the price area stays, the currency icon is hidden, and the stamp
            // uses the cost key with the "已獲得" fallback.
            Permitted = false;
            SetCardScaleEnabled(false);
            img_Block.gameObject.SetActive(true);
            ApplySoldOutMark(hidePrice
                ? StoreConst.Localized(LocKeyStampSoldOut, FallbackStampSoldOut)
                : StoreConst.Localized(cost, FallbackStampObtained));
            SetPriceVisible(!hidePrice);
            if (!hidePrice)
            {
                img_Cost.gameObject.SetActive(false);
            }
            // The cost key is shown as the price text and greyed; when hidePrice is true this text
            // sits inside the hidden layout.
            txt_Cost.text = LocalizationMGR.Inst.GetLocalizedString(cost);
            SetCurrencyTextColor(txt_Cost, false);
            spine_Light.gameObject.SetActive(false);
        }

        /// <summary>依 <c>StoreSoldOutStamp.UseArtMark</c> 顯示美術章，否則顯示文字章。</summary>
        private void ApplySoldOutMark(string label)
        {
            // Does nothing when the prefab has no sold-out mark.
            if (_soldOutMark == null)
            {
                return;
            }
            // Art mode shows the mark image and hides any text stamp. Text mode disables the image
            // and creates the text stamp once on the mark's transform, using txt_Cost's font.
            var useArt = StoreSoldOutStamp.UseArtMark;
            _soldOutMark.enabled = useArt;
            if (useArt)
            {
                _soldOutStamp?.Hide();
                return;
            }
            if (_soldOutStamp == null)
            {
                _soldOutStamp = new StoreSoldOutStamp(
                    _soldOutMark.transform, txt_Cost.font,
                    StoreSoldOutStamp.Wide);
            }
            _soldOutStamp.Show(label);
        }

        /// <summary>
        /// Always schedules the next check 60 unscaled seconds ahead, so Update runs this at most
        /// once a minute, and a paused time scale does not stop it.
        /// </summary>
        private void RefreshSaleTime()
        {
            _nextSaleRefreshTime = Time.unscaledTime + 60f;
            if (_saleEndTime == 0)
            {
                return;
            }
            var now = Singleton<ServerSchedule>.Inst.ServerNow;
            // Once server time passes the end, the card locks the same way a sold-out card does,
            // but the price area stays visible. Clearing _saleEndTime stops further checks.
            // Example: end 1000, now 1001 locks the card.
            if (now > _saleEndTime)
            {
                _saleEndTime = 0;
                img_Time.SetActive(false);
                Permitted = false;
                SetCardScaleEnabled(false);
                img_Block.gameObject.SetActive(true);
                ApplySoldOutMark(StoreConst.Localized(LocKeyStampSoldOut, FallbackStampSoldOut));
                spine_Light.gameObject.SetActive(false);
                return;
            }
            // Before the sale starts the countdown is hidden but the card stays purchasable. From
            // the start time it shows end minus now, formatted by StoreConst.
            var showTime = now >= _saleStartTime;
            img_Time.SetActive(showTime);
            if (showTime)
            {
                if (_txtTimeLabel != null)
                {
                    // Uses the 限時 fallback when the localization key is missing.
                    _txtTimeLabel.text = StoreConst.Localized("7131", "限時");
                }
                txt_Time.text = StoreConst.FormatSaleRemain(_saleEndTime - now);
            }
        }

        /// <summary>
        /// Turns the press-scale effect on the card and on every reward row on or off together, so
        /// a locked card stops responding visually.
        /// </summary>
        private void SetCardScaleEnabled(bool enabled)
        {
            if (_cardScaleEffect != null)
            {
                _cardScaleEffect.isInteractable = enabled;
            }

            foreach (var itemScaleEffect in _itemScaleEffects)
            {
                itemScaleEffect.isInteractable = enabled;
            }
        }

        /// <summary>btn_Info 本身不接收點擊；改由各道具格觸發資訊與按壓縮放。</summary>
        private void InitializeRewardAreaPress()
        {
            // The info button's own image stops catching raycasts, so presses land on its child
            // graphics and the reward rows instead.
            var root = btn_Info.GetComponent<Image>();
            if (root != null)
            {
                root.raycastTarget = false;
            }

            var info = btn_Info.GetComponent<ButtonScaleEffect>();
            if (info != null)
            {
                info.isInteractable = false;
            }

            foreach (var image in btn_Info.GetComponentsInChildren<Graphic>(true))
            {
                if (image != root)
                {
                    image.raycastTarget = true;
                }
            }

            // The list is cleared first, so calling this again does not add each row's scale
            // effect twice.
            _itemScaleEffects.Clear();
            foreach (Transform child in ItemGroup.transform)
            {
                foreach (var image in child.GetComponentsInChildren<Image>(true))
                {
                    // Only the icon frame and the coin frame of each row are made raycast targets,
                    // so these are the parts of a row that react to presses.
                    if (image.name == UiNameItemIconBG || image.name == UiNameItemCoinFrame)
                    {
                        image.raycastTarget = true;
                    }
                }
                _itemScaleEffects.Add(child.gameObject.GetOrAddComponent<ButtonScaleEffect>());
                var click = child.gameObject.GetOrAddComponent<ClickEventWithSound>();
                click.SceneType = SceneType.Lobby;
                click.SoundName = "select_item";
                click.OnClickCall = OnGetInfo;
            }
        }

        private void Update()
        {
            // Skips work when no countdown is armed or the next minute has not arrived.
            if (_saleEndTime == 0 || Time.unscaledTime < _nextSaleRefreshTime)
            {
                return;
            }
            RefreshSaleTime();
        }
        #endregion
        #region 數據

        // 特惠商品切版：每個商品一張角色底圖（picture = {角色模型號}{背景}，如 shop_111gif_card），
        // 取角色模型號決定 Divider／價格條塗裝。
        private const string AddressDividerFormat = "shop_v09_monthly_divider_{0}";
        private const string AddressPriceFormat = "shop_v09_monthly_price_{0}";
        /// <summary>
        /// Anchored pattern that needs exactly three digits: shop_111gif_card matches, while
        /// shop_12gif_card or a name with a suffix does not and keeps the default sprites.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PictureCharacterRegex =
            new System.Text.RegularExpressions.Regex(@"^shop_(\d{3})gif_card$");

        /// <summary>
        /// Incremented by every ConfigureCell and compared in async callbacks; wrapping past
        /// int.MaxValue would still give a different value from the previous one.
        /// </summary>
        private int _configVersion;
        /// <summary>
        /// Sale window in ServerSchedule.ServerNow units; _saleEndTime of 0 disables the countdown.
        /// </summary>
        private long _saleStartTime;
        private long _saleEndTime;
        private float _nextSaleRefreshTime;
        /// <summary>
        /// Scale effects of the reward rows, filled in InitializeRewardAreaPress and toggled by
        /// SetCardScaleEnabled.
        /// </summary>
        private readonly List<ButtonScaleEffect> _itemScaleEffects = new List<ButtonScaleEffect>();
        private Image img_Divider;
        private Image _imgPriceFrame;
        private Sprite _defaultDivider;
        private Sprite _defaultPriceFrame;

        private const string ColorHexActive = "#FFFFFF";
        private const string ColorHexInactive = "#353535";

        private const string SpineAnimValuePack01 = "value_pack_01";
        private const string SpineAnimValuePack02 = "value_pack_02";

        private const string LocKeyAlreadyPurchased = "83";
        private const string LocKeyAlreadyObtained  = "171";
        private const int RandomAnimMin = 0;
        /// <summary>
        /// Exclusive upper bound for Random.Range, giving the two values 0 and 1.
        /// </summary>
        private const int RandomAnimMax = 2;
        /// <summary>
        /// Scales reward icon sizes; for example 110 × 0.8272727 is 91.
        /// </summary>
        private const float ItemIconScale = 0.8272727f;

        /// <summary>售完章：位於 <c>img_Block</c> 下；文字章與 <c>txt_Cost</c> 同字型。</summary>
        private const string UiPathSoldOutMark = "img_Block/img_CoinFrame";
        private const string LocKeyStampSoldOut = "7111";
        private const string FallbackStampSoldOut = "已售完";
        private const string FallbackStampObtained = "已獲得";

        /// <summary>
        /// Shared with the reward lookup in ConfigureCell and the raycast setup, so renaming the
        /// prefab child needs only this constant changed.
        /// </summary>
        private const string UiNameItemIconBG  = "img_IconBG";
        private const string UiNameItemCoinFrame = "img_Coinframe";

        /// <summary>
        /// Put before reward quantities and non-real-money prices, as in x100.
        /// </summary>
        private const string PricePrefix = "x";
        #endregion
    }
}
