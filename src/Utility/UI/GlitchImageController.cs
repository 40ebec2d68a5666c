/*
 * Drives a glitch shader on one UI Image by giving the Image a private copy of a glitch material
 * and writing an intensity float each frame, switching between a base level and a burst level.
 * Awake adopts the Image's material only if it has the intensity property; otherwise Update stays
 * idle until Apply is called. Apply and Clear create and free the copy, and bursts come from a
 * random timer or from PlayBurst.
 */
#nullable enable
using UnityEngine;
using UnityEngine.UI;

namespace Utility.UI
{
    /// <summary>
    /// 替單一 UI Image 套用雜訊材質，並控制基礎強度與隨機爆閃，
    /// 參數由 Inspector 控制。
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class GlitchImageController : MonoBehaviour
    {
        /// <summary>
        /// Caches the shader property id so SetFloat avoids a string lookup every frame.
        /// </summary>
        private static readonly int IntensityID = Shader.PropertyToID("_GlitchIntensity");
        /// <summary>共同雜訊強度，0 = 安靜，1 = 最強。</summary>
        [Header("基礎雜訊")]
        [SerializeField, Range(0f, 1f)] private float _baseIntensity = 0.04f;
        [Header("自動隨機爆閃")]
        [SerializeField] private bool _autoBurst = true;
        [SerializeField] private Vector2 _burstIntervalRange = new Vector2(1.5f, 4f);
        [SerializeField] private float _burstDuration = 0.12f;
        [SerializeField, Range(0f, 1f)] private float _burstIntensity = 0.04f;
        [Header("Debug")]
        private Material? _runtimeMat;
        private Material? _sourceMat;
        private Image? _image;
        private float _nextBurstTime;
        private float _burstEndTime;
        /// <summary>
        /// NaN compares unequal to every float, so the first Update after Apply always writes the
        /// intensity.
        /// </summary>
        private float _lastIntensity = float.NaN;
        private bool _isInitialized;

        private void Awake()
        {
            _image = GetComponent<Image>();
            var currentMat = _image.material;
            if (currentMat != null &&
                currentMat.shader != null &&
                currentMat.HasProperty(IntensityID))
            {
                Apply(currentMat);
            }
        }

        private void Update()
        {
            if (!_isInitialized)
            {
                return;
            }

            var targetIntensity = _baseIntensity;

            // When the timer fires, a burst of _burstDuration starts and the next one is drawn at
            // once. For example, at Time.time 12.3 with 0.12 s the burst lasts until 12.42. This
            // also overwrites any longer end time set by PlayBurst.
            if (_autoBurst && Time.time >= _nextBurstTime)
            {
                _burstEndTime = Time.time + _burstDuration;
                ScheduleNextBurst();
            }

            if (Time.time < _burstEndTime)
            {
                targetIntensity = _burstIntensity;
            }

            // Writes only when the value changes. With the defaults, base and burst are both 0.04,
            // so bursts cause no write at all.
            if (targetIntensity != _lastIntensity)
            {
                _runtimeMat!.SetFloat(IntensityID, targetIntensity);
                _lastIntensity = targetIntensity;
            }
        }

        private void OnDestroy()
        {
            ReleaseRuntimeMaterial();
        }

        /// <summary>指派雜訊材質並啟用此控制器。</summary>
        public void Apply(Material glitchMaterial)
        {
            if (_image == null)
            {
                _image = GetComponent<Image>();
            }

            if (glitchMaterial == null || glitchMaterial.shader == null)
            {
                Debug.LogWarning("[GlitchImage] 指派的雜訊材質為空，改為關閉雜訊：" + name);
                Clear();
                return;
            }

            // Reapplying the same source while the Image still shows this instance only re-enables
            // the controller and keeps the current copy.
            if (_isInitialized &&
                _sourceMat == glitchMaterial &&
                _image!.material == _runtimeMat)
            {
                enabled = true;
                return;
            }

            // 關閉後重新套用時，先釋放舊 instance 再為新的 source 建立一個 instance。
            ReleaseRuntimeMaterial();

            _sourceMat = glitchMaterial;
            // A copy is made so that SetFloat changes this Image only, not the shared material
            // asset.
            _runtimeMat = new Material(glitchMaterial);
            _image!.material = _runtimeMat;
            _lastIntensity = float.NaN;
            _isInitialized = true;
            _burstEndTime = 0f;
            ScheduleNextBurst();
            enabled = true;
        }

        /// <summary>關閉雜訊（停用控制器並恢復 Image 預設材質）。</summary>
        public void Clear()
        {
            enabled = false;
            _isInitialized = false;

            if (_image == null)
            {
                _image = GetComponent<Image>();
            }

            if (_image != null)
            {
                // A null material makes the Image fall back to its default UI material.
                _image.material = null;
            }

            _sourceMat = null;
            ReleaseRuntimeMaterial();
        }

        public void PlayBurst(float duration = 0.2f)
        {
            if (!_isInitialized)
            {
                return;
            }

            _burstEndTime = Time.time + duration;
        }

        public void SetBaseIntensity(float value)
        {
            // Clamped to the range 0 to 1; Update picks up the new value on its next frame.
            _baseIntensity = Mathf.Clamp01(value);
        }

        public void SetAutoBurst(bool enable)
        {
            // Turning this off does not end a running burst. Turning it back on after the
            // scheduled time has passed starts a burst on the next frame.
            _autoBurst = enable;
        }

        private void ScheduleNextBurst()
        {
            // Uses the float overload of Random.Range, so with the default range each gap lasts
            // between 1.5 and 4 seconds.
            _nextBurstTime = Time.time + Random.Range(_burstIntervalRange.x, _burstIntervalRange.y);
        }

        private void ReleaseRuntimeMaterial()
        {
            if (_runtimeMat == null)
            {
                return;
            }

            Destroy(_runtimeMat);
            _runtimeMat = null;
        }
    }
}
