/*
 * Animates a shader progress value on a per-instance copy of a Graphic's material to open (0 to 1)
 * or close (1 to 0) a transition panel with DOTween on unscaled time. PlayClose ends with the
 * panel covering the screen and, after a short hold, records it in the static Covering property. A
 * later Play on that panel (which RevealCovering calls), ReleaseCovering or OnDestroy clears it.
 * Each entry point kills the panel's previous tween first, and DOTween's kill drops that tween's
 * completion callback. The optional _Center and _Aspect properties are set from the panel's rect
 * when the material has them.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Utility.UI
{
    /// <summary>
    /// 掛在轉場面板上，用一支材質驅動揭幕/關閉。
    /// 入場跑進度 0→1（揭幕），關閉跑 1→0。
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    public class UITransitionEffect : MonoBehaviour
    {
        /// <summary>
        /// 關閉完成後持有遮罩的效果；揭幕完成或放開遮罩後被清空。
        /// </summary>
        public static UITransitionEffect Covering { get; private set; }

        /// <summary>
        /// 把目前持有遮罩的面板揭開（正常揭幕，不是關閉）。
        /// 沒人拿著遮罩時不做事，回傳 false，呼叫端自行處理。
        /// </summary>
        public static bool RevealCovering(Action onComplete = null)
        {
            // Returns false when no panel holds the cover, leaving the caller to reveal some other
            // way.
            if (Covering == null)
                return false;
            Covering.Play(onComplete);
            return true;
        }
        [Header("材質")]
        [SerializeField]
        string _progressProperty = "_Progress";

        [Header("節奏")]
        [SerializeField]
        float _duration = 0.7f;

        [SerializeField]
        Ease _ease = Ease.OutCubic;

        [SerializeField]
        float _closeDuration = 0.45f;

        [SerializeField]
        Ease _closeEase = Ease.InCubic;

        [SerializeField]
        float _closeHold = 0.2f;

        [Header("行為")]
        [SerializeField]
        bool _hideOnComplete = true;

        [SerializeField]
        bool _invert;

        int _progressID;
        Graphic _graphic;
        RectTransform _rect;
        Material _instanceMat;
        Tween _tween;
        float _openProgress;

        static readonly int CenterID = Shader.PropertyToID("_Center");
        static readonly int AspectID = Shader.PropertyToID("_Aspect");

        void Awake()
        {
            _graphic       = GetComponent<Graphic>();
            _rect          = transform as RectTransform;
            // An empty property name falls back to "_Progress".
            _progressID    = Shader.PropertyToID(string.IsNullOrEmpty(_progressProperty) ? "_Progress" : _progressProperty);
            _graphic.raycastTarget = false;
            // The graphic gets its own material copy so progress changes don't reach other
            // graphics that share the source; the copy is destroyed in OnDestroy or replaced in
            // Configure.
            _instanceMat   = Instantiate(_graphic.material);
            _graphic.material = _instanceMat;
            _graphic.enabled  = false;   // 沒在轉場就不該蓋在場景上
        }

        void OnDestroy()
        {
            if (Covering == this)
                Covering = null;
            // The tween is killed before the material copy is destroyed, because its setter writes
            // to that copy.
            _tween?.Kill();
            if (_instanceMat != null)
                Destroy(_instanceMat);
        }

        /// <summary>
        /// 換掉面板目前的材質，並設定進度欄位與是否反向。
        /// </summary>
        public void Configure(Material source, string progressProperty, bool invert)
        {
            if (source == null)
                return;
            if (_graphic == null)
                _graphic = GetComponent<Graphic>();
            // The running tween is killed before its material is destroyed. Progress is then reset
            // to 0 and written through ToMaterial, so the new material starts in the covered
            // state.
            _tween?.Kill();
            if (_instanceMat != null)
                Destroy(_instanceMat);
            _instanceMat    = Instantiate(source);
            _graphic.material = _instanceMat;
            _progressProperty = progressProperty;
            _progressID       = Shader.PropertyToID(string.IsNullOrEmpty(progressProperty) ? "_Progress" : progressProperty);
            _invert           = invert;
            _openProgress     = 0f;
            _instanceMat.SetFloat(_progressID, ToMaterial(0f));
        }

        /// <summary>
        /// 入場：進度 0→1，揭開畫面。
        /// </summary>
        public void Play(Action onComplete = null)
        {
            // Without a material copy this returns without calling onComplete, unlike PlayClose.
            if (_instanceMat == null) return;
            _tween?.Kill();
            ApplyAspect();
            _graphic.enabled = true;
            // Resetting to 0 makes the tween always run from 0 to 1, even if a close or
            // SetProgress left progress elsewhere.
            SetProgress(0f);
            _tween = DOTween.To(() => _openProgress, v =>
                   {
                       _openProgress = v;
                       _instanceMat.SetFloat(_progressID, ToMaterial(v));
                   }, 1f, _duration)
              .SetEase(_ease)
              .SetUpdate(true)
              .OnComplete(() =>
               {
                   if (_hideOnComplete)
                       _graphic.enabled = false;
                   // Covering is cleared only if this panel still holds it, so revealing one panel
                   // does not release another panel's cover.
                   if (Covering == this)
                       Covering = null;
                   onComplete?.Invoke();
               });
        }

        /// <summary>
        /// 關閉：進度 1→0，畫面從當前狀態被「關上」。
        /// 不會自己揭開——揭幕由新場景進場時負責。
        ///
        /// 關上後停留 _closeHold 秒，之後才登記成 Covering。
        /// </summary>
        public void PlayClose(Action onComplete = null)
        {
            // With no material the callback still runs at once, so a caller waiting on it
            // continues.
            if (_instanceMat == null)
            {
                onComplete?.Invoke();
                return;
            }
            _tween?.Kill();
            ApplyAspect();
            _graphic.enabled = true;
            SetProgress(1f);
            // A close duration of 0 or less falls back to _duration.
            var closeTween = DOTween.To(() => _openProgress, v =>
                   {
                       _openProgress = v;
                       _instanceMat.SetFloat(_progressID, ToMaterial(v));
                   }, 0f, _closeDuration > 0f ? _closeDuration : _duration)
              .SetEase(_closeEase);
            // With the defaults, the close takes 0.45 s and the hold 0.2 s, so Covering is set
            // about 0.65 s after the call; a negative hold counts as 0.
            _tween = DOTween.Sequence()
              .Append(closeTween)
              .AppendInterval(Mathf.Max(_closeHold, 0f))
              .SetUpdate(true)
              .OnComplete(() =>
               {
                   // Covering is set only here, after the hold; if the sequence is killed before
                   // this point, the panel is never recorded.
                   Covering = this;
                   onComplete?.Invoke();
               });
        }

        /// <summary>
        /// 確認對方真的顯示後才放開遮罩。
        /// </summary>
        public void ReleaseCovering()
        {
            if (Covering == this)
                Covering = null;
            HideMask();
        }

        /// <summary>
        /// Hides the panel without touching Covering; ReleaseCovering is the variant that also
        /// gives up the cover.
        /// </summary>
        public void HideMask()
        {
            _tween?.Kill();
            if (_graphic != null)
                _graphic.enabled = false;
        }

        /// <summary>
        /// 從指定位置開始揭幕（材質有 _Center 時才設定圓心）。
        /// </summary>
        public void PlayFrom(RectTransform from, Action onComplete = null)
        {
            if (_instanceMat != null && _instanceMat.HasProperty(CenterID))
            {
                var uv = ToLocalUV(from);
                _instanceMat.SetVector(CenterID, new Vector4(uv.x, uv.y, 0f, 0f));
            }
            Play(onComplete);
        }

        /// <summary>
        /// 直接設進度（0~1）。
        /// 只改材質進度、不碰 _tween——呼叫端自己保證沒有動畫在搶。
        /// </summary>
        public void SetProgress(float progress)
        {
            if (_instanceMat == null)
                return;
            // Values outside 0–1 are clamped; for example, 1.3 becomes 1.
            _openProgress = Mathf.Clamp01(progress);
            _instanceMat.SetFloat(_progressID, ToMaterial(_openProgress));
        }

        /// <summary>
        /// 進度 → 材質值。invert 時回傳 1 - progress。
        /// </summary>
        float ToMaterial(float progress)
        {
            // Example: with _invert set, progress 0.25 writes 0.75 to the material.
            return _invert ? 1f - progress : progress;
        }

        /// <summary>
        /// 回到「遮蓋完成」狀態（進度 0、停住）。
        /// </summary>
        public void ResetToCovered()
        {
            // Killing the tween stops any pending Play or PlayClose completion, so Covering and
            // the callbacks are left as they were.
            _tween?.Kill();
            if (_graphic != null)
                _graphic.enabled = true;
            SetProgress(0f);
        }

        /// <summary>
        /// 把目標位置換算成這面板區域內的局部 UV（0~1）。
        /// </summary>
        Vector2 ToLocalUV(RectTransform from)
        {
            if (from == null || _rect == null)
                return new Vector2(0.5f, 0.5f);
            // Example: for a rect with xMin −400 and width 800, a point at local x 200 gives u =
            // (200 + 400) / 800 = 0.75. A null target or an empty rect gives the centre (0.5,
            // 0.5).
            var local = (Vector2)_rect.InverseTransformPoint(from.position);
            var rect  = _rect.rect;
            if (rect.width <= 0f || rect.height <= 0f)
                return new Vector2(0.5f, 0.5f);
            return new Vector2(
                Mathf.Clamp01((local.x - rect.xMin) / rect.width),
                Mathf.Clamp01((local.y - rect.yMin) / rect.height));
        }

        void ApplyAspect()
        {
            if (_rect == null || !_instanceMat.HasProperty(AspectID))
                return;
            var rect = _rect.rect;
            if (rect.height <= 0f) return;
            // Example: a 1920 by 1080 rect writes width over height, about 1.78.
            _instanceMat.SetFloat(AspectID, rect.width / rect.height);
        }
    }

}
