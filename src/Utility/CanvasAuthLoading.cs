/*
 * Drives the authentication loading screen from AuthLoadingEvent messages. It shows the canvas and
 * its loop animation, fills a progress image, prints a size or percentage text and a localized
 * tip, and hides itself again. A HideCanvas event hides the canvas only after a 500 ms cancellable
 * UniTask delay. ShowCanvas, LoginHideCanvas, a newer HideCanvas and destruction all cancel that
 * pending hide through the shared _hideCts. Every event case writes to the image and text
 * components cached in InitializeUI, with no null checks.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Threading;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    #region Canvas_AuthLoading

    /// <summary>
    /// Auth Loading Canvas
    /// </summary>
    public class CanvasAuthLoading : BaseUIController, IEventListener<AuthLoadingEvent>, IEventBase
    {
        //UI Node Names - Images
        private const string NodeImgValue = "img_value";
        /// <summary>
        /// The node found under this name is stored in _imgBar, which the ShowCanvas case switches
        /// on; the fill amount itself lives on the img_value image.
        /// </summary>
        private const string NodeImgBar = "img_back";

        //UI Node Names - Texts
        private const string NodeTxtValue = "txt_value";
        private const string NodeTxtTip = "txt_Tip";

        //Localization Keys
        private const string LocKeyTip = "330";

        //Localization Keys（進入大廳提示）
        private const string LocKeyEnterLobby = "433";
        private const int TransitionDelayMs = 500;  //延遲隱藏時間

        //Component References
        private Canvas _canvas;
        private Image _imgLoadingProgressBar;
        private Text _txtValue;
        private GameObject _imgBar;
        private Text _txtTip;

        //延遲隱藏的取消來源
        private CancellationTokenSource _hideCts;

        //Localized strings
        private static string TipEnterGame => LocalizationMGR.Inst.GetLocalizedString("7052");

        #region Event Handling

        /// <summary>
        /// 實作 IEventHandler 介面 - 處理 Auth Loading 事件
        /// </summary>
        public void OnEventTrigger(AuthLoadingEvent events)
        {
            switch (events.Type)
            {
                // ShowTip only reveals the tip text; it leaves the progress image and the
                // percentage text untouched.
                case AuthLoadingEventType.ShowTip:
                    _txtTip.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyTip);
                    _txtTip.gameObject.SetActive(true);
                    break;

                case AuthLoadingEventType.EnterLobby:
                    //進入大廳：清空進度百分比並顯示提示
                    _txtValue.text = "";
                    // The lobby tip replaces whatever tip was shown before, and the percentage
                    // text is blanked so only the tip remains.
                    _txtTip.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyEnterLobby);
                    _txtTip.gameObject.SetActive(true);
                    break;

                case AuthLoadingEventType.EnterGame:
                    //進入遊戲：清空進度百分比並顯示提示
                    _txtValue.text = "";
                    // TipEnterGame is a property, so the string is looked up again on every
                    // EnterGame and follows the current language.
                    _txtTip.text = TipEnterGame;
                    _txtTip.gameObject.SetActive(true);
                    // A DownloadPercentage of exactly 0 leaves the bar where it is instead of
                    // emptying it; any other value, e.g. 0.6, sets the fill to 0.6.
                    if (events.DownloadPercentage != 0)
                    {
                        SetProgressbar(events.DownloadPercentage);
                    }
                    break;

                case AuthLoadingEventType.ShowCanvas:
                    // Cancelled first so that a Hide still waiting from an earlier HideCanvas
                    // cannot close the canvas that is being shown now.
                    CancelPendingHide();
                    ShowCanvasLoading();
                    _imgBar.gameObject.SetActive(true);
                    if (events.IsPlayingAudio)
                    {
                        // The role-select audio plays only when the event asks for it; showing the
                        // canvas alone is silent.
                        SoundEvent.Trigger(SoundEventType.SelectRoleAudio, SceneType.SelectCharacter, SoundStateType.Play, null);
                    }
                    break;

                case AuthLoadingEventType.HideCanvas:
                    // Forget starts the delayed hide without awaiting it, so this handler returns
                    // at once and the canvas stays visible for TransitionDelayMs.
                    Hide().Forget();
                    break;

                case AuthLoadingEventType.LoginHideCanvas:
                    // Hides at once, with no delay, no HideLoop event and no change to the tip,
                    // after dropping any delayed hide still waiting.
                    CancelPendingHide();
                    HideCanvas();
                    break;

                case AuthLoadingEventType.SetProgressbar:
                    SetProgressbar(events.DownloadPercentage);
                    break;

                case AuthLoadingEventType.SetLoadingSize:
                    SetLoadingSize(events.DownloadSize);
                    break;
            }
        }

        /// <summary>
        /// 設置進度條（值為 0~1）
        /// </summary>
        /// <param name="val">進度值 0~1</param>
        public void SetProgressbar(float val)
        {
            _imgLoadingProgressBar.fillAmount = val;
        }

        /// <summary>
        /// 設置下載大小；超過 100 上限截斷為 100.00
        /// </summary>
        /// <param name="size">檔案大小</param>
        /// <param name="type">大小單位 預設 %</param>
        public void SetLoadingSize(string size, string type = "%")
        {
            // Parsed with the invariant culture so "99.5" reads the same in any locale. Only a
            // parsed value above 100 is replaced: "123.4" shows "100.00%", "100" stays "100%", and
            // a string that fails to parse, such as "abc", is shown unchanged with the unit
            // appended.
            if (float.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value > 100f)
            {
                size = "100.00";
            }

            _txtValue.text = size + type;
        }
        #endregion

        #region Override Methods

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _canvas = GetComponent<Canvas>();
            _imgLoadingProgressBar = RootTransformCache.Select(transform, NodeImgValue).GetComponent<Image>();
            _txtValue = RootTransformCache.Select(transform, NodeTxtValue).GetComponent<Text>();
            _imgBar = RootTransformCache.Select(transform, NodeImgBar);
            _txtTip = RootTransformCache.Select(transform, NodeTxtTip).GetComponent<Text>();
            // The canvas renders through the current main camera, read once at initialisation.
            _canvas.worldCamera = Camera.main;
            // The bar starts empty until a SetProgressbar or EnterGame event fills it.
            _imgLoadingProgressBar.fillAmount = 0;
        }

        protected override void OnDestroy()
        {
            // A pending hide is cancelled before base cleanup so the delayed continuation does not
            // resume on a destroyed object.
            CancelPendingHide();
            base.OnDestroy();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();


            EventMGR.Subscribe<AuthLoadingEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<AuthLoadingEvent>(this);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 顯示 Loading Canvas
        /// </summary>
        private void ShowCanvasLoading()
        {
            ShowCanvas();
            // Besides showing the canvas, this raises ShowLoop for CavLoadingEvent listeners; Hide
            // later raises the matching HideLoop.
            CavLoadingEvent.Trigger(CavLoadingEventType.ShowLoop);
        }

        /// <summary>
        /// 取消尚未執行的延遲隱藏
        /// </summary>
        private void CancelPendingHide()
        {
            // Cancel, dispose, then clear the field; the null-conditional calls make this a no-op
            // when no hide is pending, so it can be called repeatedly.
            _hideCts?.Cancel();
            _hideCts?.Dispose();
            _hideCts = null;
        }

        /// <summary>
        /// 延遲隱藏
        /// </summary>
        private async UniTaskVoid Hide()
        {
            CancelPendingHide();
            // The linked source is cancelled either by CancelPendingHide or when the token from
            // SafeGetDestroyToken is cancelled.
            _hideCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            // The token is kept in a local because a later CancelPendingHide sets _hideCts to null
            // while this method is still awaiting.
            var token = _hideCts.Token;

            try
            {
                // With ignoreTimeScale false the delay runs on scaled time, so a Time.timeScale of
                // 0 keeps a pending hide waiting.
                await UniTask.Delay(TransitionDelayMs, ignoreTimeScale: false, PlayerLoopTiming.Update, token);

                // Reached only if the 500 ms pass without cancellation: the canvas hides, the loop
                // stops, and the tip turned on by ShowTip, EnterLobby or EnterGame is hidden.
                HideCanvas();
                CavLoadingEvent.Trigger(CavLoadingEventType.HideLoop);
                _txtTip.gameObject.SetActive(false);
            }
            catch (System.OperationCanceledException)
            {
                // 取消時不處理
            }
            catch (System.Exception ex)
            {
                // Any other exception is logged, since a UniTaskVoid has no caller that could
                // observe it.
                Debug.LogException(ex);
            }
        }

        #endregion

    }

    #endregion
}
