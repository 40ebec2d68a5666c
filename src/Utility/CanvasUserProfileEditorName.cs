/*
 * Runs the nickname editing panel of the user profile. A UserProfileEvent shows it and records the
 * current position. The back event, the background close area and the rename flow all go through
 * OnClose, which is guarded by _isQuitting, restores the UserProfile position, plays the character
 * scale-out and hides the panel afterwards. DoRename validates the input locally and hands a valid
 * new name to NickNameChangeLimit. A lobby blackboard clear hides the panel at once.
 */
using System;
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasUserProfileEditorName : BaseUIController, IEventListener<UserProfileEvent>,
                                        IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        private const string InputFieldNodeName = "InputField_NickName";
        private const string BackgroundCloseNodeName = "BackgroundCloseFullScreenScaler";
        private const string BtnRenameNodeName = "btn_Rename";
        private const string TxtEditorNameTitleNodeName = "txt_EditorNameTitle";
        private const string TxtRenameNodeName = "txt_RenameTitle";
        private const int QuitAnimationDelayMs = 300;

        // 暱稱驗證提示
        private const string LocKeyNickNameSame = "453";
        private const string LocKeyNickNameEmpty = "450";

        [SerializeField] [FormerlySerializedAs("character")] private Character _character;

        private Text _txtEditorNameTitle;
        private Text _txtRename;
        private InputField _inputFieldNickName;
        private BackgroundCloseActor _backgroundCloseActor;
        /// <summary>
        /// Set by OnClose and cleared by ShowCanvas and HideCanvas, so the panel closes only once
        /// per showing; DoRename also ignores clicks while it is set.
        /// </summary>
        private bool _isQuitting;

        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                case BackEventType.CloseUserProfileEditorName:
                    OnClose();
                    break;
            }
        }

        public void OnEventTrigger(UserProfileEvent events)
        {
            switch (events.Type)
            {
                case UserProfileEventType.OpenEditorNickName:
                    CacheData.Inst.SetNowPosition(NowPosition.UserProfileEditorName);
                    ShowCanvas();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.ClearLobbyBlackboards:
                    // This calls HideCanvas directly, so there is no scale-out delay and the
                    // current position is left unchanged.
                    HideCanvas();
                    break;
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Clearing the flag here lets the next showing close again, even when the panel was
            // hidden without going through OnClose.
            _isQuitting = false;
            // 清空 InputField: 下次 Show 時不會殘留上一輪輸入
            if (_inputFieldNickName != null) _inputFieldNickName.text = string.Empty;

            // Every CharacterScale module is reset, so the next ShowCanvas starts DoScale from the
            // reset state.
            var characterModules = _character.FindModules<CharacterScale>();
            foreach (var characterModule in characterModules) characterModule.ResetModule();
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isQuitting = false;
            _txtEditorNameTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("449");
            _txtRename.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("71");
            // The background close area is re-armed on every show; its callback is OnClose, set in
            // InitializeUI.
            _backgroundCloseActor.OpenBackgroundClose();

            var characterModules = _character.FindModules<CharacterScale>();
            foreach (var characterModule in characterModules)
                characterModule.DoScale(null);
        }


        public void OnQuitCanvas()
        {
            OnQuitCanvasAsync().Forget();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            _txtRename = RootTransformCache
                        .Select(transform, TxtRenameNodeName)
                        .GetComponent<Text>();
            _txtEditorNameTitle = RootTransformCache
                                 .Select(transform, TxtEditorNameTitleNodeName)
                                 .GetComponent<Text>();
            _inputFieldNickName = RootTransformCache
                                 .Select(transform, InputFieldNodeName)
                                 .GetComponent<InputField>();
            _backgroundCloseActor = RootTransformCache
                                   .Select(transform, BackgroundCloseNodeName)
                                   .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Background taps reach the same guarded OnClose as the back event.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            RootTransformCache
                .Select(transform, BtnRenameNodeName)
                .AddComponent<ClickEventWithSound>().OnClickCall = DoRename;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<UserProfileEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<UserProfileEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden, which also clears the input and resets the character scale
            // modules.
            HideCanvas();
        }

        /// <summary>
        /// HideCanvas runs only after the delay, so the scale-out animation can play first.
        /// </summary>
        private async UniTaskVoid OnQuitCanvasAsync()
        {
            var characterModules = _character.FindModules<CharacterScale>();
            foreach (var characterModule in characterModules)
                characterModule.DoScaleOut(null);

            await UniTask.Delay(QuitAnimationDelayMs);

            HideCanvas();
        }

        private void OnClose()
        {
            if (_isQuitting) return;
            _isQuitting = true;
            CacheData.Inst.SetNowPosition(NowPosition.UserProfile);
            // The input is cleared before the delay, so the field is already empty while the
            // scale-out plays.
            _inputFieldNickName.text = string.Empty;
            OnQuitCanvas();
        }

        private void DoRename()
        {
            // 退場中點擊會再派發 API + 錯誤訊息, guard 一次
            if (_isQuitting) return;

            // Checks run in order: blank or whitespace text, then NameValidator, then a match with
            // the current nickname, then the change cooldown. Only input that passes all of them
            // is sent.
            var renameText = _inputFieldNickName.text;
            // 空字串 → UI 層先攔截
            if (string.IsNullOrWhiteSpace(renameText))
            {
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                    .ShowOKWindowResult("", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyNickNameEmpty)).Forget();
                return;
            }

            // A false result returns without a message from this class and without closing the
            // panel.
            if (!Singleton<NameValidator>.Inst.CheckName(renameText)) return;

            // OldName == NewName → Client 直接拒絕
            if (renameText == Singleton<CacheData>.Inst.SelfInfo.NickName)
            {
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                    .ShowOKWindowResult("", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyNickNameSame)).Forget();
                return;
            }

            // 前置冷卻中: 不送 API、不彈 OKBox, 直接退場
            if (!NickNameChangeLimit.CanChange)
            {
                // During the cooldown the panel closes without a request or a message box.
                OnClose();
                return;
            }

            // OnClose is handed over as the callback; when it runs, the panel closes through the
            // same guarded path.
            NickNameChangeLimit.ConfirmAndSend(renameText, OnClose);
        }
    }
}
