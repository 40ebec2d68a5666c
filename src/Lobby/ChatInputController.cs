/*
 * Drives the chat bottom bar and its sticker panel. Initialize picks one of two input paths. On
 * mobile, tapping the input area opens a TouchScreenKeyboard that Tick must poll every frame.
 * Elsewhere, an "inputEditor" InputField is shown on activation and hidden with alpha 0 when
 * editing ends. Both paths write into _draftChatText, which feeds the preview label and
 * OnAddMsgBtnClicked. That method trims, filters, length-checks and rate-limits the text before
 * sending it through ClientSend to _currentPrivatePlayerId. Sticker picks share the same cooldown
 * and send a picture-type message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Utility.Other;
using Utility.Singleton;
using Utility.Extensions;
using Utility.Localization;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 聊天室底部輸入列與貼圖表情列：負責送出文字／貼圖訊息、UI 顯示同步與 Editor 雙輸入欄位的相容處理。
    /// </summary>
    public class ChatInputController
    {
        /// <summary>
        /// Passed to every Utilities.Select call as its lookup cache for paths under _root.
        /// </summary>
        private readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();

        /// <summary>
        /// These are properties rather than fields, so each read fetches the string for the current
        /// language.
        /// </summary>
        private static string EditorSendActionLabel => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8100");
        private static string TxtStickerTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7160");
        private static string TxtInputPlaceholder => FallbackText.Get("8446", "輸入訊息…", "输入讯息…", "Type a message…");
        /// <summary>
        /// The tip embeds the limit, e.g. "max 500 characters".
        /// </summary>
        private static string TxtChatTooLong => FallbackText.Get(
            "8512",
            $"訊息太長，最多 {ChatTextMaxLength} 字",
            $"讯息太长，最多 {ChatTextMaxLength} 字",
            $"Message too long (max {ChatTextMaxLength} characters).");

        /// <summary>
        /// Grey shows the placeholder; the darker draft colour shows typed text, as chosen in
        /// RefreshChatInputPreview.
        /// </summary>
        private static readonly Color InputPlaceholderColor = new Color32(139, 154, 163, 255);
        private static readonly Color InputDraftColor = new Color32(53, 53, 53, 255);
        private const string NodeInputLabel = "txt_chat";
        /// <summary>
        /// Type codes sent to the server: 1 for text, 2 for picture, matching the codes
        /// ChatMsgFactory reads back.
        /// </summary>
        private const int ChatMsgTypePicture = 2;
        /// <summary>
        /// One cooldown shared by text and sticker sends, measured in unscaled seconds.
        /// </summary>
        private const float SendCooldownSeconds = 0.5f;
        private const int ChatMsgTypeText = 1;
        /// <summary>
        /// Text must pass both limits: at most 500 UTF-16 chars, and at most 1800 UTF-8 bytes once
        /// JSON-escaped.
        /// </summary>
        private const int ChatTextMaxLength = 500;
        private const int ChatTextMaxBytes = 1800;

        // UI reference shorthands
        private Transform _root;
        /// <summary>
        /// Invoked after every successful text or sticker send.
        /// </summary>
        private Action _hidePkPopup;
        /// <summary>
        /// Stays 0 until SetCurrentPrivatePlayerId is called, and every send goes to this ID.
        /// </summary>
        private int _currentPrivatePlayerId;

        private Button _btnChatInput;
        private Text _inputDisplayText;
        /// <summary>
        /// Non-null only while a keyboard opened by this class is live; PollTouchScreenKeyboard
        /// clears it on Done, Canceled or LostFocus.
        /// </summary>
        private TouchScreenKeyboard _touchKeyboard;
        /// <summary>
        /// Single draft buffer for both input paths, and the only source the send path reads.
        /// </summary>
        private string _draftChatText = string.Empty;
        private string _chatInputPlaceholder = string.Empty;
        private string _inputEditorIdleLabel = string.Empty;
        private InputField _editorInputField;
        private CanvasGroup _editorInputCanvasGroup;
        private Button _editorActivateButton;
        /// <summary>
        /// Label over the editor that shows the draft or idle text while the editor is hidden.
        /// </summary>
        private Text _inputEditorLabelText;

        private Text _txtSend;
        private Button _btnSendPic;
        private GameObject _stickerFrame;
        private Text _txtStickerTitle;
        private StickerLoopScrollInitialize _stickerScrollInit;

        // Cooldown reference — backdates so the first send always succeeds
        private float _lastSendTime = -SendCooldownSeconds;

        /// <summary>
        /// 綁定 UI 元件並初始化輸入列 / 貼圖列的事件監聽。
        /// </summary>
        public void Initialize(Transform root, Action hidePkPopup)
        {
            _root = root;
            _hidePkPopup = hidePkPopup;
            _chatInputPlaceholder = TxtInputPlaceholder;
            _inputEditorIdleLabel = _chatInputPlaceholder;

            // Only one path is bound. On desktop, a missing inputEditor or InputField makes
            // TryBindInputEditorControls return quietly, leaving no text entry.
            if (Application.isMobilePlatform)
            {
                BindChatInputControls();
            }
            else
            {
                Transform inputField = Utilities.Select(_cache,_root, "BottomLayout/inputField").transform;
                TryBindInputEditorControls(inputField);
            }

            // The sticker frame and buttons are dereferenced directly, so these nodes must exist
            // under root.
            _stickerFrame = Utilities.Select(_cache,_root, "StickerFrame");
            Transform stickerTitleTrans = _stickerFrame.transform.Find("txt_StickerTitle");
            if (stickerTitleTrans != null) _txtStickerTitle = stickerTitleTrans.GetComponent<Text>();

            _btnSendPic = Utilities.Select(_cache,_root, "BottomLayout/btn_Sticker").GetComponent<Button>();
            _btnSendPic.onClick.AddListener(OnStickerClicked);

            GameObject sendButton = Utilities.Select(_cache,_root, "BottomLayout/btn_Send");
            // The send button is driven through ClickEventWithSound.OnClickCall, not a Button
            // listener.
            sendButton.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnAddMsgBtnClicked;
            _txtSend = sendButton.GetComponentInChildren<Text>(true);

            // The scroll is set up before the frame is deactivated, because GetComponentInChildren
            // is called with includeInactive true.
            InitializeStickerScroll();
            HideStickerTabs();
            _stickerFrame.SetActive(false);
        }

        /// <summary>
        /// 將輸入框文字 / 工具列 i18n 標籤更新為目前語系。
        /// </summary>
        public void ApplyInputLabelTexts()
        {
            // Re-reading the property picks up a language switch for the placeholder and the idle
            // label.
            _chatInputPlaceholder = TxtInputPlaceholder;
            _inputEditorIdleLabel = _chatInputPlaceholder;

            if (_txtSend != null)
                _txtSend.text = EditorSendActionLabel;

            RefreshChatInputPreview();
        }

        /// <summary>
        /// 設定目前這個輸入控制器所屬聊天對象的玩家 ID。
        /// </summary>
        public void SetCurrentPrivatePlayerId(int playerId)
        {
            _currentPrivatePlayerId = playerId;
        }

        /// <summary>
        /// 每幀輪詢觸控鍵盤狀態（須由持有者在 <c>Update</c> 中呼叫）。
        /// </summary>
        public void Tick()
        {
            // Without this per-frame call, mobile typing never reaches the draft and Done never
            // sends.
            PollTouchScreenKeyboard();
        }

        /// <summary>
        /// 由快取建立貼圖列表，一般貼圖在前、角色貼圖在後。
        /// </summary>
        public void PopulateStickerList()
        {
            if (_stickerScrollInit == null) return;

            // Two passes over the same list put normal stickers first and character stickers
            // second. Example: [C1, N1, C2, N2] becomes [N1, N2, C1, C2]. Items that pass neither
            // check are left out.
            List<StickerItemInfo> all = StickerLoopScrollInitialize.BuildStickerListFromCache();
            var normals = new List<StickerItemInfo>(all.Count);
            for (int i = 0; i < all.Count; i++)
            {
                if (StickerLoopScrollInitialize.IsNormalSticker(all[i]))
                {
                    normals.Add(all[i]);
                }
            }

            for (int i = 0; i < all.Count; i++)
            {
                if (StickerLoopScrollInitialize.IsCharacterSticker(all[i]))
                {
                    normals.Add(all[i]);
                }
            }

            _stickerScrollInit.SetListBank(normals);
        }

        /// <summary>
        /// 訊息送出成功後的清空 / 重設（保留貼圖列展開狀態由呼叫端決定是否隱藏）。
        /// </summary>
        public void ResetInput()
        {
            // Clears the draft in both paths, then restores the idle label on the desktop overlay.
            _draftChatText = string.Empty;
            if (_editorInputField != null)
            {
                _editorInputField.text = string.Empty;
            }

            RefreshChatInputPreview();
            if (_inputEditorLabelText != null)
            {
                _inputEditorLabelText.text = _inputEditorIdleLabel;
            }
        }

        /// <summary>
        /// 聊天面板被隱藏時的收尾：關閉觸控鍵盤與取消輸入欄位的編輯焦點。
        /// </summary>
        public void OnHideCanvas()
        {
            // Closes any open keyboard without sending; the draft is kept.
            DismissTouchKeyboardIfAny();
            if (_editorInputField != null && _editorInputField.isFocused)
            {
                _editorInputField.DeactivateInputField();
            }
        }

        /// <summary>
        /// 由外部（例如切換私訊列表項時）主動收起貼圖列。
        /// </summary>
        public void HideStickerFrame()
        {
            if (_stickerFrame != null) 
                _stickerFrame.SetActive(false);
        }

        #region Input + sticker

        private void BindChatInputControls()
        {
            Transform inputField = Utilities.Select(_cache,_root, "BottomLayout/inputField").transform;
            // Raycasts are turned off so taps pass to the Button on the inputField node.
            _inputDisplayText = inputField.Find(NodeInputLabel)?.GetComponent<Text>();
            if (_inputDisplayText != null)
            {
                _inputDisplayText.raycastTarget = false;
            }

            // On mobile the desktop editor is hidden so it cannot catch taps meant for the
            // keyboard button.
            Transform editorRoot = ResolveInputEditorRoot(inputField);
            if (editorRoot != null && editorRoot.gameObject.activeSelf)
            {
                editorRoot.gameObject.SetActive(false);
            }

            _btnChatInput = inputField.GetComponent<Button>();
            if (_btnChatInput == null)
            {
                _btnChatInput = inputField.gameObject.AddComponent<Button>();
            }

            // All listeners are cleared first, so calling Initialize twice still opens only one
            // keyboard per tap.
            _btnChatInput.onClick.RemoveAllListeners();
            _btnChatInput.onClick.AddListener(OnChatInputAreaClicked);

            RefreshChatInputPreview();
        }

        private void TryBindInputEditorControls(Transform inputFieldRoot)
        {
            Transform editorRoot = ResolveInputEditorRoot(inputFieldRoot);
            if (editorRoot == null)
            {
                return;
            }

            InputField inputField = editorRoot.GetComponent<InputField>();
            if (inputField == null)
            {
                return;
            }

            inputField.enabled = true;
            // Limits typing to the same 500 chars that IsChatTextTooLong enforces.
            inputField.characterLimit = ChatTextMaxLength;

            _editorInputField = inputField;
            _editorInputCanvasGroup = editorRoot.GetComponent<CanvasGroup>();
            _inputEditorLabelText = inputFieldRoot != null
                ? inputFieldRoot.Find(NodeInputLabel)?.GetComponent<Text>()
                : null;
            // If the label is the InputField's own text component, it is dropped so
            // ApplyEditorInputChrome never overwrites the typed text.
            if (_inputEditorLabelText != null && _inputEditorLabelText == inputField.textComponent)
            {
                _inputEditorLabelText = null;
            }

            if (_inputEditorLabelText != null)
            {
                _inputEditorLabelText.raycastTarget = false;
            }

            ApplyEditorInputChrome(false);

            // Remove-then-add keeps exactly one subscription when binding runs again.
            inputField.onValueChanged.RemoveListener(OnEditorInputValueChanged);
            inputField.onValueChanged.AddListener(OnEditorInputValueChanged);
            inputField.onEndEdit.RemoveListener(OnEditorInputEndEdit);
            inputField.onEndEdit.AddListener(OnEditorInputEndEdit);

            // The inputField root's Button, if present, shows and focuses the editor.
            _editorActivateButton = inputFieldRoot != null ? inputFieldRoot.GetComponent<Button>() : null;
            if (_editorActivateButton != null)
            {
                _editorActivateButton.onClick.RemoveListener(OnEditorActivateClicked);
                _editorActivateButton.onClick.AddListener(OnEditorActivateClicked);
            }

            EventTrigger trigger = editorRoot.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = editorRoot.gameObject.AddComponent<EventTrigger>();
            }

            if (trigger.triggers == null)
            {
                trigger.triggers = new List<EventTrigger.Entry>();
            }
            else
            {
                // Any existing trigger entries on the editor are discarded, leaving only the click
                // entry below.
                trigger.triggers.Clear();
            }

            var pointerClickEntry = new EventTrigger.Entry
            {
                eventID = EventTriggerType.PointerClick
            };
            // A click on the editor area sends the message when its text is non-empty.
            pointerClickEntry.callback.AddListener(_ => OnEditorInputAreaClicked());
            trigger.triggers.Add(pointerClickEntry);
        }

        /// <summary>
        /// Searches the field's own children first, then each ancestor's children in turn, so the
        /// nearest "inputEditor" wins.
        /// </summary>
        private static Transform ResolveInputEditorRoot(Transform inputFieldRoot)
        {
            if (inputFieldRoot == null)
            {
                return null;
            }

            Transform direct = inputFieldRoot.Find("inputEditor");
            if (direct != null)
            {
                return direct;
            }

            // 直接子節點找不到時，往上層父節點尋找 inputEditor。
            for (Transform p = inputFieldRoot.parent; p != null; p = p.parent)
            {
                Transform editor = p.Find("inputEditor");
                if (editor != null)
                {
                    return editor;
                }
            }

            return null;
        }

        private void OnEditorActivateClicked()
        {
            if (_editorInputField == null)
            {
                return;
            }

            // The editor is made visible before ActivateInputField so focus lands on an active
            // object.
            ApplyEditorInputChrome(true);
            _editorInputField.ActivateInputField();
        }

        private void OnEditorInputEndEdit(string value)
        {
            // Hides the editor; the overlay label then shows the draft or the idle text.
            ApplyEditorInputChrome(false);
        }

        private void OnEditorInputAreaClicked()
        {
            if (_editorInputField == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(_editorInputField.text))
            {
                return;
            }

            OnAddMsgBtnClicked();
        }

        private void OnChatInputAreaClicked()
        {
            // Without keyboard support, taps on the mobile input area do nothing.
            if (!TouchScreenKeyboard.isSupported)
            {
                return;
            }

            // Any previous keyboard is closed, then a new one opens preloaded with the current
            // draft and the 500-char limit.
            DismissTouchKeyboardIfAny();
            _touchKeyboard = TouchScreenKeyboard.Open(
                _draftChatText,
                TouchScreenKeyboardType.Default,
                autocorrection: false,
                multiline: false,
                secure: false,
                alert: false,
                textPlaceholder: _chatInputPlaceholder,
                characterLimit: ChatTextMaxLength);
        }

        private void RefreshChatInputPreview()
        {
            if (_inputDisplayText == null)
            {
                return;
            }

            bool isEmpty = string.IsNullOrEmpty(_draftChatText);
            _inputDisplayText.text = isEmpty ? _chatInputPlaceholder : _draftChatText;
            _inputDisplayText.color = isEmpty ? InputPlaceholderColor : InputDraftColor;
        }

        /// <summary>
        /// 切換編輯框顯示：active 時啟用編輯框並設為不透明；inactive 時關閉編輯框並以 CanvasGroup 透明化，
        /// 標籤則顯示草稿文字或預設提示文字。
        /// </summary>
        private void ApplyEditorInputChrome(bool active)
        {
            // SetActive is called only when the state actually changes.
            if (_editorInputField != null && _editorInputField.gameObject.activeSelf != active)
            {
                _editorInputField.gameObject.SetActive(active);
            }

            if (_editorInputCanvasGroup != null)
            {
                _editorInputCanvasGroup.alpha = active ? 1f : 0f;
            }

            if (_inputEditorLabelText == null)
            {
                return;
            }

            // While editing, the overlay is blanked so it does not show over the InputField's own
            // text.
            _inputEditorLabelText.text = active
                ? string.Empty
                : (string.IsNullOrEmpty(_draftChatText) ? _inputEditorIdleLabel : _draftChatText);
        }

        private void PollTouchScreenKeyboard()
        {
            if (_touchKeyboard == null)
            {
                return;
            }

            // Mirrors the keyboard text into the draft on every poll so the preview stays live.
            string keyboardText = _touchKeyboard.text ?? string.Empty;
            if (keyboardText != _draftChatText)
            {
                _draftChatText = keyboardText;
                RefreshChatInputPreview();
            }

            TouchScreenKeyboard.Status status = _touchKeyboard.status;
            // The field is cleared before OnAddMsgBtnClicked, whose DismissTouchKeyboardIfAny
            // would otherwise act on the finished keyboard.
            if (status == TouchScreenKeyboard.Status.Done)
            {
                _draftChatText = _touchKeyboard.text ?? string.Empty;
                RefreshChatInputPreview();
                _touchKeyboard = null;
                OnAddMsgBtnClicked();
                return;
            }

            // Cancel or lost focus keeps the typed draft but does not send.
            if (status == TouchScreenKeyboard.Status.Canceled || status == TouchScreenKeyboard.Status.LostFocus)
            {
                _draftChatText = _touchKeyboard.text ?? string.Empty;
                RefreshChatInputPreview();
                _touchKeyboard = null;
            }
        }

        private void DismissTouchKeyboardIfAny()
        {
            if (_touchKeyboard == null)
            {
                return;
            }

            _touchKeyboard.active = false;
            _touchKeyboard = null;
        }

        private void OnEditorInputValueChanged(string value)
        {
            _draftChatText = value ?? string.Empty;
            RefreshChatInputPreview();
        }

        private void InitializeStickerScroll()
        {
            if (_stickerFrame == null) return;
            var loopScroll = _stickerFrame.GetComponentInChildren<LoopScrollRect>(true);
            if (loopScroll == null) return;

            // 先清空 content 既有子物件再初始化
            RectTransform content = loopScroll.content;
            if (content != null)
            {
                // Children are detached before Destroy, which only runs at frame end, so content
                // is empty when Initialize runs.
                for (int i = content.childCount - 1; i >= 0; i--)
                {
                    Transform child = content.GetChild(i);
                    child.SetParent(null, false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            _stickerScrollInit = loopScroll.GetComponent<StickerLoopScrollInitialize>();
            if (_stickerScrollInit == null) return;

            _stickerScrollInit.Initialize();
            // Each sticker tap arrives here with the sticker's item name.
            _stickerScrollInit.OnStickerClicked = OnAppendMsgBtnClicked;
        }

        private void HideStickerTabs()
        {
            GameObject btnLayout = Utilities.Select(_cache,_root, "StickerFrame/btnLayout");
            if (btnLayout != null) btnLayout.SetActive(false);
        }

        private void OnStickerClicked()
        {
            // Toggles the frame; the title and list are refreshed only when opening.
            bool willOpen = !_stickerFrame.activeSelf;
            _stickerFrame.SetActive(willOpen);
            if (!willOpen) return;

            if (_txtStickerTitle != null) _txtStickerTitle.text = TxtStickerTitle;
            PopulateStickerList();
        }

        private void OnAppendMsgBtnClicked(string itemName)
        {
            // A sticker send skips the text checks, sends empty content with the item name, and
            // closes the frame.
            if (!TryConsumeSendCooldown())
                return;

            _stickerFrame.SetActive(false);
            ClientSend.Inst.ChatSend(_currentPrivatePlayerId, ChatMsgTypePicture, "", itemName);
            _hidePkPopup?.Invoke();
        }

        private void OnAddMsgBtnClicked()
        {
            // Whitespace-only drafts are not sent. The trimmed text is what gets filtered and
            // sent.
            string content = _draftChatText != null ? _draftChatText.Trim() : string.Empty;
            if (string.IsNullOrEmpty(content))
                return;

            // 敏感詞過濾：送出過濾後的字串
            string msgSend;
            // If filtering fails, a tip is shown and the draft is kept for editing.
            if (!NameValidator.Inst.TryFilterMessage(content, out msgSend))
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8101"));
                return;
            }

            // Both the raw and the filtered text must fit, since filtering may change the length.
            if (IsChatTextTooLong(content) || IsChatTextTooLong(msgSend))
            {
                TipEvent.Trigger(TipEventType.Fade, TxtChatTooLong);
                return;
            }

            // The cooldown is checked last, so rejected messages do not start it.
            if (!TryConsumeSendCooldown())
                return;

            ClientSend.Inst.ChatSend(_currentPrivatePlayerId, ChatMsgTypeText, msgSend, "");
            _hidePkPopup?.Invoke();

            // The draft is cleared only after a send, in both input paths.
            _draftChatText = string.Empty;
            if (_editorInputField != null)
            {
                _editorInputField.text = string.Empty;
            }

            DismissTouchKeyboardIfAny();
            if (_editorInputField != null && _editorInputField.isFocused)
            {
                _editorInputField.DeactivateInputField();
            }

            ApplyEditorInputChrome(false);
            RefreshChatInputPreview();
        }

        private static bool IsChatTextTooLong(string text)
        {
            if (text.Length > ChatTextMaxLength)
            {
                return true;
            }

            // JsonConvert.ToString adds surrounding quotes and escapes. Example: 500 CJK chars
            // take 1500 UTF-8 bytes plus 2 quote bytes, 1502, which passes.
            return Encoding.UTF8.GetByteCount(JsonConvert.ToString(text)) > ChatTextMaxBytes;
        }

        /// <summary>
        /// 檢查並消耗發送冷卻時間：
        /// 若冷卻尚未結束 → 顯示提示並回傳 false；
        /// 若可發送 → 更新 <see cref="_lastSendTime"/> 並回傳 true。
        /// </summary>
        private bool TryConsumeSendCooldown()
        {
            // Unscaled time keeps the cooldown working while time scale is 0. Example: a send at
            // 0.2 passes (0.2 − (−0.5) = 0.7); a second at 0.5 fails (0.3 < 0.5).
            float now = Time.unscaledTime;
            if (now - _lastSendTime < SendCooldownSeconds)
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8102"));
                return false;
            }

            _lastSendTime = now;
            return true;
        }

        #endregion
    }
}
