/*
 * Shows a popup with details for a single item or a prize bundle, driven by ItemEvent messages.
 * Each request picks one of three layouts: an icon with title and tip text, a grid of pooled
 * AwardActor cells for multi-entry prizes, or a skin reward view with a Spine figure or avatar.
 * The chosen layout is filled in, then ShowCanvas runs one frame later. The popup also resizes its
 * frame around an optional cancel/action button pair. A shared request counter, _skinRequestId, is
 * bumped by every new request and by every close. Each async continuation captures it and returns
 * early once it has changed, so late loads or delayed frames never overwrite a newer request or
 * reopen a closed popup.
 */
using Lobby;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using System;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// Registered as an ItemEvent listener in RegisterEvent; every show and close request arrives
    /// through OnEventTrigger.
    /// </summary>
    public class CanvasItemInfo : BaseUIController,
        IEventListener<ItemEvent>
    {
        private const float IconSize = 214f;
        private const float GetItemNormalIconSize = 153f;
        /// <summary>
        /// Icon size for SSR skills and for skills that are not in the table, which works out to
        /// about 337 x 315; other skills get this size times SkillIconNonSsrScale.
        /// </summary>
        private static readonly Vector2 SkillIconSsrSize = new Vector2(241f, 225f) * 1.3986928f;
        private const float SkillIconNonSsrScale = 1.3f;
        private const string IconIdSkillShardAll = "system_item_random_skill_shard_all";
        private const int InitialPoolSize = 10;
        private const string TitleKeyDefault = "8183";
        private const string BackKeyCancel = "14";
        private const string RaritySr = "SR";
        private const string RaritySsr = "SSR";
        /// <summary>
        /// Horizontal distance of each action-mode button from the shared point that ShowCanvas
        /// places them around.
        /// </summary>
        private const float ActionButtonOffsetX = 200f;
        /// <summary>
        /// Extra frame height added when the action buttons are shown; ShowCanvas subtracts
        /// _pictureShrinkY from it.
        /// </summary>
        private const float ActionFrameExtendY = 190f;

        private const string SkinSpineKeyFormat = "{0}_character";
        private const string SkinSpineIdleAnim = "game_idle";
        private const string SkinTitleKey = "8495";
        private const string SkinGrantKey = "8497";
        private const string SkinClaimKeyDefault = "8499";
        private const string SkinClaimedKey = "763";
        private const string SkinNotReachedKey = "31642";
        private const string SkinDismissKey = "825";
        private const string SkinCountFormat = "×{0}";

        private const int SkinGrantMinFontSize = 24;
        private const float SkinNameShiftWithOutfit = 29f;
        private const int SkinItemQuantity = 1;

        private Text _txtItemInfoTitle;
        private Text _txtItemInfo;
        private Image _imgItemInfoIcon;
        private Image _imgRarityIcon;
        private RectTransform _rectItemInfoIcon;

        private RectTransform _imgInfoFrame;
        private RectTransform _middleLayout;
        private RectTransform _itemInfoLayout;
        private BackgroundCloseActor _backgroundCloseActor;

        private CanvasGroup _textGroup;
        private ScrollRect _textScroll;
        private CanvasGroup _pictureGroup;
        private RectTransform _rectPictureScroll;
        private ScrollRect _pictureScroll;
        private GridLayoutGroup _pictureGrid;
        private Vector2 _pictureDefaultSize;
        private Vector2 _pictureDefaultPos;
        /// <summary>
        /// Height removed from the picture scroll when the grid content is shorter than its default
        /// height. SetPicture sets it and SetActionData resets it to 0 on every request.
        /// </summary>
        private float _pictureShrinkY;

        [SerializeField]
        private GameObject _prefab;
        [SerializeField]
        private RectTransform _content;
        private RectTransform _pictureViewport; 

        private Text txt_infoTitle;

        private Text _txtBack;
        private GameObject _btnBack;
        private RectTransform _rectBack;

        /// <summary>
        /// Reusable grid cells: created in BuildItemPool, added to by GetOrCreateItemActor, and
        /// reset (not destroyed) by ClearItemPool.
        /// </summary>
        private readonly System.Collections.Generic.List<AwardActor> _itemActorPool = new System.Collections.Generic.List<AwardActor>();

        /// <summary>
        /// Captured once in InitializeUI. ApplyFrameExtend always starts from these values, so
        /// repeated extends replace each other instead of adding up.
        /// </summary>
        private Vector2 _frameDefaultSize;
        private Vector2 _frameDefaultPos;
        private RectTransform[] _frameChildren;
        private Vector2[] _frameChildDefaultPos;

        private GameObject _btnAction;
        private RectTransform _rectAction;
        private Text _txtAction;
        private string _actionKey;
        /// <summary>
        /// Falls back to TitleKeyDefault whenever a request supplies an empty title key.
        /// </summary>
        private string _titleKey = TitleKeyDefault;
        /// <summary>
        /// A non-null value switches on the back/action buttons in ShowCanvas. OnClose clears it,
        /// so an action never carries over to the next request.
        /// </summary>
        private Action _onAction;
        private ItemInfoButtonState _buttonState;

        private GameObject _itemHeader;
        private GameObject _imgInfoDesc;

        private GameObject _skinRewardRoot;
        private Text _txtSkinTitle;
        private Text _txtSkinName;
        private Text _txtSkinOutfit;
        private Text _txtSkinGrant;
        private Text _txtSkinCount;
        private Text _txtSkinDismiss;
        private Text _txtSkinClaim;
        private GameObject _btnSkinClaim;
        private GameObject _skinClaimShade;
        private Image _imgSkinAvatar;
        private SkeletonGraphic _skinSpine;
        /// <summary>
        /// Name label y taken from the layout at init; ShowSkinReward offsets from this base so the
        /// outfit shift is never applied twice.
        /// </summary>
        private float _skinNameBaseY;

        private bool _isSkinMode;
        private int _skinID;
        /// <summary>
        /// Generation counter shared by all async paths. Any increment invalidates continuations
        /// that captured an older value.
        /// </summary>
        private int _skinRequestId;

        [SerializeField]
        private Sprite _spriteN;
        [SerializeField]
        private Sprite _spriteR;
        [SerializeField]
        private Sprite _spriteSR;
        [SerializeField]
        private Sprite _spriteSSR;

        /// <summary>
        /// Set per request from the event; when true, hex shard sprites are tried before the normal
        /// item icon.
        /// </summary>
        private bool _hexShardIcon;

        /// <summary>
        /// Stores the action data before filling content because SetActionData bumps the request id
        /// and resets the picture shrink that the fill methods then rely on.
        /// </summary>
        public void OnEventTrigger(ItemEvent events)
        {
            switch (events.Type)
            {
                case ItemEventType.CheckItemInfo:
                    SetActionData(events.TitleKey, events.ActionKey, events.OnAction, events.ButtonState);
                    _hexShardIcon = events.HexShardIcon;
                    SetItemInfo(events.ItemName, events.IsPicture);
                    break;

                case ItemEventType.CheckPrizeInfo:
                    SetActionData(events.TitleKey, events.ActionKey, events.OnAction, events.ButtonState);
                    _hexShardIcon = events.HexShardIcon;
                    SetPrizeInfo(events.PrizeID, events.IsPicture);
                    break;

                case ItemEventType.CloseItemInfo:
                    // Runs even when the popup is hidden, so a skin load that is still pending is
                    // invalidated by a close request.
                    HideSkinReward();
                    if (IsShow)
                    {
                        _backgroundCloseActor.StopFlash();
                        OnClose();
                    }
                    break;
            }
        }

        /// <summary>
        /// In skin mode only the skin root and its claim button are refreshed. Otherwise the frame
        /// is resized and the buttons placed before the base class shows the canvas.
        /// </summary>
        public override void ShowCanvas()
        {
            _imgInfoFrame.gameObject.SetActive(!_isSkinMode);
            _skinRewardRoot.SetActive(_isSkinMode);

            if (_isSkinMode)
            {
                RefreshSkinButton();
                base.ShowCanvas();
                return;
            }

            var useAction = _onAction != null;
            txt_infoTitle.text = LocalizationMGR.Inst.GetLocalizedString(_titleKey);
            _btnBack.SetActive(useAction);
            _btnAction.SetActive(useAction);
            ApplyPictureHeight();
            // Example: with action buttons and a grid shrunk by 100, the frame grows by 190 - 100
            // = 90. Without buttons it shrinks by the full 100.
            ApplyFrameExtend((useAction ? ActionFrameExtendY : 0f) - _pictureShrinkY);

            if (useAction)
            {
                _txtBack.text = LocalizationMGR.Inst.GetLocalizedString(BackKeyCancel);
                _txtAction.text = LocalizationMGR.Inst.GetLocalizedString(_actionKey);
                // Raises the base point by the picture shrink and places back and action buttons
                // ActionButtonOffsetX to its left and right, so a 100 shrink moves both up by 100.
                var pictureCenterPos = _rectBack.anchoredPosition + Vector2.up * _pictureShrinkY;
                _rectBack.anchoredPosition = pictureCenterPos + Vector2.left * ActionButtonOffsetX;
                _rectAction.anchoredPosition = pictureCenterPos + Vector2.right * ActionButtonOffsetX;
            }

            base.ShowCanvas();
        }

        /// <summary>
        /// Looks up every widget by name under the root. The skin UI is set up before the frame
        /// defaults are captured, and the item pool is built last.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            txt_infoTitle = Utilities.Select(RootTransformCache, transform, "txt_infoTitle")
                .GetComponent<Text>();
            _imgRarityIcon = Utilities.Select(RootTransformCache, transform, "img_RarityIcon")
                .GetComponent<Image>();
            _textGroup = Utilities.Select(RootTransformCache, transform, "TextScroll")
                .GetComponent<CanvasGroup>();
            _textScroll = _textGroup.GetComponent<ScrollRect>();
            _pictureGroup = Utilities.Select(RootTransformCache, transform, "PictureScroll")
                .GetComponent<CanvasGroup>();
            _rectPictureScroll = (RectTransform)_pictureGroup.transform;
            _pictureScroll = _pictureGroup.GetComponent<ScrollRect>();
            _pictureDefaultSize = _rectPictureScroll.sizeDelta;
            _pictureDefaultPos = _rectPictureScroll.anchoredPosition;
            _pictureGrid = _content != null ? _content.GetComponent<GridLayoutGroup>() : null;

            _txtItemInfoTitle = Utilities.Select(RootTransformCache, transform, "txt_ItemInfoTitle")
                .GetComponent<Text>();
            _txtItemInfo = Utilities.Select(RootTransformCache, transform, "txt_ItemInfo")
                .GetComponent<Text>();
            _imgItemInfoIcon = Utilities.Select(RootTransformCache, transform, "img_itemInfo_icon")
                .GetComponent<Image>();
            _rectItemInfoIcon = Utilities.Select(RootTransformCache, transform, "img_itemInfo_icon")
                .GetComponent<RectTransform>();
            _itemInfoLayout = Utilities.Select(RootTransformCache, transform, "ItemInfoLayout")
                .GetComponent<RectTransform>();
            _imgInfoFrame = Utilities.Select(RootTransformCache, transform, "img_InfoFrame")
                .GetComponent<RectTransform>();
            _middleLayout = Utilities.Select(RootTransformCache, transform, "MiddleLayout")
                .GetComponent<RectTransform>();
            _itemHeader = Utilities.Select(RootTransformCache, transform, "Item");
            _txtBack = Utilities.Select(RootTransformCache, transform, "txt_Back")
                .GetComponent<Text>();
            _btnBack = Utilities.Select(RootTransformCache, transform, "btn_Back");
            _rectBack = _btnBack.GetComponent<RectTransform>();
            _imgInfoDesc = Utilities.Select(RootTransformCache, transform, "img_InfoDesc");
            _btnAction = Utilities.Select(RootTransformCache, transform, "btn_Action");
            _rectAction = _btnAction.GetComponent<RectTransform>();
            _txtAction = Utilities.Select(RootTransformCache, transform, "txt_Action")
                .GetComponent<Text>();
            InitSkinRewardUI();

            _frameDefaultSize = _imgInfoFrame.sizeDelta;
            _frameDefaultPos = _imgInfoFrame.anchoredPosition;
            // Records every direct child of the frame with its default position, so
            // ApplyFrameExtend can move them against the frame's own shift.
            _frameChildren = new RectTransform[_imgInfoFrame.childCount];
            _frameChildDefaultPos = new Vector2[_imgInfoFrame.childCount];
            for (var i = 0; i < _frameChildren.Length; i++)
            {
                _frameChildren[i] = (RectTransform)_imgInfoFrame.GetChild(i);
                _frameChildDefaultPos[i] = _frameChildren[i].anchoredPosition;
            }

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler")
                .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Closing through the background goes through the same OnClose reset as the back
            // button.
            _backgroundCloseActor.CloseCallback = OnClose;

            BuildItemPool();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            var btn_Back = Utilities.Select(RootTransformCache, transform, "btn_Back")
                .GetOrAddComponent<ClickEventWithSound>();
            btn_Back.SoundType = SoundType.Cancel;
            btn_Back.OnClickCall = OnClickBack;
            _btnAction.GetOrAddComponent<ClickEventWithSound>()
                .OnClickCall = OnClickAction;
            _btnSkinClaim.GetOrAddComponent<ClickEventWithSound>()
                .OnClickCall = OnClickSkinClaim;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<ItemEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<ItemEvent>(this);
        }

        /// <summary>
        /// Starts hidden, with the action, button state and skin view cleared.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            OnClose();
        }

        /// <summary>
        /// Pre-creates InitialPoolSize grid cells. It does nothing when the prefab or content is
        /// not assigned in the inspector.
        /// </summary>
        private void BuildItemPool()
        {
            if (_prefab == null || _content == null)
            {
                return;
            }
            var scrollRect = _content.GetComponentInParent<ScrollRect>(true);
            // The enclosing ScrollRect's viewport is stored so that every cell created later gets
            // the same scroll fade setup.
            _pictureViewport = scrollRect != null ? scrollRect.viewport : null;
            for (var i = 0; i < InitialPoolSize; i++)
            {
                var obj     = Instantiate(_prefab, _content);
                var itemActor = obj.GetComponent<AwardActor>();
                if (itemActor == null)
                {
                    itemActor = obj.AddComponent<AwardActor>();
                }
                ScrollFadeController.ApplyTo(_pictureViewport, itemActor);
                itemActor.Initialized();
                itemActor.Reset();
                _itemActorPool.Add(itemActor);
            }
        }

        private void OnClickBack()
        {
            _backgroundCloseActor.StopFlash();
            OnClose();
        }

        /// <summary>
        /// The callback is copied first because OnClose sets _onAction to null. It runs only after
        /// the popup has closed and its state has been reset.
        /// </summary>
        private void OnClickAction()
        {
            var confirm = _onAction;
            _backgroundCloseActor.StopFlash();
            OnClose();
            confirm?.Invoke();
        }

        /// <summary>
        /// The skin claim button stays visible in the Claimed and NotReached states with a shade,
        /// so clicks are ignored unless the resolved state is Claimable.
        /// </summary>
        private void OnClickSkinClaim()
        {
            if (ResolveSkinButtonState() != ItemInfoButtonState.Claimable) return;
            OnClickAction();
        }

        /// <summary>
        /// Called at the start of every show request. It stores the title, action and button state,
        /// clears the picture shrink and bumps the request id to abandon older async work.
        /// </summary>
        private void SetActionData(string titleKey, string actionKey, Action onAction, ItemInfoButtonState buttonState)
        {
            _titleKey = string.IsNullOrEmpty(titleKey) ? TitleKeyDefault : titleKey;
            _actionKey = actionKey;
            _onAction = onAction;
            _buttonState = buttonState;
            _pictureShrinkY = 0f;
            _skinRequestId++;
        }

        /// <summary>
        /// Bumps the request id through HideSkinReward, so any delayed ShowCanvas still pending for
        /// the old content returns early.
        /// </summary>
        private void OnClose()
        {
            _onAction = null;
            _buttonState = ItemInfoButtonState.None;
            HideSkinReward();
            HideCanvas();
            _txtItemInfo.text = "";
            _imgItemInfoIcon.sprite = null;
        }

        /// <summary>
        /// A prize id that is not in PrizeTable leaves the popup untouched and hidden. The rarity
        /// frame is always the R sprite for prizes.
        /// </summary>
        private void SetPrizeInfo(int id, bool isPicture)
        {
            var data = Singleton<PrizeTable>.Inst.FindDataByID(id);
            if (data == null)
            {
                return;
            }

            _imgRarityIcon.sprite = _spriteR;
            var iconId = data.ICON_ID;
            // Random skill currency prizes use the generic skill shard icon in place of the
            // prize's own ICON_ID.
            if (PrizeTable.FindRandSkillCurrencyRarity(data) != null)
            {
                iconId = IconIdSkillShardAll;
            }

            // The hex shard icon is only tried when the request asked for it; if it yields null,
            // the resource lookup by icon id is used instead.
            var icon = _hexShardIcon ? FindHexShardIcon(data.PRIZE_SETTING) : null;
            icon ??= Singleton<ResourceService>.Inst.GetItem(iconId ?? "");
            // A prize made of exactly one skin entry uses the skin layout regardless of isPicture,
            // with that entry's quantity.
            var skinID = FindSingleSkinID(data.PRIZE_SETTING);
            if (skinID > 0)
            {
                ShowSkinReward(skinID, data.PRIZE_SETTING[0].QUANTITY).Forget();
                return;
            }

            if (isPicture)
            {
                HideSkinReward();
                HideTextGroup();
                ShowPictureGroup();
                SetPicture(data.PRIZE_SETTING, icon).Forget();
            }
            else
            {
                HideSkinReward();
                ShowTextGroup();
                HidePictureGroup();
                var title = LocalizationMGR.Inst.GetLocalizedString($"{data.NAME_ID}");
                var tip = LocalizationMGR.Inst.GetLocalizedString($"{data.TIP}");
                // When the prize's own tip localizes to empty, the tip of the first setting's item
                // is shown instead.
                if (string.IsNullOrEmpty(tip))
                {
                    tip = FindFirstItemTip(data.PRIZE_SETTING);
                }
                _rectItemInfoIcon.sizeDelta = new Vector2(IconSize, IconSize);
                SetDataAsync(title, tip, icon).Forget();
            }
        }

        /// <summary>
        /// Looks the item up by ITEM_NAME when present, otherwise by prize type and target id. It
        /// returns empty for no settings, a missing item or a TIP_ID of 0.
        /// </summary>
        private static string FindFirstItemTip(System.Collections.Generic.List<PrizeSetting> settings)
        {
            if (settings == null || settings.Count == 0) return string.Empty;
            var setting = settings[0];
            var item = !string.IsNullOrEmpty(setting.ITEM_NAME)
                ? Singleton<ItemTable>.Inst.FindDataByName(setting.ITEM_NAME)
                : Singleton<ItemTable>.Inst.FindDataByType(setting.PRIZE_TYPE, setting.TARGET_ID);
            if (item == null || item.TIP_ID == 0) return string.Empty;
            return LocalizationMGR.Inst.GetLocalizedString($"{item.TIP_ID}");
        }

        /// <summary>
        /// Only the first RandSkillCurrency entry is checked; its result is returned even when
        /// null, and later entries are not examined.
        /// </summary>
        private static Sprite FindHexShardIcon(System.Collections.Generic.List<PrizeSetting> settings)
        {
            if (settings == null) return null;
            foreach (var setting in settings)
            {
                if (setting == null || setting.PRIZE_TYPE != "RandSkillCurrency") continue;
                var skill = Singleton<ItemTable>.Inst.FindDataByType(setting.PRIZE_TYPE, setting.TARGET_ID);
                return Singleton<ResourceService>.Inst.GetHexShardIcon(skill?.ICON);
            }
            return null;
        }

        /// <summary>
        /// Unknown item names return without showing anything. A SkinID item with a target that
        /// parses to a positive id switches to the skin layout with quantity 1; otherwise it falls
        /// through to the normal text layout.
        /// </summary>
        private void SetItemInfo(string id, bool isPicture)
        {
            var data = Singleton<ItemTable>.Inst.FindDataByName(id);
            if (data == null)
            {
                return;
            }

            if (data.PRIZE_TYPE == "SkinID")
            {
                var skinID = ParseSkinID(data.TARGET_ID);
                if (skinID > 0)
                {
                    ShowSkinReward(skinID, 1).Forget();
                    return;
                }
            }

            _imgRarityIcon.sprite = ResolveFrame(data.PRIZE_TYPE, data.RARITY);
            HideSkinReward();
            ShowTextGroup();
            HidePictureGroup();
            var title = LocalizationMGR.Inst.GetLocalizedString($"{data.MESSAGE_ID}");
            var tip = LocalizationMGR.Inst.GetLocalizedString($"{data.TIP_ID}");

            // Skill icons are fetched through a callback. The id captured after HideSkinReward
            // lets the callback drop its result if the popup was closed or reused meanwhile.
            if (data.PRIZE_TYPE == "SkillCurrency")
            {
                var requestId = _skinRequestId;
                Singleton<ResourceService>.Inst.GetSkillIconByType(data.PRIZE_TYPE, data.TARGET_ID, sprite =>
                {
                    // this == null uses Unity's destroyed-object check, so a callback arriving
                    // after destruction does nothing.
                    if (this == null || requestId != _skinRequestId) return;
                    _rectItemInfoIcon.sizeDelta = ResolveSkillIconSize(data);
                    SetDataAsync(title, tip, sprite).Forget();
                });
            }
            else
            {
                _rectItemInfoIcon.sizeDelta = new Vector2(IconSize, IconSize);
                var sprite = _hexShardIcon
                    ? Singleton<ResourceService>.Inst.GetHexShardIcon(data.ICON)
                    : null;
                sprite ??= Singleton<ResourceService>.Inst.GetItem(data.PRIZE_TYPE, data.TARGET_ID);
                SetDataAsync(title, tip, sprite).Forget();
            }
        }

        /// <summary>
        /// The prize type takes priority over rarity: gold coins use the R frame, gamma coins SSR
        /// and characters SR; anything else maps SR and SSR rarity to their frames and every other
        /// rarity, including null, to N.
        /// </summary>
        private Sprite ResolveFrame(string prizeType, string rarity)
        {
            if (prizeType == "GoldCoin")
            {
                return _spriteR;
            }

            if (prizeType == "GammaCoin")
            {
                return _spriteSSR;
            }

            if (prizeType == "CharacterID")
            {
                return _spriteSR;
            }

            switch (rarity)
            {
                case RaritySr:
                    return _spriteSR;
                case RaritySsr:
                    return _spriteSSR;
                default:
                    return _spriteN;
            }
        }

        /// <summary>
        /// Toggling the CanvasGroup hides the text scroll without deactivating it and also stops it
        /// from taking input; the header objects are deactivated outright.
        /// </summary>
        private void ShowTextGroup()
        {
            SetItemHeaderVisible(true);
            _textGroup.alpha = 1.0f;
            _textGroup.blocksRaycasts = true;
            _textGroup.interactable = true;
        }

        private void HideTextGroup()
        {
            SetItemHeaderVisible(false);
            _textGroup.alpha = 0.0f;
            _textGroup.blocksRaycasts = false;
            _textGroup.interactable = false;
        }

        private void SetItemHeaderVisible(bool visible)
        {
            _itemHeader.SetActive(visible);
            _imgInfoDesc.SetActive(visible);
            _txtItemInfoTitle.gameObject.SetActive(visible);
        }

        private void ShowPictureGroup()
        {
            _pictureGroup.alpha = 1.0f;
            _pictureGroup.blocksRaycasts = true;
            _pictureGroup.interactable = true;
        }

        /// <summary>
        /// Example: extendY 90 makes the frame 90 taller and moves it down 45, while every cached
        /// child moves up 45 from its default. A negative value shrinks the frame the same way.
        /// </summary>
        private void ApplyFrameExtend(float extendY)
        {
            _imgInfoFrame.sizeDelta = _frameDefaultSize + Vector2.up * extendY;
            _imgInfoFrame.anchoredPosition = _frameDefaultPos + Vector2.down * (extendY * 0.5f);
            for (var i = 0; i < _frameChildren.Length; i++)
            {
                _frameChildren[i].anchoredPosition = _frameChildDefaultPos[i] + Vector2.up * (extendY * 0.5f);
            }
        }

        /// <summary>
        /// Example: a shrink of 100 makes the scroll 100 shorter and raises it by 50 from its
        /// default position.
        /// </summary>
        private void ApplyPictureHeight()
        {
            _rectPictureScroll.sizeDelta = _pictureDefaultSize + Vector2.down * _pictureShrinkY;
            _rectPictureScroll.anchoredPosition = _pictureDefaultPos + Vector2.up * (_pictureShrinkY * 0.5f);
        }

        /// <summary>
        /// Counts the cells whose own GameObject is active, i.e. those in use after SetPicture has
        /// filled them.
        /// </summary>
        private int CountActiveItems()
        {
            var count = 0;
            foreach (var itemActor in _itemActorPool)
            {
                if (itemActor != null && itemActor.gameObject.activeSelf)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Example: width 800, horizontal padding 20, cell width 180 and spacing 20 give floor((780
        /// + 20) / 200) = 4 columns. Nine items then need 3 rows, so the height is vertical padding
        /// + 3 * 180 + 2 * spacing y. With no grid or no items it returns the default height, which
        /// gives zero shrink.
        /// </summary>
        private float CalcPictureContentHeight(int itemCount)
        {
            if (_pictureGrid == null || itemCount <= 0)
            {
                return _pictureDefaultSize.y;
            }
            var padding = _pictureGrid.padding;
            var cellSize = _pictureGrid.cellSize;
            var spacing = _pictureGrid.spacing;
            var contentWidth = _pictureDefaultSize.x - padding.horizontal;
            // The column count is clamped to at least 1 so a cell wider than the content still
            // yields a division-safe row count.
            var columnCount = Mathf.Max(1, Mathf.FloorToInt((contentWidth + spacing.x) / (cellSize.x + spacing.x)));
            var rowCount = Mathf.CeilToInt((float)itemCount / columnCount);
            return padding.vertical + rowCount * cellSize.y + (rowCount - 1) * spacing.y;
        }

        /// <summary>
        /// Uses the part of TARGET_ID before the first '-' as the skill id, so "12-3" looks up
        /// skill 12. A non-numeric id or a missing skill is sized like SSR.
        /// </summary>
        private static Vector2 ResolveSkillIconSize(ItemClass itemClass)
        {
            SkillClass skill = null;
            var id = itemClass.TARGET_ID.Split('-')[0];
            if (int.TryParse(id, out var skillID))
            {
                skill = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            }
            if (skill == null || skill.RARITY.Contains(RaritySsr))
            {
                return SkillIconSsrSize;
            }
            return SkillIconSsrSize * SkillIconNonSsrScale;
        }

        /// <summary>
        /// Forces the layout rebuild so the content height is current. Vertical scrolling is
        /// enabled only when the text is taller than the viewport, and the view is reset to the
        /// top.
        /// </summary>
        private void RefreshTextScrollable()
        {
            var content = _textScroll.content;
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            _textScroll.StopMovement();
            _textScroll.vertical = content.rect.height > _textScroll.viewport.rect.height;
            _textScroll.verticalNormalizedPosition = 1.0f;
        }

        private void HidePictureGroup()
        {
            _pictureGroup.alpha = 0.0f;
            _pictureGroup.blocksRaycasts = false;
            _pictureGroup.interactable = false;
        }

        /// <summary>
        /// Fills the text layout immediately, then waits one frame after queuing the layout
        /// rebuilds before measuring and showing. The request check after the wait skips showing if
        /// another request or a close happened in between.
        /// </summary>
        private async UniTaskVoid SetDataAsync(string title, string tip, Sprite sprite)
        {
            var requestId = _skinRequestId;
            _txtItemInfoTitle.text = title;
            _txtItemInfo.text = tip;
            _imgItemInfoIcon.sprite = sprite;

            BaseService.LayoutRebuildBatcher.RequestRebuild(_imgInfoFrame);
            BaseService.LayoutRebuildBatcher.RequestRebuild(_middleLayout);
            BaseService.LayoutRebuildBatcher.RequestRebuild(_itemInfoLayout);
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            if (requestId != _skinRequestId)
            {
                return;
            }
            RefreshTextScrollable();
            ShowCanvas();
            _backgroundCloseActor.OpenBackgroundClose();
        }

        /// <summary>
        /// Resets the pool and fills one cell per prize setting. The picture shrink is computed
        /// before the one-frame wait so the following ShowCanvas can size the frame from it. A null
        /// list clears the grid and never shows the popup.
        /// </summary>
        private async UniTaskVoid SetPicture(System.Collections.Generic.List<PrizeSetting> dataList, Sprite sprite)
        {
            var requestId = _skinRequestId;
            _txtItemInfoTitle.text = "";
            _txtItemInfo.text = "";
            _imgItemInfoIcon.sprite = sprite;

            ClearItemPool();
            if (dataList == null)
            {
                return;
            }
            for (var i = 0; i < dataList.Count; i++)
            {
                var data        = dataList[i];
                var itemActor = GetOrCreateItemActor();
                itemActor.Index = i;
                itemActor.SetItemInfo(data.ITEM_NAME, data.PRIZE_TYPE, data.TARGET_ID, data.QUANTITY, false);
            }
            var contentHeight = CalcPictureContentHeight(CountActiveItems());
            // The shrink is never negative: content taller than the default area keeps the default
            // height and turns on scrolling instead.
            _pictureShrinkY = Mathf.Max(0f, _pictureDefaultSize.y - contentHeight);

            await UniTask.DelayFrame(1, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            if (requestId != _skinRequestId)
            {
                return;
            }
            if (_pictureScroll != null)
            {
                _pictureScroll.StopMovement();
                _pictureScroll.vertical = contentHeight > _pictureDefaultSize.y;
            }
            // Resets the content's vertical offset to 0 so every new list starts from the same
            // scroll position.
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, 0f);
            ShowCanvas();
            _backgroundCloseActor.OpenBackgroundClose();
        }

        /// <summary>
        /// Returns a skin id only for a list with exactly one non-null SkinID entry; anything else
        /// gives 0, which callers treat as not a skin.
        /// </summary>
        private static int FindSingleSkinID(System.Collections.Generic.List<PrizeSetting> dataList)
        {
            if (dataList == null || dataList.Count != 1)
            {
                return 0;
            }
            var data = dataList[0];
            if (data == null || data.PRIZE_TYPE != "SkinID")
            {
                return 0;
            }
            return ParseSkinID(data.TARGET_ID);
        }

        /// <summary>
        /// Parses the part before the first '-', so "1005-2" gives 1005. Null, empty or non-numeric
        /// input gives 0; callers only act on ids above 0.
        /// </summary>
        private static int ParseSkinID(string targetID)
        {
            if (string.IsNullOrEmpty(targetID))
            {
                return 0;
            }
            var id = targetID.Split('-')[0];
            if (!int.TryParse(id, out var skinID))
            {
                return 0;
            }
            return skinID;
        }

        private void InitSkinRewardUI()
        {
            _skinRewardRoot = Utilities.Select(RootTransformCache, transform, "SkinReward");
            _txtSkinTitle = Utilities.Select(RootTransformCache, transform, "txt_GiftTitle")
                .GetComponent<Text>();
            _txtSkinName = Utilities.Select(RootTransformCache, transform, "txt_GiftName")
                .GetComponent<Text>();
            _txtSkinOutfit = Utilities.Select(RootTransformCache, transform, "txt_GiftOutfit")
                .GetComponent<Text>();
            _txtSkinGrant = Utilities.Select(RootTransformCache, transform, "txt_GiftGrant")
                .GetComponent<Text>();
            _txtSkinCount = Utilities.Select(RootTransformCache, transform, "txt_GiftCount")
                .GetComponent<Text>();
            _txtSkinDismiss = Utilities.Select(RootTransformCache, transform, "txt_GiftDismiss")
                .GetComponent<Text>();
            CloseHintFlash.Attach(_txtSkinDismiss);
            _txtSkinClaim = Utilities.Select(RootTransformCache, transform, "txt_GiftClaim")
                .GetComponent<Text>();
            _btnSkinClaim = Utilities.Select(RootTransformCache, transform, "btn_GiftClaim");
            _skinClaimShade = Utilities.Select(RootTransformCache, transform, "img_GiftClaimShade");
            _imgSkinAvatar = Utilities.Select(RootTransformCache, transform, "img_GiftAvatar")
                .GetComponent<Image>();
            _skinSpine = Utilities.Select(RootTransformCache, transform, "spine_GiftFigure")
                .GetComponent<SkeletonGraphic>();
            // Stored before the root is deactivated so ShowSkinReward always positions the name
            // from the same base.
            _skinNameBaseY = _txtSkinName.rectTransform.anchoredPosition.y;
            _skinRewardRoot.SetActive(false);
        }

        /// <summary>
        /// HideSkinReward runs first and bumps the request id, and this call then captures the new
        /// value as its own. The canvas opens after one frame even if the Spine asset has not
        /// loaded yet; the figure appears later through OnSkinSpineLoaded.
        /// </summary>
        private async UniTaskVoid ShowSkinReward(int skinID, int quantity)
        {
            HideSkinReward();
            ClearItemPool();
            HideTextGroup();
            HidePictureGroup();
            _isSkinMode = true;
            _skinID = skinID;
            var requestId = _skinRequestId;

            _txtItemInfoTitle.text = "";
            _txtItemInfo.text = "";
            _imgItemInfoIcon.sprite = null;

            var skinClass = Singleton<SkinTable>.Inst.FindDataByID(skinID.ToString());
            // When the skin is not in SkinTable, the character is found from the skin id through
            // CharacterTable.
            var characterID = skinClass != null ? skinClass.CHARACTER_ID : Singleton<CharacterTable>.Inst.FindSkinByID(skinID);
            var characterClass = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            var hasOutfit = skinClass != null && skinClass.SKIN_LANGUAGE_ID > 0;
            _txtSkinTitle.text = LocalizationMGR.Inst.GetLocalizedString(SkinTitleKey);
            _txtSkinName.text = characterClass != null && characterClass.CHARACTERS_NAME_ID > 0
                ? LocalizationMGR.Inst.GetLocalizedString($"{characterClass.CHARACTERS_NAME_ID}")
                : string.Empty;
            _txtSkinOutfit.gameObject.SetActive(hasOutfit);
            _txtSkinOutfit.text = hasOutfit
                ? LocalizationMGR.Inst.GetLocalizedString($"{skinClass.SKIN_LANGUAGE_ID}")
                : string.Empty;
            var namePos = _txtSkinName.rectTransform;
            // The name moves up by SkinNameShiftWithOutfit only when an outfit line is shown,
            // making room for it.
            namePos.anchoredPosition = new Vector2(namePos.anchoredPosition.x,
                _skinNameBaseY + (hasOutfit ? SkinNameShiftWithOutfit : 0f));
            LegacyTextSingleLine.Set(_txtSkinGrant,
                LocalizationMGR.Inst.GetLocalizedString(SkinGrantKey), SkinGrantMinFontSize);
            // The count is clamped to at least SkinItemQuantity, so a quantity of 0 or less still
            // shows ×1.
            _txtSkinCount.text = string.Format(SkinCountFormat, Mathf.Max(SkinItemQuantity, quantity));
            _txtSkinDismiss.text = LocalizationMGR.Inst.GetLocalizedString(SkinDismissKey);

            Singleton<SpineCacheData>.Inst.LoadData(string.Format(SkinSpineKeyFormat, skinID), asset =>
            {
                OnSkinSpineLoaded(requestId, skinID, asset);
            }, true);

            await UniTask.DelayFrame(1, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            if (!IsSkinRequestAlive(requestId, skinID))
            {
                return;
            }
            ShowCanvas();
        }

        /// <summary>
        /// A load result is used only if the object still exists, skin mode is still on, and both
        /// the request id and skin id match the request that started it.
        /// </summary>
        private bool IsSkinRequestAlive(int requestId, int skinID)
        {
            return this != null && _isSkinMode && requestId == _skinRequestId && skinID == _skinID;
        }

        /// <summary>
        /// Checked again here because the asset load can finish after a close or a newer request.
        /// With no Spine asset it falls back to the avatar sprite, which gets the same liveness
        /// check in its own callback.
        /// </summary>
        private void OnSkinSpineLoaded(int requestId, int skinID, SkeletonDataAsset asset)
        {
            if (!IsSkinRequestAlive(requestId, skinID))
            {
                return;
            }
            if (asset == null)
            {
                Singleton<ResourceService>.Inst.GetAvatarSprite(skinID.ToString(), sprite =>
                {
                    if (!IsSkinRequestAlive(requestId, skinID) || sprite == null)
                    {
                        return;
                    }
                    _imgSkinAvatar.sprite = sprite;
                    _imgSkinAvatar.gameObject.SetActive(true);
                });
                return;
            }
            _skinSpine.skeletonDataAsset = asset;
            _skinSpine.Initialize(true);
            _skinSpine.AnimationState.SetAnimation(0, SkinSpineIdleAnim, true);
            _skinSpine.gameObject.SetActive(true);
        }

        /// <summary>
        /// With state None the claim button is hidden. Otherwise the shade marks non-claimable
        /// states, and the label comes from the state; Claimable uses the request's action key or
        /// the default claim key.
        /// </summary>
        private void RefreshSkinButton()
        {
            var state = ResolveSkinButtonState();
            _btnSkinClaim.SetActive(state != ItemInfoButtonState.None);
            if (state == ItemInfoButtonState.None) return;
            _skinClaimShade.SetActive(state != ItemInfoButtonState.Claimable);
            var key = state switch
            {
                ItemInfoButtonState.Claimed => SkinClaimedKey,
                ItemInfoButtonState.NotReached => SkinNotReachedKey,
                _ => string.IsNullOrEmpty(_actionKey) ? SkinClaimKeyDefault : _actionKey,
            };
            _txtSkinClaim.text = LocalizationMGR.Inst.GetLocalizedString(key);
        }

        /// <summary>
        /// Claimable without a callback resolves to None so that no button is shown that cannot
        /// act. Any other explicit state is kept; with no explicit state, having a callback means
        /// Claimable.
        /// </summary>
        private ItemInfoButtonState ResolveSkinButtonState()
        {
            if (_buttonState == ItemInfoButtonState.Claimable && _onAction == null)
            {
                return ItemInfoButtonState.None;
            }
            if (_buttonState != ItemInfoButtonState.None)
            {
                return _buttonState;
            }
            return _onAction == null ? ItemInfoButtonState.None : ItemInfoButtonState.Claimable;
        }

        /// <summary>
        /// Always bumps the request id and leaves skin mode. The null check covers calls made
        /// before InitSkinRewardUI has run.
        /// </summary>
        private void HideSkinReward()
        {
            _skinRequestId++;
            _isSkinMode = false;
            _skinID = 0;
            if (_skinRewardRoot == null)
            {
                return;
            }
            _skinRewardRoot.SetActive(false);
            _skinSpine.gameObject.SetActive(false);
            _imgSkinAvatar.gameObject.SetActive(false);
            _imgSkinAvatar.sprite = null;
        }

        /// <summary>
        /// Reuses the first live cell whose GameObject is inactive. Only when every cell is in use
        /// does it instantiate a new one with the same viewport fade setup and add it to the pool.
        /// </summary>
        private AwardActor GetOrCreateItemActor()
        {
            foreach (var itemActor in _itemActorPool)
            {
                if (itemActor == null)
                {
                    continue;
                }

                if (itemActor.gameObject.activeSelf)
                {
                    continue;
                }
                return itemActor;
            }
            var obj = Instantiate(_prefab, _content);
            var actor = obj.GetComponent<AwardActor>();
            if (actor == null)
            {
                actor = obj.AddComponent<AwardActor>();
            }
            ScrollFadeController.ApplyTo(_pictureViewport, actor);
            actor.Initialized();
            _itemActorPool.Add(actor);
            return actor;
        }

        /// <summary>
        /// Resets every surviving cell; destroyed entries are skipped but stay in the list.
        /// </summary>
        private void ClearItemPool()
        {
            foreach (var itemActor in _itemActorPool)
            {
                if (itemActor == null)
                {
                    continue;
                }
                itemActor.Reset();
            }
        }
    }
}
