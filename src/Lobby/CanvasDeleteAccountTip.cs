/*
 * Runs the second and final confirmation step of account deletion, opened by the
 * OpenDeleteAccountTip settings event. Confirm logs a completed deletion, starts a waiting
 * indicator, calls SelfLock on ClientSend.Inst and closes the panel. Cancel, a background tap or
 * the back event log an abandoned deletion and reopen account management. The panel uses the same
 * show serial and quitting flag as the first deletion panel, so a quit hides it 300 ms after the
 * scale-out only if it was not shown again. Here the settings event handler starts the character
 * scale-in rather than ShowCanvas.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using Utility;
using Utility.Extensions;
using Utility.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    public class CanvasDeleteAccountTip : BaseUIController, IEventListener<SettingEvent>, IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;
        /// <summary>
        /// Set once a quit starts. DoDeleteAccount and OnQuitCanvas both return early while it is
        /// set, so confirm cannot fire twice during the scale-out.
        /// </summary>
        private bool _isQuitting;
        /// <summary>
        /// Incremented by ShowCanvas; compared after the 300 ms delay so that a reopen during the
        /// wait keeps the panel visible.
        /// </summary>
        private int _showSerial;

        [FormerlySerializedAs("character")] [SerializeField]
        private Utility.Character _character;
        private BackgroundCloseActor _backgroundCloseActor;
        
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.EscapeButtonPress)
            {
                // Escape hides at once, with no analytics call, scale-out or position reset.
                HideCanvas();
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == Utility.BackEventType.CloseDeleteAccountTip)
            {
                OnClose();
            }
        }
        
        public void OnEventTrigger(SettingEvent events)
        {
            if (events.Type == Utility.SettingEventType.OpenDeleteAccountTip)
            {
                // Marks the tip panel as the current position; QuitSelf resets it to Setting.
                CacheData.Inst.SetNowPosition(NowPosition.DeleteAccountTip);
                ShowCanvas();
                _backgroundCloseActor.OpenBackgroundClose();
                // Scale-in starts after the canvas and background close are shown, so the
                // character animates on a visible panel.
                foreach (var go in _character.FindModules<Utility.CharacterScale>())
                {
                    go.DoScale();
                }
            }
        }
        
        public override void HideCanvas()
        {
            base.HideCanvas();
            // Resets the scale modules so that the next DoScale starts from their reset state.
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.ResetModule();
            }
        }

        /// <summary>顯示視窗</summary>
        public override void ShowCanvas()
        {
            _showSerial++;
            _isQuitting = false;
            base.ShowCanvas();
        }

        /// <summary>關閉視窗</summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            if (_isQuitting)
            {
                return;
            }

            _isQuitting = true;
            // Captured before the await; a show during the delay changes the field, and the
            // comparison below then skips the hide.
            var serial = _showSerial;
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.DoScaleOut();
            }

            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            if (serial != _showSerial)
            {
                return;
            }

            HideCanvas();
        }
        
        /// <summary>初始化UI</summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            _backgroundCloseActor = RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A background tap logs an abandoned deletion and returns to account management, the
            // same as the cancel button.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        /// <summary>初始化UI 點擊事件</summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            RootTransformCache.Select(transform, "btn_DeleteAccount").AddComponent<ClickEventWithSound>().OnClickCall =
                DoDeleteAccount;
            RootTransformCache.Select(transform, "btn_Cancel").AddComponent<ClickEventWithSound>().OnClickCall =
                OnClose;
        }
        
        /// <summary>註冊訂閱</summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }
        
        /// <summary>取消訂閱</summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>初始化資料</summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        private void DoDeleteAccount()
        {
            // Ignores confirm once a quit is under way, so the deletion request and analytics call
            // are sent at most once per showing.
            if (_isQuitting)
            {
                return;
            }

            // true records that the deletion was confirmed, the counterpart of the false logged by
            // OnClose.
            Utility.Analytics.AnalyticsAccountTracker.LogDeleteEnd(true);
            // The waiting indicator starts before SelfLock is called; nothing in this class stops
            // it.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.SelfLock();
            // Confirm only closes this panel; unlike OnClose, it does not reopen account
            // management.
            QuitSelf();
        }

        private void OnClose()
        {
            Utility.Analytics.AnalyticsAccountTracker.LogDeleteEnd(false);

            QuitSelf();
            BackToAccountManage();
        }

        /// <summary>關閉自己</summary>
        private void QuitSelf()
        {
            // Position is reset before the scale-out starts, so it changes even while the panel is
            // still fading out.
            CacheData.Inst.SetNowPosition(NowPosition.Setting);
            OnQuitCanvas().Forget();
        }
        
        private void BackToAccountManage()
        {
            // Account management opens through the OpenAccountManage trigger in the callback given
            // to CloneAccountManage.
            LobbyCreate.Inst.CloneAccountManage(() =>
            {
                SettingEvent.Trigger(SettingEventType.OpenAccountManage);
            });
        }
    }
}
