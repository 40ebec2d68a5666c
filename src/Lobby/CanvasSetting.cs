/*
 * Drives the settings screen. On a LobbyEvent GoTo for the Setting target it requests the binding
 * list, shows itself and moves the character in; on close it plays the move-out, waits 300 ms and
 * sends the lobby back to the Lobby target. ShowCanvas and OnQuitCanvas share _showSerial and
 * _isQuitting, so a delayed exit is dropped if the screen was reopened meanwhile and a second
 * close during the wait is ignored. InitializeUI sets the switch actors from stored values and
 * sizes the secondary button labels, and most click handlers ask LobbyCreate to build another
 * canvas and then raise the event that opens it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Localization;
using Utility;

namespace Lobby
{
    public class CanvasSetting : BaseUIController, IEventListener<LobbyEvent>, IEventListener<BackEvent>
    {
        #region 私有欄位

        /// <summary>
        /// Set by OnQuitCanvas and cleared only by ShowCanvas, so repeated close requests during
        /// one exit start only one exit.
        /// </summary>
        private bool _isQuitting;

        /// <summary>
        /// Incremented on every ShowCanvas; OnQuitCanvas compares a copy captured before its wait
        /// against this value.
        /// </summary>
        private int _showSerial;

        [FormerlySerializedAs("vibrationSwitchActor")]
        [SerializeField]
        private VibrationSwitchActor _vibrationSwitchActor;

        [FormerlySerializedAs("battleTipSwitchActor")]
        [SerializeField]
        private BattleTipSwitchActor _battleTipSwitchActor;

        [FormerlySerializedAs("notificationSwitchActor")]
        [SerializeField]
        private NotificationSwitchActor _notificationSwitchActor;

        [FormerlySerializedAs("languageSwitchActor")]
        [SerializeField]
        private LanguageSwitchActor _languageSwitchActor;

        [SerializeField]
        private AcademyShowRecordSwitchActor _academyShowRecordSwitchActor;

        private Text _txtVersion;

        private Text _txtSerialRedeem;

        /// <summary>
        /// Label texts found at init; they are resized to a shared width and refitted together by
        /// FitOneLineSameSize.
        /// </summary>
        private readonly List<Text> _otherButtonTexts = new List<Text>();

        /// <summary>
        /// InitializeUI skips missing nodes, so the list can hold fewer than these six entries.
        /// </summary>
        private static readonly string[] OtherButtonTextNodes =
        {
            "txt_SupportCenter",
            "txt_SerialRedeem",
            "txt_PrivacyPolicy",
            "txt_TermsOfService",
            "txt_btn_BindAccount",
            "txt_LogOut"
        };

        private const string LOCALIZE_KEY_SERIAL_REDEEM = "33101"; // 設定 → 兌換序號（子menu）

        /// <summary>
        /// Width applied to every found label before fitting, so all of them start from the same
        /// box.
        /// </summary>
        private const float OTHER_BUTTON_TEXT_WIDTH = 320f;

        [FormerlySerializedAs("soundStateActors")]
        [SerializeField]
        private List<SoundStateActor> _soundStateActors = new List<SoundStateActor>();

        [FormerlySerializedAs("character")]
        [SerializeField]
        private Character _character;

        private GameObject _btnBindAccount;

        #endregion

        #region 事件
        public void OnEventTrigger(BackEvent events)
        {
            // CloseSetting runs the same animated exit as the close button.
            if (events.Type == BackEventType.CloseSetting)
            {
                OnClose();
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.CloseAllCanvas:
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    if (events.LobbyTarget == LobbyTarget.Setting)
                    {
                        // Asks for the binding list, with an empty argument, each time the screen
                        // is opened.
                        Singleton<ClientSend>.Inst.BindingList("");
                        ShowCanvas();
                    }
                    else
                    {
                        // Any other GoTo target hides the screen at once, without the exit
                        // animation.
                        HideCanvas();
                    }
                    break;
            }
        }

        #endregion

        #region UI

        /// <summary>
        /// Resets _isQuitting so a screen reopened during a pending exit can be closed again,
        /// records Setting as the current position, then fills the labels and plays the character
        /// move-in.
        /// </summary>
        public override void ShowCanvas()
        {
            // 每次進場遞增，讓先前未完成的離場流程失效
            _showSerial++;
            _isQuitting = false;
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Setting);

            base.ShowCanvas();

            ApplyLocalizedText();

            // The bind-account button is hidden while IsCbtPeriod is true and shown otherwise.
            _btnBindAccount.SetActive(Singleton<ServerSchedule>.Inst.IsCbtPeriod ? false : true);
            // Runs on every open, in addition to the Init call in InitializeUI.
            _academyShowRecordSwitchActor.Sync();

            var characterMovementModules = _character.FindModules<CharacterMovement>();
            foreach (var characterMovementModule in characterMovementModules)
            {
                characterMovementModule.DoMovement();
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            var characterMovementModules = _character.FindModules<CharacterMovement>();
            foreach (var characterMovementModule in characterMovementModules)
            {
                characterMovementModule.ResetModule();
            }
        }

        /// <summary>
        /// Example: the screen is closed at serial 3 and reopened during the 300 ms wait, so the
        /// serial becomes 4. After the wait, 3 != 4, and the method returns without switching to
        /// the lobby or hiding.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            if (_isQuitting) return;
            _isQuitting = true;
            var serial = _showSerial;

            // 播完離場動畫才回大廳
            var characterMovementModules = _character.FindModules<CharacterMovement>();
            foreach (var characterMovementModule in characterMovementModules)
            {
                characterMovementModule.DoOutMovement();
            }

            const int CHAR_SCALE_OUT_DELAY_MS = 300;
            // Uses the default UniTask.Delay, so this wait follows scaled time.
            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);

            // 等待期間已重新進場則放棄本次離場
            if (serial != _showSerial) return;

            // Broadcasts the Lobby target before the position is updated and the screen hidden.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _character.Initialization();
            _txtSerialRedeem = Utilities.Select(RootTransformCache, transform, "txt_SerialRedeem").GetComponent<Text>();
            foreach (var otherButtonTextNode in OtherButtonTextNodes)
            {
                // The null-conditional turns a missing node into a null text, which the next line
                // skips.
                var text = Utilities.Select(RootTransformCache, transform, otherButtonTextNode)?.GetComponent<Text>();
                if (text == null) continue;
                var rt = text.rectTransform;
                rt.sizeDelta = new Vector2(OTHER_BUTTON_TEXT_WIDTH, rt.sizeDelta.y);
                _otherButtonTexts.Add(text);
            }

            _btnBindAccount = Utilities.Select(RootTransformCache, transform, "btn_BindAccount").gameObject;
            _txtVersion = Utilities.Select(RootTransformCache, transform, "txt_Version").GetOrAddComponent<Text>();
            _txtVersion.text = Singleton<StaticData>.Inst.DisplayVersionText;
            // Release and Beta show the version text as it is; Dev and StablePreQA append a dash
            // and the environment name, for example a -Dev suffix.
            switch (Singleton<StaticData>.Inst.Environment)
            {
                case Environment.Release:
                case Environment.Beta:
                    break;
                case Environment.Dev:
                case Environment.StablePreQA:
                    _txtVersion.text += string.Format("-{0}", Singleton<StaticData>.Inst.Environment);
                    break;
            }

            foreach (var soundStateActor in _soundStateActors)
            {
                soundStateActor.Initialize();
            }

            // Each switch actor starts from the value stored in LocalConfig; the academy record
            // switch reads AcademyInfo.Service instead.
            _vibrationSwitchActor.Init(Singleton<LocalConfig>.Inst.GetData().Vibration);
            _battleTipSwitchActor.Init(Singleton<LocalConfig>.Inst.GetData().BattleTip);
            _notificationSwitchActor.Init(Singleton<LocalConfig>.Inst.GetData().Notification);
            _languageSwitchActor.Init(Singleton<LocalConfig>.Inst.GetData().Language);
            _academyShowRecordSwitchActor.Init(AcademyInfo.Service.IsShowRecord);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // The close button uses the cancel sound and the same OnClose path as
            // BackEvent.CloseSetting.
            var btnClose = Utilities.Select(RootTransformCache, transform, "btn_CloseView").AddComponent<ClickEventWithSound>();
            btnClose.OnClickCall = OnClose;
            btnClose.SoundType = SoundType.Cancel;
            Utilities.Select(RootTransformCache, transform, "btn_LogOut").AddComponent<ClickEventWithSound>().OnClickCall = DoLogOut;
            Utilities.Select(RootTransformCache, transform, "btn_BindAccount").AddComponent<ClickEventWithSound>().OnClickCall = ShowAccountManage;
            Utilities.Select(RootTransformCache, transform, "btn_AccountDelete").AddComponent<ClickEventWithSound>().OnClickCall = ShowAccountDelete;
            Utilities.Select(RootTransformCache, transform, "btn_CustomerServiceCenter").AddComponent<ClickEventWithSound>().OnClickCall = DoCustomerServiceCenter;
            Utilities.Select(RootTransformCache, transform, "btn_SupportCenter").AddComponent<ClickEventWithSound>().OnClickCall = ShowSupportCenter;
            Utilities.Select(RootTransformCache, transform, "btn_SerialRedeem").AddComponent<ClickEventWithSound>().OnClickCall = ShowSerialRedeem;
            Utilities.Select(RootTransformCache, transform, "btn_FAQ").AddComponent<ClickEventWithSound>().OnClickCall = ShowFAQ;
            Utilities.Select(RootTransformCache, transform, "btn_SettingPrivacyPolicy").AddComponent<ClickEventWithSound>().OnClickCall = ShowPrivacyPolicy;
            Utilities.Select(RootTransformCache, transform, "btn_SettingTermsOfService").AddComponent<ClickEventWithSound>().OnClickCall = ShowTermsOfService;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            HideCanvas();
        }

        private void ApplyLocalizedText()
        {
            // Fits the labels once now and again a frame later through RefitOtherButtonsNextFrame.
            _txtSerialRedeem.text = FallbackText.Get(LOCALIZE_KEY_SERIAL_REDEEM, "兌換序號", "兑换序号", "Redeem Code");
            SocietiesRaceGroupUiKit.FitOneLineSameSize(_otherButtonTexts);
            RefitOtherButtonsNextFrame().Forget();
        }

        // 文字寬度變更同幀不會重算，延一幀再縮放
        private async UniTaskVoid RefitOtherButtonsNextFrame()
        {
            await UniTask.Yield();
            // Unity's overloaded null check stops the refit if the object was destroyed during the
            // one-frame wait.
            if (this == null) return;
            SocietiesRaceGroupUiKit.FitOneLineSameSize(_otherButtonTexts);
        }

        private void ShowAccountManage()
        {
            Singleton<LobbyCreate>.Inst.CloneAccountManage(() =>
            {
                SettingEvent.Trigger(SettingEventType.OpenAccountManage);
            });
        }

        private void ShowAccountDelete()
        {
            // A nonzero AccountDelTimeup opens the deletion message and raises DeleteAccountTip;
            // zero opens the delete-account flow instead.
            if (Singleton<CacheData>.Inst.SelfInfo.AccountDelTimeup != 0)
            {
                Singleton<LobbyCreate>.Inst.CloneDeleteAccountMessage(() =>
                {
                    LobbyEvent.Trigger(LobbyEventType.DeleteAccountTip);
                });
            }
            else
            {
                Singleton<LobbyCreate>.Inst.CloneDeleteAccount(() =>
                {
                    SettingEvent.Trigger(SettingEventType.OpenDeleteAccount);
                });
            }
        }

        private void DoCustomerServiceCenter()
        {
            CustomerServiceEvent.Trigger(CustomerServiceEventType.OpenCustomerService);
        }

        private void ShowSupportCenter()
        {
            Singleton<LobbyCreate>.Inst.CloneSupportCenter(() =>
            {
                SupportCenterEvent.Trigger(SupportCenterEventType.ShowCanvas);
            });
        }

        private void ShowSerialRedeem()
        {
            // The callback raises OpenSerialRedeem, which CanvasSerialRedeem handles by calling
            // its ShowCanvas.
            Singleton<LobbyCreate>.Inst.CloneSerialRedeem(() =>
            {
                SettingEvent.Trigger(SettingEventType.OpenSerialRedeem);
            });
        }

        private void ShowPrivacyPolicy()
        {
            MobileInterface.Inst.WebView(Singleton<CacheData>.Inst.URL_PRIVACY_POLICY, "0", "0", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("483"));
        }

        private void ShowFAQ()
        {
            Singleton<LobbyCreate>.Inst.CloneFAQ(() =>
            {
                SettingEvent.Trigger(SettingEventType.OpenFAQ);
            });
        }

        private void ShowTermsOfService()
        {
            MobileInterface.Inst.WebView(Singleton<CacheData>.Inst.URL_TERMS_OF_SERVICE, "0", "0", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("487"));
        }

        private void DoLogOut()
        {
            Singleton<LobbyCreate>.Inst.CloneLogOut(() =>
            {
                LobbyEvent.Trigger(LobbyEventType.DoLogOut);
            });
        }

        private void OnClose()
        {
            // Starts the async exit without awaiting it; _isQuitting filters out repeated calls.
            OnQuitCanvas();
        }

        #endregion
    }
}
