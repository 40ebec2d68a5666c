/*
 * Shows and hides a looping loading background canvas in response to CavLoadingEvent, and swaps in
 * a remote background once one can be instantiated. Each ShowCanvas first tries the remote
 * background through Addressables, and a LaunchEvent of type LoadBGMFinish retries it. After the
 * first success the instance is kept, and later attempts return at once. With the remote
 * background in place, the first SkeletonGraphic child is deactivated and the background image's
 * alpha is set to zero. InitializeUI caches the logo Image and, on tablet layouts, scales the
 * spine and logo to the screen width.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine.AddressableAssets;

namespace Utility
{
    /// <summary>
    /// 循環啟動載入畫面的 Canvas 元件。
    ///
    /// 負責：
    /// 1) 顯示/隱藏循環啟動載入畫面（預設背景＋Logo；遠端底圖可替換同一全屏位置底圖）
    /// 2) 接受事件通道控制循環轉場展示
    ///
    /// 熟悉 Unity 的理解方式：
    /// - 這是一個掛在專門 Canvas 上的 MonoBehaviour，用來集中控管啟動載入循環的展示。
    /// - 透過事件通道接受指令，避免由其他地方頻繁改動 UI 與動畫造成耦合。
    ///
    /// 注意事項：
    /// - 事件為全域 MessageChannel，請確認在適當時機正確註冊與移除以避免記憶體泄漏。
    /// - 遠端底圖以 Addressables Key「LoadingBackground」實例化；
    ///   若無法實例化則使用本地預設背景；實例化成功則會隱藏預設背景節點。
    /// </summary>
    public class CanvasLoopLoading : BaseUIController,
        IEventListener<CavLoadingEvent>,
        IEventListener<LaunchEvent>
    {
        /// <summary>原版 UI 設計寬（px），對應 CanvasScaler referenceResolution 1080×1920</summary>
        private const float DesignWidth = 1080f;

        /// <summary>
        /// These are assigned in the editor; ApplyLocalizedLogo picks between the two logo sprites
        /// by language.
        /// </summary>
        [SerializeField] private RectTransform _rectLogo;
        [SerializeField] private Image _imgBackGround;
        [SerializeField] private Sprite _logoDefault;
        [SerializeField] private Sprite _logoEn;
        private Image _imgLogo;

        /// <summary>遠端底圖的 Addressables Key</summary>
        private const string RemoteBackgroundKey = "LoadingBackground";
        /// <summary>
        /// Holds the instantiated remote background; a non-null value means it is already applied,
        /// which keeps TryApplyRemoteBackground from creating a second copy.
        /// </summary>
        private GameObject _remoteBackground;

        #region 全域事件處理

        /// <summary>
        /// 啟動循環載入畫面 / CAV 轉場的全域事件。
        ///
        /// 行為規格：依類型（ShowLoop/HideLoop）切換顯示/隱藏。
        /// </summary>
        /// <param name="events">CavLoadingEventType 事件。</param>
        public void OnEventTrigger(CavLoadingEvent events)
        {
            switch (events.Type)
            {
                case CavLoadingEventType.ShowLoop:
                    ShowCanvas();
                    break;
                case CavLoadingEventType.HideLoop:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>LoadBGM 完成時重試遠端底圖。</summary>
        public void OnEventTrigger(LaunchEvent events)
        {
            if (events.Type == LaunchEventType.LoadBGMFinish)
            {
                TryApplyRemoteBackground();
            }
        }

        #endregion
        #region Override Method

        /// <summary>顯示前先嘗試套用遠端底圖，顯示後依語系套用 Logo。</summary>
        public override void ShowCanvas()
        {
            // The remote background is tried on every show; the call returns at once when an
            // instance already exists.
            TryApplyRemoteBackground();
            base.ShowCanvas();
            ApplyLocalizedLogo();
        }

        #endregion

        #region Protected Method

        /// <summary>
        /// 初始化畫面上所有 UI 參考與預設值。
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            if (_rectLogo != null)
            {
                _imgLogo = _rectLogo.GetComponent<Image>();
            }

            ApplyTabletSpineScale();
        }

        /// <summary>依當前語系把 Logo image 切到對應版本（_en 用 _logoEn，其餘用 _logoDefault）。</summary>
        private void ApplyLocalizedLogo()
        {
            if (_imgLogo == null)
            {
                return;
            }

            var loc = MonoSingleton<LocalizationMGR>.Inst;
            if (loc == null)
            {
                return;
            }

            // Any suffix other than "_en" selects the default logo, and a missing sprite leaves
            // the current one in place.
            var target = loc.CurrentImageSuffix == "_en" ? _logoEn : _logoDefault;
            if (target != null)
            {
                _imgLogo.sprite = target;
            }
        }

        /// <summary>
        /// 啟動載入畫面視窗的事件監聽
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CavLoadingEvent>(this);
            EventMGR.Subscribe<LaunchEvent>(this);
        }

        /// <summary>
        /// 關閉此視窗的事件監聽
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CavLoadingEvent>(this);
            EventMGR.UnSubscribe<LaunchEvent>(this);
        }

        /// <summary>嘗試實例化遠端底圖 <c>LoadingBackground</c>，放到 Logo 的同層位置，
        /// 再以 <see cref="SetDefaultBackgroundActive"/> 與 <see cref="HideLocalBackground"/> 隱藏預設底圖；
        /// 實例化失敗時保留預設底圖。已套用過則略過。</summary>
        private void TryApplyRemoteBackground()
        {
            if (_remoteBackground != null)
            {
                return;
            }

            // A null result is treated as not yet available: nothing is stored, so a later show or
            // the LoadBGMFinish event tries again.
            var remote = AddressablesManager.InstantiateCachedSync(RemoteBackgroundKey, transform);
            if (remote == null) // 找不到：不用當 Bug
            {
                return;
            }

            _remoteBackground = remote;

            // 放在 Logo 的同層位置，Logo 保持在遠端底圖之上
            if (_rectLogo != null)
            {
                // Taking the logo's sibling index moves the logo one place later, and because
                // later siblings draw on top in Unity UI, the logo stays above the new background.
                remote.transform.SetSiblingIndex(_rectLogo.GetSiblingIndex());
            }

            // The default backdrop is hidden only after an instance exists, so a failed load keeps
            // it visible.
            SetDefaultBackgroundActive(false);
      
            HideLocalBackground();
        }

        /// <summary>把 <c>img_backGround</c> 的 RGB 保留、只把 alpha 設成 0，不關閉其 GameObject。</summary>
        private void HideLocalBackground()
        {
            if (_imgBackGround == null)
            {
                return;
            }

            // Setting alpha to 0 hides the image while its GameObject stays active; calling
            // SetDefaultBackgroundActive(true) does not undo this.
            var c = _imgBackGround.color;
            c.a = 0f;
            _imgBackGround.color = c;
        }

        /// <summary>直接 SetActive 隱藏層內原生啟動底圖（Spine_BG）；<c>img_backGround</c> 另外以 <see cref="HideLocalBackground"/> 關 alpha。</summary>
        private void SetDefaultBackgroundActive(bool active)
        {
            // Passing true also finds inactive objects, but only the first SkeletonGraphic is
            // returned, which is the same one ApplyTabletSpineScale scales.
            var spineBg = GetComponentInChildren<SkeletonGraphic>(true);
            if (spineBg != null)
            {
                spineBg.gameObject.SetActive(active);
            }
        }

        private void ApplyTabletSpineScale()
        {
            // Scaling applies only when the tablet layout path is in use, the window is not
            // flagged abnormal and StaticData reports a tablet; if any check fails, the scales are
            // left untouched.
            if (!ScreenMetrics.UseTabletLayoutPath)
            {
                return;
            }
            if (ScreenMetrics.IsAbnormalWindow)
            {
                return;
            }
            if (!StaticData.Inst.IsTablet())
            {
                return;
            }
            var spine = GetComponentInChildren<SkeletonGraphic>(true);
            if (spine == null)
            {
                return;
            }
            // The scale is screen width over the 1080 px design width: a screen 1620 px wide gives
            // 1.5, applied to x and y with z left at 1.
            var scale = Screen.width / DesignWidth;
            spine.transform.localScale = new Vector3(scale, scale, 1f);
            if (_rectLogo != null)
            {
                _rectLogo.localScale = new Vector3(scale, scale, 1f);
            }
        }
        #endregion
    }
}
