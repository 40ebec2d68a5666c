/*
 * Shows a store skin product in a popup before purchase. Initialize looks up the child UI nodes
 * and the Character component, wires the confirm button, then calls Reset. SetData fills the title
 * and tip from the PrizeTable or ItemTable row, sets up the price button, and starts asynchronous
 * loads for the detail background, the corner Q image (with a Spine fallback) and the full-body
 * portrait. Each load callback compares a captured token with _loadToken, so results from an older
 * SetData or from after a Reset are dropped. ShowCanvas localizes the labels and scales the popup
 * in through CharacterScale modules, HideCanvas scales it out, and the confirm button hides the
 * popup and invokes OpenMessageBox.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Lobby;
using Spine.Unity;
using System.Collections.Generic;
using static Lobby.StoreConst;
using DG.Tweening;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class SkinMessageBox : MonoBehaviour
    {
        public Action CloseCallback;
        /// <summary>
        /// OnConfirm hides the popup and then invokes this callback, which is the only action the
        /// confirm button triggers.
        /// </summary>
        public Action OpenMessageBox;
        public SpriteAtlas showSpriteAtlas;
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        private Text txt_TitleContent;
        private Text txt_TipContent;
        private Text txt_Tip;
        private GameObject obj_ConfirmBuy;
        private GameObject Img_ScrollArrow;
        private RectTransform SkinContent;
        private Image img_ConfirmBuy;
        private RectTransform img_Confirm;
        private RectTransform _scrollView;
        private Text txt_Confirm;
        private Image img_Icon;
        private Image img_Character_Details;
        private Image img_Character;
        private Character character;
        private int _count = 1;
        private SkeletonGraphic spine_Q; //右下角的內容介紹動畫
        private Image _imgSkinArena;
        private GameObject _objContentLabels;
        private Text _txtSkinDetail;
        private Text _txtContents;
        private Text _txtBuyLabel;
        private Text[] _txtContentLabels;
        private ProductsInfo Info;
        /// <summary>
        /// Incremented by Reset and by each SetData; load callbacks hold the value from their own
        /// SetData and do nothing once it has moved on.
        /// </summary>
        private int _loadToken;

        private const string UiNameTxtConfirm = "txt_Confirm";
        private const string UiNameTxtTitleContent = "txt_TitleContent";
        private const string UiNameTxtTipContent = "txt_TipContent";
        private const string UiNameTxtTip = "txt_Tip";
        private const string UiNameImgScrollArrow = "Img_ScrollArrow";
        private const string UiNameSkinContent = "SkinContent";
        private const string UiNameObjConfirmBuy = "obj_ConfirmBuy";
        private const string UiNameScrollView = "Scroll View";
        private const string UiNameImgConfirmBuy = "img_ConfirmBuy";
        private const string UiNameImgConfirm = "img_Confirm";
        private const string UiNameImgCharacterDetails = "img_Character_Details";
        private const string UiNameImgCharacter = "img_Character";
        private const string UiNameSpineQ = "spine_Q";
        private const string UiNameBtnConfirm = "btn_Confirm";
        private const string UiNameImgShopSkinArena = "img_shop_skin_arena";
        private const string UiNameObjContentLabels = "obj_ContentLabels";
        private const string UiNameTxtSkinDetail = "txt_SkinDetail";
        private const string UiNameTxtContents = "txt_countent";
        private const string UiNameTxtBuyLabel = "txt_BuyLabel";
        private const string UiNameTxtContentLabelFormat = "txt_ContentLabel{0}";
        private const string AddressPopupBg = "shop_v09_popup_bg_{0}";
        private const string AddressPopupBody = "shop_v09_popup_body_{0}";
        private const string AddressPopupQ = "shop_v09_popup_q_{0}";
        /// <summary>
        /// Together with CharacterKeyFormat, this turns a skin id into a three-digit key: skin
        /// 12005 gives 5, formatted as "005".
        /// </summary>
        private const int CharacterKeyModulo = 1000;
        private const string CharacterKeyFormat = "D3";
        private const string ItemNamePrefixSkin = "Skin_";
        private const string SpineAnimGameIdle = "game_idle";
        private const string ResourceIconPaidDiamond = "system_item_paid_diamond";
        private const string LocKeyTip = "172"; // 「角色立繪僅為示意圖」提示
        private const float CharacterFlipX = 0.85f;

        protected void InitializeUI()
        {
            character = transform.GetComponent<Character>();
            // Must run before ShowCanvas or HideCanvas, which search this Character for
            // CharacterScale modules.
            character.Initialization();
            txt_Confirm = Utilities.Select(RootTransformCache, transform, UiNameTxtConfirm).GetComponent<Text>();
            txt_TitleContent = Utilities.Select(RootTransformCache, transform, UiNameTxtTitleContent).GetComponent<Text>();
            txt_TipContent = Utilities.Select(RootTransformCache, transform, UiNameTxtTipContent).GetComponent<Text>();
            txt_Tip = Utilities.Select(RootTransformCache, transform, UiNameTxtTip).GetComponent<Text>();
            Img_ScrollArrow = Utilities.Select(RootTransformCache, transform, UiNameImgScrollArrow);
            SkinContent = Utilities.Select(RootTransformCache, transform, UiNameSkinContent).GetComponent<RectTransform>();
            obj_ConfirmBuy = Utilities.Select(RootTransformCache, transform, UiNameObjConfirmBuy);
            _scrollView = Utilities.Select(RootTransformCache, transform, UiNameScrollView).GetComponent<RectTransform>();
            img_ConfirmBuy = Utilities.Select(RootTransformCache, transform, UiNameImgConfirmBuy).GetComponent<Image>();
            img_Confirm = Utilities.Select(RootTransformCache, transform, UiNameImgConfirm).GetComponent<RectTransform>();
            img_Character_Details = Utilities.Select(RootTransformCache, transform, UiNameImgCharacterDetails).GetComponent<Image>();
            img_Character = Utilities.Select(RootTransformCache, transform, UiNameImgCharacter).GetComponent<Image>();
            spine_Q = Utilities.Select(RootTransformCache, transform, UiNameSpineQ).GetComponent<SkeletonGraphic>();
            _imgSkinArena = Utilities.Select(RootTransformCache, transform, UiNameImgShopSkinArena).GetComponent<Image>();
            _objContentLabels = Utilities.Select(RootTransformCache, transform, UiNameObjContentLabels);
            // These labels are optional; FindText yields null for a missing node, and
            // ApplyLocalizedLabels checks each one before use.
            _txtSkinDetail = FindText(UiNameTxtSkinDetail);
            _txtContents = FindText(UiNameTxtContents);
            _txtBuyLabel = FindText(UiNameTxtBuyLabel);
            // One slot per key in LocKeySkinContentLabels, found as txt_ContentLabel1,
            // txt_ContentLabel2 and so on; ApplyLocalizedLabels reads the key and fallback arrays
            // with the same index.
            _txtContentLabels = new Text[StoreConst.LocKeySkinContentLabels.Length];
            for (var i = 0; i < _txtContentLabels.Length; i++)
            {
                _txtContentLabels[i] = FindText(string.Format(UiNameTxtContentLabelFormat, i + 1));
            }
        }

        protected void InitializeUIClickEvent()
        {
            Utilities.Select(RootTransformCache, transform, UiNameBtnConfirm).AddComponent<ClickEventWithSound>().OnClickCall = OnConfirm;
            // Reset runs last because it needs txt_Tip and character, which InitializeUI has just
            // set.
            Reset();
        }

        public void Initialize()
        {
            InitializeUI();
            InitializeUIClickEvent();
        }

        public void Reset()
        {
            Info = null;
            _loadToken++; // 使在途非同步載入作廢
            _count = 1;
            txt_Tip.gameObject.SetActive(false);
            // Reset also plays the scale-out, so the popup does not stay on screen with stale
            // data.
            HideCanvas();
        }

        public void SetData(ProductsInfo info, SkeletonDataAsset dataAssetFullbody, SkeletonDataAsset dataAssetQ,
            bool isShowTip = false)
        {
            Info = info;
            // Taking the new token first invalidates loads still pending from any earlier SetData.
            var token = ++_loadToken;
            var parts = Info.ItemName.Split('_');
            // The second underscore-separated part becomes skillID, so "Skin_1005" gives "1005"; a
            // name with no underscore gives "", and SetData logs an error and carries on.
            var skillID = parts.Length > 1 ? parts[1] : "";
            if (parts.Length <= 1)
            {
                Debug.LogError("[SkinMessageBox] ItemName 格式異常: " + Info.ItemName);
            }
            _count = 1;
            var itemClass = Singleton<ItemTable>.Inst.FindDataByName(info.ItemName);
            if (info.PrizeID != 0)
            {
                var prize = Singleton<PrizeTable>.Inst.FindDataByID(info.PrizeID);
                if (prize == null)
                {
                    Debug.LogError($"[Store] 皮膚彈窗查無 PrizeTable 資料 StoreID:{info.StoreID} PrizeID:{info.PrizeID}");
                }
                else
                {
                    if (img_Icon != null && prize.ICON_ID != "")
                    {
                        img_Icon.sprite = Singleton<ResourceService>.Inst.GetItem(prize.ICON_ID ?? "");
                    }
                    // 物品表查無此商品時，改以獎勵內容物中的 Skin_ 項目取得皮膚資料
                    if (itemClass == null)
                    {
                        // The first PRIZE_SETTING entry whose ITEM_NAME contains "Skin_" supplies
                        // the skin row when the product's own name has none.
                        var skin = prize.PRIZE_SETTING.FirstOrDefault(p => p.ITEM_NAME.Contains("Skin_"));
                        if (skin != null) itemClass = Singleton<ItemTable>.Inst.FindDataByName(skin.ITEM_NAME);
                    }
                    // Title and tip come from the prize's ids; a null lookup result becomes empty
                    // text.
                    txt_TitleContent.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{prize.NAME_ID}") ?? "";
                    txt_TipContent.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{prize.TIP}") ?? "";
                }
            }
            else if (info.PrizeID == 0 && info.ItemName != "" && Singleton<ItemTable>.Inst.FindDataByName(info.ItemName) != null)
            {
                var item = Singleton<ItemTable>.Inst.FindDataByName(info.ItemName);
                txt_TitleContent.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(item.MESSAGE_ID ?? "") ?? "";
                txt_TipContent.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{item.TIP_ID}") ?? "";
            }

            SetPriceUnit(info);

            // Prize products show the scrolling contents list, and plain items show the fixed
            // content labels instead.
            var hasPrizeContent = info.PrizeID != 0;
            _objContentLabels.SetActive(!hasPrizeContent);
            _scrollView.gameObject.SetActive(hasPrizeContent);

            // Starts as skillID and is replaced by the character part of TARGET_ID when that part
            // parses to a nonzero value.
            var character = skillID;
            // 無立繪資料時 Character_Details 須清空且不顯示
            img_Character_Details.enabled = false;
            // A clear colour hides the Q image until a loaded sprite turns it white.
            _imgSkinArena.color = Color.clear;
            spine_Q.gameObject.SetActive(false);
            if (itemClass != null)
            {
                // TARGET_ID 格式為 "角色id-皮膚id"：角色 id 非 0 時改用其載入立繪與 question 圖
                var targetParts = itemClass.TARGET_ID.Split('-');
                var targetCharacter = 0;
                var targetSkin = 0;
                // A malformed TARGET_ID is only logged: targetSkin then ends at 0, giving key
                // "000", and targetCharacter is nonzero only if its own part parsed.
                if (targetParts.Length < 2 ||
                    !int.TryParse(targetParts[0], out targetCharacter) ||
                    !int.TryParse(targetParts[1], out targetSkin))
                {
                    Debug.LogError("[SkinMessageBox] TARGET_ID 格式異常: " + itemClass.TARGET_ID);
                }

                if (targetCharacter != 0) character = targetCharacter.ToString();
                // For TARGET_ID "12-12005", character becomes "12" and 12005 % 1000 = 5, so the
                // background key is shop_v09_popup_bg_005.
                var skinNumber = targetSkin % CharacterKeyModulo;
                var formatted = skinNumber.ToString(CharacterKeyFormat);
                // 皮膚介紹背景圖
                Singleton<TextureCacheData>.Inst.LoadData(string.Format(AddressPopupBg, formatted),
                    sprite =>
                    {
                        // this == null uses Unity's destroyed-object check, so a callback arriving
                        // after the popup is gone returns before touching components.
                        if (this == null || token != _loadToken) return;
                        img_Character_Details.sprite = sprite;
                        // A missing background leaves the image disabled, the same state set
                        // before the load began.
                        img_Character_Details.enabled = sprite != null;
                    }, true);
                // 右下角 question 圖，無圖時改播 Spine 動畫
                Singleton<TextureCacheData>.Inst.LoadData(string.Format(AddressPopupQ, character),
                    sprite =>
                    {
                        if (this == null || token != _loadToken) return;
                        if (sprite != null)
                        {
                            _imgSkinArena.sprite = sprite;
                            _imgSkinArena.color = Color.white;
                        }
                        else if (dataAssetQ != null)
                        {
                            spine_Q.gameObject.SetActive(true);
                            spine_Q.skeletonDataAsset = dataAssetQ;
                            // Initialize(true) rebuilds the skeleton for the newly assigned asset
                            // before the idle loop starts on track 0.
                            spine_Q.Initialize(true);
                            spine_Q.AnimationState.SetAnimation(0, SpineAnimGameIdle, true);
                        }
                    }, false);
            }

            // Rebuilding now makes SkinContent's sizeDelta match the text just set, before it is
            // compared with the scroll view height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(img_Confirm);
            LayoutRebuilder.ForceRebuildLayoutImmediate(SkinContent);
            // The arrow appears only for prize content taller than the viewport, for example 600
            // of content in a 400-high view.
            if (hasPrizeContent && SkinContent.sizeDelta.y > _scrollView.sizeDelta.y)
            {
                Img_ScrollArrow.SetActive(true);
            }
            else
            {
                Img_ScrollArrow.SetActive(false);
            }

            if (isShowTip)
            {
                txt_Tip.gameObject.SetActive(true);
                var text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyTip);
                txt_Tip.text = "【" + text + "】";
            }
            else
            {
                txt_Tip.gameObject.SetActive(false);
            }

            img_Character.color = new Color32(0, 0, 0, 0); // 先隱藏，等立繪載入後再顯示
            // 左側全身立繪
            Singleton<TextureCacheData>.Inst.LoadData(string.Format(AddressPopupBody, character),
                sprite =>
                {
                    if (this == null || token != _loadToken) return;
                    // A popup body sprite is shown stretched, while the ResourceService fallback
                    // keeps its aspect ratio and is looked up by skillID, not by character.
                    if (sprite != null)
                    {
                        //左側立繪
                        img_Character.preserveAspect = false;
                        img_Character.sprite = sprite;
                        img_Character.color = Color.white;
                    }
                    else
                    {
                        Singleton<ResourceService>.Inst.GetSkinFullBodySprite(skillID, fullBody =>
                        {
                            // The nested load finishes later still, so it checks the token again
                            // on its own.
                            if (this == null || token != _loadToken) return;
                            img_Character.preserveAspect = true;
                            img_Character.sprite = fullBody;
                            img_Character.color = Color.white;
                        });
                    }
                }, false);
        }

        public void Refresh()
        {
        }

        public void ShowCanvas()
        {
            // Labels are localized on every show, not at initialization.
            ApplyLocalizedLabels();
            foreach (var module in character.FindModules<CharacterScale>())
            {
                module.DoScale(null);
            }
        }

        public void HideCanvas()
        {
            foreach (var module in character.FindModules<CharacterScale>())
            {
                module.DoScaleOut(null);
            }
        }

        void OnShowSpine()
        {
        }

        void OnConfirm()
        {
            // The popup starts scaling out before the callback runs.
            HideCanvas();
            OpenMessageBox?.Invoke();
        }

        /// <summary>套用介面文字(多國語文在地化)：標題、內容區標題、購買標籤與各項目標籤，
        /// 找不到本地化字串時 fallback 中繁。</summary>
        private void ApplyLocalizedLabels()
        {
            if (_txtSkinDetail != null) _txtSkinDetail.text = Localized("7139", "造型詳情");
            if (_txtContents != null) _txtContents.text = Localized("7140", "內容物介紹");
            if (_txtBuyLabel != null) _txtBuyLabel.text = Localized("7141", "購買造型");
            if (_txtContentLabels == null) return;
            for (var i = 0; i < _txtContentLabels.Length; i++)
            {
                // Missing label nodes are skipped, and the other labels are still filled.
                if (_txtContentLabels[i] == null) continue;
                _txtContentLabels[i].text = Localized(
                    LocKeySkinContentLabels[i], FallbackSkinContentLabels[i]);
            }
        }

        /// <summary>依節點名稱從 scope 拿 Text 元件(節點缺失時回 null)。</summary>
        private Text FindText(string nodeName)
        {
            var node = Utilities.Select(RootTransformCache, transform, nodeName);
            return node != null ? node.GetComponent<Text>() : null;
        }

        // 共用商店系統的按鈕圖片
        private void SetPriceUnit(ProductsInfo info)
        {
            var priceText = Singleton<CurrencyConverter>.Inst.FormatConversion(info.ItemPrice, 0) ?? "";
            // Turned back on first because an earlier real-money product may have hidden it.
            obj_ConfirmBuy.SetActive(true);
            // "真錢" hides the currency icon and prefixes "$"; the other three listed units only
            // swap the icon sprite; any other unit keeps the icon with its previous sprite.
            switch (info.PriceUnit)
            {
                case "真錢":
                    obj_ConfirmBuy.SetActive(false);
                    priceText = "$" + Singleton<CurrencyConverter>.Inst.FormatConversion(info.ItemPrice, 0);
                    break;
                case "鑽石":
                    img_ConfirmBuy.sprite = Singleton<ResourceService>.Inst.GetItem(ResourceIconPaidDiamond);
                    break;
                case "金幣":
                    img_ConfirmBuy.sprite = Singleton<ResourceService>.Inst.GetItem("system_item_coin1");
                    break;
                case "時裝卷":
                    img_ConfirmBuy.sprite = Singleton<ResourceService>.Inst.GetItem("system_item_skin_1");
                    break;
            }

            txt_Confirm.text = priceText;
        }
    }
}
