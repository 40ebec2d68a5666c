/*
 * Runs the first account-deletion panel. A settings event opens it, and a tick box must be ticked
 * before its confirm button works. Confirm closes the panel and opens the follow-up tip panel;
 * cancel, a background tap or the back event log an abandoned deletion and return to account
 * management. Each show increments a serial and clears a quitting flag. A quit plays the character
 * scale-out, waits 300 ms and hides only if no show happened during the wait. The info scroll
 * view's layout is rebuilt at once and then once per frame until its content height settles, and
 * each rebuild pins it to the top.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    public class CanvasDeleteAccount : BaseUIController, IEventListener<SettingEvent>, IEventListener<BackEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Milliseconds OnQuitCanvas waits after starting the character scale-out before it hides
        /// the canvas.
        /// </summary>
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;
        /// <summary>
        /// Alpha of the confirm button's CanvasGroup while the tick box is unticked; ticking raises
        /// it to 1.
        /// </summary>
        private const float CONFIRM_DISABLED_ALPHA = 0.45f;
        private const string TITLE_SEPARATOR = " : ";
        /// <summary>
        /// Same separator with non-breaking spaces (U+00A0), so text wrapping cannot split an info
        /// title at its colon.
        /// </summary>
        private const string TITLE_SEPARATOR_NO_BREAK = "\u00A0:\u00A0";
        /// <summary>
        /// Set when a quit starts so that repeated close calls during the 300 ms wait start no
        /// second scale-out; ShowCanvas clears it.
        /// </summary>
        private bool _isQuitting;
        /// <summary>
        /// Incremented by every ShowCanvas. OnQuitCanvas compares it after its delay: a quit that
        /// captured 5 sees 6 if the panel was reopened, and leaves it visible.
        /// </summary>
        private int _showSerial;

        [FormerlySerializedAs("character")] [SerializeField]
        private Utility.Character _character;

        private BackgroundCloseActor _backgroundCloseActor;
        private GameObject _checkmark;
        private ScrollRect _infoScrollRect;
        private CanvasGroup _confirmGroup;
        private Button _confirmButton;
        private Utility.EtherUIMotion _confirmMotion;

        public void OnEventTrigger(LobbyEvent events)
        {
            // Escape hides the panel at once, without the scale-out, analytics call or position
            // reset that OnClose performs.
            if (events.Type == LobbyEventType.EscapeButtonPress)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == Utility.BackEventType.CloseDeleteAccount)
            {
                OnClose();
            }
        }

        public void OnEventTrigger(SettingEvent events)
        {
            if (events.Type == Utility.SettingEventType.OpenDeleteAccount)
            {
                // Records the delete-account panel as the current position; QuitSelf sets it back
                // to Setting.
                CacheData.Inst.SetNowPosition(NowPosition.DeleteAccount);
                ShowCanvas();
                // The background close actor calls OnClose when tapped, as set in InitializeUI.
                _backgroundCloseActor.OpenBackgroundClose();
                Utility.Analytics.AnalyticsAccountTracker.LogDeleteOpen();
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Both the immediate hide and the delayed one in OnQuitCanvas end here, so the
            // character's scale modules are reset either way.
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.ResetModule();
            }
        }

        /// <summary>關閉視窗</summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            if (_isQuitting)
            {
                return;
            }

            _isQuitting = true;
            // Captured before the await so that a show during the delay can be detected by
            // comparing against the field afterwards.
            var serial = _showSerial;
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.DoScaleOut();
            }

            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            // ShowCanvas ran during the wait and already cleared _isQuitting; hiding now would
            // close the newly shown panel.
            if (serial != _showSerial)
            {
                return;
            }

            HideCanvas();
        }

        /// <summary>顯示視窗</summary>
        public override void ShowCanvas()
        {
            // Serial and flag are updated before base.ShowCanvas so that any pending quit sees the
            // new serial when its delay ends.
            _showSerial++;
            _isQuitting = false;
            base.ShowCanvas();
            // One rebuild now, then repeated rebuilds on later frames, because text and layout
            // sizes may only settle after the canvas has drawn.
            RebuildInfoLayout();
            RebuildInfoLayoutDelayed().Forget();
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.DoScale();
            }
        }

        private async UniTaskVoid RebuildInfoLayoutDelayed()
        {
            // Ties the per-frame waits to this component's lifetime, so the loop stops if the
            // panel is destroyed.
            var token = this.GetCancellationTokenOnDestroy();
            // Sentinel that no measured height of 0 or more can match, so the first frame never
            // counts as stable.
            var lastHeight = -1f;
            var stableFrames = 0;
            // Ends after 30 frames or after two frames in a row that measure the same height. For
            // heights 400, 520, 520, 520 the stable count goes 0, 0, 1, 2, and the loop stops
            // after the fourth frame.
            for (var i = 0; i < 30 && stableFrames < 2; i++)
            {
                await UniTask.NextFrame(token);
                RebuildInfoLayout();
                // A missing scroll view or content measures 0, so the loop then stops after three
                // frames: 0 against -1, then two matches.
                var height = _infoScrollRect != null && _infoScrollRect.content != null
                    ? _infoScrollRect.content.rect.height
                    : 0f;
                if (Mathf.Approximately(height, lastHeight))
                {
                    stableFrames++;
                    continue;
                }

                stableFrames = 0;
                lastHeight = height;
            }
        }

        private void RebuildInfoLayout()
        {
            if (_infoScrollRect == null)
            {
                return;
            }
            var content = _infoScrollRect.content;
            if (content == null)
            {
                return;
            }
            // Canvases are forced both before and after the rebuild, so the layout reads current
            // sizes and the scroll rect sees the rebuilt content.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            Canvas.ForceUpdateCanvases();
            // Stops any scroll inertia before pinning; verticalNormalizedPosition 1 is the top of
            // the list.
            _infoScrollRect.StopMovement();
            _infoScrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>初始化UI</summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // The checkmark's active state is the agreement flag that OnAgree, SetAgree and
            // DoShowDeleteAccountTip read.
            _checkmark = RootTransformCache.Select(transform, "Checkmark");
            _infoScrollRect = RootTransformCache.Select(transform, "Scroll View")?.GetComponent<ScrollRect>();
            // Must come after _infoScrollRect is assigned, because it searches that scroll view's
            // content.
            KeepInfoTitleOnSameLine();
            var deleteButtonGo = RootTransformCache.Select(transform, "btn_DeleteAccount");
            // Any of these three components may be absent; SetAgree checks each one for null.
            _confirmGroup = deleteButtonGo.GetComponent<CanvasGroup>();
            _confirmButton = deleteButtonGo.GetComponent<Button>();
            _confirmMotion = deleteButtonGo.GetComponent<Utility.EtherUIMotion>();
            _character.Initialization();
            _backgroundCloseActor =
                RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<
                    BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Tapping the background behaves exactly like the cancel button.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        /// <summary>初始化UI 點擊事件</summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            RootTransformCache.Select(transform, "Toggle").AddComponent<ClickEventWithSound>().OnClickCall =
                OnAgree;
            RootTransformCache.Select(transform, "btn_DeleteAccount").AddComponent<ClickEventWithSound>().OnClickCall =
                DoShowDeleteAccountTip;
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
            // Every initialization starts unagreed, with the confirm button dimmed and disabled,
            // and hidden.
            SetAgree(false);
            HideCanvas();
        }

        private void KeepInfoTitleOnSameLine()
        {
            if (_infoScrollRect == null || _infoScrollRect.content == null)
            {
                return;
            }

            // true includes inactive children, so titles under disabled objects are covered as
            // well.
            var titleLocalizations = _infoScrollRect.content.GetComponentsInChildren<LocalizeStringEvent>(true);
            foreach (var titleLocalization in titleLocalizations)
            {
                var title = titleLocalization.GetComponent<Text>();
                if (title == null)
                {
                    continue;
                }

                // The listener reapplies the replacement each time the localized string is
                // updated; the next line fixes the text already shown.
                titleLocalization.OnUpdateString.AddListener(value =>
                    title.text = value.Replace(TITLE_SEPARATOR, TITLE_SEPARATOR_NO_BREAK));
                title.text = title.text.Replace(TITLE_SEPARATOR, TITLE_SEPARATOR_NO_BREAK);
            }
        }

        private void OnClose()
        {
            // false records that the deletion flow ended without deleting.
            Utility.Analytics.AnalyticsAccountTracker.LogDeleteEnd(false);

            QuitSelf();
            BackToAccountManage();
        }

        private void QuitSelf()
        {
            CacheData.Inst.SetNowPosition(NowPosition.Setting);
            // Clears agreement so the next opening starts with the box unticked.
            SetAgree(false);
            OnQuitCanvas().Forget();
        }

        private void BackToAccountManage()
        {
            // Account management is opened by the OpenAccountManage trigger inside the callback
            // given to CloneAccountManage.
            LobbyCreate.Inst.CloneAccountManage(() =>
            {
                SettingEvent.Trigger(SettingEventType.OpenAccountManage);
            });
        }

        private void OnAgree()
        {
            // Flips agreement based on whether the checkmark is currently shown.
            SetAgree(!_checkmark.activeSelf);
        }

        private void SetAgree(bool agree)
        {
            _checkmark.SetActive(agree);
            if (_confirmGroup != null)
            {
                _confirmGroup.alpha = agree ? 1f : CONFIRM_DISABLED_ALPHA;
            }

            if (_confirmButton != null)
            {
                _confirmButton.interactable = agree;
            }

            if (_confirmMotion != null)
            {
                _confirmMotion.PressOnClick = agree;
            }
        }

        private void DoShowDeleteAccountTip()
        {
            // Guards the confirm path while unagreed, which SetAgree otherwise enforces only when
            // the button component exists.
            if (_checkmark.activeSelf == false)
            {
                return;
            }

            // No LogDeleteEnd call happens here; the tip panel logs the outcome when the user
            // confirms or cancels there.
            LobbyCreate.Inst.CloneDeleteAccountTip(() =>
            {
                QuitSelf();
                SettingEvent.Trigger(SettingEventType.OpenDeleteAccountTip);
            });
        }
    }
}
