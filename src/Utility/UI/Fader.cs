/*
 * Drives a full-screen Image's visibility through its CanvasGroup alpha with a DOTween fade.
 * DoFading stores start, end and duration, enables the image and starts one tween. On completion
 * the alpha is snapped to the end value, the image is disabled if that value equals InactiveAlpha,
 * and OnFadeComplete is raised. Requests that arrive while a fade runs are ignored. Initialize
 * runs from Awake, or lazily from EnableFader and DisableFader; it caches the components and
 * applies InitialState.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Utility.UI
{
    /// <summary>
    /// 用 UnityEngine.UI 的 Image（需 RectTransform），透過 CanvasGroup/Alpha 控制淡入淡出，
    /// 或者手動調整 Coror，也可設定短暫阻擋 raycasts
    /// 配置於預製件 Fader 上
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    [RequireComponent(typeof(Image))]
    public class Fader : MonoBehaviour
    {
        /// <summary>
        /// 淡入淡出狀態 => None, 完全可見（不透明）, 不可見（透明）
        /// </summary>
        public enum FadeStates
        {
            None, Active, Inactive
        }

        #region .Inspector Variables

        /// <summary>
        /// Together with InactiveAlpha, this is the alpha that InitialState applies in Initialize.
        /// </summary>
        public float ActiveAlpha = 1f;

        public FadeStates InitialState = FadeStates.Inactive;
        [Header("Opacity")]
        public float InactiveAlpha;

        public Ease FadeEase;

        /// <summary>
        /// When set, the CanvasGroup blocks raycasts while the fader is enabled and stops once it
        /// is disabled; when clear, blocksRaycasts is left as configured.
        /// </summary>
        [Header("Interaction")]
        public bool ShouldBlockRaycasts;

        #endregion

        #region .Public Variables

        /// <summary>
        /// 淡入淡出效果完成時要調用的傳入事件
        /// </summary>
        public event Action OnFadeComplete;

        #endregion

        #region .Protected Variables

        protected CanvasGroup canvasGroup;

        protected Image image;

        /// <summary>
        /// Stored by DoFading; ResetFader reuses initialAlpha, which is 0 until the first DoFading
        /// call.
        /// </summary>
        protected float initialAlpha;
        protected float targetAlpha;

        protected float duration;

        #endregion

        #region .Private Variables

        private bool isInitialized;
        /// <summary>
        /// Set by DoFading and cleared by StopFading or DisableFader; while true, DoFading returns
        /// at once.
        /// </summary>
        private bool isFading;

        #endregion

        #region .Unity Methods

        private void Awake()
        {
            Initialize();
        }

        #endregion

        #region .Public Methods

        /// <summary>
        /// 設定淡入淡出效果
        /// </summary>
        /// <param name="initAlpha">開始數值</param>
        /// <param name="endAlpha">結束數值</param>
        /// <param name="duration">Animation 時間</param>
        public virtual void DoFading(float initAlpha, float endAlpha, float duration)
        {
            // A request made while a fade is running is dropped, not queued. isFading is cleared
            // when the fade completes.
            if (isFading) return;

            isFading = true;

            EnableFader();

            this.initialAlpha = initAlpha;
            targetAlpha = endAlpha;
            this.duration = duration;

            Fade();
        }


        /// <summary>
        /// 重置透明度並啟動效果
        /// </summary>
        public virtual void ResetFader()
        {
            // Restores the alpha and re-enables the image but starts no tween.
            canvasGroup.alpha = initialAlpha;
            EnableFader();
        }

        #endregion

        #region .Protected Methods

        /// <summary>
        /// 取得組件設定初始狀態
        /// </summary>
        protected virtual void Initialize()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            image = GetComponent<Image>();

            // FadeStates.None leaves the CanvasGroup alpha and the image's enabled state as they
            // are.
            if (InitialState == FadeStates.Inactive)
            {
                canvasGroup.alpha = InactiveAlpha;
                image.enabled = false;
            }
            else if (InitialState == FadeStates.Active)
            {
                canvasGroup.alpha = ActiveAlpha;
                image.enabled = true;
            }

            isInitialized = true;
        }


        /// <summary>
        /// 根據開始與結束的透明度做的Animation，透過DOTween以CanvasGroup控制alpha
        /// targetAlpha => 結束數值
        /// 結束時呼叫StopFading()並通知OnFadeComplete
        /// </summary>
        protected virtual void Fade()
        {
            if (canvasGroup == null) return;
            canvasGroup.alpha = initialAlpha;
            // SetLink(gameObject) ties the tween to the GameObject, so destroying it kills the
            // tween and onComplete does not run.
            canvasGroup
                .DOFade(targetAlpha, duration) //設定結束數值以及快慢
                .SetEase(FadeEase)//0~1 改 動畫曲線 
                .SetLink(gameObject) //設定 Fader gameObject跟隨 tween結束時一同結束
                .onComplete = () => //執行結束時動作
                                                   {
                                                       StopFading();
                                                       OnFadeComplete?.Invoke();
                                                   };
        }


        /// <summary>
        /// 結束動畫 => 停止 Animation
        /// 不可見時關閉效果 : isFading=false<br></br>
        /// 可見時 : 保持效果, isFading=false
        /// </summary>
        protected virtual void StopFading()
        {
            canvasGroup.alpha = targetAlpha;
            isFading = false;

            // This is an exact float comparison. With InactiveAlpha 0, an end alpha of 0 disables
            // the image, while 0.01 leaves it enabled though nearly invisible.
            if (canvasGroup.alpha == InactiveAlpha)
            {
                DisableFader();
            }
        }


        /// <summary>
        /// 關閉效果
        /// </summary>
        protected virtual void DisableFader()
        {
            // Lazy initialization lets calls made before Awake find the components, but it also
            // reapplies InitialState to the alpha.
            if (!isInitialized)
            {
                Initialize();
            }

            image.enabled = false;

            if (this.ShouldBlockRaycasts)
            {
                canvasGroup.blocksRaycasts = false;
            }

            isFading = false;
        }


        /// <summary>
        /// 啟動效果
        /// </summary>
        protected virtual void EnableFader()
        {
            if (!isInitialized)
            {
                Initialize();
            }

            image.enabled = true;

            if (this.ShouldBlockRaycasts)
            {
                canvasGroup.blocksRaycasts = true;
            }
        }

        #endregion
    }

}
