/*
 * Feeds a glass-style UI shader with values computed per object. It sends the Graphic's rect size
 * in canvas units, the canvas scale factor, and a light direction that shifts against device
 * acceleration. Awake swaps in a copy of the material, and OnDestroy restores the original and
 * destroys the copy. LateUpdate sends each value only when it differs from the cached one, and
 * sends all of them on the first frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility.UI
{
    /// <summary>
    /// iOS 26 Liquid Glass 風格的 UI 特效。掛在已經有玻璃材質的
    /// Graphic 物件上，把尺寸、像素比例與光向補成 shader 需要的參數。
    /// 每個實例會複製一份自己的材質。
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    public class UILiquidGlassIOSEffect : MonoBehaviour
    {
        private static readonly int RectSizeID = Shader.PropertyToID("_RectSize");
        private static readonly int PixelScaleID = Shader.PropertyToID("_PixelScale");
        private static readonly int LightDirID = Shader.PropertyToID("_LightDir");

        [Header("光源")]
        [Tooltip("靜止時的光源方向（螢幕空間）。預設左上，與 iOS 一致")]
        [SerializeField] private Vector2 _restLightDir = new Vector2(-0.55f, 0.83f);
        [Tooltip("讓高光跟著裝置傾斜跑。iOS 的玻璃就是靠這個看起來有厚度")]
        [SerializeField] private bool _followDeviceTilt = true;
        [Tooltip("傾斜對光向的影響量")]
        [Range(0f, 1f)]
        [SerializeField] private float _tiltInfluence = 0.55f;
        [Tooltip("光向的平滑時間（秒）。太小會抖，太大會拖")]
        [SerializeField] private float _tiltSmoothTime = 0.12f;

        private Graphic _graphic;
        private RectTransform _rect;
        private Material _instanceMat;
        /// <summary>
        /// Kept so that OnDestroy can hand the Graphic back its own material.
        /// </summary>
        private Material _originalMat;

        /// <summary>
        /// The smoothed direction is not always unit length, so it is normalized before it is sent.
        /// </summary>
        private Vector2 _lightDir;
        private Vector2 _lightVelocity;

        // 快取每個 shader 參數的最後一次值。Rect 與像素比例都是浮點變動，
        // 逐幀照送只會燒材質屬性表。光向刻意用變化偵測、不用死區：
        // 死區會濾掉慢拖期間逐幀變小的增量，結果就是「卡住再一步」，而不是平順移動
        private bool _cacheValid;
        private Vector4 _lastRectSize;
        private float _lastPixelScale;
        private Vector4 _lastLightDir;

        private void Awake()
        {
            _graphic = GetComponent<Graphic>();
            _rect = (RectTransform)transform;
            _originalMat = _graphic.material;
            _instanceMat = Instantiate(_originalMat);
            _graphic.material = _instanceMat;
            // Starting at the rest direction avoids a sweep in from zero on the first frame.
            _lightDir = _restLightDir.normalized;
        }

        private void OnDestroy()
        {
            if (_graphic != null)
                _graphic.material = _originalMat;
            if (_instanceMat != null)
                Destroy(_instanceMat);
        }

        private void LateUpdate()
        {
            if (_instanceMat == null)
                return;

            var canvas = _graphic.canvas;
            // There is nothing to size against until the Graphic sits under a Canvas.
            if (canvas == null)
                return;

            // RectSize 用 Canvas 單位，PixelScale 為 Canvas 單位換算成像素的比例
            bool force = !_cacheValid;

            Rect r = _rect.rect;
            SetVectorIfChanged(RectSizeID, new Vector4(r.width, r.height, 0f, 0f), ref _lastRectSize, force);

            // The floor keeps the sent scale above zero even if scaleFactor is 0.
            float pixelScale = Mathf.Max(0.0001f, canvas.scaleFactor);
            if (force || pixelScale != _lastPixelScale)
            {
                _instanceMat.SetFloat(PixelScaleID, pixelScale);
                _lastPixelScale = pixelScale;
            }

            _lightDir = Vector2.SmoothDamp(_lightDir, GetTargetLightDir(), ref _lightVelocity,
                                           _tiltSmoothTime, Mathf.Infinity, Time.unscaledDeltaTime);
            // SmoothDamp can pass close to zero when the target swings across. Normalizing that
            // would be unstable, so the rest direction is used instead.
            Vector2 light = _lightDir.sqrMagnitude < 0.000001f ? _restLightDir.normalized : _lightDir.normalized;
            SetVectorIfChanged(LightDirID, new Vector4(light.x, light.y, 0f, 0f), ref _lastLightDir, force);

            _cacheValid = true;
        }

        private void SetVectorIfChanged(int id, Vector4 value, ref Vector4 last, bool force)
        {
            if (!force && value == last)
                return;
            _instanceMat.SetVector(id, value);
            last = value;
        }

        private Vector2 GetTargetLightDir()
        {
            Vector2 rest = _restLightDir.normalized;
            if (!_followDeviceTilt)
                return rest;

            // Example: rest normalizes to about (-0.552, 0.834). A tilt of (0.5, 0) at influence
            // 0.55 subtracts 0.275 from x, giving (-0.827, 0.834), which normalizes to about
            // (-0.704, 0.710).
            Vector3 acceleration = Input.acceleration;
            var tilt = new Vector2(acceleration.x, acceleration.y);
            // A tilt shorter than 0.01 (squared length under 0.0001) counts as none and yields the
            // rest direction.
            if (tilt.sqrMagnitude < 0.0001f)
                return rest;

            // 光從左上打來；裝置往右傾時高光應往左挪，反之亦然
            return (rest - tilt * _tiltInfluence).normalized;
        }
    }
}
