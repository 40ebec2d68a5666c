/*
 * Runs a dialog where the player picks how many pieces of a skill to break down, shows the skill's
 * details and sends the chosen amount as a request event. An EtherWorkshopEvent selecting a skill
 * fills the labels, frame and icon through SetData and then shows the canvas. The add, remove and
 * max buttons, or a count event, change _currentCount, which SetAmount shows against _maxCount.
 * Confirming sends a DecompositionRequest event and hides the dialog. Hiding resets the count and
 * advances _iconToken, so icon loads that finish afterwards are ignored.
 */
using System.Globalization;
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
    public class CanvasEtherDecomposition : BaseUIController, IEventListener<EtherWorkshopEvent>,
        IEventListener<LobbyEvent>
    {
        #region Variables

        /// <summary>
        /// Found once in InitializeUI by child name; the labels below are used without null checks,
        /// so those children must exist.
        /// </summary>
        private Image Img_Icon;
        private Text txt_Name, txt_Level, txt_Total;
        private EtherSkillClass etherExchangeSkillClass;
        private Image _imgHint;
        /// <summary>
        /// Number of pieces the player owns, taken from the item store in SetData; it is the upper
        /// limit for the chosen count.
        /// </summary>
        private int _maxCount;
        /// <summary>
        /// Starts at 1 and is set back to 1 by Reset each time the dialog hides, so every new
        /// selection opens at one piece.
        /// </summary>
        private int _currentCount = 1;
        /// <summary>
        /// Each new icon load and each hide increments this value; sprite callbacks keep the value
        /// they were started with and apply their sprite only while it still matches.
        /// </summary>
        private int _iconToken;

        private Text txt_DecompositionTitle, img_okTitle, img_cancelTitle;
        private Image _imgFrame, _imgSkillBk;
        /// <summary>
        /// Frame sprites picked by the skill's rarity string; an unmatched rarity leaves the frame
        /// as it was.
        /// </summary>
        [SerializeField] private Sprite _spriteR, _spriteSR, _spriteSSR;
        [SerializeField] private float _iconScaleR = 1f;
        [SerializeField] private float _iconScaleSR = 1f;
        [SerializeField] private float _iconScaleSSR = 1f;
        private Text _txtInfoName;
        private Text _txtInfoSub;
        private Text _txtInfoDesc;
        private Text _txtHeading;
        /// <summary>
        /// Item name for the info popup; null after Reset, which makes an icon click do nothing.
        /// </summary>
        private string _itemName;

        #endregion

        #region Callback

        public void OnEventTrigger(EtherWorkshopEvent events)
        {
            switch (events.Type)
            {
                case EtherWorkshopEventType.DecompositionSkillSelect:
                    SetData(events.EtherSkillClass);
                    ShowCanvas();
                    break;

                // The count from the event is stored and shown as given, without the 1..max limits
                // the buttons apply.
                case EtherWorkshopEventType.DecompositionSetCount:
                    _currentCount = events.DecompositionCount;
                    SetAmount(_currentCount);
                    break;

                // Confirming by event follows the same path as the OK button, including hiding
                // afterwards.
                case EtherWorkshopEventType.DecompositionConfirm:
                    OnSelectDecomposition();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseAllCanvas)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Labels are localized again on every show, so a language change takes effect the next
        /// time the dialog opens.
        /// </summary>
        public override void ShowCanvas()
        {
            txt_DecompositionTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8194");
            img_okTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("71");
            img_cancelTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("14");
            _txtHeading.text = EtherWorkshopConst.LocalizeOrDefault("8407", "選擇分解數量");
            
            base.ShowCanvas();
        }

        #endregion

        /// <summary>
        /// Advancing the token before Reset makes any icon request still pending fail its token
        /// check, so a late sprite cannot set Img_Icon or turn the object back on.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            _iconToken++;
            Reset();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            CloseHintFlash.Attach(RootTransformCache.Select(transform, "img_frame"));
            txt_DecompositionTitle = RootTransformCache.Select(transform, "txt_DecompositionTitle").GetComponent<Text>();
            
            img_okTitle = RootTransformCache.Select(transform, "img_okTitle").GetComponent<Text>();
            img_cancelTitle = RootTransformCache.Select(transform, "img_cancelTitle").GetComponent<Text>();
            
            _imgHint = RootTransformCache.Select(transform, "Img_Hint").GetComponent<Image>();
            Img_Icon = RootTransformCache.Select(transform, "Img_Icon").GetComponent<Image>();
            txt_Name = RootTransformCache.Select(transform, "txt_Name").GetComponent<Text>();
            txt_Level = RootTransformCache.Select(transform, "txt_Level").GetComponent<Text>();
            txt_Total = RootTransformCache.Select(transform, "txt_Total").GetComponent<Text>();
            // The frame and skill background are optional and may be null; every later use of them
            // checks for null first.
            _imgFrame = RootTransformCache.Select(transform, "Img_BG")?.GetComponent<Image>();
            _imgSkillBk = RootTransformCache.Select(transform, "img_SkillBk")?.GetComponent<Image>();
            _txtInfoName = RootTransformCache.Select(transform, "txt_InfoName").GetComponent<Text>();
            _txtInfoSub = RootTransformCache.Select(transform, "txt_InfoSub").GetComponent<Text>();
            _txtInfoDesc = RootTransformCache.Select(transform, "txt_InfoDesc").GetComponent<Text>();
            _txtHeading = RootTransformCache.Select(transform, "txt_Heading").GetComponent<Text>();

            RootTransformCache.Select(transform, "btn_OK").GetOrAddComponent<EtherUIMotion>();
            RootTransformCache.Select(transform, "btn_Cancel").GetOrAddComponent<EtherUIMotion>();
            RootTransformCache.Select(transform, "btn_add").GetOrAddComponent<EtherUIMotion>();
            RootTransformCache.Select(transform, "btn_del").GetOrAddComponent<EtherUIMotion>();
            RootTransformCache.Select(transform, "btn_Max").GetOrAddComponent<EtherUIMotion>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // A click on the blocking background closes the dialog the same way as Cancel.
            RootTransformCache.Select(transform, "img_blockBG").GetOrAddComponent<ClickEventWithSound>().OnClickCall = CloseEtherDecomposition;
            RootTransformCache.Select(transform, "btn_OK").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSelectDecomposition;
            RootTransformCache.Select(transform, "btn_Cancel").GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
            RootTransformCache.Select(transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAdd;
            RootTransformCache.Select(transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickDel;
            RootTransformCache.Select(transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickMax;
            var iconPanel = RootTransformCache.Select(transform, "Skill");
            iconPanel.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickIcon;
            iconPanel.GetOrAddComponent<ButtonScaleEffect>();

            //change click sound type
            RootTransformCache.Select(transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Ether;
            RootTransformCache.Select(transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Ether;
            RootTransformCache.Select(transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.Ether;


            RootTransformCache.Select(transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().SoundName = "click_amount";
            RootTransformCache.Select(transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().SoundName = "click_amount";
            RootTransformCache.Select(transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().SoundName = "Max";
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            // Subscribes to both event kinds; UnregisterEvent removes the same two, and the pair
            // must stay in step.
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
        /// The dialog begins hidden, and the first hide also advances the token and resets the
        /// count.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        #region FUNC
        private void CloseEtherDecomposition()
        {
            HideCanvas();
        }

        private void Reset()
        {
            _currentCount = 1;
            _itemName = null;
        }

        private void OnClickIcon()
        {
            if (string.IsNullOrEmpty(_itemName))
            {
                return;
            }

            // The popup is keyed only by the item name looked up in SetData.
            Singleton<BaseCreate>.Inst.ShowItemInfo(0, _itemName, null);
        }

        /// <summary>
        /// Fills every field for one skill; the icon load at the end must come after the token is
        /// advanced, so it is started with ++_iconToken.
        /// </summary>
        private void SetData(EtherSkillClass info)
        {
            etherExchangeSkillClass = info;
            int skillID = info.SkillID;
            int characterID = info.CharacterID;
            int level = info.Level;

            txt_Level.text = string.Format("Lv.{0}", level);

            txt_Name.text = Singleton<SkillTipTable>.Inst.FindName(skillID, level);
            // The item key joins skill and character IDs, e.g. skill 12 and character 3 give
            // "12-3"; the amount is truncated to int and becomes the count limit.
            _maxCount = (int)Singleton<ItemTool>.Inst.GetItem("SkillCurrency", $"{skillID}-{characterID}");

            string itemId = $"{skillID}-{characterID}";
            var item = Singleton<ItemTable>.Inst.FindDataByType("SkillCurrency", itemId);
            // With no matching table row the name stays null, and clicking the icon then does
            // nothing.
            _itemName = item?.ITEM_NAME;

            _txtInfoName.text = txt_Name.text;
            _txtInfoSub.text = $"{EtherWorkshopConst.GetCharacterName(characterID)}・Lv.{level}";
            // The limit is formatted with group separators under the invariant culture, e.g. 12000
            // shows as "12,000".
            _txtInfoDesc.text = LocalizationMGR.FormatNamed(EtherWorkshopConst.LocalizeOrDefault("8405", "可分解 {0} 片"), _maxCount.ToString("N0", CultureInfo.InvariantCulture));

            CharacterItem characterItem = Singleton<ResourceService>.Inst.GetCharacterItem(characterID);

            // Attack skills get the attack hint sprite and the buffer and recovery types the
            // defense one; any other type keeps the sprite left by an earlier skill.
            switch (info.SkillClass.SKILL_TYPE)
            {
                case (int)ESkillType.Attack:
                    _imgHint.sprite = characterItem.Sprite_Skill_Attack;
                    break;

                case (int)ESkillType.BufferAttack:
                case (int)ESkillType.BufferDefense:
                case (int)ESkillType.BufferSupport:
                case (int)ESkillType.RecoveryDefense:
                case (int)ESkillType.RecoverySupport:
                    _imgHint.sprite = characterItem.Sprite_Skill_Defense;
                    break;
            }

            // Shows the count kept from before, which is 1 after a hide, against the new limit.
            SetAmount(_currentCount);

            string rarity = info.SkillClass.RARITY;
            SetSkillFrame(rarity);
            LoadSkillIcon(characterID, skillID, rarity, ++_iconToken);
        }

        /// <summary>
        /// Chooses frame and icon scale from the rarity; an unknown rarity keeps the old frame but
        /// sets the scale back to 1.
        /// </summary>
        private void SetSkillFrame(string rarity)
        {
            Sprite sprite;
            switch (rarity)
            {
                case "R":
                    sprite = _spriteR;
                    break;
                case "SR":
                    sprite = _spriteSR;
                    break;
                case "SSR":
                    sprite = _spriteSSR;
                    break;
                default:
                    sprite = null;
                    break;
            }

            if (_imgFrame != null && sprite != null)
            {
                _imgFrame.sprite = sprite;
            }

            float scaleValue;
            switch (rarity)
            {
                case "R":
                    scaleValue = _iconScaleR;
                    break;
                case "SR":
                    scaleValue = _iconScaleSR;
                    break;
                case "SSR":
                    scaleValue = _iconScaleSSR;
                    break;
                default:
                    scaleValue = 1f;
                    break;
            }

            // Z stays 1 so only the flat size changes; the skill background gets the same scale as
            // the icon so the two stay aligned.
            var scale = new Vector3(scaleValue, scaleValue, 1f);
            Img_Icon.rectTransform.localScale = scale;
            if (_imgSkillBk != null)
            {
                _imgSkillBk.rectTransform.localScale = scale;
            }
        }

        /// <summary>
        /// SSR skills load a foreground sprite plus a background sprite; other rarities load the
        /// left sprite and keep the background hidden.
        /// </summary>
        private void LoadSkillIcon(int characterID, int skillID, string rarity, int token)
        {
            System.Action<Sprite> applySprite = sprite =>
            {
                if (token != _iconToken)
                {
                    return;
                }

                Img_Icon.sprite = sprite;
                // Turns this dialog's object on once the current icon arrives, so the dialog can
                // become visible even if it was inactive.
                gameObject.SetActive(true);
            };

            if (rarity == "SSR")
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillFgSprite(characterID, skillID, applySprite);
            }
            else
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, applySprite);
            }

            if (_imgSkillBk == null)
            {
                return;
            }

            // The background is hidden first so an old SSR background does not stay behind while
            // the new sprite loads, or for a skill with a lower rarity.
            _imgSkillBk.gameObject.SetActive(false);
            if (rarity != "SSR")
            {
                return;
            }

            Singleton<SkillTextureCacheData>.Inst.LoadSkillBkSprite(characterID, skillID, sprite =>
            {
                if (token != _iconToken)
                {
                    return;
                }

                _imgSkillBk.sprite = sprite;
                // A null sprite leaves the background hidden instead of showing an empty image.
                _imgSkillBk.gameObject.SetActive(sprite != null);
            });
        }

        /// <summary>
        /// Raises the count by one, capped at _maxCount; e.g. at 5 of 5 it stays 5, and with a
        /// limit of 0 it drops to 0.
        /// </summary>
        private void OnClickAdd()
        {
            _currentCount += 1;
            if (_currentCount >= _maxCount)
            {
                _currentCount = _maxCount;
            }

            SetAmount(_currentCount);
        }

        /// <summary>
        /// Lowers the count by one with a floor of 1, so removing can never reach zero even when
        /// the limit is 0.
        /// </summary>
        private void OnClickDel()
        {
            _currentCount -= 1;
            if (_currentCount <= 0)
            {
                _currentCount = 1;
            }

            SetAmount(_currentCount);
        }

        /// <summary>
        /// Jumps straight to the limit; with no pieces owned this sets the count to 0.
        /// </summary>
        private void OnClickMax()
        {
            _currentCount = _maxCount;
            SetAmount(_maxCount);
        }

        private void SetAmount(int value)
        {
            txt_Total.text = $"{value} / {_maxCount}";
        }

        /// <summary>
        /// Sends only a positive count, so a count of 0 (from Max or Add with no pieces owned)
        /// closes the dialog without a request. The dialog hides in either case.
        /// </summary>
        private void OnSelectDecomposition()
        {
            if (_currentCount > 0)
            {
                int sendAmount = _currentCount;
                int skillID = etherExchangeSkillClass.SkillID;
                int characterID = etherExchangeSkillClass.CharacterID;

                // The skill object itself goes along with its IDs and the amount, so listeners can
                // get it without a lookup.
                EtherWorkshopEvent.Trigger(
                    EtherWorkshopEventType.DecompositionRequest,
                    0L,
                    characterID,
                    skillID,
                    null,
                    sendAmount,
                    etherExchangeSkillClass);
            }

            HideCanvas();
        }
        #endregion
    }
}
