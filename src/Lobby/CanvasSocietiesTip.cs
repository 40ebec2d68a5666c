/*
 * Runs one shared Unity canvas that shows either a small tooltip next to a target button or a
 * larger rules card whose rows are built from text. The static Show and ShowInfo methods ask
 * LobbyCreate to provide the canvas, then raise a SocietiesTipEvent; OnEventTrigger sends that
 * event to ShowTip or ShowInfoPopup. ShowTip sizes the text, then PlaceNear picks a side and an
 * arrow sprite from the target's bounds in this canvas's layout space. ShowInfoPopup fills
 * reusable rows, can try smaller line styles to fit the small card, then picks the card size and
 * turns on scrolling. `_infoShowing` pairs each close-hint Push with a single Pop, whether the
 * card is closed or swapped for a tooltip.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Societies 的單一 Tip Canvas (所有 Society* mini game 共用)
    ///
    /// 兩種用法:
    ///  1) Show(target, content) - 目標按鈕旁的小 tooltip
    ///     底色 + 箭頭由 6 張 sprite 切換: 指向上/下 × 三種水平位置(中/右/左)
    ///  2) ShowInfo(title, content) - 規則說明大卡片, 每行一列、點空白處關閉
    ///     大卡片大小依文字量自動挑 small / medium / large
    ///     文字語意: 以 bullet 標記開頭的行顯示為 bullet 列; 內容中的 "/n" 視為換行
    ///  關閉即隱藏 (HideCanvas), 由 BackgroundCloseActor 或 InfoMask 的 ClickEventWithSound 觸發。
    /// </summary>
    public class CanvasSocietiesTip : BaseUIController
        , IEventListener<SocietiesTipEvent>
        , IEventListener<SocietiesEvent>
        , IEventListener<LobbyEvent>
    {
        private const string                LayoutNodeName          = "Layout";
        private const string                TooltipNodeName         = "Tooltip";
        private const string                BgNodeName              = "img_Bg";
        private const string                TxtDescNodeName         = "txt_desc";
        private const string                BackgroundCloseNodeName = "BackgroundCloseFullScreenScaler";
        /// <summary>
        /// Limits for the tooltip text width; ShowTip clamps the preferred width into this range
        /// before it rebuilds the layout.
        /// </summary>
        private const float                 MaxTextWidth            = 400f;
        private const float                 MinTextWidth            = 120f;

        private const string                InfoPopupNodeName       = "InfoPopup";
        private const string                InfoCardNodeName        = "img_InfoCard";
        private const string                InfoScrollNodeName      = "InfoScroll";
        private const string                InfoContentNodeName     = "InfoContent";
        private const string                InfoRowTemplateNodeName = "InfoRowTemplate";
        private const string                InfoTitleNodeName       = "txt_InfoTitle";
        private const string                InfoMaskNodeName        = "img_InfoMask";
        private const string                InfoCloseHintNodeName   = "txt_InfoCloseHint";
        private const string                RowBulletNodeName       = "txt_Bullet";
        private const string                RowLineNodeName         = "txt_Line";
        private const float                 InfoCardChrome          = 128f; // 卡片非文字區的高度
        private const float                 InfoScreenMargin        = 120f; // 螢幕可用高度 = 畫面高 - 上下各 120
        private const int                   InfoParagraphGap        = 28;   // 空行後段落的額外上距 (padding.top 用)
        private const float                 InfoBulletIndent        = 36f;  // bullet 列內文寬度縮減量
        private const int                   FitSmallMinPadding      = 40;   // fitSmall 調版時 content 上下留白的下限

        private const int                   MsgCloseHint            = 825;
        private const string                TxtCloseHint            = "點擊空白處關閉"; // Note: 沒有 MsgInfo 時的預設文字
        private const string                MsgLineBreak            = "/n"; // Note: 內容中表示換行的符號
        /// <summary>
        /// Must stay ordered from smallest to largest, because PickInfoCardSize scans forward for
        /// the first card tall enough and steps backward to shrink.
        /// </summary>
        private static readonly SocietiesPopupSize[]             InfoSizes        =
        {
            SocietiesPopupSize.Small,
            SocietiesPopupSize.Medium,
            SocietiesPopupSize.Large,
        };

        // Note: fitSmall 調版由大到小依序縮小字級與行距, 直到塞得進 small card
        private static readonly (int FontSize, float LineSpacing)[]          FitSmallStyles   =
        {
            (34, 1.30f),
            (32, 1.25f),
            (30, 1.20f),
            (30, 1.10f),
        };

        private const float                 TargetGap               = 8f;   // tooltip 與目標按鈕的距離
        private const float                 EdgeMargin              = 16f;  // tooltip 與螢幕邊緣的距離
        private const float                 ArrowSideInset          = 96f;  // 貼右/左側時 arrow 與右/左邊界的段距

        // Note: bullet 標記, 「— 」等非 bullet 的破折號不可列入
        private static readonly string[]    BulletMarks     =
        {
            "・",
            "•",
            "- ",
        };

        /// <summary>
        /// Says where the arrow sits along the tooltip's edge; with the up or down choice, it
        /// selects one of the six background sprites in BgSprite.
        /// </summary>
        private enum                        ArrowSide { Center, Right, Left }

        /// <summary>
        /// Assigned in the inspector; if a sprite for the chosen case is left null, PlaceNear keeps
        /// the current background sprite.
        /// </summary>
        [UnityEngine.SerializeField] private UnityEngine.Sprite _spriteUpCenter;
        [UnityEngine.SerializeField] private UnityEngine.Sprite _spriteUpRight;
        [UnityEngine.SerializeField] private UnityEngine.Sprite _spriteUpLeft;
        [UnityEngine.SerializeField] private UnityEngine.Sprite _spriteDownCenter;
        [UnityEngine.SerializeField] private UnityEngine.Sprite _spriteDownRight;
        [UnityEngine.SerializeField] private UnityEngine.Sprite _spriteDownLeft;
        /// <summary>
        /// Indexed by the integer value of SocietiesPopupSize in ApplyInfoCardSprite; a missing or
        /// null slot leaves the card image unchanged.
        /// </summary>
        [UnityEngine.SerializeField] private UnityEngine.Sprite[] _infoCardSprites  = new UnityEngine.Sprite[3];

        private UnityEngine.Canvas                          _canvas;
        private UnityEngine.RectTransform                   _rectLayout;
        private UnityEngine.RectTransform                   _rectTooltip;
        private UnityEngine.RectTransform                   _rectBg;
        private UnityEngine.UI.Image                        _imgBg;
        private UnityEngine.UI.Text                         _txtDesc;
        private BackgroundCloseActor                        _backgroundCloseActor;
        private UnityEngine.GameObject                      _infoPopup;
        private UnityEngine.RectTransform                   _infoCard;
        private UnityEngine.UI.Image                        _imgInfoCard;
        private UnityEngine.RectTransform                   _infoScrollRect;
        private UnityEngine.UI.ScrollRect                   _infoScroll;
        private UnityEngine.RectTransform                   _infoContent;
        private UnityEngine.GameObject                      _infoRowTemplate;
        private UnityEngine.UI.Text                         _txtInfoTitle;
        private UnityEngine.UI.Text                         _txtInfoCloseHint;
        /// <summary>
        /// True from the close-hint Push in ShowInfoPopup until the matching Pop in HideCanvas or
        /// SetInfoMode(false); it keeps the hint stack balanced.
        /// </summary>
        private bool                                        _infoShowing;
        private UnityEngine.UI.VerticalLayoutGroup          _infoContentLayout;
        /// <summary>
        /// Read from the row layout and row template in InitializeUI, so FitSmallCard and
        /// FillInfoRows can restore the defaults after a tighter style was used.
        /// </summary>
        private int                                         _defaultInfoPaddingTop;
        private int                                         _defaultInfoPaddingBottom;
        private int                                         _defaultLineFontSize;
        private float                                       _defaultLineSpacing;
        /// <summary>
        /// Parallel to the active rows: entry i is the trimmed, bullet-stripped text of row i.
        /// ApplyLineStyle uses it to rewrap each row at a new font size.
        /// </summary>
        private readonly List<string>                       _infoLines      = new List<string>();
        /// <summary>
        /// Reused buffer for GetWorldCorners, so GetTargetBounds does not allocate on each
        /// placement.
        /// </summary>
        private readonly UnityEngine.Vector3[]              _corners        = new UnityEngine.Vector3[4];

        /// <summary>
        /// Static, so any caller can check it without a reference; ShowCanvas sets it and
        /// HideCanvas clears it.
        /// </summary>
        public static                       bool                    IsOpened        { get; private set; }

        /// <summary>目標按鈕旁顯示小 tooltip; 點 canvas 任一處關閉</summary>
        public static void Show(UnityEngine.RectTransform target, string content)
        {
            // Empty input is dropped here, before any canvas is requested; ShowTip checks again
            // because it can also be reached through the event.
            if (target == null || string.IsNullOrEmpty(content))
            {
                return;
            }

            // The event is raised only inside the callback given to CloneSocietiesTip, and this
            // canvas reacts to it through OnEventTrigger.
            LobbyCreate.Inst.CloneSocietiesTip(() =>
            {
                SocietiesTipEvent.Trigger(SocietiesTipEventType.ShowTip, target, content, "", false);
            });
        }

        /// <summary>規則說明大卡片; 標列點成條、點空白處關閉, 大小依內容量自動挑; fitSmall 字小則縮小行距/邊距塞進 small card</summary>
        public static void ShowInfo(string title, string content, bool fitSmallCard = true)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            LobbyCreate.Inst.CloneSocietiesTip(() =>
            {
                SocietiesTipEvent.Trigger(SocietiesTipEventType.ShowInfo, null, content, title, fitSmallCard);
            });
        }

        /// <summary>
        /// Sends tip events to the two display modes or to HideCanvas; any other event type is
        /// ignored.
        /// </summary>
        public void OnEventTrigger(SocietiesTipEvent events)
        {
            switch (events.Type)
            {
                case SocietiesTipEventType.ShowTip:
                    ShowTip(events.Target, events.Content);

                    break;

                case SocietiesTipEventType.ShowInfo:
                    ShowInfoPopup(events.Title, events.Content, events.FitSmall);

                    break;

                case SocietiesTipEventType.HideTip:
                    HideCanvas();

                    break;
            }
        }

        /// <summary>收到 CloseInfo 時收掉 tip</summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            if (events.Type == SocietiesEventType.CloseInfo)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.BG_ANIMATION_CONTROL)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Keeps the static IsOpened flag in step with the base visibility call.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        /// <summary>
        /// Also used as the close callback for both the background closer and the info mask, so it
        /// must work whichever mode is showing.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;

            // Pops only when the card pushed the hint, so closing a plain tooltip leaves the hint
            // stack alone.
            if (_infoShowing)
            {
                SocietiesCloseHintStack.Pop(_txtInfoCloseHint);
            }

            _infoShowing = false;
        }

        /// <summary>
        /// Looks up every node by name through Utilities.Select; renaming a node in the prefab
        /// breaks the matching lookup here.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _canvas         = GetComponent<UnityEngine.Canvas>();
            _rectLayout     = Utilities.Select(RootTransformCache, transform, LayoutNodeName).GetComponent<UnityEngine.RectTransform>();
            _rectTooltip    = Utilities.Select(RootTransformCache, transform, TooltipNodeName).GetComponent<UnityEngine.RectTransform>();
            _rectBg         = Utilities.Select(RootTransformCache, transform, BgNodeName).GetComponent<UnityEngine.RectTransform>();
            _imgBg          = _rectBg.GetComponent<UnityEngine.UI.Image>();
            _txtDesc        = Utilities.Select(RootTransformCache, transform, TxtDescNodeName).GetComponent<UnityEngine.UI.Text>();
            // The tooltip text is taken out of automatic wrapping; ShowTip wraps it by hand only
            // when the text is too wide and CJK.
            LegacyTextAutoWrap.Exclude(_txtDesc);

            // Clicking the full-screen background closes the tooltip; SetInfoMode turns this
            // object off in card mode so only the mask closes the card.
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, BackgroundCloseNodeName).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = HideCanvas;

            _infoPopup              = Utilities.Select(RootTransformCache, transform, InfoPopupNodeName);
            _infoCard               = Utilities.Select(RootTransformCache, transform, InfoCardNodeName).GetComponent<UnityEngine.RectTransform>();
            _imgInfoCard            = _infoCard.GetComponent<UnityEngine.UI.Image>();
            _infoScroll             = Utilities.Select(RootTransformCache, transform, InfoScrollNodeName).GetComponent<UnityEngine.UI.ScrollRect>();
            _infoScrollRect         = _infoScroll.GetComponent<UnityEngine.RectTransform>();
            _infoContent            = Utilities.Select(RootTransformCache, transform, InfoContentNodeName).GetComponent<UnityEngine.RectTransform>();
            _infoRowTemplate        = Utilities.Select(RootTransformCache, transform, InfoRowTemplateNodeName);
            _txtInfoTitle           = Utilities.Select(RootTransformCache, transform, InfoTitleNodeName).GetComponent<UnityEngine.UI.Text>();
            _txtInfoCloseHint       = Utilities.Select(RootTransformCache, transform, InfoCloseHintNodeName).GetComponent<UnityEngine.UI.Text>();
            _infoContentLayout      = _infoContent.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
            // Captures the prefab padding and the template's font size and line spacing before any
            // fit-small change, so later restores go back to these values.
            _defaultInfoPaddingTop  = _infoContentLayout.padding.top;
            _defaultInfoPaddingBottom = _infoContentLayout.padding.bottom;
            // The template is child 0 of the content; its txt_Line text holds the default style
            // copied by every row.
            UnityEngine.UI.Text template = _infoRowTemplate.transform.Find(RowLineNodeName).GetComponent<UnityEngine.UI.Text>();
            _defaultLineFontSize    = template.fontSize;
            _defaultLineSpacing     = template.lineSpacing;

            // Clicking the mask around the card plays the cancel sound and hides the canvas.
            var infoMask = Utilities.Select(RootTransformCache, transform, InfoMaskNodeName).GetOrAddComponent<ClickEventWithSound>();
            infoMask.SoundType = SoundType.Cancel;
            infoMask.OnClickCall = HideCanvas;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // The three subscriptions match the three OnEventTrigger overloads and are undone in
            // the same order in UnregisterEvent.
            Utility.Event.EventMGR.Subscribe<SocietiesTipEvent>(this);
            Utility.Event.EventMGR.Subscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<SocietiesTipEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden; `_infoShowing` is still false here, so no Pop happens.
            HideCanvas();
        }

        /// <summary>
        /// Builds the small tooltip: sets the text, fixes its width, rebuilds the layout so the
        /// size is current, then positions the tooltip and shows the canvas.
        /// </summary>
        private void ShowTip(UnityEngine.RectTransform target, string content)
        {
            if (target == null || string.IsNullOrEmpty(content))
            {
                return;
            }

            // Switching off card mode first also pops a pending close hint if a card was open.
            SetInfoMode(false);

            _txtDesc.text = content;

            // Example: a preferred width of 90 becomes 120, 250 stays 250, and 600 becomes 400,
            // which then triggers manual wrapping for CJK text.
            float preferred = _txtDesc.preferredWidth;
            float width     = UnityEngine.Mathf.Clamp(preferred, MinTextWidth, MaxTextWidth);
            _txtDesc.rectTransform.sizeDelta = new UnityEngine.Vector2(width, _txtDesc.rectTransform.sizeDelta.y);
            if (preferred > MaxTextWidth && LegacyTextAutoWrap.IsCjk())
            {
                _txtDesc.text = LegacyTextWrap.WrapLines(_txtDesc, content);
            }
            // The rebuild has to happen before PlaceNear, which reads the tooltip's rect and
            // preferred size to clamp it on screen.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTooltip);

            PlaceNear(target);
            ShowCanvas();
        }

        /// <summary>
        /// Builds the rules card: rows first, then the canvas is shown, then heights are measured,
        /// optionally fitted to the small card, and only then are the card and scroll area resized.
        /// </summary>
        private void ShowInfoPopup(string title, string content, bool fitSmall)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            SetInfoMode(true);

            _txtInfoTitle.text     = title ?? string.Empty;
            _txtInfoCloseHint.text = SocietiesBossDefine.Msg(MsgCloseHint, TxtCloseHint);

            // Resets padding that an earlier fit-small pass may have changed, so each showing
            // measures from the prefab defaults.
            SetInfoPadding(_defaultInfoPaddingTop, _defaultInfoPaddingBottom);
            FillInfoRows(content);
            ShowCanvas(); // Note: 需先 active 才能正確計算 LayoutGroup 的高度
            // Measuring happens after ShowCanvas, because an inactive layout group reports no
            // usable preferred height.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_infoContent);

            float contentHeight = UnityEngine.UI.LayoutUtility.GetPreferredHeight(_infoContent);
            if (fitSmall)
            {
                contentHeight = FitSmallCard(contentHeight);
            }
            // needHeight is the content height plus the card's non-text height; for example, 600
            // content plus 128 gives 728.
            float needHeight = contentHeight + InfoCardChrome;

            // The usable height is the screen area height minus InfoScreenMargin on both top and
            // bottom.
            SocietiesPopupSize size     = PickInfoCardSize(needHeight, GetScreenArea().height - InfoScreenMargin * 2f);
            var                cardSize = SocietiesPopupSizeTable.Get(size);
            // The card shrinks toward the content but never below 760; for example, a need of 728
            // gives 760, and a need of 900 on a taller card gives 900.
            cardSize.y = UnityEngine.Mathf.Clamp(needHeight, 760f, cardSize.y);

            ApplyInfoCardSprite(size);

            // The scroll view takes what remains after the card chrome, so a 760 card gives a 632
            // scroll area.
            float scrollHeight = cardSize.y - InfoCardChrome;
            _infoScrollRect.sizeDelta = new UnityEngine.Vector2(_infoScrollRect.sizeDelta.x, scrollHeight);
            _infoCard.sizeDelta       = cardSize;

            // Stops leftover inertia and scrolls back to the top; scrolling is only enabled when
            // the content is taller than the area.
            _infoScroll.StopMovement();
            _infoScroll.vertical = contentHeight > scrollHeight;
            _infoScroll.verticalNormalizedPosition = 1f;

            // Pushes only on the first showing, so calling ShowInfo again while the card is open
            // does not stack a second hint.
            if (!_infoShowing)
            {
                SocietiesCloseHintStack.Push(_txtInfoCloseHint);
            }

            _infoShowing = true;
        }

        /// <summary>
        /// Example with heights 800, 1000 and 1200 for small, medium and large: a need of 900 picks
        /// medium; if maxHeight were 950 it steps back to small, and the content then scrolls. With
        /// no card tall enough, it starts from large.
        /// </summary>
        private static SocietiesPopupSize PickInfoCardSize(float needHeight, float maxHeight)
        {
            // Note: 依各尺寸實際高度挑出能容納內容的最小卡片
            int                index = InfoSizes.Length - 1;
            for (int i = 0; i < InfoSizes.Length; i++)
            {
                if (SocietiesPopupSizeTable.Get(InfoSizes[i]).y >= needHeight)
                {
                    index = i;

                    break;
                }
            }

            // Note: 卡片高於可用高度時改用更小的卡片, 內容可捲動
            while (index > 0 && SocietiesPopupSizeTable.Get(InfoSizes[index]).y > maxHeight)
            {
                // Stops at index 0, so the small card is returned even when it is taller than the
                // screen allows.
                index--;
            }

            return InfoSizes[index];
        }

        /// <summary>
        /// Tries each FitSmallStyles entry in turn with the minimum padding and returns the first
        /// one whose content fits the small card's text area. If none fits, it restores the default
        /// style and padding and returns the height it was given.
        /// </summary>
        private float                               FitSmallCard(float defaultHeight)
        {
            // The space for text inside a small card, using the same chrome deduction as
            // ShowInfoPopup.
            float                       smallH = SocietiesPopupSizeTable.Get(SocietiesPopupSize.Small).y - InfoCardChrome;

            for (int i = 0; i < FitSmallStyles.Length; i++)
            {
                ApplyLineStyle(FitSmallStyles[i].FontSize, FitSmallStyles[i].LineSpacing);
                // Padding is reset to the minimum on each try, so a fit is judged by the text
                // alone.
                SetInfoPadding(FitSmallMinPadding, FitSmallMinPadding);
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_infoContent);

                float                   contentH = UnityEngine.UI.LayoutUtility.GetPreferredHeight(_infoContent);
                if (contentH <= smallH)
                {
                    // Note: 有多餘高度時分給上下 padding 讓內容垂直置中; padding 是 label 內縮不影響折行
                    int                 empty = UnityEngine.Mathf.FloorToInt(smallH - contentH);
                    // Splits the spare height between top and bottom; a spare of 35.6 floors to
                    // 35, giving top 40 + 17 = 57 and bottom 40 + 18 = 58.
                    SetInfoPadding(FitSmallMinPadding + empty / 2, FitSmallMinPadding + empty - empty / 2);
                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_infoContent);

                    return UnityEngine.UI.LayoutUtility.GetPreferredHeight(_infoContent);
                }
            }

            // No style fit, so each row is rewrapped at the default font size; the caller keeps
            // the original measured height.
            ApplyLineStyle(_defaultLineFontSize, _defaultLineSpacing);
            SetInfoPadding(_defaultInfoPaddingTop, _defaultInfoPaddingBottom);
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_infoContent);

            return defaultHeight;
        }

        /// <summary>
        /// Rewraps every row from the stored original text instead of the current text, so earlier
        /// manual line breaks do not build up across styles.
        /// </summary>
        private void                                ApplyLineStyle(int fontSize, float lineSpacing)
        {
            for (int i = 0; i < _infoLines.Count; i++)
            {
                UnityEngine.Transform       row  = InfoRow(i).transform;
                UnityEngine.UI.Text         line = row.Find(RowLineNodeName).GetComponent<UnityEngine.UI.Text>();
                line.fontSize     = fontSize;
                line.lineSpacing  = lineSpacing;
                // The bullet only gets the line spacing so its height matches the wrapped text
                // beside it.
                line.text         = LegacyTextWrap.WrapLines(line, _infoLines[i]);
                row.Find(RowBulletNodeName).GetComponent<UnityEngine.UI.Text>().lineSpacing = lineSpacing;
            }
        }

        /// <summary>
        /// Skips the assignment when nothing changes, which avoids needlessly dirtying the layout
        /// group.
        /// </summary>
        private void                                SetInfoPadding(int top, int bottom)
        {
            UnityEngine.RectOffset      p = _infoContentLayout.padding;
            if (p.top == top && p.bottom == bottom)
            {
                return;
            }
            _infoContentLayout.padding = new UnityEngine.RectOffset(p.left, p.right, top, bottom);
        }

        /// <summary>
        /// Casts the size enum to an index into the inspector sprite array; a missing image, array
        /// or slot returns without change.
        /// </summary>
        private void                                ApplyInfoCardSprite(SocietiesPopupSize size)
        {
            int                        index = (int)size;
            if (_imgInfoCard == null || _infoCardSprites == null || index >= _infoCardSprites.Length)
            {
                return;
            }

            // Note: 未指定 sprite 時保留原底圖不變
            UnityEngine.Sprite         sprite = _infoCardSprites[index];
            if (sprite != null)
            {
                _imgInfoCard.sprite = sprite;
            }
        }

        /// <summary>
        /// Only one mode is active at a time: the tooltip with its background closer, or the card
        /// with its mask.
        /// </summary>
        private void                                SetInfoMode(bool info)
        {
            _rectTooltip.gameObject.SetActive(!info);
            _infoPopup.SetActive(info);

            // Note: 說明卡片模式改由 InfoMask 負責點擊關閉
            _backgroundCloseActor.gameObject.SetActive(!info);

            // Handles a tooltip shown while the card is open, keeping the hint stack balanced even
            // without HideCanvas.
            if (!info && _infoShowing)
            {
                SocietiesCloseHintStack.Pop(_txtInfoCloseHint);
                _infoShowing = false;
            }
        }

        /// <summary>
        /// Splits the content into lines, with the "/n" marker treated like a real newline. Each
        /// non-empty line becomes an active row, reused or cloned from the template, and leftover
        /// rows are hidden.
        /// </summary>
        private void                                FillInfoRows(string content)
        {
            string[]               parts  = content.Replace(MsgLineBreak, "\n").Split('\n');
            // Row text width follows the scroll view's current width; bullet rows lose
            // InfoBulletIndent to make room for the marker.
            float                  width  = _infoScrollRect.sizeDelta.x;
            int                    used   = 0;
            bool                   gap    = false;

            // Note: 記下各行原文, 供 fitSmall 調版時重新折行
            _infoLines.Clear();

            for (int i = 0; i < parts.Length; i++)
            {
                // Each line is trimmed, so lines holding only whitespace count as blank and turn
                // into paragraph gaps.
                string             line = parts[i].Trim();
                if (line.Length == 0)
                {
                    // Note: 空行轉為下一列的段距, 開頭的空行忽略
                    gap = used > 0;

                    continue;
                }

                // Example: "・ Rule A" becomes "Rule A" with the bullet shown; "— note" stays a
                // plain row.
                bool               bullet = TryStripBullet(ref line);
                // `used` counts rows filled so far and also ends up as the number of entries in
                // _infoLines.
                UnityEngine.GameObject              row    = InfoRow(used++);
                row.SetActive(true);

                // Note: 空行後的段落多加一段額外上距
                row.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().padding = new UnityEngine.RectOffset(0, 0, gap ? InfoParagraphGap : 0, 0);
                // The gap is used only once, so only the first row after one or more blank lines
                // gets the extra top padding.
                gap = false;

                UnityEngine.Component               bulletText = row.transform.Find(RowBulletNodeName);
                bulletText.gameObject.SetActive(bullet);
                // Font sizes from a previous fit-small pass are replaced here with the default
                // spacing and, through SetText, the default font size.
                bulletText.GetComponent<UnityEngine.UI.Text>().lineSpacing = _defaultLineSpacing;

                UnityEngine.UI.Text         lineText = row.transform.Find(RowLineNodeName).GetComponent<UnityEngine.UI.Text>();
                lineText.lineSpacing = _defaultLineSpacing;
                UnityEngine.RectTransform   lineRect = lineText.rectTransform;
                lineRect.sizeDelta = new UnityEngine.Vector2(bullet ? width - InfoBulletIndent : width, lineRect.sizeDelta.y);
                LegacyTextWrap.SetText(lineText, line, _defaultLineFontSize);

                // Stored after bullet stripping so that ApplyLineStyle rewraps the same text that
                // SetText placed.
                _infoLines.Add(line);
            }

            // Row i lives at child i + 1, so children from used + 1 on are leftovers from a longer
            // earlier content; the template check is an extra guard.
            for (int i = used + 1; i < _infoContent.childCount; i++) // 0 是模板節點
            {
                UnityEngine.GameObject             child = _infoContent.GetChild(i).gameObject;
                if (child != _infoRowTemplate)
                {
                    child.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Maps a row index to child index + 1, skipping the template. It returns an existing
        /// child, or clones the template under the content when there are not enough rows.
        /// </summary>
        private UnityEngine.GameObject                         InfoRow(int index)
        {
            int                        child = index + 1; // Note: 0 是模板節點
            if (child < _infoContent.childCount)
            {
                return _infoContent.GetChild(child).gameObject;
            }

            return UnityEngine.GameObject.Instantiate(_infoRowTemplate, _infoContent, false);
        }

        /// <summary>
        /// Checks the marks in array order with ordinal matching; on a match it removes the mark
        /// and any whitespace after it, then returns true. The "- " mark needs the space, so "-5"
        /// is not a bullet.
        /// </summary>
        private static bool                         TryStripBullet(ref string line)
        {
            for (int i = 0; i < BulletMarks.Length; i++)
            {
                if (line.StartsWith(BulletMarks[i], System.StringComparison.Ordinal))
                {
                    line = line.Substring(BulletMarks[i].Length).TrimStart();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Positions the tooltip in _rectLayout local space: below the target if it fits above the
        /// screen's bottom edge, otherwise above it. It is centered on the target unless that would
        /// cross a side edge.
        /// </summary>
        private void                                PlaceNear(UnityEngine.RectTransform target)
        {
            GetTargetBounds(target, out var targetMin, out var targetMax);

            UnityEngine.Rect                           area   = GetScreenArea();
            // Takes the larger of the current rect and the preferred size, in case the rect has
            // not yet grown to the rebuilt content.
            UnityEngine.Vector2                        size   = _rectTooltip.rect.size;
            size.x = UnityEngine.Mathf.Max(size.x, UnityEngine.UI.LayoutUtility.GetPreferredWidth(_rectTooltip));
            size.y = UnityEngine.Mathf.Max(size.y, UnityEngine.UI.LayoutUtility.GetPreferredHeight(_rectTooltip));

            float                      halfW         = size.x * 0.5f;

            // Note: 預設放在目標下方, 下緣裝不下再放到目標上方
            bool                       arrowUp      = targetMin.y - TargetGap - size.y >= area.yMin;
            float                      y             = arrowUp
                ? targetMin.y - TargetGap
                : targetMax.y + TargetGap;

            // Note: 水平置中於目標; 貼左/右邊界則改貼邊且箭頭離邊一段距離指向目標
            float                      centerX       = (targetMin.x + targetMax.x) * 0.5f;
            // The allowed range for the tooltip's center that keeps EdgeMargin on both sides; for
            // example, with xMax 540 and halfW 150, maxCenterX is 374.
            float                      minCenterX    = area.xMin + EdgeMargin + halfW;
            float                      maxCenterX    = area.xMax - EdgeMargin - halfW;

            ArrowSide                  side          = ArrowSide.Center;
            float                      x             = centerX;
            // Near the right edge, the tooltip's right side is placed ArrowSideInset past the
            // target center; a center of 500 with halfW 150 gives x = 446 before clamping.
            if (centerX > maxCenterX)
            {
                side = ArrowSide.Right;
                x    = centerX + ArrowSideInset - halfW;
            }
            else if (centerX < minCenterX)
            {
                side = ArrowSide.Left;
                // Mirror of the right case: the left side sits ArrowSideInset to the left of the
                // target center.
                x    = centerX - ArrowSideInset + halfW;
            }

            // Note: 可用範圍比 tooltip 還窄時上下限會反轉, 直接置中於螢幕
            x = minCenterX <= maxCenterX ? UnityEngine.Mathf.Clamp(x, minCenterX, maxCenterX) : area.center.x;

            // A null sprite for the chosen case keeps the sprite already on the background.
            UnityEngine.Sprite                         bg     = BgSprite(side, arrowUp);
            if (bg != null)
            {
                _imgBg.sprite = bg;
            }

            // Resets the scale, so the background is never left flipped or scaled.
            _rectBg.localScale = UnityEngine.Vector3.one;

            // Pivot y of 1 anchors the top edge at y when the tooltip is below the target; 0
            // anchors the bottom edge when it is above.
            _rectTooltip.pivot            = new UnityEngine.Vector2(0.5f, arrowUp ? 1f : 0f);
            _rectTooltip.anchoredPosition = new UnityEngine.Vector2(x, y);
        }

        private UnityEngine.Sprite                             BgSprite(ArrowSide side, bool arrowUp)
        {
            switch (side)
            {
                case ArrowSide.Right: return arrowUp ? _spriteUpRight   : _spriteDownRight;
                case ArrowSide.Left:  return arrowUp ? _spriteUpLeft    : _spriteDownLeft ;

                default:              return arrowUp ? _spriteUpCenter  : _spriteDownCenter;
            }
        }

        /// <summary>
        /// Turns the screen's bottom-left and top-right pixels into _rectLayout local coordinates,
        /// giving the visible region that both placement and card sizing use.
        /// </summary>
        private UnityEngine.Rect                               GetScreenArea()
        {
            UnityEngine.Camera                         camera  = CameraOf(_canvas);
            UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectLayout, UnityEngine.Vector2.zero, camera, out var bottomLeft);
            UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectLayout, new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height), camera, out var topRight);
            // An empty or inverted rect, as can happen before the canvas is laid out, falls back
            // to the layout's own rect.
            UnityEngine.Rect result = UnityEngine.Rect.MinMaxRect(bottomLeft.x, bottomLeft.y, topRight.x, topRight.y);

            // Note: 換算結果無有效尺寸時退回 Layout 本身的範圍
            if (result.width <= 0f || result.height <= 0f)
            {
                return _rectLayout.rect;
            }

            return result;
        }

        /// <summary>
        /// Finds the target's axis-aligned bounds in this canvas's layout space, even when the
        /// target belongs to another canvas with a different camera.
        /// </summary>
        private void                                GetTargetBounds(UnityEngine.RectTransform target, out UnityEngine.Vector2 min, out UnityEngine.Vector2 max)
        {
            // Each canvas is projected with its own root camera: target corners go to the screen
            // through the target's camera, then into local space through this canvas's camera.
            UnityEngine.Camera                         targetCamera = CameraOf(target.GetComponentInParent<UnityEngine.Canvas>());
            UnityEngine.Camera                         uiCamera     = CameraOf(_canvas);
            target.GetWorldCorners(_corners);

            // Starting from the extreme float values lets the first corner set both min and max.
            min = new UnityEngine.Vector2(float.MaxValue, float.MaxValue);
            max = new UnityEngine.Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < _corners.Length; i++)
            {
                UnityEngine.Vector2                        screen = UnityEngine.RectTransformUtility.WorldToScreenPoint(targetCamera, _corners[i]);
                UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectLayout, screen, uiCamera, out var local);
                min = UnityEngine.Vector2.Min(min, local);
                max = UnityEngine.Vector2.Max(max, local);
            }
        }

        /// <summary>
        /// Follows the Unity convention that screen-space overlay canvases use a null camera in
        /// RectTransformUtility calls; other render modes use the root canvas's world camera.
        /// </summary>
        private static UnityEngine.Camera                      CameraOf(UnityEngine.Canvas canvas)
        {
            if (canvas == null)
            {
                return null;
            }

            UnityEngine.Canvas root = canvas.rootCanvas;
            return root.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
        }
    }
}
