/*
 * Drives the Ether workshop exchange popup, where the player picks how many of a skill, item or
 * gold offer to buy. An EtherWorkshopEvent fills one of three offer fields through SetSkillData,
 * SetItemData or SetGoldData and then shows the canvas; the quantity buttons clamp _currentCount
 * against GetMaxCount; OnExchange sends the request and hides the popup. HideCanvas clears all
 * three offer fields, resets the widgets and bumps _iconToken, so icon loads that finish after the
 * popup closes or switches offer are dropped. Widget references are looked up once in
 * InitializeUI, and every later method relies on them being assigned.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasEtherExchange : BaseUIController, IEventListener<EtherWorkshopEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Limit used when the offer has no per-offer exchange count (EXCHANGE_COUNT of 0). The
        /// ether-cost cap in GetMaxCount can still lower it.
        /// </summary>
        private const long MaxCountUnlimited = 999L;
        /// <summary>
        /// Per-rarity scale for the icon and the skill backlight image. SetIconScale uses it for
        /// skill offers only. Any rarity outside R/SR/SSR uses 1.
        /// </summary>
        [SerializeField] private float _iconScaleR = 1f;
        [SerializeField] private float _iconScaleSR = 1f;
        [SerializeField] private float _iconScaleSSR = 1f;
        /// <summary>
        /// Quantity the player has chosen, starting at 1. OnExchange sends it as the count.
        /// </summary>
        private int _currentCount = 1;

        private Image Img_Icon;
        private Text txt_Name;
        private Text txt_Limit;
        private ExchangeSkillGroup exchangeSkillGroup;
        private EtherExchangeGoldClass exchangeGoldClass;
        private EtherExchangeItemClass exchangeItemClass;
        /// <summary>
        /// Load generation counter. Each async icon callback captures the value current when it
        /// started and writes only if it still matches, so a slow load from an earlier offer cannot
        /// overwrite the current icon.
        /// </summary>
        private int _iconToken;
        private GameObject _objBG;
        private GameObject _objHint;
        private RectTransform _rectIcon;
        private Image _imgHint;
        private Image _imgBG;
        [SerializeField] private Sprite _spriteR;
        [SerializeField] private Sprite _spriteSR;
        [SerializeField] private Sprite _spriteSSR;
        private Image _imgSkillBk;
        private Text _txtLevel;
        private Text txt_ok;
        private Text txt_cancel;
        [SerializeField] private Sprite _spritePopupSkill;
        [SerializeField] private Sprite _spritePopupGold;
        [SerializeField] private Sprite _spriteOkSkill;
        [SerializeField] private Sprite _spriteOkGold;
        private Image _imgPopup;
        private Image _imgOk;
        private Text _txtTitle;
        private Text _txtInfoName;
        private Text _txtInfoSub;
        private Text _txtInfoDesc;
        private Text _txtHeading;
        private string _itemName;
        /// <summary>
        /// Blocks a second OnExchange between sending and the next ShowCanvas, so a double click or
        /// a GoldExchangeConfirm event cannot send the request twice.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// The skill frame is larger than the 180x180 item and gold frame. ResetSkillVisual
        /// restores the item size after a skill offer.
        /// </summary>
        private static readonly Vector2 SkillFrameSize = new Vector2(224f, 228f);
        private static readonly Vector2 ItemFrameSize = new Vector2(180f, 180f);

        /// <summary>
        /// Each Exchange* event loads its offer before ShowCanvas, so the texts and quantity are
        /// set before the panel appears. GoldExchangeConfirm sends whatever offer is loaded without
        /// showing anything.
        /// </summary>
        public void OnEventTrigger(EtherWorkshopEvent events)
        {
            switch (events.Type)
            {
                case EtherWorkshopEventType.ExchangeSkill:
                    SetSkillData(events.ExchangeSkillGroup);
                    ShowCanvas();
                    break;
                case EtherWorkshopEventType.ExchangeItem:
                    SetItemData(events.EtherExchangeItemClass);
                    ShowCanvas();
                    break;
                case EtherWorkshopEventType.ExchangeGold:
                    SetGoldData(events.EtherExchangeGoldClass);
                    ShowCanvas();
                    break;
                case EtherWorkshopEventType.GoldExchangeConfirm:
                    OnExchange();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.BaseCreateHide)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// _sending is cleared here, so each newly shown offer can be exchanged once.
        /// </summary>
        public override void ShowCanvas()
        {
            txt_cancel.text = LocalizationMGR.Inst.GetLocalizedString("14");
            txt_ok.text = LocalizationMGR.Inst.GetLocalizedString("71");
            _txtHeading.text = EtherWorkshopConst.LocalizeOrDefault("8408", "選擇兌換數量");
            base.ShowCanvas();
            _sending = false;
        }

        /// <summary>
        /// The order matters. Incrementing _iconToken invalidates pending icon callbacks, and
        /// nulling the three offer fields makes GetMaxCount, OnExchange and HasGoldExchangeData
        /// treat the popup as empty. Reset then touches _objBG and _objHint, so InitializeUI must
        /// already have run.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            _iconToken++;
            exchangeGoldClass = null;
            exchangeItemClass = null;
            exchangeSkillGroup = null;
            Reset();
        }

        /// <summary>
        /// True only while a gold offer is loaded. HideCanvas sets it back to false.
        /// </summary>
        public bool HasGoldExchangeData => exchangeGoldClass != null;

        protected override void InitializeUI()
        {
            base.InitializeUI();

            CloseHintFlash.Attach(Utilities.Select(RootTransformCache, transform, "img_frame"));
            txt_cancel = Utilities.Select(RootTransformCache, transform, "txt_cancel").GetComponent<Text>();
            txt_ok = Utilities.Select(RootTransformCache, transform, "txt_ok").GetComponent<Text>();
            Img_Icon = Utilities.Select(RootTransformCache, transform, "Img_Icon").GetComponent<Image>();
            txt_Name = Utilities.Select(RootTransformCache, transform, "txt_Name").GetComponent<Text>();
            txt_Limit = Utilities.Select(RootTransformCache, transform, "txt_Limit").GetComponent<Text>();
            _txtLevel = Utilities.Select(RootTransformCache, transform, "txt_Level").GetComponent<Text>();
            _rectIcon = Utilities.Select(RootTransformCache, transform, "Img_Icon").GetComponent<RectTransform>();
            _imgHint = Utilities.Select(RootTransformCache, transform, "Img_Hint").GetComponent<Image>();
            _imgBG = Utilities.Select(RootTransformCache, transform, "Img_BG").GetComponent<Image>();
            // This widget is optional. Every later use of _imgSkillBk checks for null first.
            _imgSkillBk = Utilities.Select(RootTransformCache, transform, "img_SkillBk")?.GetComponent<Image>();
            // _imgBG and _objBG point at the same "Img_BG" node, as do _imgHint/_objHint and
            // Img_Icon/_rectIcon. One field is used for sprites and the other for activation or
            // sizing.
            _objBG = Utilities.Select(RootTransformCache, transform, "Img_BG").gameObject;
            _objHint = Utilities.Select(RootTransformCache, transform, "Img_Hint").gameObject;
            _imgPopup = Utilities.Select(RootTransformCache, transform, "img_bg").GetComponent<Image>();
            _imgOk = Utilities.Select(RootTransformCache, transform, "btn_OK").GetComponent<Image>();
            _txtTitle = Utilities.Select(RootTransformCache, transform, "txt_ExchangeTitle").GetComponent<Text>();
            _txtInfoName = Utilities.Select(RootTransformCache, transform, "txt_InfoName").GetComponent<Text>();
            _txtInfoSub = Utilities.Select(RootTransformCache, transform, "txt_InfoSub").GetComponent<Text>();
            _txtInfoDesc = Utilities.Select(RootTransformCache, transform, "txt_InfoDesc").GetComponent<Text>();
            _txtHeading = Utilities.Select(RootTransformCache, transform, "txt_Heading").GetComponent<Text>();
            Utilities.Select(RootTransformCache, transform, "btn_OK").GetOrAddComponent<EtherUIMotion>();
            Utilities.Select(RootTransformCache, transform, "btn_Cancel").GetOrAddComponent<EtherUIMotion>();
            Utilities.Select(RootTransformCache, transform, "btn_add").GetOrAddComponent<EtherUIMotion>();
            Utilities.Select(RootTransformCache, transform, "btn_del").GetOrAddComponent<EtherUIMotion>();
            Utilities.Select(RootTransformCache, transform, "btn_Max").GetOrAddComponent<EtherUIMotion>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, "img_blockBG").GetOrAddComponent<ClickEventWithSound>().OnClickCall = CloseEtherDecomposition;
            Utilities.Select(RootTransformCache, transform, "btn_OK").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnExchange;
            Utilities.Select(RootTransformCache, transform, "btn_Cancel").GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
            Utilities.Select(RootTransformCache, transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickMax;
            Utilities.Select(RootTransformCache, transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAdd;
            Utilities.Select(RootTransformCache, transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickDel;
            // Tapping the icon opens item info through OnClickIcon. It does nothing when no item
            // name was resolved.
            var item = Utilities.Select(RootTransformCache, transform, "Item");
            item.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickIcon;
            item.GetOrAddComponent<ButtonScaleEffect>();
            Utilities.Select(RootTransformCache, transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
            Utilities.Select(RootTransformCache, transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
            Utilities.Select(RootTransformCache, transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Lobby;
            Utilities.Select(RootTransformCache, transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().SoundName = "click_amount";
            Utilities.Select(RootTransformCache, transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().SoundName = "click_amount";
            Utilities.Select(RootTransformCache, transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().SoundName = "Max";
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<EtherWorkshopEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<EtherWorkshopEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts the popup hidden with all offer state cleared.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            HideCanvas();
        }

        /// <summary>
        /// Returns the most the player can exchange now, never below 0. The offer is chosen in the
        /// order skill, item, gold. Its remaining allowance is EXCHANGE_COUNT minus ExchangeGet, or
        /// 999 when EXCHANGE_COUNT is 0. This is then capped by the ether owned divided by
        /// EXCHANGE_PRICE. Example: count 10 with 3 already taken gives 7. Owning 550 ether at
        /// price 100 caps it at 5, so the method returns 5. With no offer loaded, the result is
        /// 999.
        /// </summary>
        private int GetMaxCount()
        {
            long exchangeCount = 0, exchangeGet = 0;
            GachaExchangeClass gachaInfo = null;

            if (exchangeSkillGroup != null)
            {
                gachaInfo = exchangeSkillGroup.GachaExchangeClass;
                if (gachaInfo != null) exchangeCount = gachaInfo.EXCHANGE_COUNT;
                if (exchangeSkillGroup.SkilletherExchange != null) exchangeGet = exchangeSkillGroup.SkilletherExchange.ExchangeGet;
            }
            else if (exchangeItemClass != null)
            {
                gachaInfo = exchangeItemClass.GachaExchangeClass;
                if (gachaInfo != null) exchangeCount = gachaInfo.EXCHANGE_COUNT;
                if (exchangeItemClass.SkilletherExchange != null) exchangeGet = exchangeItemClass.SkilletherExchange.ExchangeGet;
            }
            else if (exchangeGoldClass != null)
            {
                gachaInfo = exchangeGoldClass.GachaExchangeClass;
                if (gachaInfo != null) exchangeCount = gachaInfo.EXCHANGE_COUNT;
                if (exchangeGoldClass.SkilletherExchange != null) exchangeGet = exchangeGoldClass.SkilletherExchange.ExchangeGet;
            }

            // If ExchangeGet exceeds EXCHANGE_COUNT this goes negative. The Math.Max at the end
            // clamps the result to 0.
            var maxCount = exchangeCount == 0 ? MaxCountUnlimited : exchangeCount - exchangeGet;

            // 受限於角色持有乙太數量
            if (gachaInfo != null && gachaInfo.EXCHANGE_PRICE > 0)
            {
                long etherOwned = Singleton<ItemTool>.Inst.GetItem("SkillEther", "0");
                long etherMax = etherOwned / gachaInfo.EXCHANGE_PRICE;
                // The integer division drops any remainder (550 / 100 = 5). Any count smaller
                // than the current limit replaces it, including 0.
                if (etherMax < maxCount)
                    maxCount = etherMax;
            }

            // The long is narrowed to int after clamping. Real values stay within the 999 cap or
            // the allowance.
            return (int)Math.Max(0L, maxCount);
        }

        /// <summary>
        /// Jumps straight to the computed limit, which can be 0 when the player cannot afford even
        /// one.
        /// </summary>
        private void OnClickMax()
        {
            _currentCount = GetMaxCount();
            SetAmount(_currentCount);
        }

        /// <summary>
        /// GetMaxCount is recomputed on every click, so the limit follows the current ether
        /// balance. Example: at 5 with a max of 5, the count goes to 6 and is clamped back to 5.
        /// </summary>
        private void OnClickAdd()
        {
            _currentCount++;
            if (_currentCount >= GetMaxCount())
            {
                _currentCount = GetMaxCount();
            }

            SetAmount(_currentCount);
        }

        /// <summary>
        /// The lower bound is 1, so decrementing from 1 stays at 1.
        /// </summary>
        private void OnClickDel()
        {
            _currentCount--;
            if (_currentCount <= 0)
            {
                _currentCount = 1;
            }

            SetAmount(_currentCount);
        }

        /// <summary>
        /// Only the label changes here. The text shows the chosen value over the live maximum, for
        /// example "3 / 5".
        /// </summary>
        private void SetAmount(int value)
        {
            txt_Limit.text = $"{value} / {GetMaxCount()}";
        }

        private void CloseEtherDecomposition()
        {
            HideCanvas();
        }

        /// <summary>
        /// Shows the hint and hides the frame background. The Set*Data methods switch these again
        /// for their own layout.
        /// </summary>
        private void Reset()
        {
            _objBG.SetActive(false);
            _objHint.SetActive(true);
            _currentCount = 1;
            _itemName = null;
        }

        private void OnClickIcon()
        {
            if (string.IsNullOrEmpty(_itemName))
            {
                return;
            }

            Singleton<BaseCreate>.Inst.ShowItemInfo(0, _itemName);
        }

        /// <summary>
        /// Sets the skill layout: hint and level visible, name label hidden, large icon rect. The
        /// rarity picks the frame sprite and icon scale. exchangeSkillGroup is assigned before
        /// SetAmount and ApplyInfo because both read GetMaxCount.
        /// </summary>
        private void SetSkillData(ExchangeSkillGroup info)
        {
            _objHint.SetActive(true);
            _objBG.SetActive(true);
            _txtLevel.gameObject.SetActive(true);
            txt_Name.gameObject.SetActive(false);
            _rectIcon.sizeDelta = new Vector2(268, 252);

            var rarity = info.SkillClass.RARITY;
            SetFrame(rarity, SkillFrameSize);
            SetIconScale(rarity);

            exchangeSkillGroup = info;
            var skillID = info.SkillClass.SKILL_ID;
            var characterID = info.CharacterID;
            // The currency item is looked up by the key "skillID-characterID", for example skill
            // 501 on character 12 gives "501-12". A miss leaves _itemName null, which disables the
            // icon tap.
            _itemName = Singleton<ItemTable>.Inst.FindDataByType("SkillCurrency", $"{skillID}-{characterID}")?.ITEM_NAME;
            // txt_Name is hidden for skills, but its text is still set because ApplyInfo uses it
            // as the displayed name.
            txt_Name.text = Singleton<SkillTipTable>.Inst.FindName(skillID, 10);
            _txtLevel.text = $"Lv: {info.SkillClass.SKILL_LEVEL}";
            var characterData = Singleton<ResourceService>.Inst.GetCharacterItem(characterID);
            // Type 10 takes the character's attack sprite and types 20–24 take the defense sprite.
            // Any other type leaves the hint sprite unchanged.
            switch (info.SkillClass.SKILL_TYPE)
            {
                case 10:
                    _imgHint.sprite = characterData.Sprite_Skill_Attack;
                    break;
                case 20:
                case 21:
                case 22:
                case 23:
                case 24:
                    _imgHint.sprite = characterData.Sprite_Skill_Defense;
                    break;
            }

            // The new token is claimed before loading starts, so callbacks from any earlier offer
            // are now stale.
            var token = ++_iconToken;
            LoadSkillIcon(characterID, skillID, rarity, token);

            _currentCount = 1;
            SetAmount(_currentCount);

            ApplyInfo(false, txt_Name.text, $"{EtherWorkshopConst.GetCharacterName(characterID)}・Lv.{info.SkillClass.SKILL_LEVEL}");
        }

        /// <summary>
        /// Popup 資訊：依 isGold 套 Gold/Skill 專屬 UI 圖層 + 文字 + 可兌換上限。
        /// </summary>
        private void ApplyInfo(bool isGold, string itemName, string sub)
        {
            Sprite popup = isGold ? _spritePopupGold : _spritePopupSkill;
            Sprite ok = isGold ? _spriteOkGold : _spriteOkSkill;
            if (popup != null) _imgPopup.sprite = popup;
            if (ok != null) _imgOk.sprite = ok;
            _txtTitle.text = LocalizationMGR.Inst.GetLocalizedString(isGold ? "186" : "8190");
            _txtInfoName.text = itemName;
            _txtInfoSub.text = sub;
            _txtInfoDesc.text = LocalizationMGR.FormatNamed(EtherWorkshopConst.LocalizeOrDefault("8406", "最多可兌換 {0} 份"), GetMaxCount().ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// An unknown rarity keeps the current frame sprite but still applies the given size.
        /// </summary>
        private void SetFrame(string rarity, Vector2 size)
        {
            var frame = rarity switch
            {
                "R" => _spriteR,
                "SR" => _spriteSR,
                "SSR" => _spriteSSR,
                _ => null
            };
            if (frame != null) _imgBG.sprite = frame;
            _imgBG.rectTransform.sizeDelta = size;
        }

        private void SetIconScale(string rarity)
        {
            var scale = rarity switch
            {
                "R" => _iconScaleR,
                "SR" => _iconScaleSR,
                "SSR" => _iconScaleSSR,
                _ => 1f
            };
            var scaleVec = new Vector3(scale, scale, 1f);
            _rectIcon.localScale = scaleVec;
            if (_imgSkillBk != null) _imgSkillBk.rectTransform.localScale = scaleVec;
        }

        /// <summary>
        /// Undoes the skill-specific icon scale, frame size and backlight, so item and gold offers
        /// shown after a skill offer start from the default look.
        /// </summary>
        private void ResetSkillVisual()
        {
            _imgBG.rectTransform.sizeDelta = ItemFrameSize;
            txt_Name.gameObject.SetActive(false);
            Img_Icon.rectTransform.localScale = Vector3.one;
            if (_imgSkillBk != null) _imgSkillBk.gameObject.SetActive(false);
        }

        /// <summary>
        /// SSR skills load the foreground sprite and all other rarities load the left sprite. Both
        /// callbacks write only while token still equals _iconToken.
        /// </summary>
        private void LoadSkillIcon(int characterID, int skillID, string rarity, int token)
        {
            System.Action<Sprite> setSprite = sprite =>
            {
                if (token != _iconToken) return;
                Img_Icon.sprite = sprite;
            };
            if (rarity == "SSR")
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillFgSprite(characterID, skillID, setSprite);
            }
            else
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, setSprite);
            }

            // 技能背光圖：僅 SSR 顯示
            if (_imgSkillBk == null) return;
            // The backlight is hidden before any load. It becomes visible only if the SSR load
            // returns a non-null sprite for the current token.
            _imgSkillBk.gameObject.SetActive(false);
            if (rarity != "SSR") return;
            Singleton<SkillTextureCacheData>.Inst.LoadSkillBkSprite(characterID, skillID, sprite =>
            {
                if (token != _iconToken) return;
                _imgSkillBk.sprite = sprite;
                _imgSkillBk.gameObject.SetActive(sprite != null);
            });
        }

        /// <summary>
        /// Clears the old icon before the async load, so the previous offer's picture is not shown
        /// while the new one loads. With no ICON path, the icon stays empty.
        /// </summary>
        private void SetItemData(EtherExchangeItemClass info)
        {
            _objHint.SetActive(false);
            _objBG.SetActive(true);
            _txtLevel.gameObject.SetActive(false);
            _rectIcon.sizeDelta = new Vector2(150, 150);
            ResetSkillVisual();

            // Same rarity-to-frame mapping as SetFrame, but the item frame size comes from
            // ResetSkillVisual.
            var frame = info.ItemClass.RARITY switch
            {
                "R" => _spriteR,
                "SR" => _spriteSR,
                "SSR" => _spriteSSR,
                _ => null
            };
            if (frame != null) _imgBG.sprite = frame;

            exchangeItemClass = info;
            _itemName = info.ItemClass.ITEM_NAME;
            Img_Icon.sprite = null;
            // A null MESSAGE_ID is passed as an empty key.
            txt_Name.text = LocalizationMGR.Inst.GetLocalizedString(info.ItemClass.MESSAGE_ID??"");

            var token = ++_iconToken;
            if (info.ItemClass.ICON != null)
            {
                Singleton<TextureCacheData>.Inst.LoadData(info.ItemClass.ICON, sprite =>
                {
                    if (token != _iconToken) return;
                    Img_Icon.sprite = sprite;
                });
            }

            _currentCount = 1;
            SetAmount(_currentCount);

            ApplyInfo(false, txt_Name.text, EtherWorkshopConst.LocalizeOrDefault("8409", "兌換商品"));
        }

        /// <summary>
        /// Gold offers carry their sprite directly, so the icon is set at once with no async load.
        /// </summary>
        private void SetGoldData(EtherExchangeGoldClass info)
        {
            _objHint.SetActive(false);
            _objBG.SetActive(true);
            _txtLevel.gameObject.SetActive(false);
            _rectIcon.sizeDelta = new Vector2(150, 150);
            ResetSkillVisual();

            // An unknown rarity leaves the previous frame sprite.
            switch (info.ItemClass.RARITY)
            {
                case "R":
                    _imgBG.sprite = _spriteR;
                    break;
                case "SR":
                    _imgBG.sprite = _spriteSR;
                    break;
                case "SSR":
                    _imgBG.sprite = _spriteSSR;
                    break;
            }

            exchangeGoldClass = info;
            _itemName = info.ItemClass.ITEM_NAME;
            txt_Name.text = LocalizationMGR.Inst.GetLocalizedString(info.ItemClass.MESSAGE_ID??"");

            // Bumping the token cancels any icon load still pending from an earlier skill or item
            // offer, which would otherwise replace the gold sprite.
            _iconToken++;
            Img_Icon.sprite = info.Sprite;

            _currentCount = 1;
            SetAmount(_currentCount);

            ApplyInfo(true, txt_Name.text, EtherWorkshopConst.LocalizeOrDefault("8409", "兌換商品"));
        }

        /// <summary>
        /// Sends the exchange request for the loaded offer and closes the popup. The three guards
        /// return early when a send is already in progress, when no offer is loaded, or when the
        /// count is not positive.
        /// </summary>
        private void OnExchange()
        {
            if (_sending)
            {
                return;
            }

            if (exchangeGoldClass == null && exchangeItemClass == null && exchangeSkillGroup == null)
            {
                return;
            }

            if (_currentCount <= 0)
            {
                return;
            }

            int count = _currentCount;
            SkilletherExchangelist skilletherExchange = null;
            GachaExchangeClass gachaExchangeClass = null;
            string type = "";

            // Later blocks overwrite earlier ones, so when more than one offer is set, skill wins
            // over item and item over gold, matching GetMaxCount's order.
            if (exchangeGoldClass != null)
            {
                skilletherExchange = exchangeGoldClass.SkilletherExchange;
                gachaExchangeClass = exchangeGoldClass.GachaExchangeClass;
                type = "gold";
            }

            if (exchangeItemClass != null)
            {
                skilletherExchange = exchangeItemClass.SkilletherExchange;
                gachaExchangeClass = exchangeItemClass.GachaExchangeClass;
                type = "item";
            }

            if (exchangeSkillGroup != null)
            {
                skilletherExchange = exchangeSkillGroup.SkilletherExchange;
                gachaExchangeClass = exchangeSkillGroup.GachaExchangeClass;
                type = "skill";
            }

            if (skilletherExchange == null && gachaExchangeClass == null)
            {
                return;
            }

            // The exchange record's ID and reset time are preferred. Without a record, the gacha
            // EXCHANGE_ID is used and the reset time is sent as 0.
            int exchangeID = skilletherExchange != null ? skilletherExchange.ExchangeID : gachaExchangeClass.EXCHANGE_ID;
            long resetTime = skilletherExchange != null ? skilletherExchange.ResetTime : 0;

            // _sending is set before the send and HideCanvas, and only ShowCanvas clears it again.
            _sending = true;
            Singleton<ClientSend>.Inst.SkilletherExchangeskill(type, exchangeID, resetTime, count);
            HideCanvas();
        }
    }
}
