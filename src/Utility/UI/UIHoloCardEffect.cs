/*
 * Drives a holographic card shader from pointer input. The component puts one shared copy of a
 * material on the card's Graphic and, optionally, on its child Graphics. Each LateUpdate it damps
 * a 0–1 pointer position and a glare fade, then writes pointer, tilt, glare, card bounds, aspect
 * and perspective into that copy. The pointer handlers only set hover and press flags, and
 * LateUpdate decides from them whether to follow the live pointer, an idle sway or the centre.
 * Rebuild records each target's previous material, so OnDestroy and the next Rebuild can put it
 * back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility.UI
{
    /// <summary>
    /// 全像卡箔膜特效：指標互動的 3D 傾斜、跟著移動位置反射的彩虹全像、眩光。
    /// 掛在任一 Canvas 下的 UI 物件上即可，
    /// 會把自己（與可選的所有子 Graphic）的材質換成同一份箔膜材質實例。
    /// 想幾張卡各有各的動態，就掛幾個實例。
    /// </summary>
    public class UIHoloCardEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
                                    IPointerDownHandler, IPointerUpHandler
    {
        private static readonly int PointerID = Shader.PropertyToID("_Pointer");
        private static readonly int TiltID = Shader.PropertyToID("_Tilt");
        private static readonly int CardCenterID = Shader.PropertyToID("_CardCenter");
        private static readonly int PerspDistID = Shader.PropertyToID("_PerspDist");
        private static readonly int AspectID = Shader.PropertyToID("_Aspect");
        private static readonly int GlareIntensityID = Shader.PropertyToID("_GlareIntensity");

        [Header("材質")]
        [Tooltip("TALDEVAN/UI/HoloCard 材質。留空就沿用本物件 Graphic 上的材質")]
        [SerializeField] private Material _sourceMaterial;
        [Tooltip("把材質套到底下所有子 Graphic，整張卡一起傾斜、箔膜連續橫跨子物件")]
        [SerializeField] private bool _applyToChildren = true;
        [Tooltip("不要套用的子 Graphic（例如要保持清晰的文字、或本來就有自己特效的元件）")]
        [SerializeField] private Graphic[] _excluded;

        [Header("傾斜")]
        [Tooltip("上下傾斜的最大角度。對應 CSS 的 rotate-x（原文是 dy/2，約 25 度）")]
        [SerializeField] private float _maxTiltX = 18f;
        [Tooltip("左右傾斜的最大角度。對應 CSS 的 rotate-y（原文是 -dx/3.5，約 14 度）")]
        [SerializeField] private float _maxTiltY = 14f;
        [Tooltip("透視深度。等同 CSS 的 perspective，數值越小透視變形越強")]
        [SerializeField] private float _perspective = 1200f;

        [Header("跟隨 / 回正")]
        [Tooltip("跟隨指標的平滑時間（秒）。對應 CSS 的 transition 120~180ms")]
        [SerializeField] private float _followTime = 0.05f;
        [Tooltip("放開後回正的平滑時間（秒）。對應 CSS 的 transition 600ms")]
        [SerializeField] private float _returnTime = 0.22f;

        [Header("外觀")]
        [Tooltip("眩光強度上限。實際強度 = 這個值 x 互動淡入淡出（對應 CSS 的 --glare-opacity）")]
        [Range(0f, 2f)]
        [SerializeField] private float _glareIntensity = 1f;

        [Header("展示模式")]
        [Tooltip("沒有指標互動時自己緩慢擺動。方便直接拉 prefab 進場景就看得到效果")]
        [SerializeField] private bool _autoDemo = true;
        [SerializeField] private float _demoSpeed = 0.9f;
        [Range(0f, 0.5f)]
        [SerializeField] private float _demoRange = 0.42f;

        private RectTransform _rect;
        /// <summary>
        /// Refreshed in OnEnable and whenever the parent changes; while it is null, LateUpdate does
        /// nothing.
        /// </summary>
        private Canvas _canvas;
        /// <summary>
        /// Parallel to _originalMaterials: entry i of one list pairs with entry i of the other, and
        /// the two are filled together at the end of Rebuild.
        /// </summary>
        private readonly List<Graphic> _targets = new List<Graphic>();
        private readonly List<Material> _originalMaterials = new List<Material>();
        private Material _instanceMat;

        // 指標在卡片本地的 0~1 座標
        private Vector2 _pointer = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Velocity state owned by SmoothDamp. An instant SetPointer zeroes it so that no leftover
        /// momentum carries the card past the new point.
        /// </summary>
        private Vector2 _pointerVelocity;

        /// <summary>
        /// Fade from 0 to 1, damped like the pointer, and multiplied by _glareIntensity before it
        /// reaches the shader.
        /// </summary>
        private float _glare;
        private float _glareVelocity;
        private bool _hovering;
        private bool _pressing;

        // 卡片在 Canvas 根空間的邊界快取，沒變就不重送給 shader
        private bool _boundsCacheValid;
        private Vector4 _lastCardCenter;
        private float _lastAspect;
        private float _lastPerspDist;

        public bool IsInteracting => _hovering || _pressing;

        private void Awake()
        {
            _rect = (RectTransform)transform;
            Rebuild();
        }

        private void OnEnable()
        {
            _canvas = GetComponentInParent<Canvas>();
        }

        private void OnTransformParentChanged()
        {
            _canvas = GetComponentInParent<Canvas>();
        }

        private void OnDisable()
        {
            // Clearing both flags means a re-enabled card does not start out hovering or pressed
            // from an earlier state.
            _hovering = false;
            _pressing = false;
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                if (_targets[i] == null)
                    continue;
                // Destroyed targets are skipped, and each live target gets back the material it
                // had before Rebuild swapped it out.
                _targets[i].material = i < _originalMaterials.Count ? _originalMaterials[i] : null;
            }

            if (_instanceMat != null)
                Destroy(_instanceMat);
        }

        private void LateUpdate()
        {
            if (_instanceMat == null || _canvas == null)
                return;

            // Bounds go out before the pointer values, so the shader sees the card's current
            // position and size in the same frame.
            PushCardBounds();

            bool active;
            Vector2 target;
            if (IsInteracting)
            {
                active = true;
                target = ReadPointerUV();
            }
            else
                target = GetIdleTarget(out active);
            // With the defaults, following takes 0.05 s and returning to centre takes 0.22 s, and
            // the same time applies to both the pointer and the glare.
            float smooth = active ? _followTime : _returnTime;

            // Unscaled delta time keeps the card responding while Time.timeScale is 0.
            _pointer = Vector2.SmoothDamp(_pointer, target, ref _pointerVelocity, smooth,
                                          Mathf.Infinity, Time.unscaledDeltaTime);
            // Glare fades toward 1 while active and toward 0 otherwise, so it vanishes as the card
            // settles back to the centre.
            _glare = Mathf.SmoothDamp(_glare, active ? 1f : 0f,
                                      ref _glareVelocity, smooth, Mathf.Infinity,
                                      Time.unscaledDeltaTime);

            PushShaderParams();
        }

        /// <summary>
        /// 重建材質實例與目標清單。Inspector 改了 _sourceMaterial 或 _applyToChildren 後呼叫。
        /// </summary>
        public void Rebuild()
        {
            // 先把舊的材質放回去
            for (int i = 0; i < _targets.Count; i++)
            {
                if (_targets[i] == null)
                    continue;
                _targets[i].material = i < _originalMaterials.Count ? _originalMaterials[i] : null;
            }

            _targets.Clear();
            _originalMaterials.Clear();

            var self = GetComponent<Graphic>();
            // _sourceMaterial wins when set; otherwise this object's own Graphic material is used.
            Material source = _sourceMaterial != null ? _sourceMaterial
                                                     : (self != null ? self.material : null);

            if (source == null)
            {
                Debug.LogWarning("[UIHoloCard] " + name +
                                 " 找不到來源材質：請指定 _sourceMaterial，或在本物件的 Graphic 上掛 TALDEVAN/UI/HoloCard 材質", this);
                return;
            }

            // The previous copy is destroyed before a new one is made, so repeated Rebuild calls
            // do not pile up material instances.
            if (_instanceMat != null)
                Destroy(_instanceMat);
            _instanceMat = Instantiate(source);
            // The new copy starts with the source's values, so the next PushCardBounds must send
            // every bound again.
            _boundsCacheValid = false;

            if (_applyToChildren)
                GetComponentsInChildren(true, _targets);
            else if (self != null)
                _targets.Add(self);

            // The loop walks backwards so that RemoveAt does not shift an unchecked entry into the
            // index just visited.
            for (int i = _targets.Count - 1; i >= 0; i--)
            {
                var t = _targets[i];
                if (t == null || IsExcluded(t))
                    _targets.RemoveAt(i);
            }

            for (int i = 0; i < _targets.Count; i++)
            {
                // Each original is stored before the swap, keeping both lists index-aligned for
                // the restore loops.
                _originalMaterials.Add(_targets[i].material);
                _targets[i].material = _instanceMat;
            }
        }

        /// <summary>
        /// 從外部灌入指標位置。
        /// instant = true 直接貼過去、略過平滑，適合把卡片拖到指標下面的情境。
        /// </summary>
        public void SetPointer(Vector2 cardUV, bool instant = false)
        {
            if (instant)
            {
                _pointer = cardUV;
                _pointerVelocity = Vector2.zero;
                return;
            }

            // A non-instant call only halves the gap (pointer 0.2 toward 0.8 gives 0.5).
            // LateUpdate then keeps damping toward its own target.
            _pointer = Vector2.Lerp(_pointer, cardUV, 0.5f);
        }

        /// <summary>
        /// The handlers only set flags; LateUpdate reads the actual position from Input.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) { _hovering = true; }
        public void OnPointerExit(PointerEventData eventData) { _hovering = false; }
        public void OnPointerDown(PointerEventData eventData) { _pressing = true; }
        public void OnPointerUp(PointerEventData eventData) { _pressing = false; }

        private bool IsExcluded(Graphic graphic)
        {
            // Comparison is by reference, and a null array excludes nothing.
            if (_excluded == null)
                return false;
            for (int i = 0; i < _excluded.Length; i++)
            {
                if (_excluded[i] == graphic)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 把卡片的邊界推給 shader。邊界會隨本物件的動畫（縮放/淡入）與 Canvas 縮放連動，
        /// 不能只在初始化時算一次；數值沒變時不重送。
        /// </summary>
        private void PushCardBounds()
        {
            var canvasTransform = _canvas.transform;
            Rect r = _rect.rect;

            // The centre and the top-right corner are both converted into the canvas root's space,
            // so scale on this object or its parents is counted. For example, a 200×100 rect under
            // a 1.5 scale gives w 300, h 150 and aspect 2.
            Vector3 center = canvasTransform.InverseTransformPoint(
                _rect.TransformPoint(new Vector3(r.center.x, r.center.y, 0f)));
            Vector3 corner = canvasTransform.InverseTransformPoint(
                _rect.TransformPoint(new Vector3(r.center.x + r.width * 0.5f,
                                                 r.center.y + r.height * 0.5f, 0f)));

            // The floor keeps w/h finite when the rect collapses to zero size.
            float w = Mathf.Max(0.0001f, Mathf.Abs(corner.x - center.x) * 2f);
            float h = Mathf.Max(0.0001f, Mathf.Abs(corner.y - center.y) * 2f);
            var card = new Vector4(center.x, center.y, w, h);
            float aspect = w / h;

            // Forcing happens on the first push and after Rebuild resets the cache.
            bool force = !_boundsCacheValid;
            if (force || card != _lastCardCenter)
            {
                _instanceMat.SetVector(CardCenterID, card);
                _lastCardCenter = card;
            }
            SetFloatIfChanged(AspectID, aspect, ref _lastAspect, force);
            // Perspective is not a bound, but it goes through the same cache so that Inspector
            // edits reach the shader at runtime.
            SetFloatIfChanged(PerspDistID, _perspective, ref _lastPerspDist, force);
            _boundsCacheValid = true;
        }

        private void SetFloatIfChanged(int id, float value, ref float last, bool force)
        {
            // Comparison is exact, so any change, however small, is resent.
            if (!force && value == last)
                return;
            _instanceMat.SetFloat(id, value);
            last = value;
        }

        /// <summary>指標在卡片本地的 0~1 座標，超出卡片範圍會 clamp</summary>
        private Vector2 ReadPointerUV()
        {
            // In Screen Space Overlay, RectTransformUtility expects a null camera; other modes use
            // the canvas camera.
            var cam = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            Vector2 screen = GetScreenPosition();

            // On failure the target equals the current pointer, so the card holds still.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, screen, cam, out Vector2 local))
                return _pointer;

            Rect r = _rect.rect;
            // For example, with xMin -100, width 200 and local.x 50, the result is (50+100)/200 =
            // 0.75.
            return new Vector2(
                Mathf.Clamp01((local.x - r.xMin) / Mathf.Max(0.0001f, r.width)),
                Mathf.Clamp01((local.y - r.yMin) / Mathf.Max(0.0001f, r.height)));
        }

        private static Vector2 GetScreenPosition()
        {
            // The first touch takes precedence over the mouse.
            if (Input.touchCount > 0)
                return Input.GetTouch(0).position;
            return Input.mousePosition;
        }

        private Vector2 GetIdleTarget(out bool active)
        {
            if (!_autoDemo)
            {
                active = false;
                return new Vector2(0.5f, 0.5f);
            }

            active = true;
            // The two sine waves use different rates (1 and 0.7), which gives a wandering path.
            // With a range of 0.42, each axis stays within 0.08 to 0.92.
            float t = Time.unscaledTime * _demoSpeed;
            return new Vector2(
                0.5f + Mathf.Sin(t) * _demoRange,
                0.5f + Mathf.Sin(t * 0.7f) * _demoRange);
        }

        private void PushShaderParams()
        {
            _instanceMat.SetVector(PointerID, new Vector4(_pointer.x, _pointer.y, 0f, 0f));

            // dy/2 -> rotate-x：指標往上 => 頂部往後倒
            // -dx/3.5 -> rotate-y：指標往右 => 向左轉
            float tiltX = (_pointer.y - 0.5f) * 2f * _maxTiltX;
            // At the centre both tilts are 0. A pointer at (1,1) gives tiltX = 18 and tiltY = -14
            // with the defaults.
            float tiltY = -(_pointer.x - 0.5f) * 2f * _maxTiltY;
            _instanceMat.SetVector(TiltID, new Vector4(tiltX, tiltY, 0f, 0f));

            _instanceMat.SetFloat(GlareIntensityID, _glare * _glareIntensity);
        }
    }
}
