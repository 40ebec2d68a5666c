/*
 * Runs the serial-code redemption panel that is opened from settings. It shows itself on a
 * SettingEvent, normalizes what the player types, sends one request through ClientSend tagged with
 * a per-request key, and then waits for a matching SerialRedeemEvent or a 10-second local timeout.
 * DoRedeem, the result handler, the timeout task and StopSending all share _isSending, _requestSeq
 * and _timeoutCts, and every path that ends a request goes through StopSending, so the flag, the
 * timer and the confirm button change together. LateUpdate tracks input focus so that a tap which
 * only closes the on-screen keyboard neither sends nor closes the panel.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Settings;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Localization;
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// 設定 → 兌換序號 子menu；同一時間只會有一個兌換請求進行中。
    /// </summary>
    public class CanvasSerialRedeem : BaseUIController, IEventListener<SettingEvent>, IEventListener<SerialRedeemEvent>,
        IEventListener<LobbyEvent>
    {
        #region 常數

        private const string InputFieldNodeName = "InputField_SerialCode";
        private const string PlaceholderNodeName = "Placeholder";
        private const string TxtCodeLabelNodeName = "txt_CodeLabel";
        private const string BackgroundCloseNodeName = "BackgroundCloseFullScreenScaler";
        private const string BtnConfirmNodeName = "btn_Confirm";
        private const string BtnCancelNodeName = "btn_Cancel";
        private const string TxtTitleNodeName = "txt_SerialRedeemTitle";
        private const string TxtConfirmNodeName = "txt_ConfirmTitle";
        private const string TxtCancelNodeName = "txt_CancelTitle";
        private const string TxtHintNodeName = "txt_Hint";
        private const string ImgCodeNoteNodeName = "img_CodeNote";
        private const string CardKeyCodeNote = "03_ui_home_txt_settings_form_note_0217";

        /// <summary>
        /// Hint text is colored only here, through ShowError; ClearHint empties the text but leaves
        /// this color in place.
        /// </summary>
        private static readonly Color HintErrorColor = new Color32(165, 79, 98, 255);

        // 「33101：兌換序號」與設定頁的按鈕文字共用
        private const string LocKeyTitle = "33101";
        private const string LocKeyCodeLabel = "33102";
        private const string LocKeyCancel = "14";
        private const string LocKeyConfirm = "71";
        private const string LocKeyRetry = "827";

        /// <summary>
        /// Enforced twice: once as the InputField characterLimit, and again inside NormalizeCode,
        /// which caps the result after whitespace has been dropped.
        /// </summary>
        private const int CodeMaxLength = 24;
        /// <summary>
        /// WaitTimeoutAsync waits with ignoreTimeScale set to true, so a paused or slowed time
        /// scale does not stretch this timeout.
        /// </summary>
        private const int RedeemTimeoutMs = 10000;

        // 關閉動畫約 300ms，與 CanvasSetting 一致
        private const int QuitAnimationDelayMs = 300;
        // 輸入結束後在此秒數內仍視為正在收合鍵盤
        private const float KeyboardDismissWindowSec = 0.5f;
        /// <summary>
        /// Alpha of the confirm button's CanvasGroup when it cannot send; this changes only the
        /// look, and DoRedeem still checks for itself whether it may send.
        /// </summary>
        private const float ConfirmDisabledAlpha = 0.45f;

        #endregion

        #region 私有欄位

        [SerializeField]
        private Character _character;

        private Text _txtTitle;
        private Text _txtConfirm;
        private Text _txtCancel;
        private Text _txtHint;
        private Text _txtCodeLabel;
        private Text _txtPlaceholder;
        private CanvasGroup _confirmGroup;
        private InputField _inputFieldCode;
        private BackgroundCloseActor _backgroundCloseActor;

        /// <summary>
        /// True from DoRedeem until StopSending. It blocks a second send, cancel and background
        /// close, and it decides whether a late failure result is shown.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// Incremented before each send. RequestKey(_requestSeq) is both the source sent with the
        /// request and the only non-empty source a result event is accepted from, so results of
        /// earlier requests are dropped.
        /// </summary>
        private int _requestSeq;
        private bool _isRetry;
        /// <summary>
        /// Focus state seen on the previous LateUpdate; IsDismissingKeyboard treats it as still
        /// editing.
        /// </summary>
        private bool _wasEditing;
        /// <summary>
        /// The unscaledTime at which the field last lost focus; -1 means no edit has ended since
        /// the panel was last shown.
        /// </summary>
        private float _editEndTime = -1f;
        private CancellationTokenSource _timeoutCts;

        #endregion

        #region 事件

        public void OnEventTrigger(SettingEvent events)
        {
            if (events.Type == SettingEventType.OpenSerialRedeem)
                ShowCanvas();
        }

        /// <summary>
        /// An event with an empty Source is accepted whatever the sequence. Example: requests 1 and
        /// 2 were sent, and a result tagged SerialRedeem:1 arrives while _requestSeq is 2, so it is
        /// ignored.
        /// </summary>
        public void OnEventTrigger(SerialRedeemEvent events)
        {
            // 只收本頁自己送出的請求結果
            if (!string.IsNullOrEmpty(events.Source) && events.Source != RequestKey(_requestSeq))
                return;

            // 逾時後收到的遲到結果只處理成功
            if (!_isSending && events.Type != SerialRedeemEventType.Succeeded)
                return;

            // The timer is stopped before branching, so a late Succeeded after a timeout still
            // closes the panel. On Failed, IsRetryable on the error code decides whether the
            // button reads Retry.
            StopSending();
            switch (events.Type)
            {
                case SerialRedeemEventType.Succeeded:
                    // 成功時若本頁開啟中則關閉
                    if (IsShow)
                        OnClose();
                    break;
                case SerialRedeemEventType.Failed:
                    ShowError(events.Message, SerialRedeemComment.IsRetryable(events.ErrorCode));
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseAllCanvas)
            {
                // StopSending runs before hiding so the timeout task cannot later write an error
                // into a hidden panel.
                StopSending();
                HideCanvas();
            }
        }

        #endregion

        #region UI

        /// <summary>
        /// Every open resets the field, retry state, focus tracking and hint, then refreshes the
        /// confirm button, arms the background-tap close and plays the character scale-in;
        /// _isSending is left as it is.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();

            _txtTitle.text = FallbackText.Get(LocKeyTitle, "兌換序號", "兑换序号", "Redeem Code");
            _txtCodeLabel.text = FallbackText.Get(LocKeyCodeLabel, "請輸入序號", "请输入序号", "Enter code");
            _txtPlaceholder.text = string.Empty;
            _txtCancel.text = FallbackText.Get(LocKeyCancel, "取消", "取消", "Cancel");

            // SetTextWithoutNotify keeps OnCodeChanged from firing during this reset.
            _inputFieldCode.SetTextWithoutNotify(string.Empty);
            _isRetry = false;
            _wasEditing = false;
            _editEndTime = -1f;
            ClearHint();
            RefreshConfirm();

            _backgroundCloseActor.OpenBackgroundClose();

            var characterScaleModules = _character.FindModules<CharacterScale>();
            foreach (var characterScaleModule in characterScaleModules)
            {
                characterScaleModule.DoScale();
            }
        }

        /// <summary>
        /// Returns the character scale modules to their reset state so the next ShowCanvas scales
        /// in from the start.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();

            var characterScaleModules = _character.FindModules<CharacterScale>();
            foreach (var characterScaleModule in characterScaleModules)
            {
                characterScaleModule.ResetModule();
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _character.Initialization();

            _txtTitle = Utilities.Select(RootTransformCache, transform, TxtTitleNodeName).GetComponent<Text>();
            _txtConfirm = Utilities.Select(RootTransformCache, transform, TxtConfirmNodeName).GetComponent<Text>();
            _txtCancel = Utilities.Select(RootTransformCache, transform, TxtCancelNodeName).GetComponent<Text>();
            _txtHint = Utilities.Select(RootTransformCache, transform, TxtHintNodeName).GetComponent<Text>();
            _txtPlaceholder = Utilities.Select(RootTransformCache, transform, PlaceholderNodeName).GetComponent<Text>();
            _txtCodeLabel = Utilities.Select(RootTransformCache, transform, TxtCodeLabelNodeName).GetComponent<Text>();
            ApplyLocalizedSpriteNativeSize(ImgCodeNoteNodeName, CardKeyCodeNote);

            _confirmGroup = Utilities.Select(RootTransformCache, transform, BtnConfirmNodeName).GetOrAddComponent<CanvasGroup>();

            _inputFieldCode = Utilities.Select(RootTransformCache, transform, InputFieldNodeName).GetComponent<InputField>();
            _inputFieldCode.characterLimit = CodeMaxLength;
            _inputFieldCode.onValueChanged.AddListener(OnCodeChanged);

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, BackgroundCloseNodeName).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Background taps are routed through OnBackgroundClose instead of closing directly, so
            // a tap during a send or while the keyboard is being dismissed does not close the
            // panel.
            _backgroundCloseActor.CloseCallback = OnBackgroundClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Utilities.Select(RootTransformCache, transform, BtnConfirmNodeName)
                .AddComponent<ClickEventWithSound>().OnClickCall = DoRedeem;

            var btnCancel = Utilities.Select(RootTransformCache, transform, BtnCancelNodeName)
                .AddComponent<ClickEventWithSound>();
            btnCancel.OnClickCall = OnClickCancel;
            btnCancel.SoundType = SoundType.Cancel;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<SerialRedeemEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<SerialRedeemEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden and appears only when OpenSerialRedeem arrives.
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            // Cancels and disposes the timeout source before the component is torn down.
            StopSending();
            base.OnDestroy();
        }

        /// <summary>
        /// 記錄輸入框失去焦點的時刻：送出與點背景關閉時，剛結束編輯的這一下只收合鍵盤。
        /// </summary>
        private void LateUpdate()
        {
            // Skips frames before InitializeUI has found the input field.
            if (_inputFieldCode == null) return;

            var isEditing = _inputFieldCode.isFocused;
            // A change from focused to not focused marks when editing ended; for example, losing
            // focus on a frame at unscaledTime 12.0 sets _editEndTime to 12.0.
            if (_wasEditing && !isEditing)
                _editEndTime = Time.unscaledTime;
            _wasEditing = isEditing;
        }

        #endregion

        #region 編輯與送出

        /// <summary>大寫 + 去空白，並截到長度上限。</summary>
        private static string NormalizeCode(string raw)
        {
            // Null and empty both give an empty string, which DoRedeem treats as nothing to send.
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            var sb = new StringBuilder(raw.Length);
            foreach (var c in raw)
            {
                if (char.IsWhiteSpace(c)) continue;
                sb.Append(char.ToUpperInvariant(c));
                // Example: " ab cd-12 " becomes "ABCD-12"; input with more than 24 non-space
                // characters stops at the 24th.
                if (sb.Length >= CodeMaxLength) break;
            }

            return sb.ToString();
        }

        private void OnCodeChanged(string value)
        {
            var normalized = NormalizeCode(value);
            // Rewrites the field only when normalization changed it, and moves the caret to the
            // end because the rewritten text can be shorter than the caret position.
            if (normalized != value)
            {
                _inputFieldCode.SetTextWithoutNotify(normalized);
                _inputFieldCode.caretPosition = normalized.Length;
            }

            // 使用者重新編輯即視為要輸入新碼，回到「確定」
            _isRetry = false;
            ClearHint();
            RefreshConfirm();
        }

        private void DoRedeem()
        {
            // Normalizes again instead of trusting the field, so the sent code follows the same
            // rules as the displayed one.
            var code = NormalizeCode(_inputFieldCode.text);
            // 送出中或沒有序號時不處理
            if (_isSending || string.IsNullOrEmpty(code)) return;

            // 收合鍵盤這下只收合、不送出
            if (IsDismissingKeyboard())
            {
                // The tap is used up here; the player has to tap again after the dismiss window
                // has passed.
                _inputFieldCode.DeactivateInputField();
                return;
            }

            _isSending = true;
            _inputFieldCode.DeactivateInputField(); // 收起鍵盤避免遮住送出結果
            ClearHint();
            RefreshConfirm();

            // The sequence moves before sending so that the key given to ClientSend matches the
            // one the result handler compares against.
            _requestSeq++;
            Singleton<ClientSend>.Inst.SerialRedeem(code, RequestKey(_requestSeq));

            // 本機逾時 10 秒
            WaitTimeoutAsync().Forget();
        }

        private static string RequestKey(int seq)
        {
            return $"SerialRedeem:{seq}";
        }

        /// <summary>
        /// Replaces any earlier timer so only the latest request can time out. If no result has
        /// arrived after 10 s, it stops sending and shows the message for code 0 with retry
        /// enabled. A cancel from StopSending makes canceled true, and the task then ends silently.
        /// </summary>
        private async UniTaskVoid WaitTimeoutAsync()
        {
            _timeoutCts?.Cancel();
            _timeoutCts?.Dispose();
            _timeoutCts = new CancellationTokenSource();

            var canceled = await UniTask.Delay(RedeemTimeoutMs, true, cancellationToken: _timeoutCts.Token)
                .SuppressCancellationThrow();

            // 已收到結果（或被關閉）則忽略
            if (canceled || !_isSending) return;

            StopSending();
            ShowError(SerialRedeemComment.ErrorMessage(0), true);
        }

        /// <summary>
        /// The single way out of the sending state, used by results, the timeout, OnClose,
        /// CloseAllCanvas and OnDestroy.
        /// </summary>
        private void StopSending()
        {
            _isSending = false;
            _timeoutCts?.Cancel();
            _timeoutCts?.Dispose();
            _timeoutCts = null;

            // Skips the button refresh when InitializeUI has not yet assigned the confirm group.
            if (_confirmGroup != null)
                RefreshConfirm();
        }

        /// <summary>
        /// isRetry changes only the button label; a retry still goes through DoRedeem with the
        /// current field text.
        /// </summary>
        private void ShowError(string message, bool isRetry)
        {
            _isRetry = isRetry;
            _txtHint.color = HintErrorColor;
            _txtHint.text = message;
            RefreshConfirm();
        }

        private void ClearHint()
        {
            _txtHint.text = string.Empty;
        }

        /// <summary>確定按鈕：有字且未送出時亮色，否則弱化；可重試時文案為「重試」。</summary>
        private void RefreshConfirm()
        {
            // The field cannot hold whitespace-only text here, because OnCodeChanged strips
            // whitespace before this runs.
            var canConfirm = !_isSending && !string.IsNullOrEmpty(_inputFieldCode.text);
            _confirmGroup.alpha = canConfirm ? 1f : ConfirmDisabledAlpha;

            _txtConfirm.text = _isRetry
                ? FallbackText.Get(LocKeyRetry, "重試", "重试", "Retry")
                : FallbackText.Get(LocKeyConfirm, "確定", "确定", "OK");
        }

        private void OnClickCancel()
        {
            // Ignored while sending, so the panel stays open until a result or the timeout ends
            // the request.
            if (_isSending) return;
            OnClose();
        }

        private void OnBackgroundClose()
        {
            // 送出中或鍵盤仍在收合時只收合鍵盤，並重新開啟背景關閉
            if (_isSending || IsDismissingKeyboard())
            {
                _inputFieldCode.DeactivateInputField();
                _backgroundCloseActor.OpenBackgroundClose();
                return;
            }
            OnClose();
        }

        /// <summary>
        /// True while the field is focused, on the frame focus is lost before LateUpdate clears
        /// _wasEditing, or within 0.5 s after editing ended. Example: editing ended at 12.0, so a
        /// tap at 12.3 is a dismiss (0.3 ≤ 0.5) and a tap at 12.6 is handled normally.
        /// </summary>
        private bool IsDismissingKeyboard()
        {
            if (_inputFieldCode.isFocused || _wasEditing) return true;
            return _editEndTime >= 0f && Time.unscaledTime - _editEndTime <= KeyboardDismissWindowSec;
        }

        /// <summary>
        /// 關閉子menu（不離開設定）：清掉輸入，角色縮放動畫播完後隱藏。
        /// </summary>
        private void OnClose()
        {
            // StopSending runs first so a pending timeout cannot show an error while the panel
            // animates out.
            StopSending();
            _inputFieldCode.SetTextWithoutNotify(string.Empty);
            OnQuitCanvasAsync().Forget();
        }

        /// <summary>角色縮放出場，等動畫結束後隱藏。</summary>
        private async UniTaskVoid OnQuitCanvasAsync()
        {
            var characterScaleModules = _character.FindModules<CharacterScale>();
            foreach (var characterScaleModule in characterScaleModules)
            {
                characterScaleModule.DoScaleOut();
            }

            // Waits the same 300 ms as the CanvasSetting exit before hiding.
            await UniTask.Delay(QuitAnimationDelayMs);
            HideCanvas();
        }

        #endregion
    }
}
