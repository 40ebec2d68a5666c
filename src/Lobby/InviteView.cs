/*
 * Builds and refreshes the lobby invite panel. Initialize finds the named children once, caches
 * them, and wires the buttons, code input and help popup. Refresh then passes one InviteInfo
 * through the hero, my-code, fill-code, ladder and invitee sections in turn. The fill-code card's
 * height depends on two flags, the error line and the bound collapse, and ApplyFillCardLayout
 * always applies them to sizes captured at initialization. Bind and redeem requests go through
 * ClientSend behind sending flags that block repeat taps until Refresh, ShowBindError or
 * OnRedeemFailed clears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Looks up children of its own transform by name through _rootCache. The help popup is a
    /// separate root passed to Initialize and is searched through _helpCache.
    /// </summary>
    public class InviteView : MonoBehaviour
    {
        /// <summary>
        /// Used twice: as the input's characterLimit, and as the exact length OnBind requires after
        /// trimming. A shorter code never reaches ClientSend.
        /// </summary>
        private const int    CODE_LENGTH    = 5;
        /// <summary>
        /// Up to four tiers split the viewport width between them. Five or more use
        /// LADDER_SCROLL_ITEM_WIDTH each and turn on horizontal scrolling.
        /// </summary>
        private const int    LADDER_FIT_MAX = 4;
        // 檔位多到要水平捲動時，每個檔位的固定寬度
        private const float  LADDER_SCROLL_ITEM_WIDTH = 230f;
        /// <summary>
        /// 24 × 60 × 60 × 1000, used to round the remaining bind time up to whole days.
        /// </summary>
        private const long   MS_PER_DAY      = 86400000L;
        /// <summary>
        /// BindHours is divided by this with integer division, so 36 hours shows as 1 day and 168
        /// hours as 7.
        /// </summary>
        private const int    HOURS_PER_DAY   = 24;
        /// <summary>
        /// ApplyFillCardLayout adds this to the card and panel height while an error is shown. The
        /// gift row is moved by the separate FILL_ERROR_DESC_SHIFT.
        /// </summary>
        private const float  FILL_ERROR_SPACE     = 53f;   // 錯誤訊息那一行的高度
        private const float  FILL_ERROR_DESC_SHIFT = 56f;  // 說明文往下多讓出的量
        // 已綁定時收起輸入那一行所省下的高度
        private const float  FILL_BOUND_COLLAPSE  = 112f;

        // 已綁定文字自動縮字時的最小字級
        private const int    BOUND_TEXT_MIN_SIZE = 18;
        /// <summary>
        /// Must match the four numbered help heads and bodies found in InitializeHelp and the
        /// four-entry arrays built in ShowHelp.
        /// </summary>
        private const int    HELP_SECTION_COUNT = 4;
        private const float  HELP_HEAD_BODY_GAP = 8f;    // 小標題跟說明文的距離（比照填碼區）
        private const float  HELP_SECTION_GAP   = 40f;   // 兩段之間留 40，跟標題到第一段一致
        private const float  HELP_TITLE_GAP     = 40f;   // 標題底緣到第一段文字頂緣
        /// <summary>
        /// Added to the label's preferred width. The result is clamped between the tag's initial
        /// width and FILL_TAG_MAX_WIDTH.
        /// </summary>
        private const float  FILL_TAG_PADDING = 24f;
        private const float  FILL_TAG_MAX_WIDTH = 360f;

        /// <summary>
        /// Each of these titles gets ScrollFadeEffectText.EnsureOn during Initialize.
        /// </summary>
        private static readonly string[] FadeOutlineTitles =
        {
            "txt_InviteHeader",
            "txt_HeroTitle",
            "txt_LadderTitle",
        };

        // 待填欄位文字、已綁定後填入的邀請碼
        private static readonly Color InputTextColor = new Color32(53, 53, 53, 255);
        private static readonly Color InputBoundTextColor = new Color32(140, 153, 159, 255);

        /// <summary>
        /// These are properties, so every read fetches the string again and reflects the language
        /// current at that moment. Nothing is cached.
        /// </summary>
        private static string TxtMyCodeTitle     => LocalizationMGR.Inst.GetLocalizedString("9052");
        private static string TxtMyCodeDesc      => LocalizationMGR.Inst.GetLocalizedString("9053");
        private static string TxtFillTitle       => LocalizationMGR.Inst.GetLocalizedString("9054");
        private static string TxtFillDesc        => LocalizationMGR.Inst.GetLocalizedString("9055");
        private static string TxtPlaceholder     => LocalizationMGR.Inst.GetLocalizedString("9056");
        private static string TxtFillLeft        => LocalizationMGR.Inst.GetLocalizedString("9057");
        /// <summary>
        /// Chosen only when the day count is exactly 1. Zero days and two or more use TxtFillLeft.
        /// </summary>
        private static string TxtFillLeftOne     => FallbackText.Get("9098", "剩 {0} 天", "剩 {0} 天", "{0} day left");
        private static string TxtBound           => LocalizationMGR.Inst.GetLocalizedString("9058");
        private static string TxtScore           => LocalizationMGR.Inst.GetLocalizedString("9059");
        private static string TxtExpired         => LocalizationMGR.Inst.GetLocalizedString("9060");
        private static string TxtNotFound        => LocalizationMGR.Inst.GetLocalizedString("9061");
        private static string TxtCopied          => LocalizationMGR.Inst.GetLocalizedString("9067");
        private static string TxtLadderTitle     => LocalizationMGR.Inst.GetLocalizedString("9068");
        private static string TxtValidCount      => LocalizationMGR.Inst.GetLocalizedString("9069");
        private static string TxtInviteeTitle    => LocalizationMGR.Inst.GetLocalizedString("9072");
        private static string TxtInviteeEmpty    => LocalizationMGR.Inst.GetLocalizedString("9073");
        private static string TxtShare           => LocalizationMGR.Inst.GetLocalizedString("31954");
        private static string TxtConfirm         => LocalizationMGR.Inst.GetLocalizedString("31744");
        private static string TxtCopy            => FallbackText.Get("9078", "複製", "复制", "Copy");
        private static string TxtFilled          => FallbackText.Get("9079", "已填寫", "已填写", "Entered");
        private static string TxtInviteHeader    => LocalizationMGR.Inst.GetLocalizedString("9051");
        private static string TxtValidDone       => LocalizationMGR.Inst.GetLocalizedString("9075");
        private static string TxtHeroDesc        => FallbackText.Get("9081", "邀請 {0} 位同學達標\n帶走限定造型。", "邀请 {0} 位同学达标\n带走限定造型。", "Invite {0} classmates\nfor an exclusive skin.");
        private static string TxtHeroTitle       => FallbackText.Get("9080", "同學集合！\n好禮同行", "同学集合！\n好礼同行", "TEAM UP.\nGET REWARDED.");
        private static string TxtExpiredDesc     => FallbackText.Get("9083", "仍可分享自己的邀請碼，邀請新同學加入。", "仍可分享自己的邀请码，邀请新同学加入。", "You can still share your code and invite new classmates.");
        private static string TxtFillWindow     => FallbackText.Get("9084", "建立帳號 {0} 天內", "建立账号 {0} 天内", "Within {0} days of account creation");
        private static string TxtHelpTitle       => FallbackText.Get("9086", "邀請同學說明", "邀请同学说明", "About Invites");
        private static string TxtHelpHead1       => FallbackText.Get("9087", "分享你的邀請碼", "分享你的邀请码", "Share Your Code");
        private static string TxtHelpBody1       => FallbackText.Get("9088", "複製或分享你的邀請碼給朋友。朋友在建立帳號 {0} 天內填寫，就能領取見面禮，你們也會自動成為好友。", "复制或分享你的邀请码给朋友。朋友在建立账号 {0} 天内填写，就能领取见面礼，你们也会自动成为好友。", "Copy or share your invite code with friends. If they enter it within {0} days of creating an account, they get a welcome gift and you automatically become friends.");
        private static string TxtHelpHead2       => FallbackText.Get("9089", "怎樣算成功邀請？", "怎样算成功邀请？", "What Counts as a Successful Invite?");
        private static string TxtHelpBody2       => FallbackText.Get("9090", "朋友的積分達到 {0} 分，就算成功邀請 1 人。達到後就算數，之後積分下降也不會取消。", "朋友的积分达到 {0} 分，就算成功邀请 1 人。达到后就算数，之后积分下降也不会取消。", "When your friend's score reaches {0}, it counts as 1 successful invite. Once reached, it stays counted even if their score drops later.");
        private static string TxtHelpHead3       => FallbackText.Get("9091", "階梯獎勵", "阶梯奖励", "Tier Rewards");
        private static string TxtHelpBody3       => FallbackText.Get("9092", "成功邀請人數達到各階條件，就能在「邀請獎勵」領取該階獎勵。每階只能領一次，不會過期。達到最高階後仍可繼續邀請，但不再有新獎勵。", "成功邀请人数达到各阶条件，就能在「邀请奖励」领取该阶奖励。每阶只能领一次，不会过期。达到最高阶后仍可继续邀请，但不再有新奖励。", "When your successful invites reach a tier, claim its reward in Invite Rewards. Each tier can be claimed once and never expires. You can keep inviting after the top tier, but no further rewards are given.");
        private static string TxtHelpHead4       => FallbackText.Get("9093", "填碼注意事項", "填码注意事项", "Before You Enter a Code");
        private static string TxtHelpBody4       => FallbackText.Get("9094", "每個帳號只能填寫一次邀請碼，須在建立帳號 {0} 天內填寫。不能填寫自己的邀請碼，也不能填寫你所邀請玩家的邀請碼。", "每个账号只能填写一次邀请码，须在建立账号 {0} 天内填写。不能填写自己的邀请码，也不能填写你所邀请玩家的邀请码。", "Each account can enter only one invite code, within {0} days of creating the account. You can't enter your own code or the code of a player you invited.");
        private static string TxtGotIt           => LocalizationMGR.Inst.GetLocalizedString("31455");
        private static string TxtTapToClose      => LocalizationMGR.Inst.GetLocalizedString("825");

        /// <summary>
        /// The fields below are all assigned in Initialize. Refresh and the handlers assume it has
        /// already run.
        /// </summary>
        private ScrollRect _scroll;
        private Text _txtHeroDesc, _txtHeroSummary, _txtHeroCount;
        private Image _imgHeroFill;
        private Text _txtMyCode, _txtMyCodeDesc;
        private Text _txtFillLeft;
        private InputField _inputCode;
        private Button _btnBind;
        private Text _txtBind;
        private GameObject _giftRow;
        private Text _txtFillDesc;
        private GameObject _boundRow;
        private Text _txtBound;
        private GameObject _imgCheck;
        private Text _txtBoundScore, _txtExpired, _txtBindError;
        private GameObject _imgFillTag;
        private RectTransform _rtFillTag, _rtFillLeft;
        /// <summary>
        /// Initial tag width, captured once. FitFillTag uses it as the lower bound.
        /// </summary>
        private float _fillTagWidth;
        /// <summary>
        /// Right edge of the tag, taken as anchored x plus half the width. It stays fixed so the
        /// tag grows to the left.
        /// </summary>
        private float _fillTagRight;
        private GameObject _imgInputOff, _imgBindOn, _imgBindOff, _imgBindDone;
        private Image _imgBoundFill, _imgBoundFillDone;
        // 顯示錯誤要多一行，底下的已綁定／待填區隨填碼卡一起往下推，圓角白底自然跟著延伸
        private LayoutElement _fillCardLayout;
        private RectTransform _rtFillPanel, _rtGiftRow;
        private GameObject _inputRow;
        private RectTransform _rtBoundRow, _rtCheck;
        private LayoutElement _boundLayout, _boundScoreLayout;
        /// <summary>
        /// This and the next two lines hold baselines captured in Initialize. ApplyFillCardLayout
        /// always offsets from these, never from current values, so toggling the flags repeatedly
        /// does not add up.
        /// </summary>
        private float _fillCardHeight;
        private Vector2 _fillPanelSize;
        private float _fillPanelY, _giftRowY, _boundRowY;
        /// <summary>
        /// The layout state currently applied. The setters return early when asked for the same
        /// state.
        /// </summary>
        private bool _fillErrorSpace, _fillBoundCollapse;
        private ScrollRect _ladderScroll;
        private RectTransform _ladderViewport;
        private HorizontalLayoutGroup _ladderLayout;
        private GameObject _ladderCard;
        private GameObject _tierTemplate;
        /// <summary>
        /// Only grows through EnsureItems. Surplus items stay alive and are hidden in
        /// RefreshLadder.
        /// </summary>
        private readonly List<InviteTierItem> _tierItems = new List<InviteTierItem>();
        private InviteEachItem _eachItem;
        private Text _txtInviteeTitle, _txtInviteeEmpty;
        private GameObject _inviteeTemplate;
        private readonly List<InviteeItem> _inviteeItems = new List<InviteeItem>();
        private GameObject _helpPopup;
        private Text[] _txtHelpHeads, _txtHelpBodies;
        // 說明區第一段的頂緣
        private float _helpAreaTop;
        /// <summary>
        /// One name-keyed lookup cache per root, because the help popup lives under a different
        /// transform than this view.
        /// </summary>
        private readonly Dictionary<string, GameObject> _rootCache = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, GameObject> _helpCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// The last value passed to Refresh, which may be null. OnCopy, OnShare, OnBind and
        /// ShowHelp all check it.
        /// </summary>
        private InviteInfo _info;
        /// <summary>
        /// Set when a bind or redeem request is sent, to block repeat taps until a response path
        /// clears them.
        /// </summary>
        private bool _bindSending, _redeemSending;

        /// <summary>
        /// Must be called once before Refresh or ShowBindError. It sets fixed labels, wires the
        /// button callbacks, and records baseline sizes and positions before any layout change
        /// alters them.
        /// </summary>
        public void Initialize(GameObject helpPopup)
        {
            _scroll = Select("InviteScroll").GetOrAddComponent<ScrollRect>();
            Select("txt_InviteHeader").GetOrAddComponent<Text>().text = TxtInviteHeader;

            _txtHeroDesc = Select("txt_HeroDesc").GetOrAddComponent<Text>();
            _txtHeroSummary = Select("txt_HeroSummary").GetOrAddComponent<Text>();
            _txtHeroCount = Select("txt_HeroCount").GetOrAddComponent<Text>();
            _imgHeroFill = Select("img_HeroFill").GetOrAddComponent<Image>();
            Select("txt_HeroTitle").GetOrAddComponent<Text>().text = TxtHeroTitle;
            // The hero note is hidden and never shown again by this class.
            Select("txt_HeroNote").SetActive(false);
            Select("txt_ExpiredDesc").GetOrAddComponent<Text>().text = TxtExpiredDesc;

            Select("txt_MyCodeTitle").GetOrAddComponent<Text>().text = TxtMyCodeTitle;
            _txtMyCode = Select("txt_MyCode").GetOrAddComponent<Text>();
            _txtMyCodeDesc = Select("txt_MyCodeDesc").GetOrAddComponent<Text>();
            Select("btn_Copy").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCopy;
            Select("btn_Share").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnShare;

            Select("txt_FillTitle").GetOrAddComponent<Text>().text = TxtFillTitle;
            _txtFillLeft = Select("txt_FillLeft").GetOrAddComponent<Text>();
            _inputCode = Select("input_Code").GetOrAddComponent<InputField>();
            _inputCode.characterLimit = CODE_LENGTH;
            // ValidateCodeChar runs for each character added and can upper-case or reject it.
            _inputCode.onValidateInput = ValidateCodeChar;
            // Any edit of the code removes a shown error. RefreshFillCode uses
            // SetTextWithoutNotify so that filling the field programmatically does not trigger
            // this.
            _inputCode.onValueChanged.AddListener(_ => HideBindError());
            _btnBind = Select("btn_Bind").GetOrAddComponent<Button>();
            _btnBind.onClick.AddListener(OnBind);
            _txtBind = Select("txt_Bind").GetOrAddComponent<Text>();
            _giftRow = Select("GiftRow");
            _txtFillDesc = Select("txt_FillDesc").GetOrAddComponent<Text>();
            _boundRow = Select("BoundRow");
            _txtBound = Select("txt_Bound").GetOrAddComponent<Text>();
            _imgCheck = Select("img_Check");
            _txtBoundScore = Select("txt_BoundScore").GetOrAddComponent<Text>();
            _txtExpired = Select("txt_Expired").GetOrAddComponent<Text>();
            _txtBindError = Select("txt_BindError").GetOrAddComponent<Text>();
            _imgFillTag = Select("img_FillTag");
            _rtFillTag = _imgFillTag.GetComponent<RectTransform>();
            _rtFillLeft = _txtFillLeft.rectTransform;
            // Read before FitFillTag ever resizes the tag, so this is the designed width.
            _fillTagWidth = _rtFillTag.sizeDelta.x;
            _fillTagRight = _rtFillTag.anchoredPosition.x + _fillTagWidth / 2f;
            _imgInputOff = Select("img_InputOff");
            _imgBindOn = Select("img_BindOn");
            _imgBindOff = Select("img_BindOff");
            _imgBindDone = Select("img_BindDone");
            _imgBoundFill = Select("img_BoundFill").GetOrAddComponent<Image>();
            _imgBoundFillDone = Select("img_BoundFillDone").GetOrAddComponent<Image>();
            Select("txt_CheckDone").GetOrAddComponent<Text>().text = "✓ " + TxtValidDone;
            _fillCardLayout = Select("FillCodeCard").GetOrAddComponent<LayoutElement>();
            // The baseline card height, read before SetFillErrorSpace or SetFillBoundCollapse can
            // change preferredHeight.
            _fillCardHeight = _fillCardLayout.preferredHeight;
            _rtFillPanel = Select("img_FillPanel").GetComponent<RectTransform>();
            _rtGiftRow = _giftRow.GetComponent<RectTransform>();
            _inputRow = Select("InputRow");
            _rtBoundRow = _boundRow.GetComponent<RectTransform>();
            _rtCheck = _imgCheck.GetComponent<RectTransform>();
            _boundLayout = _txtBound.gameObject.GetOrAddComponent<LayoutElement>();
            _boundScoreLayout = _txtBoundScore.gameObject.GetOrAddComponent<LayoutElement>();
            // Panel size and the three Y positions are the reference values ApplyFillCardLayout
            // offsets from.
            _fillPanelSize = _rtFillPanel.sizeDelta;
            _fillPanelY = _rtFillPanel.anchoredPosition.y;
            _giftRowY = _rtGiftRow.anchoredPosition.y;
            _boundRowY = _rtBoundRow.anchoredPosition.y;

            Select("txt_LadderTitle").GetOrAddComponent<Text>().text = TxtLadderTitle;
            foreach (var title in FadeOutlineTitles)
            {
                ScrollFadeEffectText.EnsureOn(Select(title).transform);
            }

            // 有效邀請人數那行與同學邀請段的副標都不顯示
            Select("txt_ValidCount").SetActive(false);
            _ladderScroll = Select("LadderScroll").GetOrAddComponent<ScrollRect>();
            _ladderViewport = _ladderScroll.viewport;
            _ladderLayout = Select("LadderContent").GetOrAddComponent<HorizontalLayoutGroup>();
            _tierTemplate = Select("InviteTierItem");
            // Templates stay hidden. Clone activates each copy it makes.
            _tierTemplate.SetActive(false);
            _ladderCard = Select("LadderCard");
            _eachItem = new InviteEachItem(Select("InviteEachCard"));
            // Starts with null until the first Refresh supplies EachReward.
            _eachItem.Refresh(null);

            _txtInviteeTitle = Select("txt_InviteeTitle").GetOrAddComponent<Text>();
            Select("txt_InviteeSub").SetActive(false);
            _txtInviteeEmpty = Select("txt_InviteeEmpty").GetOrAddComponent<Text>();
            _inviteeTemplate = Select("InviteeItem");
            _inviteeTemplate.SetActive(false);

            Select("txt_Copy").GetOrAddComponent<Text>().text  = TxtCopy;
            Select("txt_Share").GetOrAddComponent<Text>().text = TxtShare;

            // The placeholder is only relabelled when it actually is a Text component.
            if (_inputCode.placeholder is Text ph)
            {
                ph.text = TxtPlaceholder;
            }

            // Both layout flags are still false at this point, so SetFillErrorSpace returns early
            // and the baselines are left untouched.
            HideBindError();
            // Runs last because the help button it wires lives in the main root and uses Select.
            InitializeHelp(helpPopup);
        }

        /// <summary>
        /// Clears both sending flags on every call, so fresh data from the server unlocks Bind and
        /// Claim. With null info only the code text is cleared, and the other sections keep
        /// whatever they last showed.
        /// </summary>
        public void Refresh(InviteInfo info)
        {
            _info = info;
            _bindSending = false;
            _redeemSending = false;

            if (info == null)
            {
                _txtMyCode.text = string.Empty;
                return;
            }
            
            RefreshHero(info);
            RefreshMyCode(info);
            RefreshFillCode(info);
            RefreshLadder(info);
            RefreshInvitees(info);
        }

        public void ScrollToTop()
        {
            // In a ScrollRect a vertical normalized position of 1 is the top of the content.
            _scroll.verticalNormalizedPosition = 1;
        }

        /// <summary>
        /// Takes a localization key. Any call releases the bind lock. A null or empty key hides the
        /// error instead of showing one.
        /// </summary>
        public void ShowBindError(string key)
        {
            _bindSending = false;
            if (string.IsNullOrEmpty(key))
            {
                HideBindError();
                return;
            }

            _txtBindError.text = LocalizationMGR.Inst.GetLocalizedString(key);
            _txtBindError.gameObject.SetActive(true);
            // Grows the fill card by the error line height. Nothing changes if the error space is
            // already open.
            SetFillErrorSpace(true);
        }

        // 兌換送不出去時把按鈕放開
        public void OnRedeemFailed()
        {
            _redeemSending = false;
        }

        /// <summary>
        /// Picks the tier with the largest Count, skipping null entries; on a tie the first one
        /// wins. For tiers of 1, 5 and 10 with ValidCount 3, goal is 10 and the bar fills to 0.3.
        /// With ValidCount 12 the bar clamps to 1.
        /// </summary>
        private void RefreshHero(InviteInfo info)
        {
            InviteTier big = null;
            List<InviteTier> tiers = info.InviterTiers ?? new List<InviteTier>();
            for (int i = 0; i < tiers.Count; i++)
            {
                if (tiers[i] != null && (big == null || tiers[i].Count > big.Count))
                {
                    big = tiers[i];
                }
            }

            // With no tiers, goal is 0. The bar then stays empty and the description is blank.
            int goal = big != null ? big.Count : 0;
            // 標題用有效人數
            _txtHeroSummary.text = string.Format(TxtValidCount, info.ValidCount);
            // 進度數字：當前有效人數 / 最高檔位人數
            _txtHeroCount.text = $"{info.ValidCount} <size=25><color=#7B929C>/ {goal}</color></size>";
            // The goal > 0 check avoids dividing by zero.
            _imgHeroFill.fillAmount = goal > 0 ? Mathf.Clamp01((float)info.ValidCount / goal) : 0f;
            // 說明文字用最高檔位的人數與獎勵
            _txtHeroDesc.text = big != null
                ? string.Format(TxtHeroDesc, goal, InviteTierItem.PrizeName(big.PrizeID))
                : string.Empty;
        }

        private void RefreshMyCode(InviteInfo info)
        {
            // A null code shows as empty. Copy and Share then do nothing because they check for an
            // empty code.
            _txtMyCode.text = info.MyCode ?? string.Empty;
            _txtMyCodeDesc.text = string.Format(TxtMyCodeDesc, info.Threshold);
        }

        /// <summary>
        /// Decides between three mutually exclusive states. Bound is any non-null Bound, regardless
        /// of CanBind. Open is unbound and CanBind. Closed is unbound and not CanBind. Widgets,
        /// texts and layout flags are then set for that state.
        /// </summary>
        private void RefreshFillCode(InviteInfo info)
        {
            bool bound = info.Bound != null;
            bool open = !bound && info.CanBind;
            bool closed = !bound && !open;

            _inputCode.interactable = open;
            _btnBind.interactable = open;
            _txtBind.text = bound ? TxtFilled : TxtConfirm;

            _imgBindOn.SetActive(open);
            _imgBindOff.SetActive(closed);
            _imgBindDone.SetActive(bound);
            // The disabled-input overlay covers both the bound and the closed states.
            _imgInputOff.SetActive(!open);
            // 已綁定後輸入框顯示已填入的邀請碼，改用淡灰色
            _inputCode.textComponent.color = bound ? InputBoundTextColor : InputTextColor;
            if (bound)
            {
                // Sets the text without notify, so the HideBindError listener on onValueChanged
                // does not fire.
                _inputCode.SetTextWithoutNotify(info.Bound.InviterCode ?? string.Empty);
            }
            else if (closed)
            {
                // 活動過期才清空（已綁定時沿用 input_Code 顯示邀請碼文字）
                _inputCode.SetTextWithoutNotify(string.Empty);
            }

            // The placeholder is hidden only in the closed state. In the bound state the field
            // holds the inviter code anyway.
            _inputCode.placeholder.gameObject.SetActive(!closed);
            _giftRow.SetActive(open);
            _boundRow.SetActive(bound);
            _txtExpired.gameObject.SetActive(closed);
            // An error can only stay visible while the state is open.
            if (!open)
            {
                HideBindError();
            }

            // Hiding the input row only when bound pairs with the collapse below, which shortens
            // the card by that row's height.
            _inputRow.SetActive(!bound);

            // 已綁定時收起輸入那一行
            SetFillBoundCollapse(bound);

            if (open)
            {
                long left = info.BindDeadline - info.ServerTime;
                // Rounds up to whole days and never goes below zero. Example: 1 ms left gives 1
                // day, 86,400,001 ms gives 2 days, and a past deadline gives 0.
                int days = (int)((Math.Max(0L, left) + MS_PER_DAY - 1L) / MS_PER_DAY);      // 向上取天
                _txtFillLeft.text = string.Format(days == 1 ? TxtFillLeftOne : TxtFillLeft, days);
                // Integer division, so 168 hours shows 7 days and 47 hours shows 1.
                _txtFillDesc.text = string.Format(TxtFillDesc, info.BindHours / HOURS_PER_DAY);
            }

            if (bound)
            {
                // 左上「剩 X 天」改成「已填寫」
                _txtFillLeft.text = TxtFilled;
                _txtBound.text = string.Format(TxtBound, info.Bound.InviterName);
                _imgCheck.SetActive(info.Bound.Valid);
                // TxtScore is formatted with the player's score and the threshold.
                _txtBoundScore.text = " · " + string.Format(TxtScore, info.Bound.MyScore, info.Threshold);

                // 未達標與已達標用不同的進度條
                float progress = info.Threshold > 0 ? Mathf.Clamp01((float)info.Bound.MyScore / info.Threshold) : 0f;
                _imgBoundFill.fillAmount = progress;
                _imgBoundFillDone.fillAmount = progress;
                _imgBoundFill.gameObject.SetActive(!info.Bound.Valid);
                _imgBoundFillDone.gameObject.SetActive(info.Bound.Valid);
                // Must run after the texts and the check visibility are set, because it measures
                // preferred widths and checks whether the check mark is active.
                FitBoundRow();
            }

            if (closed)
            {
                _txtExpired.text = TxtExpired;
                // When closed, the tag shows the length of the bind window in days instead of a
                // countdown.
                _txtFillLeft.text = string.Format(TxtFillWindow, info.BindHours / HOURS_PER_DAY);
            }

            // Runs last because each branch above rewrites _txtFillLeft, and the tag is sized from
            // that text.
            FitFillTag();
        }

        // 標籤依文字長度撐開（有上下限），右緣固定、往左長
        private void FitFillTag()
        {
            // Example: preferred width 150 plus 24 is 174. With an initial width of 200 the result
            // clamps up to 200, and x becomes the right edge minus 100.
            float width = Mathf.Clamp(_txtFillLeft.preferredWidth + FILL_TAG_PADDING, _fillTagWidth, FILL_TAG_MAX_WIDTH);
            float x = _fillTagRight - width / 2f;
            _rtFillTag.sizeDelta = new Vector2(width, _rtFillTag.sizeDelta.y);
            _rtFillTag.anchoredPosition = new Vector2(x, _rtFillTag.anchoredPosition.y);
            // The label gets the same width and x as the tag, so the text stays centred on it.
            _rtFillLeft.sizeDelta = new Vector2(width, _rtFillLeft.sizeDelta.y);
            _rtFillLeft.anchoredPosition = new Vector2(x, _rtFillLeft.anchoredPosition.y);
        }

        // 分數固定用它自己的寬度；已綁定文字放不進剩下的寬度時改成自動縮字
        private void FitBoundRow()
        {
            _txtBoundScore.horizontalOverflow = HorizontalWrapMode.Overflow;
            float scoreWidth = Mathf.Ceil(_txtBoundScore.preferredWidth);
            SetFixedWidth(_boundScoreLayout, scoreWidth);

            _txtBound.horizontalOverflow = HorizontalWrapMode.Overflow;
            _txtBound.verticalOverflow = VerticalWrapMode.Overflow;
            _txtBound.resizeTextForBestFit = false;
            float boundWidth = Mathf.Ceil(_txtBound.preferredWidth);
            // The check's width is counted only when it is shown, that is when the bound invite is
            // valid.
            float checkWidth = _imgCheck.activeSelf ? LayoutUtility.GetPreferredWidth(_rtCheck) : 0f;
            // Example: row 500, score 120 and check 40 leave 340. A bound text 400 wide then
            // switches to best fit, shrinking between BOUND_TEXT_MIN_SIZE and its own font size,
            // and gets a width of 340.
            float available = Mathf.Max(0f, _rtBoundRow.rect.width - scoreWidth - checkWidth);
            if (boundWidth > available)
            {
                _txtBound.horizontalOverflow = HorizontalWrapMode.Wrap;
                _txtBound.verticalOverflow = VerticalWrapMode.Truncate;
                // 最大字級沿用原本的字級
                _txtBound.resizeTextMaxSize = _txtBound.fontSize;
                _txtBound.resizeTextMinSize = BOUND_TEXT_MIN_SIZE;
                _txtBound.resizeTextForBestFit = true;
                boundWidth = available;
            }

            SetFixedWidth(_boundLayout, boundWidth);
            // 立刻把這一行排完，寬度馬上生效
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rtBoundRow);
        }

        /// <summary>
        /// Setting min and preferred to the same value with zero flexible width pins the element to
        /// exactly this width inside the row's layout group.
        /// </summary>
        private static void SetFixedWidth(LayoutElement layout, float width)
        {
            layout.minWidth = width;
            layout.preferredWidth = width;
            layout.flexibleWidth = 0;
        }

        private void RefreshLadder(InviteInfo info)
        {
            List<InviteTier> tiers = info.InviterTiers ?? new List<InviteTier>();
            // The ladder card is hidden when there are no tiers. The each-reward item is still
            // refreshed below.
            _ladderCard.SetActive(tiers.Count > 0);

            // Creates missing items only. Extra items from an earlier, longer list are hidden by
            // the loop below.
            EnsureItems(_tierItems, tiers.Count, () => new InviteTierItem(Clone(_tierTemplate), OnClaim));

            // 檔位少時均分填滿視窗，之後改水平捲動
            bool fit = tiers.Count <= LADDER_FIT_MAX;
            float width = LADDER_SCROLL_ITEM_WIDTH;
            if (fit && tiers.Count > 0)
            {
                float spacing = _ladderLayout.spacing * (tiers.Count - 1);
                float padding = _ladderLayout.padding.left + _ladderLayout.padding.right;
                // Example: a 900 viewport, spacing 20 and padding 20 plus 20 with 3 tiers gives
                // (900 - 40 - 40) / 3 ≈ 273.3 per tier.
                width = (_ladderViewport.rect.width - spacing - padding) / tiers.Count;
            }

            _ladderScroll.horizontal = !fit;

            for (int i = 0; i < _tierItems.Count; i++)
            {
                bool active = i < tiers.Count && tiers[i] != null;
                _tierItems[i].SetActive(active);
                if (active)
                {
                    _tierItems[i].SetWidth(width);
                    _tierItems[i].Set(tiers[i], info.ValidCount);
                }
            }

            // Every refresh returns the ladder to its left end.
            _ladderScroll.horizontalNormalizedPosition = 0;
            _eachItem.Refresh(info.EachReward);
        }

        private void RefreshInvitees(InviteInfo info)
        {
            // A null list is treated as empty, which shows the empty-state text.
            List<InviteeData> list = info.Invitees ?? new List<InviteeData>();
            _txtInviteeTitle.text = TxtInviteeTitle;
            _txtInviteeEmpty.gameObject.SetActive(list.Count == 0);
            _txtInviteeEmpty.text = TxtInviteeEmpty;

            EnsureItems(_inviteeItems, list.Count, () => new InviteeItem(Clone(_inviteeTemplate)));

            bool debug = IsDebugEnvironment();
            for (int i = 0; i < _inviteeItems.Count; i++)
            {
                bool active = i < list.Count && list[i] != null;
                _inviteeItems[i].SetActive(active);
                if (active)
                {
                    // Passes the threshold, the debug-environment flag, and whether this row is
                    // the last in the list.
                    _inviteeItems[i].Set(list[i], info.Threshold, debug, i == list.Count - 1);
                }
            }
        }

        private void OnCopy()
        {
            if (string.IsNullOrEmpty(_info?.MyCode))
            {
                return;
            }

            // Copies to the system clipboard through GUIUtility.systemCopyBuffer, then shows the
            // copied tip.
            GUIUtility.systemCopyBuffer = _info.MyCode;
            TipEvent.Trigger(TipEventType.Fade, TxtCopied);
        }

        private void OnShare()
        {
            if (string.IsNullOrEmpty(_info?.MyCode))
            {
                return;
            }

            // InviteShare builds the message from the code and ShareUrl, then hands it to the
            // share call.
            InviteShare.ShareText(InviteShare.BuildText(_info.MyCode, _info.ShareUrl));
        }

        private void OnBind()
        {
            // Ignores the tap while a request is pending, before any info arrives, when binding is
            // not allowed, or once already bound.
            if (_bindSending || _info == null || !_info.CanBind || _info.Bound != null)
            {
                return;
            }

            string code = (_inputCode.text ?? string.Empty).Trim();
            // Characters are already upper-cased or dropped by ValidateCodeChar, so after trimming
            // only the length is checked here.
            if (code.Length != CODE_LENGTH)
            {
                // 目前唯一會走到這的情況就是太短（沒填滿）；格式錯誤不再會到 client
                ShowBindError("9061");
                return;
            }

            // The lock is set before sending. Refresh or ShowBindError releases it when the server
            // answers.
            _bindSending = true;
            HideBindError();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.InviteBind(code);
        }

        /// <summary>
        /// lv comes from the tier item's claim callback. The lock is released by Refresh or
        /// OnRedeemFailed.
        /// </summary>
        private void OnClaim(int lv)
        {
            if (_redeemSending)
            {
                return;
            }

            _redeemSending = true;
            // 不彈 loading
            ClientSend.Inst.InviteRedeem(lv);
        }

        /// <summary>
        /// The popup is hidden immediately. Its numbered heads and bodies, 1 to HELP_SECTION_COUNT,
        /// are cached for ShowHelp to fill.
        /// </summary>
        private void InitializeHelp(GameObject helpPopup)
        {
            _helpPopup = helpPopup;
            _helpPopup.SetActive(false);

            _txtHelpHeads = new Text[HELP_SECTION_COUNT];
            _txtHelpBodies = new Text[HELP_SECTION_COUNT];
            for (int i = 0; i < HELP_SECTION_COUNT; i++)
            {
                _txtHelpHeads[i] = SelectHelp($"txt_HelpHead{i + 1}").GetOrAddComponent<Text>();
                _txtHelpBodies[i] = SelectHelp($"txt_HelpBody{i + 1}").GetOrAddComponent<Text>();
            }

            RectTransform title = SelectHelp("img_HelpTitle").GetComponent<RectTransform>();
            // Top of the text area: the title's centre minus half its height, minus the gap.
            // Example: y -100 and height 80 give -180.
            _helpAreaTop = title.anchoredPosition.y - title.sizeDelta.y / 2f - HELP_TITLE_GAP;
            SelectHelp("txt_HelpTitle").GetOrAddComponent<Text>().text = TxtHelpTitle;
            SelectHelp("txt_HelpOk").GetOrAddComponent<Text>().text = TxtGotIt;
            Text dismiss = SelectHelp("txt_HelpDismiss").GetOrAddComponent<Text>();
            dismiss.text = TxtTapToClose;
            CloseHintFlash.Attach(SelectHelp("txt_HelpDismiss"));

            // The help button sits in the main view, so it uses Select. The OK and close buttons
            // are inside the popup and use SelectHelp.
            Select("btn_InviteHelp").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowHelp;
            SelectHelp("btn_InviteHelpOk").GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideHelp;
            ClickEventWithSound close = SelectHelp("btn_InviteHelpClose").GetOrAddComponent<ClickEventWithSound>();
            // Only the close button plays the cancel sound.
            close.SoundType = SoundType.Cancel;
            close.OnClickCall = HideHelp;
        }

        private void ShowHelp()
        {
            // Integer days from BindHours, or 0 when no info has arrived yet. The threshold below
            // falls back to 0 the same way.
            int days = (_info?.BindHours ?? 0) / HOURS_PER_DAY;
            string[] heads = { TxtHelpHead1, TxtHelpHead2, TxtHelpHead3, TxtHelpHead4 };
            string[] bodies =
            {
                string.Format(TxtHelpBody1, days),
                string.Format(TxtHelpBody2, _info?.Threshold ?? 0),
                TxtHelpBody3,
                string.Format(TxtHelpBody4, days),
            };
            // Texts are assigned before LayoutHelpSections, because it measures the bodies'
            // preferredHeight.
            _helpPopup.SetActive(true);
            for (int i = 0; i < HELP_SECTION_COUNT; i++)
            {
                _txtHelpHeads[i].text = heads[i];
                _txtHelpBodies[i].text = bodies[i];
            }

            LayoutHelpSections();
        }

        // 由上往下手動排小標題與說明文，說明文高度先 Ceil 再排
        private void LayoutHelpSections()
        {
            float cursor = _helpAreaTop;
            for (int i = 0; i < HELP_SECTION_COUNT; i++)
            {
                RectTransform head = _txtHelpHeads[i].rectTransform;
                RectTransform body = _txtHelpBodies[i].rectTransform;
                // Heads keep their designed height; only the bodies are resized to fit their text.
                float headHeight = head.sizeDelta.y;
                float bodyHeight = Mathf.Ceil(_txtHelpBodies[i].preferredHeight);

                head.anchoredPosition = new Vector2(head.anchoredPosition.x, cursor - headHeight / 2f);
                cursor -= headHeight + HELP_HEAD_BODY_GAP;

                body.sizeDelta = new Vector2(body.sizeDelta.x, bodyHeight);
                body.anchoredPosition = new Vector2(body.anchoredPosition.x, cursor - bodyHeight / 2f);
                cursor -= bodyHeight + HELP_SECTION_GAP;
            }
        }

        private void HideHelp()
        {
            _helpPopup.SetActive(false);
        }

        private GameObject SelectHelp(string name)
        {
            // Searches only under the popup passed to Initialize, so it must run after
            // InitializeHelp has stored it.
            return _helpCache.Select(_helpPopup.transform, name);
        }

        /// <summary>
        /// Lower-case ASCII letters are upper-cased, and upper-case letters and digits pass
        /// through. Anything else returns '\0', which the InputField treats as rejecting the
        /// character.
        /// </summary>
        private static char ValidateCodeChar(string text, int charIndex, char addedChar)
        {
            if (addedChar >= 'a' && addedChar <= 'z')
            {
                return char.ToUpperInvariant(addedChar);
            }

            bool validUpper = addedChar >= 'A' && addedChar <= 'Z';
            bool validDigit = addedChar >= '0' && addedChar <= '9';
            return validUpper || validDigit ? addedChar : '\0';
        }

        // 隱藏錯誤訊息並收回那一行的高度
        private void HideBindError()
        {
            // The null check lets this run even before Initialize has found the error text.
            if (_txtBindError != null && _txtBindError.gameObject.activeSelf)
            {
                _txtBindError.gameObject.SetActive(false);
            }

            SetFillErrorSpace(false);
        }

        // 顯示錯誤時替錯誤訊息那一行留出高度
        private void SetFillErrorSpace(bool show)
        {
            // Returns early before the card is found, or when the state would not change, so the
            // layout is not reapplied without need.
            if (_fillCardLayout == null || _fillErrorSpace == show)
            {
                return;
            }
            _fillErrorSpace = show;
            ApplyFillCardLayout();
        }

        // 已綁定後最上面那行整個收起來，白底加粗跟下方兩行都一起往上
        private void SetFillBoundCollapse(bool collapse)
        {
            // Same early return as SetFillErrorSpace, keyed on the collapse flag.
            if (_fillCardLayout == null || _fillBoundCollapse == collapse)
            {
                return;
            }
            _fillBoundCollapse = collapse;
            ApplyFillCardLayout();
        }

        private void ApplyFillCardLayout()
        {
            // Combines both flags into one offset. An error alone gives +53, a bound collapse
            // alone gives -112, and both give -59.
            float extra = (_fillErrorSpace ? FILL_ERROR_SPACE : 0f) - (_fillBoundCollapse ? FILL_BOUND_COLLAPSE : 0f);

            _fillCardLayout.preferredHeight = _fillCardHeight + extra;
            // Min height equals preferred height, so the parent layout cannot shrink the card
            // below the computed value.
            _fillCardLayout.minHeight = _fillCardLayout.preferredHeight;

            // 白底加粗（延伸到下一行的起點）
            _rtFillPanel.sizeDelta = new Vector2(_fillPanelSize.x, _fillPanelSize.y + extra);
            // The panel's height changes by extra while its centre moves by half of that.
            _rtFillPanel.anchoredPosition = new Vector2(_rtFillPanel.anchoredPosition.x, _fillPanelY - extra / 2f);

            // 顯示錯誤時禮物那一行往下讓位
            float giftY = _giftRowY - (_fillErrorSpace ? FILL_ERROR_DESC_SHIFT : 0f);
            _rtGiftRow.anchoredPosition = new Vector2(_rtGiftRow.anchoredPosition.x, giftY);

            // Moves the bound row up by the collapsed amount to fill the space of the hidden input
            // row.
            float boundY = _boundRowY + (_fillBoundCollapse ? FILL_BOUND_COLLAPSE : 0f);
            _rtBoundRow.anchoredPosition = new Vector2(_rtBoundRow.anchoredPosition.x, boundY);

        }

        private static bool IsDebugEnvironment()
        {
            Utility.Environment env = Singleton<StaticData>.Inst.Environment;
            // True only for the Local and Dev environments. The result is passed to every invitee
            // row.
            return env == Utility.Environment.Local || env == Utility.Environment.Dev;
        }

        private GameObject Select(string name)
        {
            return _rootCache.Select(transform, name);
        }

        private static GameObject Clone(GameObject template)
        {
            // The copy goes under the template's parent so it joins the same layout, and it is
            // activated because templates are kept hidden.
            GameObject go = Instantiate(template, template.transform.parent);
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Appends new items until the list holds count entries. It never removes any, so the list
        /// length is the largest count requested so far.
        /// </summary>
        private static void EnsureItems<T>(List<T> items, int count, Func<T> create)
        {
            while (items.Count < count)
            {
                items.Add(create());
            }
        }
    }
}
