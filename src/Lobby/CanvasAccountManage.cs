/*
 * Drives the account screen, which shows which sign-in methods are bound and starts new bindings.
 * An OpenAccountManage setting event redraws the rows from CacheData.BindListInfo, shows the
 * canvas and scales the character in, and each bind-finish event redraws the rows again. The
 * Facebook, Google and Apple sign-in scripts report tokens through callbacks that raise a waiting
 * indicator and forward the token to ClientSend. Discord binding takes three steps (state request,
 * external authorization, server bind), and a sequence counter lets any hide, close or unregister
 * drop callbacks that arrive late. Closing scales the character out, waits, and hides only if the
 * canvas was not reopened during the wait.
 */
using Utility.Analytics;
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class CanvasAccountManage : BaseUIController
        , IEventListener<SettingEvent>
        , IEventListener<BackEvent>
        , IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Milliseconds OnQuitCanvas waits after starting DoScaleOut before it hides the canvas.
        /// </summary>
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;
        /// <summary>
        /// Set when a quit begins, so repeated close requests do not start a second scale-out.
        /// ShowCanvas clears it, and while it is set Discord requests are refused and their
        /// callbacks are dropped.
        /// </summary>
        private bool _isQuitting;
        /// <summary>
        /// Incremented on every ShowCanvas. For example, OnQuitCanvas captures 4 and the canvas is
        /// reopened during the delay, making it 5. Because 4 != 5, the earlier quit returns without
        /// hiding the new showing.
        /// </summary>
        private int _showSerial;

        /// <summary>
        /// Label key for every row that is not bound, and for all rows when BindListInfo is null.
        /// </summary>
        private const string LOC_KEY_BIND_AVAILABLE = "325";

        /// <summary>
        /// Label key for rows that are already bound.
        /// </summary>
        private const string LOC_KEY_BIND_ALREADY = "329";

        /// <summary>
        /// Key for the fade tip that OnBindSignInFailed shows for every provider's failure.
        /// </summary>
        private const string LOC_KEY_BIND_FAILED = "355";

        /// <summary>
        /// Keys for the localized images that InitializeUI applies at their native size.
        /// </summary>
        private const string CARD_KEY_INTRO = "03_ui_home_txt_settings_account_intro_0108";
        private const string CARD_KEY_DELETE_TITLE = "03_ui_home_txt_settings_h3_0113";
        private const string CARD_KEY_DELETE_NOTE = "03_ui_home_txt_settings_p_0114";

        [FormerlySerializedAs("faceBookSignIn")]
        [SerializeField] private FaceBookSignIn _faceBookSignIn; //FB 로그인 창 호출 스크립트

        [FormerlySerializedAs("AppleSignIn")]
        [SerializeField] private AppleSignIn _appleSignIn; //apple 로그인 창 호출 스크립트

        [FormerlySerializedAs("SigninSampleScript")]
        [SerializeField] private SigninSampleScript _signinSampleScript; //Google 로그인 창 호출 스크립트

        [FormerlySerializedAs("on_sprite")]
        [SerializeField] private Sprite _onSprite;

        [FormerlySerializedAs("off_sprite")]
        [SerializeField] private Sprite _offSprite;

        [FormerlySerializedAs("character")]
        [SerializeField] private Character _character;

        private Text _txtBindFacebook;
        private Text _txtBindGoogle;
        private Text _txtBindDiscord;
        private Image _btnBindDiscord;
        /// <summary>
        /// True only between DoBindDiscord sending the state request and that request being
        /// answered or invalidated. While it is true, a waiting indicator is up and further Discord
        /// taps are ignored.
        /// </summary>
        private bool _isRequestingDiscordState;
        /// <summary>
        /// Generation number for the Discord flow. Each request takes the incremented value, and
        /// InvalidateDiscordRequest bumps it, so any callback carrying an older value is ignored.
        /// </summary>
        private int _discordRequestSeq;
        private Text _txtBindApple;
        private Text _txtSetAccount;
        private Text _txtSetEmail;
        private Image _btnSetAccount;
        private Image _btnBindFacebook;
        private Image _btnBindGoogle;
        private Image _btnBindApple;
        /// <summary>
        /// Found in InitializeUI and opened on each show. Its CloseCallback routes to OnClose, so a
        /// background tap closes the screen the same way the back button does.
        /// </summary>
        private BackgroundCloseActor _backgroundCloseActor;

        /// <summary>
        /// A lobby-wide QuitCanvas hides the canvas immediately, with no scale-out and no change to
        /// NowPosition.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.QuitCanvas:

                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Back navigation takes the same path as the back button and the background tap.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                case BackEventType.CloseAccountManage:

                    OnClose();
                    break;
            }
        }

        public void OnEventTrigger(SettingEvent events)
        {
            switch (events.Type)
            {
                case SettingEventType.OpenAccountManage:

                    CacheData.Inst.SetNowPosition(NowPosition.AccountManage);
                    // Rows are redrawn before ShowCanvas, so the first visible frame already shows
                    // current labels.
                    RefreshData();
                    ShowCanvas();
                    _backgroundCloseActor.OpenBackgroundClose();

                    // Each CharacterScale module on the character plays its scale-in.
                    var animators = _character.FindModules<CharacterScale>();
                    foreach (CharacterScale animator in animators)
                    {
                        animator.DoScale();
                    }
                    break;

                // A bind result from any provider only redraws from whatever CacheData holds now.
                // Whether the canvas is shown is not checked.
                case SettingEventType.BindFacebookFinish:
                case SettingEventType.BindGoogleFinish:
                case SettingEventType.BindAppleFinish:
                case SettingEventType.BindEmailFinish:
                case SettingEventType.BindDiscordFinish:
                    RefreshData();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            _showSerial++;
            _isQuitting = false;
            base.ShowCanvas();
        }

        /// <summary>
        /// Fire-and-forget close. A second call while a quit is in progress returns at once, so the
        /// scale-out runs only once.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            if (_isQuitting)
            {
                return;
            }

            _isQuitting = true;
            // Captured before the delay so the check after it can tell whether ShowCanvas ran in
            // between.
            var serial = _showSerial;
            var animators = _character.FindModules<CharacterScale>();
            foreach (CharacterScale animator in animators)
            {
                animator.DoScaleOut();
            }

            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            // The canvas was reopened during the delay, so it stays shown. ShowCanvas has already
            // cleared _isQuitting.
            if (serial != _showSerial)
            {
                return;
            }

            HideCanvas();
        }

        /// <summary>
        /// Every hide path cancels any pending Discord flow first, then resets the character
        /// modules so the next show starts from the reset pose. _isQuitting is left as it is until
        /// the next ShowCanvas.
        /// </summary>
        public override void HideCanvas()
        {
            InvalidateDiscordRequest();
            base.HideCanvas();
            var animators = _character.FindModules<CharacterScale>();
            foreach (CharacterScale animator in animators)
            {
                animator.ResetModule();
            }
        }

        /// <summary>
        /// Widgets are looked up by child name. The Discord lookups use ?., so when Select returns
        /// null those fields stay null and every later Discord step checks for that.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _btnSetAccount = RootTransformCache.Select(transform, "btn_SetAccount").GetComponent<Image>();
            _btnBindFacebook = RootTransformCache.Select(transform, "btn_BindFacebook").GetComponent<Image>();
            _btnBindGoogle = RootTransformCache.Select(transform, "btn_BindGoogle").GetComponent<Image>();
            _btnBindApple = RootTransformCache.Select(transform, "btn_BindApple").GetComponent<Image>();
            _txtSetEmail = RootTransformCache.Select(transform, "txt_SetEmail").GetComponent<Text>();
            _txtSetAccount = RootTransformCache.Select(transform, "txt_SetAccount").GetComponent<Text>();
            _txtBindFacebook = RootTransformCache.Select(transform, "txt_BindFacebook").GetComponent<Text>();
            _txtBindGoogle = RootTransformCache.Select(transform, "txt_BindGoogle").GetComponent<Text>();
            _txtBindApple = RootTransformCache.Select(transform, "txt_BindApple").GetComponent<Text>();
            _btnBindDiscord = RootTransformCache.Select(transform, "btn_BindDiscord")?.GetComponent<Image>();
            _txtBindDiscord = RootTransformCache.Select(transform, "txt_BindDiscord")?.GetComponent<Text>();
            ApplyLocalizedSpriteNativeSize("img_V11Intro", CARD_KEY_INTRO);
            ApplyLocalizedSpriteNativeSize("img_V11DeleteTitle", CARD_KEY_DELETE_TITLE);
            ApplyLocalizedSpriteNativeSize("img_V11DeleteNote", CARD_KEY_DELETE_NOTE);

            // Success callbacks send the provider token to the server, and every failure callback
            // shows the shared failure tip.
            _faceBookSignIn.callback += FacebookCallback;
            _appleSignIn.callback += AppleCallback;
            _signinSampleScript.callback += GoogleCallback;

            _faceBookSignIn.bindFailCallback += OnBindSignInFailed;
            _appleSignIn.bindFailCallback += OnBindSignInFailed;
            _signinSampleScript.bindFailCallback += OnBindSignInFailed;

            _backgroundCloseActor =
                RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The account button opens the separate bind-account screen through DoSetAccount. When
            // the email row is bound, RefreshData turns the button's raycastTarget off so it
            // ignores taps.
            RootTransformCache.Select(transform, "btn_SetAccount").AddComponent<ClickEventWithSound>()
                .OnClickCall = DoSetAccount;

            // The Discord button gets a click handler only if it exists in the layout.
            if (_btnBindDiscord != null)
            {
                _btnBindDiscord.gameObject.AddComponent<ClickEventWithSound>().OnClickCall = DoBindDiscord;
            }

            RootTransformCache.Select(transform, "btn_AccountDelete").AddComponent<ClickEventWithSound>()
                .OnClickCall = ShowAccountDelete;

            RootTransformCache.Select(transform, "btn_Back").AddComponent<ClickEventWithSound>().OnClickCall = OnClose;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Also invalidates the Discord flow, so callbacks that arrive after teardown are ignored.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            InvalidateDiscordRequest();
        }

        /// <summary>
        /// The character is initialized before HideCanvas calls ResetModule on its CharacterScale
        /// modules, and the screen starts hidden.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            _character.Initialization();
            HideCanvas();
        }

        /// <summary>
        /// For each provider row, a bound account shows LOC_KEY_BIND_ALREADY with _offSprite and
        /// raycastTarget off, so the button ignores taps. An unbound row shows
        /// LOC_KEY_BIND_AVAILABLE with _onSprite and stays clickable. With null BindListInfo, every
        /// row reads available and is clickable, the email text is blank, and sprites are left
        /// unchanged.
        /// </summary>
        private void RefreshData()
        {
            if (CacheData.Inst.BindListInfo == null)
            {
                _btnSetAccount.raycastTarget = true;
                _btnBindFacebook.raycastTarget = true;
                _btnBindGoogle.raycastTarget = true;
                _btnBindApple.raycastTarget = true;
                if (_btnBindDiscord != null)
                {
                    _btnBindDiscord.raycastTarget = true;
                }

                _txtSetEmail.text = "";
                string available = LOC_KEY_BIND_AVAILABLE;
                _txtSetAccount.text = LocalizationMGR.Inst.GetLocalizedString(available);
                _txtBindFacebook.text = LocalizationMGR.Inst.GetLocalizedString(available);
                _txtBindGoogle.text = LocalizationMGR.Inst.GetLocalizedString(available);
                _txtBindApple.text = LocalizationMGR.Inst.GetLocalizedString(available);
                if (_txtBindDiscord != null)
                {
                    _txtBindDiscord.text = LocalizationMGR.Inst.GetLocalizedString(available);
                }
                return;
            }

            var bindInfo = CacheData.Inst.BindListInfo;

            // Apple
            _txtBindApple.text = LocalizationMGR.Inst.GetLocalizedString(bindInfo.AppleBinding.IsBinding ? LOC_KEY_BIND_ALREADY : LOC_KEY_BIND_AVAILABLE);
            _btnBindApple.sprite = bindInfo.AppleBinding.IsBinding ? _offSprite : _onSprite;
            _btnBindApple.raycastTarget = !bindInfo.AppleBinding.IsBinding;

            // Email
            _txtSetAccount.text = LocalizationMGR.Inst.GetLocalizedString(bindInfo.EmailBinding.IsBinding ? LOC_KEY_BIND_ALREADY : LOC_KEY_BIND_AVAILABLE);
            // The bound email address is shown only while email is bound, and a null BindingID
            // becomes empty text.
            _txtSetEmail.text = bindInfo.EmailBinding.IsBinding ? bindInfo.EmailBinding.BindingID ?? "" : "";
            _btnSetAccount.sprite = bindInfo.EmailBinding.IsBinding ? _offSprite : _onSprite;
            _btnSetAccount.raycastTarget = !bindInfo.EmailBinding.IsBinding;

            // Facebook
            _txtBindFacebook.text = LocalizationMGR.Inst.GetLocalizedString(bindInfo.FbBinding.IsBinding ? LOC_KEY_BIND_ALREADY : LOC_KEY_BIND_AVAILABLE);
            _btnBindFacebook.sprite = bindInfo.FbBinding.IsBinding ? _offSprite : _onSprite;
            _btnBindFacebook.raycastTarget = !bindInfo.FbBinding.IsBinding;

            // GMail
            _txtBindGoogle.text = LocalizationMGR.Inst.GetLocalizedString(bindInfo.GmailBinding.IsBinding ? LOC_KEY_BIND_ALREADY : LOC_KEY_BIND_AVAILABLE);
            _btnBindGoogle.sprite = bindInfo.GmailBinding.IsBinding ? _offSprite : _onSprite;
            _btnBindGoogle.raycastTarget = !bindInfo.GmailBinding.IsBinding;

            // The Discord row is skipped when its widgets are absent. A null DiscordBinding counts
            // as not bound.
            if (_btnBindDiscord == null || _txtBindDiscord == null)
            {
                return;
            }

            var hasDiscordBinding = bindInfo.DiscordBinding != null && bindInfo.DiscordBinding.IsBinding;
            _txtBindDiscord.text = LocalizationMGR.Inst.GetLocalizedString(hasDiscordBinding ? LOC_KEY_BIND_ALREADY : LOC_KEY_BIND_AVAILABLE);
            _btnBindDiscord.sprite = hasDiscordBinding ? _offSprite : _onSprite;
            _btnBindDiscord.raycastTarget = !hasDiscordBinding;
        }

        private void DoBindDiscord()
        {
            // Refused while a state request is in flight, while DiscordAuthLink reports a pending
            // authorization, while hidden, or while quitting.
            if (_isRequestingDiscordState || DiscordAuthLink.IsPending || !IsCanvasShown || _isQuitting)
            {
                return;
            }

            AnalyticsAccountTracker.LogBindStart("discord");

            // The lambdas capture this new generation, which IsDiscordRequestValid later compares
            // with the current one.
            var seq = ++_discordRequestSeq;
            _isRequestingDiscordState = true;
            // Cleared either by the response or by InvalidateDiscordRequest, whichever comes
            // first.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            DiscordAuthLink.RequestState(data => OnDiscordStateResponse(seq, data));
        }

        private void OnDiscordStateResponse(int seq, DiscordStateResponseData data)
        {
            // A stale response is dropped without touching the flag or indicator, because the
            // invalidation that made it stale already cleared them.
            if (!IsDiscordRequestValid(seq))
            {
                return;
            }

            _isRequestingDiscordState = false;
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);

            // A missing response or a nonzero e shows the failure tip and does not start
            // authorization.
            if (data == null || data.e != 0)
            {
                OnBindSignInFailed();
                return;
            }

            // Step two hands the returned state and authorization URL to DiscordAuthLink. Its
            // result comes back to OnDiscordAuthReturn under the same generation.
            DiscordAuthLink.Begin(data.State, data.AuthorizeURL,
                state => OnDiscordAuthReturn(seq, state));
        }

        private void OnDiscordAuthReturn(int seq, string state)
        {
            if (!IsDiscordRequestValid(seq))
            {
                return;
            }

            // An empty state from authorization is treated as a failed sign-in.
            if (string.IsNullOrEmpty(state))
            {
                OnBindSignInFailed();
                return;
            }

            // Step three sends the state to the server. The SettingEvent handler redraws when a
            // BindDiscordFinish event arrives.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.BindingDiscord(state);
        }

        private bool IsDiscordRequestValid(int seq)
        {
            // For example, with generation 3 in flight the user closes the screen. Invalidation
            // makes the current generation 4, so a response tagged 3 fails this check.
            return seq == _discordRequestSeq && IsCanvasShown && !_isQuitting;
        }

        /// <summary>
        /// Runs from OnClose, HideCanvas and UnregisterEvent, so a close can call it twice. The
        /// second call only bumps the counter and calls Cancel again, because the flag is already
        /// cleared.
        /// </summary>
        private void InvalidateDiscordRequest()
        {
            _discordRequestSeq++;
            if (_isRequestingDiscordState)
            {
                _isRequestingDiscordState = false;
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            }

            DiscordAuthLink.Cancel();
        }

        private void DoSetAccount()
        {
            LobbyCreate.Inst.CloneBindAccount(() => { SettingEvent.Trigger(SettingEventType.OpenBindAccount); });
        }

        private void FacebookCallback(FBLoginRequestData token)
        {
            // Each provider callback raises the waiting indicator and then sends its token fields.
            // Null Facebook permissions and a null Google image URL are sent as empty strings.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.BindingFacebook(token.UserId, token.TokenString
                , token.ExpirationTime, token.GraphDomain, token.LastRefresh
                , token.Permissions ?? string.Empty, token.AppSecretProof);
        }

        private void GoogleCallback(GoogleLoginRequestData token)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.BindingGoogle(token.UserId, token.IdToken, token.Email
                , token.DisplayName, token.FamilyName, token.GivenName
                , token.ImageUrl?.ToString() ?? string.Empty);
        }

        private void AppleCallback(AppleLoginRequestData token)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.BindingApple(token.IdentityToken, token.RealUserStatus, token.State
                , token.User, token.FullName, token.Email, token.AuthorizedScopes, token.AuthorizationCode);
        }

        private void OnBindSignInFailed()
        {
            TipEvent.Trigger(
                TipEventType.Fade,
                LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_BIND_FAILED));
        }


        private void OnClose()
        {
            // Pending Discord callbacks are invalidated before the scale-out delay starts, and the
            // recorded position returns to Setting.
            InvalidateDiscordRequest();
            CacheData.Inst.SetNowPosition(NowPosition.Setting);
            OnQuitCanvas();
        }

        private void ShowAccountDelete()
        {
            // A nonzero AccountDelTimeup opens the deletion-message screen, which raises
            // DeleteAccountTip. Zero opens the delete-account screen instead.
            if (CacheData.Inst.SelfInfo.AccountDelTimeup != 0)
            {
                LobbyCreate.Inst.CloneDeleteAccountMessage(() =>
                {
                    LobbyEvent.Trigger(LobbyEventType.DeleteAccountTip, 
                        LobbyTarget.None, StoreTarget.None, null, null, null, 0, 0, null, true);
                });
            }
            else
            {
                LobbyCreate.Inst.CloneDeleteAccount(() => { SettingEvent.Trigger(SettingEventType.OpenDeleteAccount); });
            }

            // Both branches hide at once, with no character scale-out.
            HideCanvas();
        }
    }
}
