/*
 * Shows a confirmation popup before ether decomposition. A DecompositionWarning event opens it,
 * fills the looping scroll list with the affected skills, and writes the fragment count and ether
 * total. The popup uses a small layout when the list has at most one entry and a medium layout
 * otherwise. OK, or a DecompositionWarningConfirm event, hides the popup and raises Unwarning,
 * while Cancel, a background click or a LobbyEvent AllClosePopup only hide it. InitializeUI
 * records the medium sizes and positions that ApplyPopupSize resizes from, so it must run before
 * the first warning arrives.
 */
using System.Collections.Generic;
using DG.Tweening;
using Utility.Event;
using Utility.Localization;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// Listens to workshop events to open or confirm the popup, and to lobby events to close it.
    /// </summary>
    public class CanvasEtherWarning : BaseUIController
                                , IEventListener<EtherWorkshopEvent>, IEventListener<LobbyEvent>
    {
        public LoopScrollRect loopScrollRect;
        public EtherWarningSkillLoopScrollInitialize loopScrollInitialize;

        private Text _txtTipTitle;
        private Text _txtTotal;
        private RectTransform _layoutTipTitle;
        private RectTransform _layoutTotal;
        private RectTransform _layout;
        private HorizontalLayoutGroup _layoutGroup;
        private RectTransform _rectTicket;

        // Keep the shared row padding away from the box edge while fitting
        // larger localized ticket-total texts through UGUI's normal layout path.
        private const float TotalRowRightPadding = 30f;

        public void OnEventTrigger(LobbyEvent events)
        {
            // Only AllClosePopup is handled, and every other lobby event type is ignored.
            switch (events.Type)
            {
                case LobbyEventType.AllClosePopup:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(EtherWorkshopEvent events)
        {
            switch (events.Type)
            {
                case EtherWorkshopEventType.DecompositionWarning:
                    ShowCanvas();
                    // The list is filled after the canvas is shown.
                    SetEtherCharacterList(events.EtherWarningSkillList, events.DecompositionCount, events.EtherAmount);
                    break;

                // Confirming through the event takes the same path as the OK button, so it also
                // raises Unwarning.
                case EtherWorkshopEventType.DecompositionWarningConfirm:
                    OnOK();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            // The titles are read again on each show, not cached at init.
            txt_WarningTitle.text = LocalizationMGR.Inst.GetLocalizedString("8195");
            txt_okTitle.text = LocalizationMGR.Inst.GetLocalizedString("71");
            txt_cancelTitle.text = LocalizationMGR.Inst.GetLocalizedString("14");
            txt_TotalTitle.text = LocalizationMGR.Inst.GetLocalizedString("8214");
            base.ShowCanvas();
        }

        Text txt_WarningTitle;
        Text txt_okTitle;
        Text txt_cancelTitle;
        Text txt_TotalTitle;

        /// <summary>
        /// Used only in the small layout: fixed box and scroll heights, plus vertical offsets added
        /// to the medium positions of the listed children.
        /// </summary>
        private const float SmallBoxHeight = 812f;
        private const float SmallScrollHeight = 244f;
        private const float SmallTitleOffset = -280f;
        private const float SmallScrollTopOffset = -256f;
        private const float SmallHeaderOffset = 231f;
        private const float SmallTotalOffset = 240f;
        private const float SmallButtonOffset = 230f;

        [SerializeField] private Sprite _spritePopupSmall;
        [SerializeField] private Sprite _spritePopupMedium;

        private Image _imgPopup;
        private RectTransform _rectPopup;
        private RectTransform _rectScroll;
        /// <summary>
        /// The medium values are read from the prefab at init and used to restore the medium
        /// layout.
        /// </summary>
        private float _popupMediumHeight;
        private float _scrollMediumHeight;
        private Vector2 _scrollMediumPos;

        protected override void InitializeUI()
        {
            base.InitializeUI();
            CloseHintFlash.Attach(Utilities.Select(RootTransformCache, transform, "img_frame"));
            txt_WarningTitle = Utilities.Select(RootTransformCache, transform, "txt_WarningTitle").GetOrAddComponent<Text>();
            txt_okTitle = Utilities.Select(RootTransformCache, transform, "txt_okTitle").GetOrAddComponent<Text>();
            txt_cancelTitle = Utilities.Select(RootTransformCache, transform, "txt_cancelTitle").GetOrAddComponent<Text>();
            txt_TotalTitle = Utilities.Select(RootTransformCache, transform, "txt_TotalTitle").GetOrAddComponent<Text>();

            // A normalized vertical position of 1 starts the list at its top.
            loopScrollRect.verticalNormalizedPosition = 1f;
            loopScrollInitialize.Initialize();

            _txtTipTitle = Utilities.Select(RootTransformCache, transform, "txt_TipTitle").GetOrAddComponent<Text>();
            // This title is wrapped by FitTotalRow instead, so it is kept out of automatic
            // wrapping.
            LegacyTextAutoWrap.Exclude(_txtTipTitle);
            _txtTotal = Utilities.Select(RootTransformCache, transform, "txt_Total").GetOrAddComponent<Text>();

            _layoutTipTitle = Utilities.Select(RootTransformCache, transform, "txt_TipTitle").GetOrAddComponent<RectTransform>();
            _layoutTotal = Utilities.Select(RootTransformCache, transform, "txt_Total").GetOrAddComponent<RectTransform>();
            _layout = Utilities.Select(RootTransformCache, transform, "TitleLayout").GetOrAddComponent<RectTransform>();
            _layoutGroup = _layout.GetComponent<HorizontalLayoutGroup>();
            _rectTicket = Utilities.Select(RootTransformCache, transform, "img_ticket").GetComponent<RectTransform>();

            _imgPopup = Utilities.Select(RootTransformCache, transform, "img_bg").GetOrAddComponent<Image>();
            _rectPopup = _imgPopup.rectTransform;
            // These are captured before any ApplyPopupSize call, so they hold the untouched medium
            // values.
            _popupMediumHeight = _rectPopup.sizeDelta.y;
            _rectScroll = loopScrollRect.transform as RectTransform;
            _scrollMediumHeight = _rectScroll.sizeDelta.y;
            _scrollMediumPos = _rectScroll.anchoredPosition;
            AddSmallOffset("txt_WarningTitle", SmallTitleOffset);
            AddSmallOffset("title", SmallHeaderOffset);
            AddSmallOffset("img_total_panel", SmallTotalOffset);
            // TitleLayout gets the same offset as img_total_panel, so the total row moves with its
            // panel.
            AddSmallOffset("TitleLayout", SmallTotalOffset);
            AddSmallOffset("btn_Cancel", SmallButtonOffset);
            AddSmallOffset("btn_OK", SmallButtonOffset);
            Utilities.Select(RootTransformCache, transform, "btn_Cancel").GetOrAddComponent<EtherUIMotion>();
            Utilities.Select(RootTransformCache, transform, "btn_OK").GetOrAddComponent<EtherUIMotion>();
        }

        // click event
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            var clickEvent = Utilities.Select(RootTransformCache, transform, "img_blockBG").GetOrAddComponent<ClickEventWithSound>();
            clickEvent.OnClickCall = HideCanvas;

            clickEvent = Utilities.Select(RootTransformCache, transform, "btn_Cancel").GetOrAddComponent<ClickEventWithSound>();
            clickEvent.OnClickCall = HideCanvas;

            clickEvent = Utilities.Select(RootTransformCache, transform, "btn_OK").GetOrAddComponent<ClickEventWithSound>();
            clickEvent.OnClickCall = OnOK;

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

        protected override void InitializeData()
        {
            base.InitializeData();

            // The popup starts hidden until a warning event arrives.
            HideCanvas();
        }

        private void OnOK()
        {
            HideCanvas();
            // The canvas is hidden before Unwarning is raised.
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.Unwarning);
        }

        /// <summary>
        /// Each entry keeps the position the child had at init, so switching between sizes sets
        /// absolute positions and offsets never add up.
        /// </summary>
        private readonly List<(RectTransform Rect, float Offset, Vector2 BasePos)> _smallOffsets = new List<(RectTransform, float, Vector2)>();

        private void AddSmallOffset(string name, float offset)
        {
            var go = Utilities.Select(RootTransformCache, transform, name);
            var rect = go != null ? go.transform as RectTransform : null;
            // A child that is not found is left out, and its position is never changed.
            if (rect != null) _smallOffsets.Add((rect, offset, rect.anchoredPosition));
        }

        private void ApplyPopupSize(bool isSmall)
        {
            _imgPopup.sprite = isSmall ? _spritePopupSmall : _spritePopupMedium;
            _rectPopup.sizeDelta = new Vector2(_rectPopup.sizeDelta.x, isSmall ? SmallBoxHeight : _popupMediumHeight);
            // In the medium layout the offset is 0, so each child goes back to its recorded base
            // position.
            foreach (var (rect, offset, basePos) in _smallOffsets) rect.anchoredPosition = basePos + new Vector2(0, isSmall ? offset : 0);
            var scrollH = isSmall ? SmallScrollHeight : _scrollMediumHeight;
            // The top edge is anchoredPosition.y plus (1 - pivot.y) times the height, and it stays
            // pinned while the height changes. Example with pivot 0.5, medium height 400 and y 0:
            // the top is 200. In the small layout the top becomes 200 - 256 = -56 and y = -56 -
            // 0.5*244 = -178.
            var scrollTop = _scrollMediumPos.y + (1f - _rectScroll.pivot.y) * _scrollMediumHeight + (isSmall ? SmallScrollTopOffset : 0);
            _rectScroll.sizeDelta = new Vector2(_rectScroll.sizeDelta.x, scrollH);
            _rectScroll.anchoredPosition = new Vector2(_scrollMediumPos.x, scrollTop - (1f - _rectScroll.pivot.y) * scrollH);
        }

        private void SetEtherCharacterList(List<EtherWarningSkillClass> lists, int totalFragment, long totalEther)
        {
            // An empty list also gets the small layout.
            ApplyPopupSize(lists.Count <= 1);
            loopScrollInitialize.SetListBank(lists);
            _txtTipTitle.text = LocalizationMGR.Inst.GetLocalizedStringFormat("7129", totalFragment);
            // The ether amount is shown as a plain number with no localized format.
            _txtTotal.text = $"{totalEther}";

            // Ticket total keeps a tight fixed slot. The left title can be wider,
            // and only overflowing CJK titles re-wrap at safe character boundaries.
            FitTotalRow();

            // Both child texts are rebuilt before their parent, so TitleLayout measures their new
            // sizes.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_layoutTipTitle);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_layoutTotal);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_layout);
        }

        private void FitTotalRow()
        {
            // This is the width the row needs besides the title: left padding, the fixed right
            // padding, two spacings between the three items, the ticket icon and the total text.
            // Example with padding 20, spacing 10, ticket 40 and total 60: 20+30+20+40+60 = 170.
            var fixedWidth = _layoutGroup.padding.left + TotalRowRightPadding +
                _layoutGroup.spacing * 2f + _rectTicket.rect.width + _txtTotal.preferredWidth;
            var idealWidth = _txtTipTitle.preferredWidth;
            // The title gets its preferred width, capped at what the row leaves. With a 500-wide
            // row and 170 fixed, the cap is 330, so a 400-wide title gets 330.
            var width = Mathf.Min(idealWidth, _layout.rect.width - fixedWidth);
            // The width is clamped at 0 for when the fixed parts alone are wider than the row.
            _layoutTipTitle.sizeDelta = new Vector2(Mathf.Max(0f, width), _layoutTipTitle.sizeDelta.y);
            // The text is wrapped again only when the title was cut short and the language is CJK;
            // otherwise it is left as set.
            if (idealWidth > width && LegacyTextAutoWrap.IsCjk())
                _txtTipTitle.text = LegacyTextWrap.WrapLines(_txtTipTitle, _txtTipTitle.text);
        }
    }
}
