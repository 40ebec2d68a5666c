/*
 * Runs a reusable modal dialog. SetContent fills in the title, body and up to three buttons and
 * picks one of three looks. The buttons and a background tap write a BoxResult, and GetReplyAsync
 * polls each frame until that result is no longer None. Awake looks up the child objects once and
 * records the prefab's sizes, paddings, sprites, colours and fonts, so the Library and Friend
 * looks can be applied and later undone by writing those values back. ResetData clears the box and
 * cancels any pending wait so the same instance can be shown again.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class MessageBox : MonoBehaviour
    {
        /// <summary>
        /// Fixed measurements for one non-default look. ApplyThemeStyle uses them for the frame and
        /// buttons, and SetContent uses them for the body font size.
        /// </summary>
        private readonly struct ThemeLayout
        {
            public readonly float FrameWidth;

            public readonly float FrameHeight;

            /// <summary>
            /// The frame's top padding never drops below this value plus 20.
            /// </summary>
            public readonly float TitleCover;

            /// <summary>
            /// The target vertical centre of the body, measured down from the frame top. Top
            /// padding is chosen as this value minus half the body height.
            /// </summary>
            public readonly float BodyCenterY;

            /// <summary>
            /// The bottom padding of the frame's vertical layout group in this look.
            /// </summary>
            public readonly int PaddingBottom;

            public readonly int ButtonFontSize;

            public readonly int BodyFontSize;

            /// <summary>
            /// The size of each button. The Friend look swaps in FriendSingleButtonSize when it
            /// shows only one button.
            /// </summary>
            public readonly Vector2 ButtonSize;

            public ThemeLayout(float frameWidth, float frameHeight, float titleCover, float bodyCenterY, int paddingBottom, int buttonFontSize, int bodyFontSize, Vector2 buttonSize)
            {
                FrameWidth = frameWidth;
                FrameHeight = frameHeight;
                TitleCover = titleCover;
                BodyCenterY = bodyCenterY;
                PaddingBottom = paddingBottom;
                ButtonFontSize = buttonFontSize;
                BodyFontSize = bodyFontSize;
                ButtonSize = buttonSize;
            }
        }

        /// <summary>
        /// Chosen in SetContent. Friend wins over Library when both flags are set.
        /// </summary>
        private enum BoxTheme
        {
            Default,
            Library,
            Friend
        }

        /// <summary>
        /// None means no answer yet, and GetReplyAsync keeps waiting while Result holds it.
        /// </summary>
        public enum BoxResult
        {
            None,
            Close,
            Confirm,
            Cancel
        }

        private Text txt_Title;

        private Image img_Title;

        private Text txt_Body;

        private Text txt_Cancel;

        private Text txt_Confirm;

        private Text txt_StoreTip;

        private GameObject btn_Close;

        private GameObject btn_Confirm;

        private GameObject btn_Cancel;

        private Image img_frame;

        private Image img_TitleCancel;

        private Image img_TitleConfirm;

        public Sprite normalFrame;

        public Sprite storeFrame;

        public Sprite errorFrame;

        [Header("圖書館樣式")]
        public Sprite libraryFrame;

        public Sprite libraryConfirm;

        public Sprite libraryCancel;

        [Header("好友樣式")]
        public Sprite friendFrame;

        public Sprite friendTitle;

        public Sprite friendConfirm;

        public Sprite friendConfirmSingle;

        public Sprite friendCancel;

        public Sprite friendCover;

        /// <summary>
        /// Optional. When it is assigned, SetContent points its close callback at
        /// OnBackgroundClose.
        /// </summary>
        public BackgroundCloseActor BackgroundCloseFullScreenScaler;

        /// <summary>
        /// The body rect, plus its prefab position and size captured in Initialize, so
        /// RestoreBodyRect can undo the height and offset that the themed layouts write.
        /// </summary>
        private RectTransform _bodyRect;

        private Vector2 _bodyAnchoredPosition;

        private Vector2 _bodySizeDelta;

        /// <summary>
        /// The arguments follow the constructor order: frame width, frame height, title cover, body
        /// centre Y, bottom padding, button font, body font, button size.
        /// </summary>
        private static readonly ThemeLayout LibraryLayout = new ThemeLayout(956f, 765f, 57f, 314f, 62, 42, 40, new Vector2(359f, 125f));

        private static readonly ThemeLayout FriendLayout = new ThemeLayout(992f, 800f, 122f, 360f, 23, 39, 37, new Vector2(400f, 155f));

        /// <summary>
        /// Used instead of FriendLayout.ButtonSize when the friend look shows a single button.
        /// </summary>
        private static readonly Vector2 FriendSingleButtonSize = new Vector2(420f, 155f);

        private const float FriendTitleOffsetY = -34.5f;

        private static readonly Vector2 FriendTitleSize = new Vector2(808f, 175f);

        /// <summary>
        /// Negative spacing makes the two friend buttons overlap by 12 units inside the horizontal
        /// layout group.
        /// </summary>
        private const float FriendButtonSpacing = -12f;

        private const float FriendButtonTextOffsetY = 3.5f;

        private const float ThemeMinGap = 20f;

        /// <summary>
        /// An opaque dark grey used for button text in both themed looks.
        /// </summary>
        private static readonly Color ThemeTextColor = new Color32(53, 53, 53, byte.MaxValue);

        /// <summary>
        /// The localization key for the friend look's dismiss hint text.
        /// </summary>
        private const string TapToCloseKey = "825";

        private GameObject _libraryTitle;

        private Image _imgLibraryTitle;

        private RectTransform _libraryTitleRect;

        private Text _txtLibraryTitle;

        private GameObject _friendDismiss;

        private HorizontalLayoutGroup _buttonGroup;

        /// <summary>
        /// These fields are filled by CacheThemeStyleDefaults. The Default look writes them back so
        /// that a box themed earlier returns to its prefab appearance.
        /// </summary>
        private Sprite _defaultTitleSprite;

        private Vector2 _defaultTitleSize;

        private Vector2 _defaultTitlePosition;

        private float _defaultButtonSpacing;

        private Vector2 _defaultButtonTextPosition;

        private RectTransform _frameRect;

        private VerticalLayoutGroup _frameLayout;

        private RectTransform _buttonAreaRect;

        private RectTransform _middleRect;

        private Image _imgConfirm;

        private Image _imgCancel;

        private BoxOutline _confirmOutline;

        private BoxOutline _cancelOutline;

        private float _defaultFrameWidth;

        private float _defaultFrameHeight;

        private float _defaultMiddleHeight;

        private int _defaultPaddingTop;

        private int _defaultPaddingBottom;

        private float _defaultSpacing;

        private Vector2 _defaultButtonSize;

        private Sprite _defaultConfirmSprite;

        private Sprite _defaultCancelSprite;

        private Color _defaultConfirmTint;

        private Color _defaultCancelTint;

        private Color _defaultButtonTextColor;

        private int _defaultButtonFontSize;

        private int _defaultBodyFontSize;

        private TextAnchor _defaultBodyAlignment;

        /// <summary>
        /// A name-to-object cache filled by the Select lookups in Initialize and
        /// CacheThemeStyleDefaults.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// The token for GetReplyAsync. ResetData cancels and replaces it so that a waiting caller
        /// stops instead of waiting on a stale box.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Written by the button callbacks and OnBackgroundClose, and reset to None by SetContent
        /// and ResetData.
        /// </summary>
        public BoxResult Result { get; private set; }

        /// <summary>
        /// Read by SetFriendDismissVisible so the dismiss hint can only appear in the friend look.
        /// </summary>
        public bool IsFriendTheme { get; private set; }

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Picks the frame sprite and decides whether the text title or the image title shows, with
        /// store taking priority over error. For an error box, an empty title shows the image title
        /// and a non-empty title shows the text title. A non-empty tipKey forces the text title and
        /// replaces its text with the localized tip.
        /// </summary>
        public void SetFrame(string title = "", bool isStore = false, bool isError = false, string tipKey = "")
        {
            if (isStore)
            {
                txt_Title.gameObject.SetActive(value: true);
                img_Title.gameObject.SetActive(value: false);
                img_frame.sprite = storeFrame;
            }
            else if (isError)
            {
                if (title == "")
                {
                    txt_Title.gameObject.SetActive(value: false);
                    img_Title.gameObject.SetActive(value: true);
                }
                else
                {
                    txt_Title.gameObject.SetActive(value: true);
                    img_Title.gameObject.SetActive(value: false);
                }
                img_frame.sprite = errorFrame;
                if (tipKey != "")
                {
                    txt_Title.gameObject.SetActive(value: true);
                    img_Title.gameObject.SetActive(value: false);
                    txt_Title.text = LocalizationMGR.Inst.GetLocalizedString(tipKey);
                }
            }
            else
            {
                txt_Title.gameObject.SetActive(value: false);
                img_Title.gameObject.SetActive(value: false);
                img_frame.sprite = normalFrame;
            }
        }

        public void SetContent(string title, string body, string cancel, string confirm, bool showBtnClose, bool showBtnConfirm, bool showBtnCancel, bool isStore = false, bool isStoreTip = false, bool isError = false, string tipKey = "", bool isLibrary = false, bool isFriend = false)
        {
            // Clearing the result first means an answer left over from the last showing cannot end
            // a new GetReplyAsync at once.
            Result = BoxResult.None;
            var theme = isFriend ? BoxTheme.Friend : (isLibrary ? BoxTheme.Library : BoxTheme.Default);
            IsFriendTheme = isFriend;
            txt_Title.text = title;
            // The Default look keeps the prefab font size. Library and Friend use their layout's
            // size, which matters because ApplyThemeStyle measures the body's preferred height
            // after this call.
            int bodyFontSize = theme == BoxTheme.Default ? _defaultBodyFontSize : GetLayout(theme).BodyFontSize;
            LegacyTextWrap.SetTextWithBaseFontSize(txt_Body, body, bodyFontSize);
            btn_Close.SetActive(showBtnClose);
            btn_Confirm.SetActive(showBtnConfirm);
            btn_Cancel.SetActive(showBtnCancel);
            img_TitleCancel.gameObject.SetActive(value: false);
            img_TitleConfirm.gameObject.SetActive(value: false);
            if (BackgroundCloseFullScreenScaler != null)
            {
                BackgroundCloseFullScreenScaler.CloseCallback = OnBackgroundClose;
            }
            // An empty label falls back to a localized default, but only for a button that is
            // shown. A hidden button keeps its old text.
            if (cancel != "" & showBtnCancel)
            {
                txt_Cancel.text = cancel;
            }
            else if (showBtnCancel)
            {
                txt_Cancel.text = LocalizationMGR.Inst.GetLocalizedString("14");
            }
            if (confirm != "" & showBtnConfirm)
            {
                txt_Confirm.text = confirm;
            }
            else if (showBtnConfirm)
            {
                txt_Confirm.text = LocalizationMGR.Inst.GetLocalizedString("71");
            }
            // Order matters here. SetFrame may replace txt_Title.text with a localized tip, and
            // ApplyThemeStyle then copies txt_Title.text into the themed title and overrides the
            // frame sprite and title visibility for themed looks.
            SetFrame(title, isStore, isError, tipKey);
            // hasTwoButtons is true only when both confirm and cancel are shown. The close button
            // does not count.
            ApplyThemeStyle(theme, showBtnConfirm & showBtnCancel);
            if (isStoreTip)
            {
                txt_StoreTip.gameObject.SetActive(value: true);
                string storeTipText = LocalizationMGR.Inst.GetLocalizedString("172");
                // The localized tip is wrapped in full-width corner brackets.
                txt_StoreTip.text = "【" + storeTipText + "】";
            }
            else
            {
                txt_StoreTip.gameObject.SetActive(value: false);
            }
        }

        /// <summary>
        /// Treats a background tap as Cancel, but only while the box is active and nothing has
        /// answered yet, so it never overwrites a button's result.
        /// </summary>
        public void OnBackgroundClose()
        {
            if (base.gameObject.activeInHierarchy && Result == BoxResult.None)
            {
                Result = BoxResult.Cancel;
            }
        }

        /// <summary>
        /// The hint appears only when it is requested and the box is in the friend look.
        /// </summary>
        public void SetFriendDismissVisible(bool visible)
        {
            if (_friendDismiss != null)
            {
                _friendDismiss.SetActive(visible && IsFriendTheme);
            }
        }

        /// <summary>
        /// Polls once per Update until a button or a background tap sets Result. If ResetData
        /// cancels the token first, UniTask.Yield throws OperationCanceledException to the caller
        /// instead of returning a result.
        /// </summary>
        public async UniTask<BoxResult> GetReplyAsync()
        {
            while (Result == BoxResult.None)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, cts.Token);
            }
            return Result;
        }

        /// <summary>
        /// Moves space from the frame's bottom padding into the layout spacing, so the layout's
        /// total height stays the same. The offset is rounded and clamped to between 0 and the
        /// current bottom padding. For example, an offset of 30.6 with a bottom padding of 62 moves
        /// 31: the bottom becomes 31 and the spacing grows by 31. ApplyThemeStyle rewrites padding
        /// and spacing, so call this after SetContent.
        /// </summary>
        public void LowerButtonArea(float offset)
        {
            int lowerAmount = Mathf.Clamp(Mathf.RoundToInt(offset), 0, _frameLayout.padding.bottom);
            _frameLayout.spacing += lowerAmount;
            _frameLayout.padding.bottom -= lowerAmount;
            LayoutRebuilder.MarkLayoutForRebuild(_frameRect);
        }

        /// <summary>
        /// Returns the box to an empty, unanswered state: buttons hidden, body rect restored, and
        /// the reply token replaced.
        /// </summary>
        public void ResetData()
        {
            txt_Title.text = string.Empty;
            txt_Body.text = string.Empty;
            btn_Close.SetActive(value: false);
            btn_Confirm.SetActive(value: false);
            btn_Cancel.SetActive(value: false);
            RestoreBodyRect();
            Result = BoxResult.None;
            // Cancelling before disposing releases any caller awaiting GetReplyAsync. A new source
            // is needed because a cancelled one cannot be used again.
            cts.Cancel();
            cts.Dispose();
            cts = new CancellationTokenSource();
        }

        private void Initialize()
        {
            img_frame = RootTransformCache.Select(base.transform, "img_Frame").GetOrAddComponent<Image>();
            img_Title = RootTransformCache.Select(base.transform, "img_Title").GetOrAddComponent<Image>();
            img_TitleCancel = RootTransformCache.Select(base.transform, "img_TitleCancel").GetOrAddComponent<Image>();
            img_TitleConfirm = RootTransformCache.Select(base.transform, "img_TitleConfirm").GetOrAddComponent<Image>();
            txt_Title = RootTransformCache.Select(base.transform, "txt_Title").GetOrAddComponent<Text>();
            txt_Body = RootTransformCache.Select(base.transform, "txt_Body").GetOrAddComponent<Text>();
            _bodyRect = txt_Body.rectTransform;
            // Captured before any theme changes the body rect, so RestoreBodyRect has the prefab
            // values.
            _bodyAnchoredPosition = _bodyRect.anchoredPosition;
            _bodySizeDelta = _bodyRect.sizeDelta;
            txt_Cancel = RootTransformCache.Select(base.transform, "txt_Cancel").GetOrAddComponent<Text>();
            txt_Confirm = RootTransformCache.Select(base.transform, "txt_Confirm").GetOrAddComponent<Text>();
            txt_StoreTip = RootTransformCache.Select(base.transform, "txt_StoreTip").GetOrAddComponent<Text>();
            btn_Close = RootTransformCache.Select(base.transform, "btn_Close");
            // Close and Cancel use the cancel sound, while Confirm keeps the component's default
            // sound.
            btn_Close.GetOrAddComponent<ClickEventWithSound>().SoundType = SoundType.Cancel;
            // Clicking only records the result. Nothing here hides the box.
            btn_Close.GetOrAddComponent<ClickEventWithSound>().OnClickCall = delegate
            {
                Result = BoxResult.Close;
            };
            btn_Confirm = RootTransformCache.Select(base.transform, "btn_Confirm");
            btn_Confirm.GetOrAddComponent<ClickEventWithSound>().OnClickCall = delegate
            {
                Result = BoxResult.Confirm;
            };
            btn_Cancel = RootTransformCache.Select(base.transform, "btn_Cancel");
            btn_Cancel.GetOrAddComponent<ClickEventWithSound>().SoundType = SoundType.Cancel;
            btn_Cancel.GetOrAddComponent<ClickEventWithSound>().OnClickCall = delegate
            {
                Result = BoxResult.Cancel;
            };
            // This must run last because it reads btn_Confirm, txt_Body, txt_Confirm, txt_StoreTip
            // and img_frame, which are found above.
            CacheThemeStyleDefaults();
        }

        /// <summary>
        /// Finds the objects the themed looks change and records their prefab values, which
        /// ApplyThemeStyle writes back for the Default look.
        /// </summary>
        private void CacheThemeStyleDefaults()
        {
            _libraryTitle = RootTransformCache.Select(base.transform, "LibraryTitle");
            _imgLibraryTitle = _libraryTitle.GetComponent<Image>();
            _libraryTitleRect = (RectTransform)_libraryTitle.transform;

            _friendDismiss = RootTransformCache.Select(base.transform, "txt_FriendDismiss");
            CloseHintFlash.Attach(_friendDismiss);
            // The button row is the parent of btn_Confirm. Its layout group spacing is what the
            // friend look changes.
            _buttonGroup = btn_Confirm.transform.parent.GetComponent<HorizontalLayoutGroup>();

            _txtLibraryTitle = RootTransformCache.Select(base.transform, "txt_LibraryTitle").GetOrAddComponent<Text>();
            _frameRect = img_frame.rectTransform;
            _frameLayout = img_frame.GetComponent<VerticalLayoutGroup>();
            // The body's parent is the middle block whose height the themed layouts set. The store
            // tip's parent is the button area, whose height feeds the frame calculation.
            _middleRect = (RectTransform)txt_Body.transform.parent;
            _buttonAreaRect = (RectTransform)txt_StoreTip.transform.parent;
            _imgConfirm = RootTransformCache.Select(base.transform, "img_Confirm").GetOrAddComponent<Image>();
            _imgCancel = RootTransformCache.Select(base.transform, "img_Cancel").GetOrAddComponent<Image>();
            _confirmOutline = txt_Confirm.GetComponent<BoxOutline>();
            _cancelOutline = txt_Cancel.GetComponent<BoxOutline>();
            _defaultFrameWidth = _frameRect.sizeDelta.x;
            _defaultFrameHeight = _frameRect.sizeDelta.y;
            _defaultMiddleHeight = _middleRect.sizeDelta.y;
            _defaultPaddingTop = _frameLayout.padding.top;
            _defaultPaddingBottom = _frameLayout.padding.bottom;
            _defaultSpacing = _frameLayout.spacing;
            _defaultButtonSize = ((RectTransform)btn_Confirm.transform).sizeDelta;
            _defaultConfirmSprite = _imgConfirm.sprite;
            _defaultCancelSprite = _imgCancel.sprite;
            _defaultConfirmTint = _imgConfirm.color;
            _defaultCancelTint = _imgCancel.color;
            _defaultButtonTextColor = txt_Confirm.color;
            _defaultButtonFontSize = txt_Confirm.fontSize;
            _defaultBodyFontSize = txt_Body.fontSize;
            _defaultBodyAlignment = txt_Body.alignment;
            _defaultTitleSprite = _imgLibraryTitle.sprite;
            _defaultTitleSize = _libraryTitleRect.sizeDelta;
            _defaultTitlePosition = _libraryTitleRect.anchoredPosition;
            _defaultButtonSpacing = _buttonGroup.spacing;
            _defaultButtonTextPosition = txt_Confirm.rectTransform.anchoredPosition;
        }

        /// <summary>
        /// Applies the Library or Friend look, or undoes it for Default. It runs after the texts
        /// are set and SetFrame has run. isStoreTheme is true for both Library and Friend.
        /// </summary>
        private void ApplyThemeStyle(BoxTheme theme, bool hasTwoButtons)
        {
            bool isStoreTheme = theme != BoxTheme.Default;
            bool isFriendTheme = theme == BoxTheme.Friend;
            string titleText = txt_Title.text;
            // The themed title bar shows only when there is title text.
            _libraryTitle.SetActive(isStoreTheme && titleText != "");
            _friendDismiss.SetActive(isFriendTheme);
            if (isStoreTheme)
            {
                txt_Title.gameObject.SetActive(value: false);
                img_Title.gameObject.SetActive(value: false);
                img_frame.sprite = (isFriendTheme ? friendFrame : libraryFrame);
                _txtLibraryTitle.text = titleText;
            }
            if (isFriendTheme)
            {
                _friendDismiss.GetOrAddComponent<Text>().text = LocalizationMGR.Inst.GetLocalizedString(TapToCloseKey);
            }
            // The title sprite, size and position are always written, so moving from Friend to
            // another look restores the prefab title.
            _imgLibraryTitle.sprite = (isFriendTheme ? friendTitle : _defaultTitleSprite);
            _libraryTitleRect.sizeDelta = (isFriendTheme ? FriendTitleSize : _defaultTitleSize);
            _libraryTitleRect.anchoredPosition = (isFriendTheme ? new Vector2(_defaultTitlePosition.x, FriendTitleOffsetY) : _defaultTitlePosition);
            // For Default this returns LibraryLayout, but every use below is guarded by
            // isStoreTheme, so its values are not applied.
            ThemeLayout layout = GetLayout(theme);
            _frameRect.sizeDelta = new Vector2((isStoreTheme ? layout.FrameWidth : _defaultFrameWidth), _frameRect.sizeDelta.y);
            // Only the Library look left-aligns the body. Friend and Default use the prefab
            // alignment.
            txt_Body.alignment = ((theme != BoxTheme.Library) ? _defaultBodyAlignment : TextAnchor.MiddleLeft);
            if (isStoreTheme)
            {
                // The body is sized to its preferred height. Padding and spacing then aim to
                // centre the body near BodyCenterY and keep the buttons PaddingBottom above the
                // bottom edge. Example for Library with a body of 200 and a button area of 125:
                // frameCenterY is 765-62-125=578, the top padding is max(77,214)=214, the spacing
                // is max(20,578-214-200)=164, and the total is 214+200+164+125+62=765.
                float bodyHeight = txt_Body.preferredHeight;
                _bodyRect.sizeDelta = new Vector2(_bodyRect.sizeDelta.x, bodyHeight);
                _bodyRect.anchoredPosition = new Vector2(_bodyRect.anchoredPosition.x, bodyHeight * 0.5f);
                _middleRect.sizeDelta = new Vector2(_middleRect.sizeDelta.x, bodyHeight);
                float buttonAreaHeight = _buttonAreaRect.rect.height;
                float frameCenterY = layout.FrameHeight - (float)layout.PaddingBottom - buttonAreaHeight;
                float topPadding = Mathf.Max(layout.TitleCover + 20f, layout.BodyCenterY - bodyHeight * 0.5f);
                _frameLayout.padding.top = Mathf.RoundToInt(topPadding);
                _frameLayout.padding.bottom = layout.PaddingBottom;
                // With a 600 body in the same frame, the top padding becomes max(77,14)=77 and the
                // spacing max(20,-99)=20. The content then needs 884, so the frame grows past 765.
                // The frame never drops below FrameHeight.
                _frameLayout.spacing = Mathf.Max(20f, frameCenterY - (float)_frameLayout.padding.top - bodyHeight);
                float contentHeight = (float)_frameLayout.padding.top + bodyHeight + _frameLayout.spacing + buttonAreaHeight + (float)layout.PaddingBottom;
                _frameRect.sizeDelta = new Vector2(_frameRect.sizeDelta.x, Mathf.Max(layout.FrameHeight, contentHeight));
            }
            else
            {
                // The Default look restores every size, padding and spacing value the themed
                // branch may have changed.
                _frameRect.sizeDelta = new Vector2(_frameRect.sizeDelta.x, _defaultFrameHeight);
                _middleRect.sizeDelta = new Vector2(_middleRect.sizeDelta.x, _defaultMiddleHeight);
                _frameLayout.padding.top = _defaultPaddingTop;
                _frameLayout.padding.bottom = _defaultPaddingBottom;
                _frameLayout.spacing = _defaultSpacing;
            }
            // Marks the frame so Unity's layout recalculates with the new padding, spacing and
            // sizes.
            LayoutRebuilder.MarkLayoutForRebuild(_frameRect);
            // Default uses the prefab button size. Friend with one button uses
            // FriendSingleButtonSize, and every other case uses the layout's size.
            Vector2 buttonSize = ((!isStoreTheme) ? _defaultButtonSize : ((isFriendTheme && !hasTwoButtons) ? FriendSingleButtonSize : layout.ButtonSize));
            ((RectTransform)btn_Confirm.transform).sizeDelta = buttonSize;
            ((RectTransform)btn_Cancel.transform).sizeDelta = buttonSize;
            _buttonGroup.spacing = (isFriendTheme ? FriendButtonSpacing : _defaultButtonSpacing);
            switch (theme)
            {
                case BoxTheme.Library:
                    _imgConfirm.sprite = libraryConfirm;
                    _imgCancel.sprite = libraryCancel;
                    break;
                case BoxTheme.Friend:
                    // The friend confirm sprite depends on whether a cancel button sits beside it.
                    _imgConfirm.sprite = (hasTwoButtons ? friendConfirm : friendConfirmSingle);
                    _imgCancel.sprite = friendCancel;
                    break;
                default:
                    _imgConfirm.sprite = _defaultConfirmSprite;
                    _imgCancel.sprite = _defaultCancelSprite;
                    break;
            }
            // Themed sprites are shown untinted, and the prefab tint returns for the Default look.
            _imgConfirm.color = (isStoreTheme ? Color.white : _defaultConfirmTint);
            _imgCancel.color = (isStoreTheme ? Color.white : _defaultCancelTint);
            Color textColor = (isStoreTheme ? ThemeTextColor : _defaultButtonTextColor);
            int fontSize = (isStoreTheme ? layout.ButtonFontSize : _defaultButtonFontSize);
            txt_Confirm.color = textColor;
            txt_Cancel.color = textColor;
            txt_Confirm.fontSize = fontSize;
            txt_Cancel.fontSize = fontSize;
            Vector2 buttonTextPosition = (isFriendTheme ? new Vector2(_defaultButtonTextPosition.x, FriendButtonTextOffsetY) : _defaultButtonTextPosition);
            txt_Confirm.rectTransform.anchoredPosition = buttonTextPosition;
            txt_Cancel.rectTransform.anchoredPosition = buttonTextPosition;
            // Outlines on the button texts are optional. They are turned off in the themed looks
            // and back on for Default.
            if (_confirmOutline != null)
            {
                _confirmOutline.enabled = !isStoreTheme;
            }
            if (_cancelOutline != null)
            {
                _cancelOutline.enabled = !isStoreTheme;
            }
        }

        /// <summary>
        /// Any theme other than Friend gets LibraryLayout, including Default.
        /// </summary>
        private static ThemeLayout GetLayout(BoxTheme theme)
        {
            if (theme != BoxTheme.Friend)
            {
                return LibraryLayout;
            }
            return FriendLayout;
        }

        /// <summary>
        /// Undoes the body height and offset that ApplyThemeStyle sets for themed looks. It is
        /// skipped if Initialize has not yet captured the rect.
        /// </summary>
        private void RestoreBodyRect()
        {
            if (!(_bodyRect == null))
            {
                _bodyRect.anchoredPosition = _bodyAnchoredPosition;
                _bodyRect.sizeDelta = _bodySizeDelta;
            }
        }
    }
}
