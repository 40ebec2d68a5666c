/*
 * Drives the loading canvas from CavLoadingEvent notifications. InitializeUI caches the bar image,
 * the percentage text and the tip text found under the root. RegisterEvent subscribes to those
 * events and to locale changes. OnEventTrigger routes each event type to the progress bar, the
 * percentage label, the tip or a delayed hide. The tip text is set when the tip is shown, and a
 * locale change refreshes it only while it is visible. Hiding waits a fixed delay, then hides the
 * canvas, raises HideLoop and turns the tip off.
 */
using System;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Settings;
using Utility.Localization;
using Utility.Singleton;
using Utility.Other;
using Utility.Event;

namespace Utility
{
    public class CanvasLoading : BaseUIController, IEventListener<CavLoadingEvent>
    {
        private const string NodeImgValue = "img_value";
        private const string NodeTxtValue = "txt_value";
        private const string NodeImgBar   = "img_back";
        private const string NodeTxtTip   = "txt_Tip";
        private const string LocKeyTip    = "330";
        /// <summary>
        /// Delay in milliseconds that Hide waits before the canvas goes away.
        /// </summary>
        private const int TransitionDelayMs = 500;

        private Canvas _canvas;
        private Image _imgLoadingProgressBar;
        private Text _txtValue;
        private GameObject _imgBar;
        private Text _txtTip;

        public void OnEventTrigger(CavLoadingEvent events)
        {
            switch (events.Type)
            {
                case CavLoadingEventType.ShowTip:
                    _txtTip.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyTip);
                    _txtTip.gameObject.SetActive(true);
                    break;
                case CavLoadingEventType.HideCanvas:
                    Hide().Forget();
                    break;
                case CavLoadingEventType.SetProgressbar:
                    SetProgressbar(events.DownloadPercentage);
                    break;
                case CavLoadingEventType.SetLoadingSize:
                    SetLoadingSize(events.DownloadSize);
                    break;
                case CavLoadingEventType.LoadingFinish:
                    break;
            }
        }

        /// <summary>
        /// Writes the value straight to fillAmount, so it is a fraction of the full bar; for
        /// example, 0.5 fills half of it.
        /// </summary>
        public void SetProgressbar(float val) => _imgLoadingProgressBar.fillAmount = val;

        public void SetLoadingSize(string size, string type = "%")
        {
            // Values above 100 are capped, so "123.4" becomes "100.00%". Text that does not parse
            // with the invariant culture is shown unchanged, with the suffix appended.
            if (float.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 100f)
                size = "100.00";
            _txtValue.text = size + type;
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _canvas = GetComponent<Canvas>();
            _imgLoadingProgressBar = Utilities.Select(RootTransformCache, transform, NodeImgValue).GetComponent<Image>();
            _txtValue = Utilities.Select(RootTransformCache, transform, NodeTxtValue).GetComponent<Text>();
            _imgBar  = Utilities.Select(RootTransformCache, transform, NodeImgBar);
            _txtTip  = Utilities.Select(RootTransformCache, transform, NodeTxtTip).GetComponent<Text>();
            // Binds the canvas to the current main camera, and the bar then starts empty.
            _canvas.worldCamera = Camera.main;
            _imgLoadingProgressBar.fillAmount = 0f;
        }

        protected override  void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CavLoadingEvent>(this);
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        }
        
        protected override  void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CavLoadingEvent>(this);
            LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }
        
        private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale locale)
        {
            // The null check covers a locale change that arrives before InitializeUI has cached
            // the tip text.
            if (_txtTip != null && _txtTip.gameObject.activeSelf)
            {
                 _txtTip.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyTip);
            }
        }

        private async UniTaskVoid Hide()
        {
            try
            {
                // If the token is cancelled during the delay, the OperationCanceledException is
                // swallowed below and none of the hide steps run.
                await UniTask.Delay(TransitionDelayMs, false, PlayerLoopTiming.Update, SafeGetDestroyToken());
                HideCanvas();
                CavLoadingEvent.Trigger(CavLoadingEventType.HideLoop, 0);
                _txtTip.gameObject.SetActive(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
