/*
 * Drives the launch loading canvas from LaunchLoadingEvent messages. OnEventTrigger dispatches on
 * the event type to show the canvas, switch to the download tip, fill the progress bar, write the
 * percentage text or hide after a delay. InitializeUI must run first, because every handler uses
 * the Image, Text and GameObject references it looks up by node name. Showing the canvas also
 * sends CavLoadingEvent.ShowLoop, so the looping background canvas appears with it.
 * LaunchProgress.Report feeds this class by sending a SetProgressbar and a SetLoadingSize event
 * for each rise in progress.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;
using Utility.Other;
using System;
using System.Globalization;
using Utility.Event;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 啟動載入畫面的 Canvas 元件。
    /// 
    /// 負責：
    /// 1) 顯示/更新載入進度條與下載尺寸資訊
    /// 2) 依狀態切換本地化 Tip 文案（一般載入、下載中）
    /// 3) 接收全域事件（ShowCanvas/HideCanvas/SetProgressbar/SetLoadingSize）
    /// 
    /// 熟悉 Unity 的理解方式：
    /// - 這是一個掛在 UI 根節點的 MonoBehaviour，用來集中控管主視覺與進度條。
    /// - 透過事件通道接受全域指令，避免在各處直接改 UI 增加耦合。
    /// 
    /// 注意事項：
    /// - 型號為全域事件（MessageChannel），請確認有正確註冊與移除以避免記憶體泄漏。
    /// - 本地化字串鍵值可能因語言而不同，保持鍵名一致即可。
    /// </summary>
    public class CanvasLaunchLoading : BaseUIController,
        IEventListener<LaunchLoadingEvent>
    {
        /// <summary>進度條／百分比：整條結束後等此延遲再收掉啟動 Canvas</summary>
        private const int TransitionDelayMs = 500;

        /// <summary>圖片節點：進度條綠色</summary>
        private const string NodeImgValue = "img_value";
        /// <summary>文字節點：百分比</summary>
        private const string NodeTxtValue = "txt_value";
        /// <summary>UI 根節點：進度條底圖</summary>
        private const string NodeImgBar = "img_back";
        /// <summary>文字節點：底部 tips（載入／下載說明）</summary>
        private const string NodeTxtTip = "txt_Tip";
        /// <summary>文字節點：版本號</summary>
        private const string NodeTxtVersion = "txt_Version";
        /// <summary>文字節點：版本號（背景）</summary>
        private const string NodeTxtVersionBack = "txt_Version_back";

        /// <summary>Canvas 參考（ScreenSpace-Overlay 相機模式可掛 worldCamera）。</summary>
        private Canvas _canvas;
        /// <summary>進度條影像。</summary>
        private Image _imgLoadingProgressBar;
        /// <summary>數值文字（下載中可能會顯示下載百分比或尺寸）。</summary>
        private Text _txtValue;

        /// <summary>進度條背景底圖。</summary>
        private GameObject _imgBar;

        private Text _txtTip;

        private Text _txtVersion;
        private Text _txtVersionBack;

        /// <summary>
        /// Both tip strings are properties, so each access asks LocalizationMGR again and uses the
        /// language that is current at that moment.
        /// </summary>
        private static string TipDownload => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7054");
        private static string TipDefault => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("330");

        #region 全域事件處理

        /// <summary>
        /// 載入相關的全域事件。根據類型決定是否顯示畫布、切換 Tip，或更新進度。
        /// </summary>
        public void OnEventTrigger(LaunchLoadingEvent events)
        {
            switch (events.Type)
            {
                case LaunchLoadingEventType.ShowCanvas:
                    ShowCanvasLoading();
                    // After a fresh show the progress bar stays hidden until a DownloadTip or
                    // SetProgressbar event turns it back on.
                    _imgBar.gameObject.SetActive(false);
                    if (events.IsPlayingAudio)
                    {
                        SoundEvent.Trigger(SoundEventType.Sfx, SceneType.Title);
                    }
                    break;
                case LaunchLoadingEventType.DownloadTip:
                    _imgBar.gameObject.SetActive(true);
                    SetTipText(TipDownload);
                    _txtTip.gameObject.SetActive(true);
                    break;
                case LaunchLoadingEventType.HideCanvas:
                    // Hide is fire-and-forget, so the canvas closes about 500 ms later, not within
                    // this call.
                    Hide().Forget();
                    break;
                case LaunchLoadingEventType.SetProgressbar:
                    SetProgressbar(events.DownloadPercentage);
                    break;
                case LaunchLoadingEventType.SetLoadingSize:
                    // A null DownloadSize becomes an empty string, which fails the numeric parse
                    // in SetLoadingSize and shows only the unit, such as "%".
                    SetLoadingSize(events.DownloadSize ?? "");
                    break;
            }
        }

        #endregion

        #region Override Method

        /// <summary>
        /// 隱藏載入畫面。
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
        }

        /// <summary>
        /// 設定進度條，百分比UI 關閉
        /// </summary>
        /// <param name="val">0~1之間的比例</param>
        public void SetProgressbar(float val)
        {
            // The bar is reactivated here as well because a show hides it; fillAmount takes the 0
            // to 1 ratio directly, so 0.15 fills 15 percent of the bar.
            _imgBar.gameObject.SetActive(true);
            _imgLoadingProgressBar.fillAmount = val;
            RefreshVersionText();
        }

        /// <summary>
        /// 設定百分比 UI文字
        /// </summary>
        public void SetLoadingSize(string size, string type = "%")
        {
            // 若後台誤送超過 100，把數值字串夾成 100.00。
            if (float.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue)
                && parsedValue > 100f)
            {
                // Parsing uses the invariant culture, so "123.4" reads the same in every locale
                // and is replaced by "100.00"; text that does not parse, such as "12MB", passes
                // through unchanged.
                size = "100.00";
            }

            // The unit is appended without a space: size "15" with the default type gives "15%".
            _txtValue.text = size + type;
        }

        #endregion

        #region Protected Method

        /// <summary>
        /// 初始化畫面上所有 UI 參考與預設值。
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _canvas = GetComponent<Canvas>();
            _imgLoadingProgressBar = Utilities.Select(RootTransformCache, transform, NodeImgValue).GetComponent<Image>();
            _txtValue = Utilities.Select(RootTransformCache, transform, NodeTxtValue).GetComponent<Text>();
            _imgBar = Utilities.Select(RootTransformCache, transform, NodeImgBar);
            _txtTip = Utilities.Select(RootTransformCache, transform, NodeTxtTip).GetComponent<Text>();
            _txtVersion = Utilities.Select(RootTransformCache, transform, NodeTxtVersion).GetComponent<Text>();
            _txtVersionBack = Utilities.Select(RootTransformCache, transform, NodeTxtVersionBack).GetComponent<Text>();

            // Binds the canvas to the scene's main camera, and the bar starts empty until the
            // first SetProgressbar.
            _canvas.worldCamera = Camera.main;
            _imgLoadingProgressBar.fillAmount = 0;
        }

        /// <summary>
        /// 啟動載入畫面視窗的事件監聽
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // UnregisterEvent removes this same subscription, so the two calls must stay paired.
            EventMGR.Subscribe<LaunchLoadingEvent>(this);
        }

        /// <summary>
        /// 關閉此視窗的事件監聽
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LaunchLoadingEvent>(this);
        }

        /// <summary>
        /// 設定 Tip 文本
        /// </summary>
        /// <param name="content">要顯示的文本內容。</param>
        private void SetTipText(string content)
        {
            // Returns quietly when no Text component was found, so a missing tip does not stop the
            // show sequence.
            if (_txtTip == null)
            {
                return;
            }
            
            _txtTip.text = content;
            // When the image suffix is "_en" the tip uses font size 22; any other suffix gets 30.
            _txtTip.fontSize = MonoSingleton<LocalizationMGR>.Inst.CurrentImageSuffix == "_en" ? 22 : 30;
        }

        #endregion

        #region Private Method

        /// <summary>
        /// 顯示 Launch 專用啟動畫面並刷新 UI：本地化 tips、版本字串、並送 Cav 跑馬燈（不開語音）。
        /// </summary>
        private void ShowCanvasLoading()
        {
            ShowCanvas();
            SetTipText(TipDefault);
            RefreshVersionText();
            // ShowLoop is handled by CanvasLoopLoading, which shows the looping background canvas
            // together with this one.
            CavLoadingEvent.Trigger(CavLoadingEventType.ShowLoop);
        }

        /// <summary>
        /// 依當前本地化與靜態資料更新版本文字。同字串時略過，避免每幀重複賦值。
        /// </summary>
        private void RefreshVersionText()
        {
            var versionText = StaticData.Inst.VersionLabelText;
            // Only _txtVersion is compared; _txtVersionBack is always written in the same step, so
            // the two stay equal.
            if (_txtVersion.text == versionText)
            {
                return;
            }

            _txtVersion.text = versionText;
            _txtVersionBack.text = versionText;
        }

        #endregion

        /// <summary>
        /// 延後後關閉啟動 UI，確保進度條與 tips 有可讀時間。
        /// </summary>
        private async UniTaskVoid Hide()
        {
            try
            {
                // Waits 500 ms under SafeGetDestroyToken; if the object is destroyed first, the
                // cancellation is caught and neither HideCanvas nor the tip change runs.
                await UniTask.Delay(TransitionDelayMs,
                    cancellationToken: SafeGetDestroyToken());
                HideCanvas();
                // The tip is turned off after hiding, and only a later DownloadTip event turns it
                // back on.
                _txtTip.gameObject.SetActive(false);
            }
            catch (OperationCanceledException)
            {
                // 物件銷毀時結束
            }
            catch (Exception e)
            {
                // Other failures are logged, because nothing awaits this UniTaskVoid.
                Debug.LogException(e);
            }
        }
    }
}
