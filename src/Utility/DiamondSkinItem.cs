/*
 * Shows one skin product in the store as a card. ConfigureCell fills in the art, names, price,
 * bundle contents, sold-out state and a timed-sale countdown from a ProductsInfo and the item,
 * store, prize and character tables. Initialize must run first, because it resolves the child
 * views and wires the card and info buttons that ConfigureCell and the click handlers rely on. Art
 * loads asynchronously through LoadInto, and each ConfigureCell bumps _configVersion so callbacks
 * from an earlier configuration are dropped when the cell is reused. Taps go through OnBuy, and
 * Update re-checks the sale window once a minute.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    public class DiamondSkinItem : StoreBaseItem
    {
        public GameObject ItemGroup;
        /// <summary>
        /// Atlas holding the rarity frame sprites used behind each bundle slot icon.
        /// </summary>
        public SpriteAtlas showSpriteAtlas;
        public Image Img_TitleFrame;
        public Image img_Icon;
        public Image img_priceIcon;
        Image img_Block;

        public RectTransform DiamondLayout;
        public Text txt_CharacterName;
        public Text txt_SkinTitle;
        Text txt_SaleFinish;
        StoreOriginalPriceActor txt_OriginalPrice;
        SaleActor img_Sale;
        SaleActor img_SaleLong;
        Text txt_ExchangeDiamond;
        GameObject img_NotHaveCharacter;

        private UnityEngine.UI.Image _notHaveMarkImage;
        /// <summary>
        /// Stamp sprite for the not-owned mark, used unless the localization image suffix is "_en";
        /// it is also passed to StoreSoldOutStamp.StyleFor when the stamp is first created.
        /// </summary>
        [SerializeField] private Sprite _notHaveMarkCN;
        [SerializeField] private Sprite _notHaveMarkEN;

        Image img_Arena;
        Image img_RightPanel;
        Image img_Chibi;
        Image img_Dock;
        Image img_NameBand;
        Image _imgPriceFrame;

        /// <summary>
        /// Texture cache keys. {0} is the character key for frames, panels, bands and price frames.
        /// For portrait, stage and chibi it is the skin ID, with a character-derived key as the
        /// fallback. Featured keys serve the large layout and Small keys serve isSmall.
        /// </summary>
        const string AddressFeaturedCard = "shop_v09_featured_card_{0}";
        const string AddressFeaturedPanel = "shop_v09_featured_panel_{0}";
        const string AddressFeaturedDock = "shop_v09_featured_dock_{0}";
        const string AddressFeaturedPrice = "shop_v09_featured_price_{0}";
        const string AddressFeaturedPortrait = "shop_v09_featured_portrait_{0}";
        const string AddressFeaturedStage = "shop_v09_featured_stage_{0}";
        const string AddressFeaturedChibi = "shop_v09_featured_chibi_{0}";
        const string AddressSmallCard = "shop_v09_small_card_{0}";
        const string AddressSmallStage = "shop_v09_small_stage_{0}";
        const string AddressSmallBand = "shop_v09_small_band_{0}";
        const string AddressSmallPrice = "shop_v09_small_price_{0}";
        const string AddressSmallChibi = "shop_v09_small_chibi_{0}";
        /// <summary>
        /// Prepended to counts, so a quantity formatted as "10" shows as "x10".
        /// </summary>
        const string CountPrefix = "x";
        const float SoldOutBrightness = 0.51f;
        /// <summary>
        /// Multiplied into each tinted CanvasRenderer, which dims colour to 51% and keeps full
        /// alpha.
        /// </summary>
        static readonly Color SoldOutTint = new Color(0.51f, 0.51f, 0.51f, 1f);
        /// <summary>
        /// Reused buffer for ApplySoldOutTint; it is cleared after each pass so it keeps no
        /// graphics between calls.
        /// </summary>
        readonly List<Graphic> _tintGraphics = new List<Graphic>();
        const string UiPathSoldOutMark = "img_Block/img_BlockTouch";
        const string LocKeyOwned = "728";
        const string FallbackOwned = "已擁有";
        const string LocKeySoldOut = "7111";
        const string FallbackSoldOut = "已售完";

        /// <summary>
        /// [已售完] 角標；改用印章時只隱藏 Image（物件須保持啟用）。
        /// </summary>
        Image _soldOutMark;

        /// <summary>
        /// 第二層 [已售完] 印章；UseArtMark=true 時不建立。
        /// </summary>
        StoreSoldOutStamp _soldOutStamp;

        /// <summary>
        /// 每次 ConfigureCell 遞增；異步貼圖回呼比對，丟棄被輪替後的過期結果。
        /// </summary>
        int _configVersion;

        /// <summary>
        /// Timed-sale window copied from StoreTable. A value of 0 in _saleEndTime means no
        /// countdown. Both stay 0 unless START_TIME and END_TIME are both non-zero.
        /// </summary>
        long _saleStartTime;
        long _saleEndTime;
        /// <summary>
        /// Unscaled time at which Update next calls RefreshSaleTime.
        /// </summary>
        float _nextSaleRefreshTime;
        GameObject img_Time;
        Text txt_Time;
        Text _txtTimeLabel;

        public Button btn_Info;
        public Button btn_BlockInfo;
        Button btn_Touch;

        public Action<int> ProductIDCallback;

        /// <summary>
        /// Product last passed to ConfigureCell; the click handlers read it.
        /// </summary>
        ProductsInfo Info;

        public int ID;
        /// <summary>
        /// Set by TryParseSkinTarget on each configuration; IsNotHaveCharacter and the character
        /// purchase prompt use it.
        /// </summary>
        public int characterID;
        /// <summary>
        /// True when the purchase limit is used up; OnBuy and ShowInfo return early on it.
        /// </summary>
        bool isFullPurchaseCount = false;

        public override void Initialize()
        {
            // Children are resolved by name through Utilities.Select with the cached root. Only
            // img_NotHaveCharacter, the time label and the sold-out mark are treated as optional
            // here.
            img_Icon = Utilities.Select(RootTransformCache,transform, "img_PlayerIcon").GetComponent<Image>();
            img_Block = Utilities.Select(RootTransformCache,transform, "img_Block").GetComponent<Image>();
            txt_ExchangeDiamond = Utilities.Select(RootTransformCache,transform, "txt_ExchangeDiamond").GetComponent<Text>();
            img_NotHaveCharacter = Utilities.Select(RootTransformCache,transform, "img_NotHaveCharacter");
            _notHaveMarkImage = img_NotHaveCharacter != null
                ? img_NotHaveCharacter.GetComponent<Image>()
                : null;
            img_Sale = Utilities.Select(RootTransformCache,transform, "img_Sale").GetComponent<SaleActor>();
            img_SaleLong = Utilities.Select(RootTransformCache,transform, "img_SaleLong").GetComponent<SaleActor>();
            txt_SaleFinish = Utilities.Select(RootTransformCache,transform, "txt_SaleFinish").GetComponent<Text>();
            txt_OriginalPrice = Utilities.Select(RootTransformCache,transform, "txt_OriginalPrice").GetComponent<StoreOriginalPriceActor>();
            img_Arena = Utilities.Select(RootTransformCache,transform, "img_Arena").GetComponent<Image>();
            // These four are found by a full descendant search and may be null; LoadInto skips
            // null targets.
            img_RightPanel = FindImage("img_RightPanel");
            img_Chibi = FindImage("img_Chibi");
            img_Dock = FindImage("img_Dock");
            img_NameBand = FindImage("img_NameBand");
            // The price frame is DiamondLayout's own Image, reskinned per character by
            // ApplyLayerSprites.
            _imgPriceFrame = DiamondLayout.GetComponent<Image>();
            img_Time =  Utilities.Select(RootTransformCache,transform, "img_Time");
            txt_Time =  Utilities.Select(RootTransformCache,transform, "img_Time/txt_Time").GetComponent<Text>();
            GameObject timeLabel = Utilities.Select(RootTransformCache, transform, "img_Time/txt_TimeLabel");
            _txtTimeLabel = timeLabel != null ? timeLabel.GetComponent<Text>() : null;
            GameObject soldOutMark = Utilities.Select(RootTransformCache, transform, UiPathSoldOutMark);
            _soldOutMark = soldOutMark != null ? soldOutMark.GetComponent<Image>() : null;
            SceneType = SceneType.Lobby;
            SoundName = "select_item";

            // The background node becomes the card button, and its click runs OnBuy with the
            // "select_item" sound. GetOrAddComponent reuses the existing components if they are
            // already present.
            btn_Touch = Utilities.Select(RootTransformCache,transform, UiNameImgBg).GetOrAddComponent<Button>();
            btn_Touch.transform.GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
            btn_Touch.transform.GetOrAddComponent<ClickEventWithSound>().SoundName = "select_item";
            btn_Touch.transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBuy;
            // Raycasts are turned on so that taps reach the card button.
            btn_Touch.GetComponent<Image>().raycastTarget = true;
            btn_Touch.gameObject.GetOrAddComponent<ButtonScaleEffect>();
            img_Sale.Initialize();
            img_SaleLong.Initialize();
            txt_OriginalPrice.Initialize();

            // The info buttons are optional inspector references. Both open bundle info through
            // OnGetInfo.
            if (btn_Info != null)
            {
                btn_Info.transform.GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
                btn_Info.transform.GetOrAddComponent<ClickEventWithSound>().SoundName = "select_item";
                btn_Info.transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnGetInfo;
            }
            if (btn_BlockInfo != null)
            {
                btn_BlockInfo.transform.GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
                btn_BlockInfo.transform.GetOrAddComponent<ClickEventWithSound>().SoundName = "select_item";
                btn_BlockInfo.transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnGetInfo;
            }
        }

        /// <summary>
        /// isSmall selects the Small address set and a smaller set of layers. A non-empty ItemName
        /// configures the card from the item's TARGET_ID, and a non-zero PrizeID configures a
        /// bundle from PrizeTable. When both apply, the prize branch runs second and its sprites,
        /// characterID and texts replace the earlier ones. A failed parse or lookup blocks the cell
        /// and returns before pricing and sold-out state are set.
        /// </summary>
        public void ConfigureCell(ProductsInfo info, bool isSmall = false)
        {
            Info = info;
            // 先遞增版號，讓先前送出的貼圖回呼失效
            int version = unchecked(_configVersion + 1);
            _configVersion = version;
            img_Sale.Reset();
            img_SaleLong.Reset();
            ID = info.StoreID;
            // The countdown is hidden and the sale window cleared so a previous product's timer
            // does not carry over; RefreshSaleTime at the end shows it again if needed.
            img_Time.SetActive(false);
            _saleStartTime = 0;
            _saleEndTime = 0;

            if (info.ItemName != "")
            {
                ItemClass itemClass = ItemTable.Inst.FindDataByName(info.ItemName);
                if (!TryParseSkinTarget(itemClass?.TARGET_ID, info.StoreID, out int skinId, out characterID))
                {
                    BlockInvalidCell();
                    return;
                }
                // The character key is "0" followed by two digits that GetDigitFromEnd picks from
                // the skin ID. It addresses the frame art and seeds the fallback key in
                // ApplyLayerSprites.
                string charKey = string.Format("0{0}{1}", skinId.GetDigitFromEnd(4), skinId.GetDigitFromEnd(3));
                ApplyLayerSprites(skinId, charKey, isSmall, version);

                // Single-item products have no bundle dock.
                if (img_Dock != null)
                    img_Dock.gameObject.SetActive(false);

                txt_CharacterName.text = GetCharacterNameText(characterID);
                txt_SkinTitle.text = LocalizationMGR.Inst.GetLocalizedString(itemClass.MESSAGE_ID ?? "");

                // Item-only products hide every bundle slot.
                if (ItemGroup != null)
                {
                    for (int i = 0; i < ItemGroup.transform.childCount; ++i)
                    {
                        ItemGroup.transform.GetChild(i).gameObject.SetActive(false);
                    }
                }

                // A missing store row only logs, so the cell stays usable without a countdown.
                StoreClass storeData = StoreTable.Inst.FindDataByID(info.StoreID);
                if (storeData == null)
                {
                    Debug.LogError($"[Store] 皮膚商品查無 StoreTable 資料，略過限時倒數 StoreID:{info.StoreID}");
                }
                else if (storeData.START_TIME.GetValueOrDefault() != 0 && storeData.END_TIME.GetValueOrDefault() != 0)
                {
                    _saleStartTime = storeData.START_TIME.GetValueOrDefault();
                    _saleEndTime = storeData.END_TIME.GetValueOrDefault();
                }
            }

            if (info.PrizeID != 0)
            {
                PrizeInfo prizeData = PrizeTable.Inst.FindDataByID(info.PrizeID);
                if (prizeData == null)
                {
                    Debug.LogError($"[Store] 皮膚商品查無 PrizeTable 資料 StoreID:{info.StoreID} PrizeID:{info.PrizeID}");
                    BlockInvalidCell();
                    return;
                }

                // If ItemName does not resolve, the first prize entry whose ITEM_NAME contains
                // "Skin_" supplies the skin. The match is case-sensitive.
                ItemClass item = ItemTable.Inst.FindDataByName(info.ItemName);
                if (item == null)
                {
                    PrizeSetting setting = prizeData.PRIZE_SETTING.FirstOrDefault(p => p.ITEM_NAME.Contains("Skin_"));
                    if (setting != null)
                    {
                        item = ItemTable.Inst.FindDataByName(setting.ITEM_NAME);
                    }
                }

                // Slot i shows prize entry i, and slots past PRIZE_SETTING.Count are hidden. For
                // example, 3 entries with 5 slots leaves slots 3 and 4 off. Entries beyond the
                // slot count are not shown.
                if (ItemGroup != null)
                {
                    for (int i = 0; i < ItemGroup.transform.childCount; ++i)
                    {
                        Transform itemObject = ItemGroup.transform.GetChild(i);
                        if (i >= prizeData.PRIZE_SETTING.Count)
                        {
                            ItemGroup.transform.GetChild(i).gameObject.SetActive(false);
                            continue;
                        }

                        Image itemImg = itemObject.transform.Find("img_IconBG")?.GetComponent<Image>();
                        Image item_IconImg = itemObject.transform.Find("img_IconBG/img_Icon")?.GetComponent<Image>();
                        Text itemCnt = itemObject.transform.Find("img_Coinframe/txt_Time")?.GetComponent<Text>();
                        ItemGroup.transform.GetChild(i).gameObject.SetActive(true);

                        // For an unknown item name the slot keeps its previous icon and frame, but
                        // the count below is still written.
                        ItemClass itemSetting = ItemTable.Inst.FindDataByName(prizeData.PRIZE_SETTING[i].ITEM_NAME);
                        if (itemSetting != null)
                        {
                            item_IconImg.sprite = ResourceService.Inst.GetItem(itemSetting.PRIZE_TYPE, itemSetting.TARGET_ID);

                            string check = itemSetting.ITEM_NAME;
                            string tempString = "";
                            // 使用正則表達式匹配數字
                            Match match = Regex.Match(check, @"技能(\d+)");
                            // 檢查是否找到匹配項
                            if (match.Success)
                            {
                                // 獲取數字部分
                                tempString = match.Groups[1].Value;
                            }
                            if (tempString != "")
                            {
                                check = SkillTable.Inst.FindDataByID(int.Parse(tempString)).RARITY;
                            }
                            // The order matters because Contains matches substrings: "SSR" also
                            // contains "SR" and "R", and "SR" contains "R". The longest grade is
                            // therefore tested first, and anything without an uppercase R gets the
                            // N frame.
                            if (check.Contains("SSR"))
                            {
                                itemImg.sprite = showSpriteAtlas.GetSprite("system_item_box_ssr");
                            }
                            else if (check.Contains("SR"))
                            {
                                itemImg.sprite = showSpriteAtlas.GetSprite("system_item_box_sr");
                            }
                            else if (check.Contains("R"))
                            {
                                itemImg.sprite = showSpriteAtlas.GetSprite("system_item_box_r");
                            }
                            else
                            {
                                itemImg.sprite = showSpriteAtlas.GetSprite("system_item_box_n");
                            }
                        }

                        itemCnt.text = CountPrefix + CurrencyConverter.Inst.FormatAbbreviation(prizeData.PRIZE_SETTING[i].QUANTITY);
                    }
                }

                // The bundle's skin comes from the ItemName item or the Skin_ prize entry; without
                // one the cell is blocked.
                if (!TryParseSkinTarget(item?.TARGET_ID, info.StoreID, out int skinId, out characterID))
                {
                    BlockInvalidCell();
                    return;
                }
                string charKey = string.Format("0{0}{1}", skinId.GetDigitFromEnd(4), skinId.GetDigitFromEnd(3));
                ApplyLayerSprites(skinId, charKey, isSmall, version);

                // The dock is shown only when the bundle has at least one entry.
                if (img_Dock != null)
                    img_Dock.gameObject.SetActive(prizeData.PRIZE_SETTING.Count > 0);

                txt_CharacterName.text = GetCharacterNameText(characterID);
                txt_SkinTitle.text = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", prizeData.NAME_ID));
            }

            // A positive PriceOffIcon selects the long sale badge. The badge's parent layout is
            // rebuilt at once so its size is correct in this frame.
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
            txt_OriginalPrice.gameObject.SetActive(false);   // v09 不顯示原價

            // A PurchaseCount of 0 means no limit. Otherwise the product is sold out once the made
            // count reaches the limit, for example limit 1 with 1 made. The price group is swapped
            // for the block overlay and the card is dimmed. ApplySoldOutTint(false) in the other
            // branch undoes an earlier dim when the cell is reused.
            if (info.PurchaseCount != 0 && info.PurchaseCount <= info.PurchaseMadeCount)
            {
                Permitted = false;
                isFullPurchaseCount = true;
                txt_SaleFinish.text = LocalizationMGR.Inst.GetLocalizedString(LocKeySoldOut);
                DiamondLayout.gameObject.SetActive(false);
                img_Block.gameObject.SetActive(true);
                // 購買次數用完的皮膚顯示 [已擁有]，並把圖層變暗。
                ApplySoldOutMark(Lobby.StoreConst.Localized(LocKeyOwned, FallbackOwned));
                ApplySoldOutTint(true);
            }
            else
            {
                Permitted = true;
                isFullPurchaseCount = false;
                DiamondLayout.gameObject.SetActive(true);
                img_Block.gameObject.SetActive(false);
                ApplySoldOutTint(false);
            }
            SetPriceUnit(info);
            txt_ExchangeDiamond.text = CountPrefix + CurrencyConverter.Inst.FormatConversion(info.ItemPrice, 0);

            // 未收集提示（依 Info.StoreState 顯示）
            SetStoreState(info);

            // RefreshSaleTime runs after the sold-out decision, so an expired sale blocks even a
            // purchasable cell. It also schedules the next check in Update.
            RefreshSaleTime();
            if (btn_Touch != null && btn_Touch.GetComponent<ButtonScaleEffect>() != null)
            {
                btn_Touch.GetComponent<ButtonScaleEffect>().isInteractable = Permitted;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(DiamondLayout);
        }

        /// <summary>
        /// Only bundles, meaning a non-zero PrizeID, open the prop info view; single items ignore
        /// the info tap.
        /// </summary>
        public void OnGetInfo()
        {
            if (Info.PrizeID != 0)
            {
                StoreEvent.Trigger(StoreType.OpenPropInfo, null, null, null, 0, 0, 0, 0, 0, null, null, null, null, null, null, null, null, Info, 0, false, false, false, SpecialBoxMode.View, 0, null);
            }
        }

        /// <summary>
        /// Blocked or sold-out cells ignore taps. When the product requires a character the player
        /// does not hold, the character purchase prompt is shown instead of the skin view.
        /// </summary>
        public void OnBuy()
        {
            if (!Permitted || isFullPurchaseCount)
            {
                return;
            }

            if (IsNotHaveCharacter(Info))
            {
                NotHaveCharacterBuyCharacter().Forget();
                return;
            }
            OpenSkinInfo();
        }

        /// <summary>
        /// Uses the same routing as OpenSkinInfo, but it checks only the purchase-limit flag and
        /// not Permitted.
        /// </summary>
        public override void ShowInfo()
        {
            if (isFullPurchaseCount)
            {
                return;
            }

            string code = "";
            // The iOS product code is picked by environment; any other environment sends an empty
            // code.
            switch (StaticData.Inst.Environment)
            {
                case Environment.Production:
                    code = Info.IosProductPrd;
                    break;

                case Environment.Develop:
                    code = Info.IosProductDev;
                    break;

                case Environment.QA:
                    code = Info.IosProductQa;
                    break;

                default:
                    break;
            }

            // A product with a PrizeTable row goes to StoreSelectProduct with a set count of 1 and
            // both product codes; any other product opens the skin view.
            if (PrizeTable.Inst.FindDataByID(Info.PrizeID) != null)
            {
                int setNum = 1;
                StoreEvent.Trigger(StoreType.StoreSelectProduct, null, Info.AndroidProductCode, code, Info.StoreID, 0, 0, 0, Info.ResetTime, null, null, null, null, null, null, null, null, Info, setNum, false, false, true, SpecialBoxMode.View, 0, null);
                return;
            }

            StoreEvent.Trigger(StoreType.OpenSkin, null, null, null, 0, 0, 0, 0, 0, null, null, null, null, null, null, null, null, Info, 0, false, false, false, SpecialBoxMode.View, 0, null);
        }

        /// <summary>
        /// 解析皮膚商品的 ItemTable.TARGET_ID（格式「皮膚ID-角色ID」，例 4012001-40120）。
        /// </summary>
        static bool TryParseSkinTarget(string targetId, int storeId, out int rawId, out int characterId)
        {
            rawId = 0;
            characterId = 0;
            if (string.IsNullOrEmpty(targetId))
            {
                Debug.LogError($"[Store] 皮膚商品缺 ItemTable / TARGET_ID StoreID:{storeId}");
                return false;
            }
            string[] parts = targetId.Split('-');
            if (parts.Length < 2 || !int.TryParse(parts[0], out rawId) || !int.TryParse(parts[1], out characterId))
            {
                Debug.LogError($"[Store] 皮膚商品 TARGET_ID 格式非「皮膚ID-角色ID」StoreID:{storeId} TARGET_ID:{targetId}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 依尺寸套用各圖層貼圖：卡底／價格框／名稱條等以角色 key 載入，
        /// 立繪等以皮膚 ID 載入、miss 時改用角色 key 重試。
        /// 非同步回呼以版號比對，丟棄過期結果。
        /// </summary>
        void ApplyLayerSprites(int rawId, string characterKey, bool isSmall, int version)
        {
            // forceChar wraps the character key, so key "012" gives the fallback "101201". It is
            // tried only for the skin-specific layers when the skin-ID address has no sprite. The
            // small layout loads five layers and the featured layout loads seven.
            string forceSkin = rawId.ToString();
            string forceChar = "1" + characterKey + "01";
            if (isSmall)
            {
                LoadInto(btn_Touch.GetComponent<Image>(), AddressSmallCard, characterKey, null, version);
                LoadInto(img_Arena, AddressSmallStage, characterKey, null, version);
                LoadInto(img_NameBand, AddressSmallBand, characterKey, null, version);
                LoadInto(_imgPriceFrame, AddressSmallPrice, characterKey, null, version);
                LoadInto(img_Icon, AddressSmallChibi, forceSkin, forceChar, version);
                return;
            }
            LoadInto(btn_Touch.GetComponent<Image>(), AddressFeaturedCard, characterKey, null, version);
            LoadInto(img_RightPanel, AddressFeaturedPanel, characterKey, null, version);
            LoadInto(img_Dock, AddressFeaturedDock, characterKey, null, version);
            LoadInto(_imgPriceFrame, AddressFeaturedPrice, characterKey, null, version);
            LoadInto(img_Icon, AddressFeaturedPortrait, forceSkin, forceChar, version);
            LoadInto(img_Arena, AddressFeaturedStage, forceSkin, forceChar, version);
            LoadInto(img_Chibi, AddressFeaturedChibi, forceSkin, forceChar, version);
        }

        /// <summary>
        /// [已售完] 變暗：把 btn_Touch 底下的圖層以 CanvasRenderer.SetColor 一併壓暗。
        /// img_Block 底下的圖層排除在外。
        /// </summary>
        void ApplySoldOutTint(bool soldOut)
        {
            // GetComponentsInChildren with true includes inactive children and fills the shared
            // buffer. SetColor changes only the CanvasRenderer colour, not Graphic.color, so white
            // restores the normal look. Skipping the img_Block subtree keeps the overlay and its
            // label at full brightness.
            if (btn_Touch == null) return;
            Color unlit = soldOut ? SoldOutTint : Color.white;
            btn_Touch.GetComponentsInChildren(true, _tintGraphics);
            foreach (Graphic graphic in _tintGraphics)
            {
                if (img_Block != null && graphic.transform.IsChildOf(img_Block.transform)) continue;
                graphic.canvasRenderer.SetColor(unlit);
            }
            _tintGraphics.Clear();
        }

        /// <summary>
        /// [已售完] 角標：UseArtMark=true 時顯示角標圖並隱藏印章；
        /// 否則隱藏角標圖，改以印章顯示文字，位置對齊未收集圖示（沒有時對齊角標）。
        /// </summary>
        void ApplySoldOutMark(string label)
        {
            // Without the mark node nothing is shown, not even the stamp.
            if (_soldOutMark == null) return;
            bool useArt = StoreSoldOutStamp.UseArtMark;
            _soldOutMark.enabled = useArt;
            if (useArt)
            {
                _soldOutStamp?.Hide();
                return;
            }
            // The stamp is created once under img_Block with the sold-out text's font and then
            // reused. Later calls only relabel and reposition it.
            if (_soldOutStamp == null)
            {
                _soldOutStamp = new StoreSoldOutStamp(img_Block.transform, txt_SaleFinish.font, StoreSoldOutStamp.StyleFor(_notHaveMarkCN));
            }
            // The stamp aligns to the not-owned mark when one exists, and otherwise to the corner
            // mark.
            RectTransform anchor = img_NotHaveCharacter != null
                ? (RectTransform)img_NotHaveCharacter.transform
                : (RectTransform)_soldOutMark.transform;
            _soldOutStamp.Show(label, anchor);
        }

        /// <summary>
        /// The version check runs inside the callback, so a stale callback neither sets a sprite
        /// nor retries. A missing sprite is retried once with fallbackKey, which is passed as null
        /// so the chain stops after two loads. The retry is skipped when fallbackKey equals key.
        /// The final argument is true exactly when no fallback remains for the attempt.
        /// </summary>
        void LoadInto(Image target, string format, string key, string fallbackKey, int version)
        {
            if (target == null) return;
            TextureCacheData.Inst.LoadData(string.Format(format, key), (Sprite sprite) =>
            {
                if (version != _configVersion) return;
                if (sprite == null)
                {
                    if (fallbackKey != null && fallbackKey != key)
                    {
                        LoadInto(target, format, fallbackKey, null, version);
                    }
                    return;
                }
                target.sprite = sprite;
            }, fallbackKey == null);
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, including inactive nodes. It
        /// returns null when no node has the name or the node lacks an Image.
        /// </summary>
        Image FindImage(string nodeName)
        {
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            foreach (Transform transform in transforms)
            {
                if (transform.name == nodeName)
                {
                    return transform.GetComponent<Image>();
                }
            }
            return null;
        }

        /// <summary>
        /// A missing character logs and yields an empty name instead of failing the cell.
        /// </summary>
        static string GetCharacterNameText(int characterId)
        {
            CharacterClass characterData = CharacterTable.Inst.FindDataByID(characterId);
            if (characterData == null)
            {
                Debug.LogError($"[Store] 皮膚商品查無角色 CharacterID:{characterId}");
                return "";
            }
            return LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", characterData.CHARACTERS_NAME_ID));
        }

        /// <summary>
        /// The character and store IDs are captured before the await. A null result or a destroyed
        /// component (Unity's == null) ends the flow. If the cell was reconfigured to another store
        /// ID or character while the dialog was open, the answer is discarded.
        /// </summary>
        async UniTaskVoid NotHaveCharacterBuyCharacter()
        {
            string text = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", 393));
            int targetCharacterID = characterID;
            int targetStoreID = Info != null ? Info.StoreID : 0;

            LobbyServiceLocator locator = LobbyServiceLocator.Inst;
            CanvasStore store = locator.GetService<CanvasStore>();
            MessageBox.BoxResult? result = await store.ShowConfirmBoxAsync(text, true, false, false);
            if (!result.HasValue || this == null)
            {
                return;
            }

            MessageBox.BoxResult boxResult = result.Value;
            if (Info == null || Info.StoreID != targetStoreID || characterID != targetCharacterID)
            {
                return;
            }

            // On Confirm, the store entry that sells this character is bought with quantity 1. The
            // provider is "apple" when AppleAuthManager reports the platform supported, and
            // "google" otherwise.
            if (boxResult == MessageBox.BoxResult.Confirm)
            {
                StoreClass storeClass = StoreTable.Inst.FindCharacter(targetCharacterID);
                if (storeClass != null)
                {
                    string providerType = AppleAuth.AppleAuthManager.IsCurrentPlatformSupported ? "apple" : "google";
                    int storeID = storeClass.STORE_ID;
                    // When Intercept returns true, the direct send below is skipped and the same
                    // request is handed to it as a callback.
                    if (GuestBindReminder.Intercept(storeID, () =>
                        ClientSend.Inst.StorePurchaseSelect(storeID, 1, providerType, "StoreSkinBuyCharacter")))
                    {
                        return;
                    }

                    ClientSend.Inst.StorePurchaseSelect(storeID, 1, providerType, "StoreSkinBuyCharacter");
                }
            }
        }

        void OpenSkinInfo()
        {
            string code = "";
            switch (StaticData.Inst.Environment)
            {
                case Environment.Production:
                    code = Info.IosProductPrd;
                    break;

                case Environment.Develop:
                    code = Info.IosProductDev;
                    break;

                case Environment.QA:
                    code = Info.IosProductQa;
                    break;

                default:
                    break;
            }

            if (PrizeTable.Inst.FindDataByID(Info.PrizeID) != null)
            {
                int setNum = 1;
                StoreEvent.Trigger(StoreType.StoreSelectProduct, null, Info.AndroidProductCode, code, Info.StoreID, 0, 0, 0, Info.ResetTime, null, null, null, null, null, null, null, null, Info, setNum, false, false, true, SpecialBoxMode.View, 0, null);
                return;
            }

            StoreEvent.Trigger(StoreType.OpenSkin, null, null, null, 0, 0, 0, 0, 0, null, null, null, null, null, null, null, null, Info, 0, false, false, false, SpecialBoxMode.View, 0, null);
        }

        void RefreshSaleTime()
        {
            // The next check is always scheduled 60 unscaled seconds ahead, even when there is no
            // sale.
            _nextSaleRefreshTime = Time.unscaledTime + 60f;
            if (_saleEndTime == 0)
            {
                return;
            }

            long now = ServerSchedule.Inst.ServerNow;

            // Once the end time has passed, clearing _saleEndTime stops further checks from
            // Update, and the cell is blocked.
            if (now > _saleEndTime)
            {
                _saleEndTime = 0;
                img_Time.SetActive(false);
                BlockInvalidCell();
                return;
            }

            // Before the start time the timer stays hidden. After it, the remaining time shows as
            // end minus now, formatted by FormatSaleRemain.
            bool isTime = now >= _saleStartTime;
            img_Time.SetActive(isTime);
            if (isTime)
            {
                if (_txtTimeLabel != null)
                {
                    _txtTimeLabel.text = Lobby.StoreConst.Localized("7131", "限時");
                }
                txt_Time.text = Lobby.StoreConst.FormatSaleRemain(_saleEndTime - now);
            }
        }

        /// <summary>
        /// Disables buying and the press scale effect and shows the overlay with the sold-out
        /// label. It does not hide DiamondLayout or dim the card.
        /// </summary>
        void BlockInvalidCell()
        {
            Permitted = false;
            img_Block.gameObject.SetActive(true);
            ApplySoldOutMark(Lobby.StoreConst.Localized(LocKeySoldOut, FallbackSoldOut));
            if (btn_Touch != null && btn_Touch.GetComponent<ButtonScaleEffect>() != null)
            {
                btn_Touch.GetComponent<ButtonScaleEffect>().isInteractable = false;
            }
        }

        /// <summary>
        /// Real money and unknown units leave img_priceIcon as it is.
        /// </summary>
        void SetPriceUnit(ProductsInfo info)
        {
            switch (info.PriceUnit)
            {
                case "真錢":
                    break;

                case "鑽石":
                    img_priceIcon.sprite = ResourceService.Inst.GetItem("system_item_paid_diamond");
                    break;

                case "金幣":
                    img_priceIcon.sprite = ResourceService.Inst.GetItem("system_item_coin1");
                    break;

                case "時裝卷":
                    img_priceIcon.sprite = ResourceService.Inst.GetItem("system_item_skin_1");
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// An unassigned sprite for the chosen language leaves the current one in place.
        /// </summary>
        void ApplyLocalizedNotHaveMark()
        {
            if (_notHaveMarkImage == null)
            {
                return;
            }

            // 依語系圖片後綴選擇中／英印章圖
            var picked = LocalizationMGR.Inst.CurrentImageSuffix == "_en"
                ? _notHaveMarkEN
                : _notHaveMarkCN;
            if (picked != null)
            {
                _notHaveMarkImage.sprite = picked;
            }
        }

        void SetStoreState(ProductsInfo info)
        {
            // The mark is hidden first on every call, so only the NotHaveCharacter case can show
            // it again.
            img_NotHaveCharacter.gameObject.SetActive(false);
            switch (info.StoreState)
            {
                case "ItemIsHave":
                    break;

                case "NotHaveCharacter":
                    // 已售完者不顯示未收集提示
                    if ((info.PurchaseCount == 0 || info.PurchaseCount > info.PurchaseMadeCount) && IsNotHaveCharacter(info))
                    {
                        img_NotHaveCharacter.gameObject.SetActive(true);
                        ApplyLocalizedNotHaveMark();
                    }
                    break;

                case "SpecNotItem":
                    break;

                default:
                    break;
            }
        }

        bool IsNotHaveCharacter(ProductsInfo info)
        {
            // Only products flagged NotHaveCharacter can count as missing. The check uses the
            // characterID from the last configuration, not one taken from info.
            if (info == null || info.StoreState != "NotHaveCharacter")
            {
                return false;
            }

            List<CharacterDataInfo> characters = CacheData.Inst.CharacterListInfo?.Characters;
            // A character list that is not cached yet counts as not owned.
            if (characters == null)
            {
                return true;
            }

            for (int i = 0; i < characters.Count; i++)
            {
                if (characters[i].CharacterID == characterID)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns early on most frames. It calls RefreshSaleTime only once per scheduled minute,
        /// and only while a sale end time is set.
        /// </summary>
        void Update()
        {
            if (_saleEndTime == 0 || Time.unscaledTime < _nextSaleRefreshTime)
            {
                return;
            }
            RefreshSaleTime();
        }
    }
}
