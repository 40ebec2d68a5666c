/*
 * Runs the login screen. It finds its child nodes by name, wires each button to a handler, and
 * reacts to CanvasLoginEvent notifications by showing, hiding or updating itself. Most button
 * handlers first check the privacy-agreement toggle, then broadcast a CanvasLoginEvent for the
 * login flow to act on. The canvas holds two layouts that never show together: the normal provider
 * buttons, and a closed-beta activation-code panel. ApplyCbtMode picks between them from
 * ServerSchedule.Inst.IsCbtPeriod and the stored LoginMode and ModeToken. The _isCbtSending flag
 * blocks duplicate code submissions until ShowCanvas, CbtActivated or CbtLoginFailed clears it.
 */
using Utility.Analytics;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Login
{
    /// <summary>
    /// Receives CanvasLoginEvent through EventMGR from RegisterEvent until UnregisterEvent. It
    /// raises events of the same type to ask the login flow to do things.
    /// </summary>
    public class CanvasLogin : BaseUIController, IEventListener<CanvasLoginEvent>
    {
        /// <summary>
        /// Child node names resolved through Utilities.Select; a scene node with a different name
        /// no longer matches its lookup.
        /// </summary>
        private const string NodeToggleAgree = "Toggle_agree";
        private const string NodeBtnFbLogin = "btn_FBLogin";
        private const string NodeBtnGoogleLogin = "btn_GoogleLogin";
        private const string NodeBtnDiscordLogin = "btn_DiscordLogin";
        private const string NodeBtnAppleLogin = "btn_AppleLogin";
        private const string NodeBtnAccountLogin = "btn_AccountLogin";
        private const string NodeBtnGuestLogin = "btn_GuestLogin";

        /// <summary>
        /// Nodes of the activation-code panel; they are shown only while
        /// ServerSchedule.Inst.IsCbtPeriod is true.
        /// </summary>
        private const string NodeCbtRoot = "CbtLogin";
        private const string NodeInputCbtCode = "InputField_CbtCode";
        private const string NodeBtnCbtEnter = "btn_CbtEnter";
        private const string NodeBtnCbtConfirm = "btn_CbtConfirm";
        private const string NodeTxtCbtCode = "txt_CbtCode";
        private const string NodeTxtCbtEnter = "txt_CbtEnter";
        private const string NodeTxtCbtSticker = "txt_CbtSticker";
        private const string NodeTxtCbtHint = "txt_CbtHint";
        private const string NodeTxtCbtConfirm = "txt_CbtConfirm";

        private const string NodeTxtVersion = "txt_Version";
        private const string NodeTxtVersionBack = "txt_Version_back";

        // 一般登入介面（封測時隱藏）
        private static readonly string[] NodesNormalLogin = { "Layout", "LayoutSpeedLoginTitle", "LayoutBtnAll" };

        // 封測啟動碼介面本機化 key（預設值以內嵌提示作 fallback）
        private const string LocKeyCbtSticker = "33114";
        private const string LocKeyCbtPlaceholder = "33115";
        private const string LocKeyCbtFirstLogin = "33116";
        private const string LocKeyCbtActivated = "33117";
        private const string LocKeyCbtTapToEnter = "33118";
        private const string LocKeyCbtVerifying = "33119";
        private const string LocKeyCbtLoggingIn = "33120";
        private const string LocKeyConfirm = "71";   // 確定（共用）

        /// <summary>
        /// Hint colours: white for instructions, red for a failed login message, green once the
        /// code is activated.
        /// </summary>
        private static readonly Color CbtHintNormalColor = Color.white;
        private static readonly Color CbtHintErrorColor = new Color(1f, 0.36f, 0.36f, 1f);
        private static readonly Color CbtHintSuccessColor = new Color(0.45f, 0.92f, 0.45f, 1f);

        // 啟動碼格式：前 5 碼為一段，其後每 4 碼一段（最多 24 碼）
        private const int CbtCodeHeadLength = 5;
        private const int CbtCodeGroupLength = 4;
        private const int CbtCodeMaxChars = 24;

        /// <summary>
        /// Parent node for the debug button built at runtime, plus that button's name, size, offset
        /// and background colour.
        /// </summary>
        private const string NodeScaledContentWrapper = "ScaledContentWrapper";
        private const string NodeBtnAnalyticsDebug = "btn_AnalyticsDebugTest";
        private const string AnalyticsDebugSource = "login_page";
        private static readonly Vector2 AnalyticsDebugButtonSize = new Vector2(260f, 90f);
        private static readonly Vector2 AnalyticsDebugButtonPos = new Vector2(-20f, -260f);
        private static readonly Color AnalyticsDebugButtonColor = new Color(0, 0, 0, 0.6f);

        // 遊客登入 / 隱私權政策文字（保留於 CanvasLogin，供語系切換時刷新）
        private const string LocKeyGuestLogin = "421";
        private const string LocKeyPrivacyAgree = "429";

        private Toggle _toggleAgree;

        private AppleSignIn AppleSignIn;

        private GameObject _btnAppleLogin;
        private GameObject _btnDiscordLogin;
        private FaceBookSignIn FaceBookSignIn;
        private SigninSampleScript GoogleSignIn;

        private Text _txtGuestLogin;
        private Text _txtPrivacyAgree; // the Text child of the _toggleAgree UI

        /// <summary>
        /// Stays false until InitializeData finishes. Toggle changes made during setup, including
        /// the HideCanvas call there, therefore never reach the privacy-policy flow.
        /// </summary>
        private bool _isInitialize = false;

        // ==================== CBT 封測模式 ====================
        // 運行時切換「封測啟動碼介面」與「一般登入介面」的顯示。
        private GameObject _cbtRoot;
        private GameObject[] _normalLoginNodes;

        private InputField _inputCbtCode;
        private GameObject _btnCbtEnter;
        private Image _imgCbtConfirm;
        private Text _txtCbtCode;
        private Text _txtCbtEnter;
        private Text _txtCbtSticker;
        private Text _txtCbtHint;
        private Text _txtCbtConfirm;
        private Text _txtVersion;
        private Text _txtVersionBack;

        /// <summary>
        /// One in-flight flag shared by DoCbtVerify and DoCbtEnter. While it is true, both ignore
        /// clicks and the confirm button shows the verifying label.
        /// </summary>
        private bool _isCbtSending;

        /// <summary>
        /// Each case maps a login-flow notification to a visibility or state change on this canvas.
        /// Types not listed are ignored.
        /// </summary>
        public void OnEventTrigger(CanvasLoginEvent events)
        {
            switch(events.Type)
            {
                case CanvasLoginEventType.LoginPacketFail:
                    ShowCanvas();
                    break;
                case CanvasLoginEventType.DefaultLogin:
                    // Requests the logo through OpenLogo before the canvas reappears.
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.OpenLogo, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, null);
                    ShowCanvas();
                    break;
                case CanvasLoginEventType.DoForgetPassword:
                case CanvasLoginEventType.DoAccountLogin:
                case CanvasLoginEventType.DoRegister:
                case CanvasLoginEventType.DoPrivacyPolicy:
                case CanvasLoginEventType.IsGoogleLogin:
                case CanvasLoginEventType.IsAppleLogin:
                case CanvasLoginEventType.IsDiscordLogin:
                case CanvasLoginEventType.CloseLogin:
                    // Each of these requests hands control to another screen or ends login, so the
                    // canvas hides. HideCanvas then resets the toggle from LocalConfig.
                    HideCanvas();
                    break;
                case CanvasLoginEventType.Agree:
                    // Mirrors the broadcast agreement value onto the toggle.
                    _toggleAgree.isOn = events.Agree;
                    break;
                case CanvasLoginEventType.CbtActivated:
                    // Clears the in-flight flag before ApplyCbtMode so it redraws the panel in its
                    // activated layout. The success hint is then set again explicitly.
                    _isCbtSending = false;
                    ApplyCbtMode();
                    SetCbtHint(FallbackText.Get(LocKeyCbtActivated,
                        "已開通 CBT 測試資格，點擊啟動碼進入遊戲",
                        "已开通 CBT 测试资格，点击启动码进入游戏",
                        "CBT access activated. Tap your code to enter the game."), CbtHintSuccessColor);
                    break;
                case CanvasLoginEventType.CbtLoginFailed:
                    // Message may be null or empty; OnCbtLoginFailed then only redraws the panel.
                    OnCbtLoginFailed(events.Message);
                    break;
            }
        }

        public void StartGoogleSignIn()
        {
            // With no Google sign-in component among the children, a failure event is raised at
            // once, so listeners get an answer instead of waiting.
            if(GoogleSignIn != null)
                GoogleSignIn.OnSignIn();
            else
                GoogleLoginResponseEvent.Trigger(GoogleLoginResponseEventType.OnGoogleLoginFailed, null);
        }

        public void StartFacebookSignIn()
        {
            // Same fallback as StartGoogleSignIn, for the Facebook sign-in component.
            if(FaceBookSignIn != null)
                FaceBookSignIn.OnLoginBtnClick();
            else
                FBLoginResponseEvent.Trigger(FBLoginResponseEventType.OnFBLoginFailed, null);
        }

        public override void ShowCanvas()
        {
            // Read before base.ShowCanvas, so it records whether the canvas was hidden before this
            // call.
            var wasHidden = !IsShow;
            base.ShowCanvas();
            ApplyLocalizedText();
            var versionText = StaticData.Inst.VersionLabelText;
            _txtVersion.text = versionText;
            _txtVersionBack.text = versionText;
            // A fresh show always reopens the code panel for input, even if a submission was
            // pending while the canvas was hidden.
            _isCbtSending = false;
            ApplyCbtMode();
            // Logged only on a hidden-to-shown change, so repeat ShowCanvas calls while visible
            // log no duplicate views. It runs after ApplyCbtMode so activeInHierarchy reflects the
            // layout just chosen.
            if(wasHidden)
                LogLoginMethodView();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Puts the toggle back to the persisted PrivacyPolicy value, discarding any change not
            // saved by OnPrivacyPolicy.
            _toggleAgree.isOn = LocalConfig.Inst.GetData().PrivacyPolicy;
        }

        // 依目前語系刷新本機化文字與字體大小（語系切換時可再次呼叫）
        private void ApplyLocalizedText()
        {
            // Uses 22 when CurrentImageSuffix is "_en" and 30 otherwise. Only the privacy text
            // gets this size; the guest text keeps its own.
            var fontSize = LocalizationMGR.Inst.CurrentImageSuffix == "_en" ? 22 : 30;

            if(_txtGuestLogin != null)
                _txtGuestLogin.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyGuestLogin);

            if(_txtPrivacyAgree != null)
            {
                _txtPrivacyAgree.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyPrivacyAgree);
                _txtPrivacyAgree.fontSize = fontSize;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Reset here and set true only in InitializeData, so listeners added during setup are
            // muted until then.
            _isInitialize = false;
            _toggleAgree = Utilities.Select(RootTransformCache, transform, NodeToggleAgree).GetComponent<Toggle>();
            // Only the guest-button lookup is null-conditional; the other lookups here are used
            // directly.
            _txtGuestLogin = Utilities.Select(RootTransformCache, transform, NodeBtnGuestLogin)?.GetComponentInChildren<Text>(true);
            _txtPrivacyAgree = _toggleAgree != null ? _toggleAgree.GetComponentInChildren<Text>(true) : null;

            // 封測啟動碼介面
            _cbtRoot = Utilities.Select(RootTransformCache, transform, NodeCbtRoot).gameObject;
            // Filled in the same order as NodesNormalLogin; ApplyCbtMode toggles every entry
            // together.
            _normalLoginNodes = new GameObject[NodesNormalLogin.Length];
            for(var i = 0; i < NodesNormalLogin.Length; i++)
                _normalLoginNodes[i] = Utilities.Select(RootTransformCache, transform, NodesNormalLogin[i]).gameObject;
            _inputCbtCode = Utilities.Select(RootTransformCache, transform, NodeInputCbtCode).GetComponent<InputField>();
            _btnCbtEnter = Utilities.Select(RootTransformCache, transform, NodeBtnCbtEnter).gameObject;
            _imgCbtConfirm = Utilities.Select(RootTransformCache, transform, NodeBtnCbtConfirm).GetComponent<Image>();
            _txtCbtCode = Utilities.Select(RootTransformCache, transform, NodeTxtCbtCode).GetComponent<Text>();
            _txtCbtEnter = Utilities.Select(RootTransformCache, transform, NodeTxtCbtEnter).GetComponent<Text>();
            _txtCbtSticker = Utilities.Select(RootTransformCache, transform, NodeTxtCbtSticker).GetComponent<Text>();
            _txtCbtHint = Utilities.Select(RootTransformCache, transform, NodeTxtCbtHint).GetComponent<Text>();
            _txtCbtConfirm = Utilities.Select(RootTransformCache, transform, NodeTxtCbtConfirm).GetComponent<Text>();
            _txtVersion = Utilities.Select(RootTransformCache, transform, NodeTxtVersion).GetComponent<Text>();
            _txtVersionBack = Utilities.Select(RootTransformCache, transform, NodeTxtVersionBack).GetComponent<Text>();

            // Every edit, typed or pasted, is reformatted by OnCbtCodeChanged.
            _inputCbtCode.onValueChanged.AddListener(OnCbtCodeChanged);
            // Submitting the field acts like pressing the confirm button. The lambda has no stored
            // reference, so UnregisterEvent removes it with RemoveAllListeners.
            _inputCbtCode.onSubmit.AddListener(_ => DoCbtVerify());
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, NodeBtnFbLogin).AddComponent<ClickEventWithSound>().OnClickCall = DoFacebookLogin;
            Utilities.Select(RootTransformCache, transform, NodeBtnGoogleLogin).AddComponent<ClickEventWithSound>().OnClickCall = DoGoogleLogin;
            // The Discord and Apple buttons are optional; each is wired only when its node is
            // found.
            _btnDiscordLogin = Utilities.Select(RootTransformCache, transform, NodeBtnDiscordLogin);
            if(_btnDiscordLogin != null)
                _btnDiscordLogin.AddComponent<ClickEventWithSound>().OnClickCall = DoDiscordLogin;

            // Searched among children including inactive ones. Either may be null, which
            // StartGoogleSignIn and StartFacebookSignIn handle.
            GoogleSignIn = GetComponentInChildren<SigninSampleScript>(true);
            FaceBookSignIn = GetComponentInChildren<FaceBookSignIn>(true);
            _btnAppleLogin = Utilities.Select(RootTransformCache, transform, NodeBtnAppleLogin);
            if(_btnAppleLogin != null)
            {
                // AppleSignIn is looked up only when the Apple button exists, so it stays null
                // otherwise and DoAppleLogin does nothing.
                AppleSignIn = GetComponentInChildren<AppleSignIn>(true);
                _btnAppleLogin.AddComponent<ClickEventWithSound>().OnClickCall = DoAppleLogin;
            }

            // The account button is wired only in the Master01 and Save01 environments;
            // LogLoginMethodView lists "email" under the same test.
            if(StaticData.Inst.Environment == Environment.Master01 || StaticData.Inst.Environment == Environment.Save01)
            {
                var btnAccountLogin = Utilities.Select(RootTransformCache, transform, NodeBtnAccountLogin);
                btnAccountLogin.AddComponent<ClickEventWithSound>().OnClickCall = DoAccountLogin;
                btnAccountLogin.SetActive(StaticData.Inst.Environment == Environment.Master01 || StaticData.Inst.Environment == Environment.Save01);
            }
            var btnGuestLogin = Utilities.Select(RootTransformCache, transform, NodeBtnGuestLogin);
            if(btnGuestLogin != null)
                btnGuestLogin.AddComponent<ClickEventWithSound>().OnClickCall = DoGuestLogin;
            // Both code buttons are wired in every environment; ApplyCbtMode decides which one is
            // visible.
            Utilities.Select(RootTransformCache, transform, NodeBtnCbtConfirm).AddComponent<ClickEventWithSound>().OnClickCall = DoCbtVerify;
            Utilities.Select(RootTransformCache, transform, NodeBtnCbtEnter).AddComponent<ClickEventWithSound>().OnClickCall = DoCbtEnter;
            _toggleAgree.onValueChanged.AddListener(OnPrivacyPolicy);
            // Adds the debug button only in test environments, and at most once.
            EnsureAnalyticsDebugButton();

        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this);
            // Detaches the UI listeners added during initialisation along with the event
            // subscription.
            _toggleAgree.onValueChanged.RemoveListener(OnPrivacyPolicy);
            _inputCbtCode.onValueChanged.RemoveListener(OnCbtCodeChanged);
            _inputCbtCode.onSubmit.RemoveAllListeners();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            
            // Starts hidden. _isInitialize is still false here, so the toggle reset in HideCanvas
            // does not run the privacy-policy flow.
            HideCanvas();

            _isInitialize = true;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _isInitialize = false;
        }

        private void OnPrivacyPolicy(bool isOn)
        {
            // Ignores changes made during setup or while the canvas is hidden, such as the reset
            // in HideCanvas.
            if(!_isInitialize)
                return;
            
            if(!IsShow)
                return;
            
            // Ticking when the stored value is already true does nothing. Ticking when it is false
            // raises DoPrivacyPolicy without saving, and OnEventTrigger hides the canvas for that
            // event.
            if(isOn)
            {
                if(LocalConfig.Inst.GetData().PrivacyPolicy)
                    return;
                CanvasLoginEvent.Trigger(CanvasLoginEventType.DoPrivacyPolicy, LoginEventType.Agree, LoginEventType.GuestLogin, false, null, null, null, null, false, null);
            }
            else
            {
                // Unticking always saves false. If agreement had been stored, Agree(false) is
                // broadcast; otherwise DoPrivacyPolicy is raised, as when ticking.
                if(LocalConfig.Inst.GetData().PrivacyPolicy)
                {
                    LocalConfig.Inst.GetData().PrivacyPolicy = isOn;
                    LocalConfig.Inst.SaveConfig();
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.Agree, LoginEventType.Agree, LoginEventType.Agree, isOn, null, null, null, null, false, null);
                }
                else
                {
                    LocalConfig.Inst.GetData().PrivacyPolicy = isOn;
                    LocalConfig.Inst.SaveConfig();
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoPrivacyPolicy, LoginEventType.Agree, LoginEventType.GuestLogin, false, null, null, null, null, false, null);
                }
            }
        }

        private void DoFacebookLogin()
        {
            // Each provider handler stops at the agreement check and logs the method only once
            // that check passes.
            if(!IsAgreeOrTip())
                return;
            AnalyticsAccountTracker.LogLoginMethodSelect("facebook");
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoFacebookLogin, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, null);
        }

        private void DoGoogleLogin()
        {
            if(!IsAgreeOrTip())
                return;
            AnalyticsAccountTracker.LogLoginMethodSelect("google");
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoGoogleLogin, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, null);
        }

        private void DoDiscordLogin()
        {
            if(!IsAgreeOrTip())
                return;
            AnalyticsAccountTracker.LogLoginMethodSelect("discord");
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoDiscordLogin, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, null);
        }
        private void DoAppleLogin()
        {
            
            if (!IsAgreeOrTip())
                return;
            
            // Nothing is logged or raised when AppleSignIn is null or BeginSignIn returns false.
            if(AppleSignIn != null)
            {
                if(AppleSignIn.BeginSignIn())
                {
                    AnalyticsAccountTracker.LogLoginMethodSelect("apple");
                    // 發送事件讓登入流程可以隱藏登入畫面，並等待 Apple 回呼
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoAppleLogin, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, null);
                }
            }
        }

        private void DoGuestLogin()
        {
            // Guest is logged before the agreement check, unlike the other providers. Without
            // agreement, the privacy-policy screen opens with GuestLogin in both type arguments
            // instead of showing a tip.
            AnalyticsAccountTracker.LogLoginMethodSelect("guest");
            if(IsAgree())
                GuestLoginTip();
            else
                CanvasLoginEvent.Trigger(CanvasLoginEventType.DoPrivacyPolicy, LoginEventType.GuestLogin, LoginEventType.GuestLogin, false, null, null, null, null, false, null);
        }

        private void DoAccountLogin()
        {
            // No agreement check; it only asks for the account login selection.
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoLoginSelect, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, null);
        }

        private void LogLoginMethodView()
        {
            // During the CBT period the view is logged as the single method "cbt", since the
            // provider buttons are hidden.
            if(ServerSchedule.Inst.IsCbtPeriod)
            {
                AnalyticsAccountTracker.LogLoginMethodView("cbt");
                return;
            }

            // Facebook and Google are always listed. Apple and Discord are listed only when their
            // buttons are active, guest always, and email only in the Master01 and Save01
            // environments. Example outside those environments with only Discord active: facebook,
            // google, discord, guest.
            var available = new System.Collections.Generic.List<string>
            {
                "facebook",
                "google"
            };

            if(_btnAppleLogin != null && _btnAppleLogin.activeInHierarchy)
                available.Add("apple");

            if(_btnDiscordLogin != null && _btnDiscordLogin.activeInHierarchy)
                available.Add("discord");

            available.Add("guest");

            if(StaticData.Inst.Environment == Environment.Master01 || StaticData.Inst.Environment == Environment.Save01)
                available.Add("email");

            AnalyticsAccountTracker.LogLoginMethodView(available.ToArray());
        }

        private bool IsAgree()
        {
            return _toggleAgree.isOn;
        }

        private bool IsAgreeOrTip()
        {
            if(!IsAgree())
            {
                // Shows localized string "414" as a fading tip and returns false, so callers stop
                // before logging or raising anything.
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("414"));
                return false;
            }
            return true;
        }

        // ==================== CBT 封測實作 ====================

        private static bool IsCbtActivated()
        {
            var data = LocalConfig.Inst.GetData();
            // True only when config data exists, LoginMode equals 5 and ModeToken is not empty.
            return data != null && data.LoginMode == 5 && !string.IsNullOrEmpty(data.ModeToken);
        }

        // 依目前期間／已開通狀態切換兩種互斥的登入畫面：
        // - 封測期間：隱藏一般登入介面，顯示封測啟動碼介面（已開通→激活碼＋點擊進入；未開通→輸入框＋顏色提示）
        // - 非封測期間：還原一般登入介面
        private void ApplyCbtMode()
        {
            var cbtPeriod = ServerSchedule.Inst.IsCbtPeriod;
            // The CBT root and the normal login nodes are always set to opposite states.
            _cbtRoot.SetActive(cbtPeriod);
            foreach(var node in _normalLoginNodes)
                node.SetActive(!cbtPeriod);

            if(!cbtPeriod)
                return;

            // The activated layout shows the stored code as a tappable button. Otherwise the input
            // and confirm button are shown.
            var activated = IsCbtActivated();
            _inputCbtCode.gameObject.SetActive(!activated);
            _imgCbtConfirm.gameObject.SetActive(!activated);
            _btnCbtEnter.SetActive(activated);

            _txtCbtSticker.text = FallbackText.Get(LocKeyCbtSticker, "CBT 封測", "CBT 封测", "CBT");
            // Labels are refreshed on every call through FallbackText, which takes a key plus
            // three inline strings.
            _inputCbtCode.placeholder.GetComponent<Text>().text = FallbackText.Get(LocKeyCbtPlaceholder,
                "請輸入封測啟動碼", "请输入封测启动码", "Enter activation code");
            _txtCbtEnter.text = FallbackText.Get(LocKeyCbtTapToEnter, "點擊進入遊戲", "点击进入游戏", "Tap to enter");

            if(activated)
            {
                // Shows the stored token as is; it is not passed through FormatCbtCode.
                _txtCbtCode.text = LocalConfig.Inst.GetData().ModeToken;
                SetCbtHint(FallbackText.Get(LocKeyCbtActivated,
                    "已開通 CBT 測試資格，點擊啟動碼進入遊戲",
                    "已开通 CBT 测试资格，点击启动码进入游戏",
                    "CBT access activated. Tap your code to enter the game."), CbtHintSuccessColor);
            }
            else
            {
                SetCbtHint(FallbackText.Get(LocKeyCbtFirstLogin,
                    "首次登入請輸入封測啟動碼",
                    "首次登入请输入封测启动码",
                    "Enter your activation code to log in for the first time."), CbtHintNormalColor);
            }

            // Runs in both branches, so the confirm label and colour always match _isCbtSending
            // and the current input.
            RefreshCbtConfirm();
        }

        // 登入失敗（啟動碼無效）：封測期間則回到啟動碼介面並以顏色提示；
        // 非封測期間僅吐司提示，避免覆蓋一般登入畫面。
        private void OnCbtLoginFailed(string message)
        {
            // Captured before ApplyCbtMode, which may swap the enter button for the input if the
            // stored activation is gone. Only a code shown on the enter button is kept.
            var keepToken = _btnCbtEnter.activeSelf ? _txtCbtCode.text : null;
            _isCbtSending = false;
            ApplyCbtMode();

            // With no message, the panel stays at the default hint ApplyCbtMode just set.
            if(string.IsNullOrEmpty(message))
                return;

            // Outside the CBT period the panel is hidden, so the message goes to a fade tip
            // instead.
            if(!_cbtRoot.activeSelf)
            {
                TipEvent.Trigger(TipEventType.Fade, message);
                return;
            }

            // If the layout fell back to input mode with an empty field, the previously shown code
            // is put back without firing OnCbtCodeChanged. That handler would otherwise replace
            // the error hint set below.
            if(_inputCbtCode.gameObject.activeSelf && string.IsNullOrEmpty(_inputCbtCode.text) && !string.IsNullOrEmpty(keepToken))
            {
                _inputCbtCode.SetTextWithoutNotify(keepToken);
                RefreshCbtConfirm();
            }

            SetCbtHint(message, CbtHintErrorColor);
        }

        // 啟動碼輸入框：前 5 碼後每 4 碼自動加上「-」分段（貼上亦會重算），並校正游標位置
        private void OnCbtCodeChanged(string value)
        {
            var formatted = FormatCbtCode(value);
            if(formatted != value)
            {
                // Set without notify so this handler is not re-entered. The caret moves to the end
                // because inserted dashes shift positions; an edit in the middle also sends the
                // caret to the end.
                _inputCbtCode.SetTextWithoutNotify(formatted);
                _inputCbtCode.caretPosition = formatted.Length;
            }

            // Any edit clears an earlier error or success hint back to the first-login
            // instruction.
            SetCbtHint(FallbackText.Get(LocKeyCbtFirstLogin,
                "首次登入請輸入封測啟動碼",
                "首次登入请输入封测启动码",
                "Enter your activation code to log in for the first time."), CbtHintNormalColor);
            RefreshCbtConfirm();
        }

        // 將原始輸入整理為啟動碼格式：去除非英數字元、轉為大寫並截斷為 24 碼，
        // 再於第 6 碼及其後每 4 碼之前插入「-」分段
        private static string FormatCbtCode(string raw)
        {
            // Null or empty input gives an empty string, which RefreshCbtConfirm and DoCbtVerify
            // treat as no code.
            if(string.IsNullOrEmpty(raw))
                return string.Empty;

            var sb = new System.Text.StringBuilder(raw.Length + 4);
            var count = 0;
            foreach(var c in raw)
            {
                // Any other character, including an existing dash, is dropped. This makes
                // formatting an already formatted code give the same result.
                if(!char.IsLetterOrDigit(c))
                    continue;
                // Characters after the 24th letter or digit are discarded.
                if(count >= CbtCodeMaxChars)
                    break;

                // A dash comes before the 6th character and before every 4th one after it.
                // Example: "abcde1234fgh" gives "ABCDE-1234-FGH". A full 24-character code has
                // dashes before counts 5, 9, 13, 17 and 21, so it is 29 characters long.
                if(count == CbtCodeHeadLength || (count > CbtCodeHeadLength && (count - CbtCodeHeadLength) % CbtCodeGroupLength == 0))
                    sb.Append('-');

                sb.Append(char.ToUpperInvariant(c));
                count++;
            }
            return sb.ToString();
        }

        private void SetCbtHint(string message, Color color)
        {
            _txtCbtHint.text = message;
            _txtCbtHint.color = color;
        }

        private void RefreshCbtConfirm()
        {
            // Enabled means not sending and the field not empty. It only changes the colour;
            // DoCbtVerify does its own checks.
            var enabled = !_isCbtSending && !string.IsNullOrEmpty(_inputCbtCode.text);
            _imgCbtConfirm.color = enabled ? Color.white : Color.gray;
            // While sending, the label reads verifying; otherwise it shows the shared confirm
            // text.
            _txtCbtConfirm.text = _isCbtSending
                ? FallbackText.Get(LocKeyCbtVerifying, "驗證中…", "验证中…", "Verifying…")
                : FallbackText.Get(LocKeyConfirm, "確定", "确定", "OK");
        }

        // 提交未開通的啟動碼（後端驗證）：成功後通知先啟動登入畫面流程，點擊啟動碼再登入遊戲
        private void DoCbtVerify()
        {
            // The text is formatted again on submit, so the submitted value has the same form the
            // input shows.
            var normalized = FormatCbtCode(_inputCbtCode.text);
            // The agreement check comes last, so its tip appears only when a code is present and
            // no request is pending.
            if(_isCbtSending || string.IsNullOrEmpty(normalized) || !IsAgreeOrTip())
                return;

            // Set before raising the event; CbtActivated or CbtLoginFailed clears it.
            _isCbtSending = true;
            RefreshCbtConfirm();
            // Sends the formatted code with the flag set true, unlike DoCbtEnter, which sends the
            // stored ModeToken with false.
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoCbtLogin, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, normalized, true, null);
        }

        // 已開通：點擊啟動碼直接登入遊戲（activate:false，僅提交一次）
        private void DoCbtEnter()
        {
            // The in-flight flag limits this to one request until a login result event clears it.
            if(_isCbtSending || !IsAgreeOrTip())
                return;

            _isCbtSending = true;
            SetCbtHint(FallbackText.Get(LocKeyCbtLoggingIn, "登入中…", "登入中…", "Logging in…"), CbtHintNormalColor);
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoCbtLogin, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null,
                LocalConfig.Inst.GetData().ModeToken, false, null);
        }

        // 登入頁右上：僅在測試環境建立送測試事件的按鈕。
        private void EnsureAnalyticsDebugButton()
        {
            // Nothing is created outside test environments.
            if(!FirebaseBootstrap.IsTestEnvironment())
                return;

            var wrapper = Utilities.Select(RootTransformCache, transform, NodeScaledContentWrapper);
            // Skips creation when the wrapper is missing or already has a child with this name, so
            // repeat calls create no duplicate.
            if(wrapper == null || wrapper.transform.Find(NodeBtnAnalyticsDebug) != null)
                return;

            var btn = new GameObject(NodeBtnAnalyticsDebug, typeof(RectTransform), typeof(Image));
            btn.layer = wrapper.layer;
            var btnRt = (RectTransform)btn.transform;
            btnRt.SetParent(wrapper.transform, false);
            // Anchors and pivot at (1,1) pin the button to the wrapper's top-right corner. The
            // offset (-20, -260) moves it 20 left and 260 down from there.
            btnRt.anchorMin = Vector2.one;
            btnRt.anchorMax = Vector2.one;
            btnRt.pivot = Vector2.one;
            btnRt.sizeDelta = AnalyticsDebugButtonSize;
            btnRt.anchoredPosition = AnalyticsDebugButtonPos;
            btn.GetComponent<Image>().color = AnalyticsDebugButtonColor;

            // The label is stretched to fill the button with zero offsets and shares the wrapper's
            // layer.
            var txtGo = new GameObject("txt_AnalyticsDebug", typeof(RectTransform), typeof(Text)) { layer = wrapper.layer };
            var txtRt = (RectTransform)txtGo.transform;
            txtRt.SetParent(btnRt, false);
            txtRt.anchorMin = Vector2.zero;
            txtRt.anchorMax = Vector2.one;
            txtRt.offsetMin = Vector2.zero;
            txtRt.offsetMax = Vector2.zero;

            var txt = txtGo.GetComponent<Text>();
            // Uses the guest text's font when it exists, otherwise null.
            txt.font = _txtGuestLogin != null ? _txtGuestLogin.font : null;
            txt.fontSize = 32;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = Color.white;
            // Not a raycast target, so clicks on the label reach the button image.
            txt.raycastTarget = false;
            txt.text = "送測試事件";

            btn.AddComponent<ClickEventWithSound>().OnClickCall = SendAnalyticsDebugTest;

            // 放在同層最後（最上層），避免被其他登入 UI 蓋住
            btnRt.SetAsLastSibling();
        }

        private static void SendAnalyticsDebugTest()
        {
            // Without a registered AnalyticsService, only a fade tip is shown and nothing is
            // logged.
            if(!GeneralServiceLocator.Inst.TryGetService<AnalyticsService>(out var service))
            {
                TipEvent.Trigger(TipEventType.Fade, "AnalyticsService 尚未註冊");
                return;
            }

            // Logs one debug_test event tagged with this page as its source. A status line (ready
            // flag, pending count, session sequence and server environment) then goes to the Unity
            // log and a fade tip.
            service.Log("debug_test", ("source", AnalyticsDebugSource));
            var msg = $"已送 debug_test（登入前）｜就緒={service.IsReady} 佇列={service.PendingEventCount} session_seq={service.SessionSeq}"
                      + " server_env=" + AnalyticsService.GetServerEnv(StaticData.Inst.Environment, StaticData.Inst.IsDemoBuild);
            Debug.Log($"[CanvasLogin] {msg}");
            TipEvent.Trigger(TipEventType.Fade, msg);
        }

        private void GuestLoginTip()
        {
            // Hides first, then asks for the guest-login tip. Only DoGuestLogin calls this, and
            // only after agreement.
            HideCanvas();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoGuestLoginTip, LoginEventType.Agree, LoginEventType.Agree, false, null, null, null, null, false, null);
        }
    }
}
