/*
 * Runs the tutorial step where the player picks a nickname. A dialogue tip moves through three
 * stages on each tap, and a campus gate animation is focused to open the name panel. The entered
 * name is length-checked, validated and sent, and the server's answer triggers a name reveal and
 * then either a character grant or the tutorial reset. Control arrives through event-bus callbacks
 * and button clicks, and gate completion events are backed by timers so the flow continues if an
 * event never fires. Shared flags guard each stage so it runs once, and ShowCanvas must run first
 * because it resets them and starts the tip sequence.
 */
using Utility.Analytics;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using QUAMEDOR;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    public class CanvasTutorialNickNameStep0 : BaseUIController, IEventListener<TutorialPart2Event>, IEventListener<LobbyEvent>, IEventListener<TutorialSimulationEvent>
    {
        public UnityEngine.U2D.SpriteAtlas SpriteAtlas;
        public TextAsset CampusGatePetals;
        /// <summary>
        /// Null only before InitializeCampusGate and after OnDestroy; every use checks for null.
        /// </summary>
        CampusGateController _campusGate;
        /// <summary>
        /// Set once the tip has faded out and the gate can be focused; cleared as soon as a focus
        /// starts.
        /// </summary>
        bool _waitPlaque;
        /// <summary>
        /// True from an accepted focus request until OnPlaqueFocusComplete, and blocks a second
        /// focus meanwhile.
        /// </summary>
        bool _focusing;
        /// <summary>
        /// Lets OnNameRevealComplete run once per rename, even though both the gate event and the
        /// fallback timer call it.
        /// </summary>
        bool _revealShown;
        /// <summary>
        /// Fallback delays in milliseconds: if the gate never raises its completion event, these
        /// timers call the completion handler anyway.
        /// </summary>
        const int RevealFallbackMs = 4000;
        const int FocusFallbackMs = 1500;
        GameObject _setNickname;
        GameObject Img_SetNickNameBG;
        GameObject _tipObj;
        GameObject _tip;
        GameObject _btnTouch;
        InputField _inputField;
        Image _imgIconLeft;
        Image _imgIcon;
        Text _txtSchoolName;
        TutorialTipFrameActor _tipFrameActor;
        /// <summary>
        /// Dialogue stage 0, 1 or 2. OnClickTouch branches on it, and _startKey plus it selects tip
        /// text and the analytics step, e.g. 6112 + 1 = 6113.
        /// </summary>
        int _currentStatus;
        /// <summary>
        /// Weighted length of the latest input from GetCustomLength; OnClickEnter reads it to
        /// reject an empty name.
        /// </summary>
        int _inputLength;
        /// <summary>
        /// Set by OnClickEnter and cleared 3000 ms later by Unlock, so a repeated submit in that
        /// window only shows a message.
        /// </summary>
        bool _lock;

        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            switch (events.Type)
            {
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.UpdateNickName:
                    // Duplicate or late updates after the rename has finished, or after an exit
                    // without rename, are ignored.
                    if (renameFinish) return;
                    _isWaitNickNameResult = false;
                    // Story step _startKey + 2 (6114) is logged only while the tutorial status
                    // still equals this screen's Status value.
                    if (Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
                        TutorialAnalytics.StoryLine(_startKey + 2);
                    }
                    renameFinish = true;
                    _setNickname.SetActive(false);
                    Img_SetNickNameBG.SetActive(false);
                    // Stage 2 makes the next tap take the final branch of OnClickTouch.
                    _currentStatus = 2;
                    _revealShown = false;
                    // A true result from Reveal means an animation started and RevealComplete
                    // should follow, with the timer as backup. With no gate, or when Reveal
                    // returns false, the reveal completes at once.
                    if (_campusGate != null && _campusGate.Reveal(Singleton<CacheData>.Inst.SelfInfo.NickName))
                    {
                        WaitRevealFallback();
                    }
                    else
                    {
                        OnNameRevealComplete();
                    }
                    break;

                case LobbyEventType.DefaultsVersion:
                    // Kept for the final tap. It is requested on the stage-0 tap, and HideCanvas
                    // clears it.
                    DefaultsVersionData = events.DefaultsVersion;
                    break;
            }
        }

        public void OnEventTrigger(TutorialPart2Event events)
        {
            switch (events.Type)
            {
                case TutorialPart2Type.StartTutorialNickname:
                    // Per-attempt guards are reset before ShowCanvas, so a repeated start behaves
                    // like the first one.
                    this.renameFinish = false;
                    _lock = false;
                    _isWaitNickNameResult = false;
                    ShowCanvas();
                    break;

                case TutorialPart2Type.NickNameFailed:
                    OnNickNameFailed(events.ErrorCode);
                    break;

                case TutorialPart2Type.ValidateInput:
                    // Receives this class's own ValidateInput broadcast, keeping _playerName in
                    // step with the field.
                    _playerName = events.SchoolName;
                    break;

                case TutorialPart2Type.TutorialFinish:
                    // Marks every tutorial card read before taking the normal finish path.
                    Singleton<TutorialCardReadData>.Inst.MarkAllRead();
                    AwardFinishCallback();
                    break;

                case TutorialPart2Type.InputEnter:
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _txtSchoolName = Utilities.Select(RootTransformCache, transform, "txt_SchoolName").GetComponent<Text>();
            _tip = Utilities.Select(RootTransformCache, transform, "Tip");
            _btnTouch = Utilities.Select(RootTransformCache, transform, "btn_touch");
            _inputField = Utilities.Select(RootTransformCache, transform, "InputField").GetComponent<InputField>();
            _setNickname = Utilities.Select(RootTransformCache, transform, "SetNickname");
            Img_SetNickNameBG = Utilities.Select(RootTransformCache, transform, "Img_SetNickNameBG");
            _tipObj = Utilities.Select(RootTransformCache, transform, "TipObj");
            _imgIconLeft = Utilities.Select(RootTransformCache, transform, "Img_iconLeft").GetComponent<Image>();
            _imgIcon = Utilities.Select(RootTransformCache, transform, "Img_icon").GetComponent<Image>();
            _tipFrameActor = Utilities.Select(RootTransformCache, transform, "TipFrame").GetComponent<TutorialTipFrameActor>();

            Utilities.Select(RootTransformCache, transform, "txt_TipTitle").GetComponent<Text>().text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("6154");
            // These labels are optional: a missing child gives null and its text is skipped.
            Text digitalMsgLocalizedText = Utilities.Select(RootTransformCache, transform, "SetNickname/Frame/txt_tip")?.GetComponent<Text>();
            if (digitalMsgLocalizedText != null) {
                digitalMsgLocalizedText.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8167");
            }
            Text Localizedtext = Utilities.Select(RootTransformCache, transform, "img_ButtonFrame/txt_tip")?.GetComponent<Text>();
            if (Localizedtext != null) {
                Localizedtext.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("31744");
            }
            Text Localizedtext2 = Utilities.Select(RootTransformCache, transform, "SetNickname/Frame/txt_limit")?.GetComponent<Text>();
            if (Localizedtext2 != null) {
                Localizedtext2.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("518");
            }
            // Must come after the lookups above, since it uses _inputField and _txtSchoolName.
            InitializeCampusGate();

            // Preloads the default icon; the callback assigns the sprite once loading finishes.
            Singleton<TextureCacheData>.Inst.LoadData("img_001_normal", (sprite) => { _imgIcon.sprite = sprite; }, true);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<TutorialPart2Event>(this);
            EventMGR.Subscribe<TutorialSimulationEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<TutorialPart2Event>(this);
            EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, "btn_NameCard").GetOrAddComponent<ClickEvent>().OnClickCall = OnClickNameCard;
            Utilities.Select(RootTransformCache, transform, "btn_touch").GetOrAddComponent<ClickEvent>().OnClickCall = OnClickTouch;
            Utilities.Select(RootTransformCache, transform, "btn_Enter").GetOrAddComponent<ClickEvent>().OnClickCall = OnClickEnter;
            // Every edit of the nickname field runs ValidateInput.
            _inputField.onValueChanged.AddListener(ValidateInput);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden; the canvas appears only on StartTutorialNickname.
            HideCanvas();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Clearing the list means a later session can grant a character only after fresh
            // DefaultsVersion data arrives.
            this.DefaultsVersionData = null;
            AnalyticsAccountTracker.EndNameSession();
        }

        public override void ShowCanvas()
        {
            Singleton<TutorialData>.Inst.ResetCardInfo();
            Singleton<TutorialData>.Inst.ResetUser();
            Singleton<TutorialData>.Inst.ResetEnemy();
            // Input stays blocked until CloseLoading releases it about 700 ms later.
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            SoundEvent.Trigger(SoundEventType.PlayMusic, SceneType.Lobby, SoundStateType.Normal, null);
            base.ShowCanvas();
            AnalyticsAccountTracker.BeginNameSession();
            Singleton<TutorialData>.Inst.TutorialStep = 99;
            // The test-tool path writes the status field directly, while the normal path goes
            // through SetTutorialStatus.
            if (Singleton<CacheData>.Inst.IsTestToolNickname)
            {
                Singleton<CacheData>.Inst.TutorialPart2Status = Status;
            }
            else
            {
                Singleton<CacheData>.Inst.SetTutorialStatus(Status);
            }
            TutorialLoadingController.ShowNicknameTransition();
            CloseLoading();
            _txtSchoolName.text = "";
            _inputField.text = "";
            _tip.SetActive(false);
            _setNickname.SetActive(false);
            Img_SetNickNameBG.SetActive(false);
            // Every stage flag is cleared so a restart inherits no focus or reveal state from an
            // earlier attempt.
            _waitPlaque = false;
            _focusing = false;
            _revealShown = false;
            _campusGate?.Restart();
            _currentStatus = 0;
            _tipObj.gameObject.SetActive(false);
            SetTipFrameText(_startKey, _currentStatus);
            TutorialAnalytics.StoryLine(_startKey + _currentStatus);
            // Runs alongside CloseLoading: the tip appears after 300 ms, and loading hides after
            // 500 ms.
            WaitShowTip();
        }

        async void CloseLoading()
        {
            // SuppressCancellationThrow returns true when the destroy token cancels, so the method
            // stops instead of touching destroyed objects; every delay in this class uses the same
            // guard.
            if (await UniTask.Delay(500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
            TutorialLoadingController.Hide();
            // Restarts the gate only if the player is not focusing, not waiting to focus and not
            // done renaming, so a late loading close cannot reset a gate in use.
            if (!renameFinish && !_focusing && !_waitPlaque)
            {
                _campusGate?.Restart();
            }
            if (await UniTask.Delay(200, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
            BlockEvent.Trigger(BlockEventType.HideBlock);
        }

        async void AutoFocusPlaque()
        {
            var token = SafeGetDestroyToken();
            // Retries once per Update frame while a focus is awaited. It stops when a focus
            // starts, the rename ends, or the object is destroyed.
            while (_waitPlaque && !_focusing && !renameFinish)
            {
                // TryFocusPlaque returns true once the focus is accepted; a refusal just retries
                // on the next frame.
                if (TryFocusPlaque()) return;
                if (await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken: token)
                    .SuppressCancellationThrow())
                {
                    return;
                }
            }
        }

        void OnClickNameCard()
        {
            TryFocusPlaque();
        }

        bool TryFocusPlaque()
        {
            // A click is ignored after the rename, before the tip has faded out, or while a focus
            // is already running.
            if (renameFinish || !_waitPlaque || _focusing)
            {
                return false;
            }
            // A valid gate that refuses Focus leaves all state unchanged, so AutoFocusPlaque or a
            // later click can try again.
            if (_campusGate != null && _campusGate.IsValid && !_campusGate.Focus())
            {
                return false;
            }
            _waitPlaque = false;
            _focusing = true;
            SoundEvent.Trigger(SoundEventType.PlayEffect, SceneType.None, SoundStateType.ActLoop, "ClickBoard");
            // With an animated gate, completion comes from the FocusComplete event or the 1500 ms
            // fallback, whichever is first; without one, the panel opens at once.
            if (_campusGate != null && _campusGate.IsValid)
            {
                WaitFocusFallback();
            }
            else
            {
                OnPlaqueFocusComplete();
            }
            return true;
        }

        void OnPlaqueFocusComplete()
        {
            // Whichever of event and fallback arrives second does nothing here, because the first
            // one already cleared _focusing.
            if (!_focusing || renameFinish) return;
            _focusing = false;
            _setNickname.gameObject.SetActive(true);
            AnalyticsAccountTracker.LogPlayerNameView();
        }

        void OnNameRevealComplete()
        {
            // Requiring renameFinish means a fallback timer left from an earlier session does
            // nothing after a restart.
            if (_revealShown || !renameFinish) return;
            _revealShown = true;
            _tipObj.gameObject.SetActive(true);
            _tip.gameObject.SetActive(false);
            _tipFrameActor.SetTipFrameText(_startKey, _currentStatus, true);
            // The tutorial flags are cleared, and the touch button for stage 2 appears, only when
            // the fade-in finishes.
            _tipFrameActor.ShowBgFadeIn(() =>
            {
                Singleton<TutorialData>.Inst.IsTutorial = false;
                Singleton<CacheData>.Inst.SetTutorialStatus(0);
                Singleton<CacheData>.Inst.IsTestToolNickname = false;
                _btnTouch.SetActive(true);
            });
            _tipFrameActor.ShowTipFrameLeftMoveIn();
        }

        /// <summary>
        /// Waits the full delay whatever the event does; the guard in OnPlaqueFocusComplete drops
        /// the call if the focus already finished.
        /// </summary>
        async void WaitFocusFallback()
        {
            if (await UniTask.Delay(FocusFallbackMs, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
            OnPlaqueFocusComplete();
        }

        async void WaitRevealFallback()
        {
            if (await UniTask.Delay(RevealFallbackMs, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
            OnNameRevealComplete();
        }

        void InitializeCampusGate()
        {
            // The school name text stays hidden. The gate gets the input field's font here and the
            // nickname at reveal time.
            _txtSchoolName.gameObject.SetActive(false);
            if (_inputField.placeholder is Text placeholder)
            {
                placeholder.text = FallbackText.Get(
                    "8515", "請輸入學院名稱", "请输入学院名称", "Please enter the academy name.");
            }
            // Either lookup may give null and the controller is built with what was found;
            // TryFocusPlaque checks IsValid before relying on its animations.
            var gateBackground = Utilities.Select(RootTransformCache, transform, "Img_Bg")
                ?.GetComponent<Spine.Unity.SkeletonGraphic>();
            var holder = Utilities.Select(RootTransformCache, transform, "btn_NameCard")
                ?.GetComponent<RectTransform>();
            _campusGate = new CampusGateController(
                gateBackground, CampusGatePetals, _inputField.textComponent.font, holder);
            _campusGate.FocusComplete += OnPlaqueFocusComplete;
            _campusGate.RevealComplete += OnNameRevealComplete;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Handlers are removed before Dispose, so the disposed controller keeps no references
            // to this component.
            if (_campusGate == null) return;
            _campusGate.FocusComplete -= OnPlaqueFocusComplete;
            _campusGate.RevealComplete -= OnNameRevealComplete;
            _campusGate.Dispose();
            _campusGate = null;
        }

        async void OnClickTouch()
        {
            // Input is blocked for the whole handler. In stage 0 the release waits for the 500 ms
            // delay; in the other stages it follows at once, because their later work runs in
            // callbacks.
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            if (_currentStatus == 0)
            {
                // The default character list is requested now, so the reply has reached
                // DefaultsVersionData by the final tap.
                Singleton<ClientSend>.Inst.DefaultVersion();
                Singleton<TextureCacheData>.Inst.LoadData("img_001_normal", (sprite) => { _imgIcon.sprite = sprite; }, true);
                _imgIconLeft.gameObject.SetActive(true);
                _imgIcon.gameObject.SetActive(false);
                _btnTouch.SetActive(false);
                _currentStatus += 1;
                SetTipFrameText(_startKey, _currentStatus);
                TutorialAnalytics.StoryLine(_startKey + _currentStatus);
                // The touch button stays hidden for 500 ms so a double tap cannot skip stage 1.
                if (await UniTask.Delay(500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
                _btnTouch.SetActive(true);
            }
            else if (_currentStatus == 1)
            {
                Singleton<TextureCacheData>.Inst.LoadData("img_001_smile", (sprite) => { _imgIcon.sprite = sprite; }, true);
                TutorialAnalytics.StoryPause();
                _imgIconLeft.gameObject.SetActive(false);
                _imgIcon.gameObject.SetActive(true);
                _btnTouch.SetActive(false);
                _tipFrameActor.ShowBgFadeOut(() =>
                {
                    _tipObj.gameObject.SetActive(false);
                    // Focusing the gate becomes possible only after the tip has fully faded out.
                    _waitPlaque = true;
                    AutoFocusPlaque();
                });
                _tipFrameActor.ShowTipFrameLeftMoveOut();
            }
            else
            {
                TutorialAnalytics.StoryComplete();
                TutorialAnalytics.OnTutorialFinished();
                _btnTouch.SetActive(false);
                _tipFrameActor.ShowTipFrameLeftMoveOut();
                _tipFrameActor.ShowBgFadeOut(() =>
                {
                    // With at least one entry, only the first one's character is granted; a list
                    // of two grants entry [0]. An empty or missing list goes straight to the
                    // finish.
                    if (this.DefaultsVersionData != null && 0 < this.DefaultsVersionData.Count)
                    {
                        Singleton<BaseCreate>.Inst.CloneGetCharacter(() =>
                        {
                            Singleton<TutorialData>.Inst.Reset();
                            int characterID = this.DefaultsVersionData[0].CharacterID;
                            // A remark is added only when the character has none yet.
                            if (Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterID) == null)

                            {
                                Singleton<NewCharacterTool>.Inst.Remark(characterID, "TutorialGetCharacter");
                            }
                            GetCharacterEvent.Trigger(GetCharacterEventType.GetCharacter, characterID, null, true);
                        }
                        );
                    }
                    else
                    {
                        AwardFinishCallback();
                    }
                });
            }
            BlockEvent.Trigger(BlockEventType.HideBlock);
        }

        public void SetTipFrameText(int key, int index = 0)
        {
            _tipFrameActor.SetTipFrameText(key, index);
        }

        /// <summary>
        /// Trims input that weighs more than 24 units, then broadcasts the field's current text as
        /// a ValidateInput event.
        /// </summary>
        void ValidateInput(string input)
        {
            int customLength = GetCustomLength(input);
            _inputLength = customLength;
            if (customLength > 24)
            {
                _inputField.text = GetValidSubstring(input);
            }

            TutorialPart2Event.Trigger(TutorialPart2Type.ValidateInput, schoolName: _inputField.text);
        }

        /// <summary>
        /// Non-ASCII characters count 2 and others 1: "ab" plus one non-ASCII character weighs 4.
        /// The limit of 24 therefore allows 24 ASCII or 12 non-ASCII characters.
        /// </summary>
        int GetCustomLength(string input)
        {
            int length = 0;
            foreach (char c in input)
            {
                if (IsFullWidth(c))
                {
                    length += 2;
                }
                else
                {
                    length += 1;
                }
            }
            return length;
        }

        /// <summary>
        /// Keeps the longest prefix within 24 units. With 23 ASCII characters followed by a
        /// non-ASCII one, 23 + 2 = 25 exceeds the limit, so only the 23 ASCII characters remain.
        /// </summary>
        string GetValidSubstring(string input)
        {
            int length = 0;
            string result = "";
            foreach (char c in input)
            {
                int charLength = IsFullWidth(c) ? 2 : 1;
                // The loop stops at the first overflow, so later characters are dropped even if
                // they would fit.
                if (length + charLength > 24)
                {
                    break;
                }

                result += c;
                length += charLength;
            }
            return result;
        }

        async void WaitShowTip()
        {
            if (await UniTask.Delay(300, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
            _tipObj.gameObject.SetActive(true);
            _tipFrameActor.ShowBgFadeIn(() =>
            {
                _btnTouch.gameObject.SetActive(true);
            });
            _tipFrameActor.ShowTipFrameLeftMoveIn();
        }

        bool IsFullWidth(char c)
        {
            // Any character outside 0x00–0x7F matches. A surrogate pair is two such chars, so one
            // symbol of that kind weighs 4.
            return Regex.IsMatch(c.ToString(), @"[^\x00-\x7F]");
        }

        async void OnClickEnter()
        {
            // While locked, another submit only shows a localized message.
            if (this._lock)
            {
                string message = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("363");
                TipEvent.Trigger(TipEventType.Fade, message);
            }
            else
            {
                this._lock = true;
                // Unlock starts without being awaited, so the lock lifts 3000 ms after the click
                // whatever the server answers.
                this.Unlock();

                AnalyticsAccountTracker.LogPlayerNameSubmit(_inputField.text);
                // A weighted length of zero means an empty field, rejected locally without calling
                // NameValidator.
                if (_inputLength == 0)
                {
                    AnalyticsAccountTracker.LogPlayerNameLocalReject(NameValidationResult.InvalidLength);
                    string message = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("450");
                    await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", message);
                }
                else
                {
                    NameValidationResult isValidName = Singleton<NameValidator>.Inst.ValidateName(_inputField.text);
                    if (isValidName == NameValidationResult.Success)
                    {
                        SoundEvent.Trigger(SoundEventType.PlayEffect, SceneType.None, SoundStateType.ActLoop, "Confirm");
                        _playerName = _inputField.text;
                        AnalyticsAccountTracker.MarkNameResultPending();
                        // The return value decides whether a later failure is handled: when it is
                        // false, OnNickNameFailed ignores the failure.
                        _isWaitNickNameResult = Singleton<ClientSend>.Inst.SelfNickname(_inputField.text, Singleton<CacheData>.Inst.IsTestToolNickname);
                    }
                    else
                    {
                        AnalyticsAccountTracker.LogPlayerNameLocalReject(isValidName);
                        SoundEvent.Trigger(SoundEventType.PlayUIEffect, SceneType.None, SoundStateType.ActLoop, "ErrorPopup");
                        MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                            .ShowOKWindowResult("", Singleton<NameValidator>.Inst.GetResultMessage(isValidName))
                            .Forget();
                    }
                }
            }
        }

        async void Unlock()
        {
            if (await UniTask.Delay(3000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
            this._lock = false;
        }

        void OnNickNameFailed(int errorCode)
        {
            // Failures are ignored unless a submit is pending and the rename is still open.
            if (!_isWaitNickNameResult || renameFinish)
            {
                return;
            }

            _isWaitNickNameResult = false;
            // Code 456 ends the step without a rename. Other codes leave the panel open for
            // another try, with an extra prompt on the test-tool path.
            if (errorCode == 456)
            {
                ExitToLobbyWithoutRename();
                return;
            }

            if (Singleton<CacheData>.Inst.IsTestToolNickname)
            {
                AskTestToolExitAsync().Forget();
            }
        }

        async UniTaskVoid AskTestToolExitAsync()
        {
            var result = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowSubmitWindowResult("", TestToolExitContent, TestToolExitCancel, TestToolExitConfirm, true);
            // Cancel exits without renaming, unless a rename finished while the box was open; any
            // other result returns to the input.
            if (result == MessageBox.BoxResult.Cancel && !renameFinish)
            {
                ExitToLobbyWithoutRename();
            }
        }

        void ExitToLobbyWithoutRename()
        {
            // Setting renameFinish first turns later UpdateNickName and failure events into
            // no-ops.
            renameFinish = true;
            _setNickname.SetActive(false);
            Img_SetNickNameBG.SetActive(false);
            Singleton<TutorialData>.Inst.IsTutorial = false;
            Singleton<CacheData>.Inst.SetTutorialStatus(0);
            Singleton<CacheData>.Inst.IsTestToolNickname = false;
            Singleton<TutorialData>.Inst.Reset();
            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            AwardFinishCallback();
        }

        /// <summary>
        /// Shared exit: resets the tutorial simulation and hides the canvas, which also ends the
        /// name analytics session and drops DefaultsVersionData.
        /// </summary>
        void AwardFinishCallback()
        {
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ResetTutorial);
            HideCanvas();
        }

        private bool renameFinish = false;
        private List<DefaultsVersionList> DefaultsVersionData;
        private bool _isWaitNickNameResult;
        private const string TestToolExitContent = "（測試工具）要放棄改名、返回大廳嗎？";
        private const string TestToolExitCancel = "返回大廳";
        private const string TestToolExitConfirm = "重新輸入";
        /// <summary>
        /// Base id for tip text and story analytics; each stage adds _currentStatus to it.
        /// </summary>
        private int _startKey = 6112;
        string _playerName = "";
        /// <summary>
        /// Tutorial status this screen writes in ShowCanvas and compares against when
        /// UpdateNickName arrives.
        /// </summary>
        private int Status = 99;
    }
}
