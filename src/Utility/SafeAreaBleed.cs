/*
 * Stretches a RectTransform so its chosen sides reach the root canvas edges, plus optional
 * padding, and never shrinks it. OnEnable captures the original pivot, anchors and offsets once,
 * subscribes Apply to ScreenMetrics.OnChanged, and applies. LateUpdate reruns Apply only when the
 * canvas or parent size has moved by more than the tolerance. Each Apply first restores the
 * captured layout and measures the rect in root-canvas space. It then widens the bounds,
 * optionally covers the canvas with the opaque part of the art and keeps the aspect ratio, and
 * re-anchors the rect at its center. The origin is captured only once, so later layout edits made
 * elsewhere are overwritten by the next Apply, including one from Reapply.
 */
using UnityEngine;

namespace Utility
{
    // 將全畫面背景層外擴到畫布邊緣，用來遮掉 safe area 外露出的黑邊。
    // 掛在「填滿畫布的底層背景」上，而不是掛在會做 safe area 縮減的容器上。
    // 只外擴原本收在 safe area 內的那些側邊，原本就碰到畫布邊緣的那側不變。
    public class SafeAreaBleed : MonoBehaviour
    {
        // 讓 Canvas 座標浮點誤差不會觸發重算。
        private const float ChangeTolerance = 0.01f;

        /// <summary>
        /// A side set to false keeps its original edge from the captured layout.
        /// </summary>
        [Tooltip("各邊是否外擴到畫布邊緣")]
        public bool bleedLeft = true;
        public bool bleedBottom = true;
        public bool bleedRight = true;
        public bool bleedTop = true;

        [Tooltip("額外外擴量（畫布單位），避免邊緣接縫；x = 水平、y = 垂直")]
        public Vector2 extraPadding = Vector2.zero;

        [Tooltip("外擴後維持原始長寬比（等比放大到蓋滿，另一軸超出畫布）；給插畫類底圖用，避免單軸拉伸變形")]
        public bool keepAspect;

        [Tooltip("素材左右各自透明的比例（透明 px ÷ 素材寬）；>0 時左右外擴改以不透明區蓋滿畫布（含 extraPadding）。只擴不縮，手機上原本就蓋滿的不變")]
        public float transparentRatioX;

        /// <summary>
        /// _canvasRect is resolved lazily in Apply to the root canvas, and LateUpdate does nothing
        /// until that has happened.
        /// </summary>
        private RectTransform _rect;
        private RectTransform _canvasRect;

        /// <summary>
        /// The origin is captured once per component lifetime and OnDisable does not clear it, so
        /// re-enabling restores the same starting layout.
        /// </summary>
        private bool _originCached;
        private Vector2 _originAnchorMin;
        private Vector2 _originAnchorMax;
        private Vector2 _originOffsetMin;
        private Vector2 _originOffsetMax;
        private Vector2 _originPivot;

        // 上次外擴計算時看到的畫布與父層尺寸；LateUpdate 比對有沒有變，沒變就略過重算。
        private bool _hasLastMetrics;
        private Vector2 _lastCanvasSize;
        private Vector2 _lastParentSize;

        private void OnEnable()
        {
            CacheOrigin();
            ScreenMetrics.OnChanged += Apply;
            Apply();
        }

        // 偵測畫布／父層尺寸有沒有 ChangeTolerance 以上的變化，沒變就跳過重算。
        private void LateUpdate()
        {
            if (!_originCached || _canvasRect == null)
                return;

            if (HasMetricsChanged())
                Apply();
        }

        private void OnDisable()
        {
            ScreenMetrics.OnChanged -= Apply;
        }

        public void Reapply()
        {
            CacheOrigin();
            Apply();
        }

        private void CacheOrigin()
        {
            if (_originCached)
                return;

            // Without a RectTransform the origin is never cached, and Apply and LateUpdate stay
            // inert.
            if (_rect == null)
                _rect = GetComponent<RectTransform>();

            if (_rect == null)
                return;

            _originAnchorMin = _rect.anchorMin;
            _originAnchorMax = _rect.anchorMax;
            _originOffsetMin = _rect.offsetMin;
            _originOffsetMax = _rect.offsetMax;
            _originPivot     = _rect.pivot;
            _originCached    = true;
        }

        private void Apply()
        {
            if (_rect == null)
                _rect = GetComponent<RectTransform>();

            if (_rect == null || !_originCached)
                return;

            if (_canvasRect == null)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                if (canvas == null)
                    return;

                // The root canvas is used, so a rect inside a nested canvas still bleeds to the
                // outermost canvas edges.
                _canvasRect = canvas.rootCanvas != null
                    ? canvas.rootCanvas.GetComponent<RectTransform>()
                    : canvas.GetComponent<RectTransform>();
            }

            // A component on the root canvas itself has nothing to bleed to.
            if (_canvasRect == null || _canvasRect == _rect)
                return;

            // 先還原到原始定錨，避免二次取樣（GetSelfRectInCanvas 依賴當下的 rect.size）
            _rect.pivot         = _originPivot;
            _rect.anchorMin     = _originAnchorMin;
            _rect.anchorMax     = _originAnchorMax;
            _rect.offsetMin     = _originOffsetMin;
            _rect.offsetMax     = _originOffsetMax;
            // Sizes are recorded before the measurement can fail, so a zero-size rect is retried
            // only when the canvas or parent size changes, not every frame.
            RememberMetrics();

            Rect canvasRect = _canvasRect.rect;
            if (!GetSelfRectInCanvas(out Vector2 selfMin, out Vector2 selfMax))
                return;

            // Min and Max only ever expand. With selfMin.x = -400, canvas xMin = -540 and padding
            // 2, left becomes -542; if selfMin.x were already -600, it would stay -600.
            float left   = bleedLeft   ? Mathf.Min(selfMin.x, canvasRect.xMin - extraPadding.x) : selfMin.x;
            float bottom = bleedBottom ? Mathf.Min(selfMin.y, canvasRect.yMin - extraPadding.y) : selfMin.y;
            float right  = bleedRight  ? Mathf.Max(selfMax.x, canvasRect.xMax + extraPadding.x) : selfMax.x;
            float top    = bleedTop    ? Mathf.Max(selfMax.y, canvasRect.yMax + extraPadding.y) : selfMax.y;

            // The ratio must be below 0.5, because at 0.5 the divisor 1 - 2r becomes zero and
            // above it the width would turn negative.
            if (transparentRatioX > 0f && transparentRatioX < 0.5f && (bleedLeft || bleedRight))
            {
                // 素材左右透明區各佔 transparentRatioX × 素材寬；把水平「不透明區」
                // 蓋滿畫布（含額外邊距），只擴不縮。
                float keepLeft  = bleedLeft  ? canvasRect.xMin - extraPadding.x : left;
                float keepWidth = (bleedRight ? canvasRect.xMax + extraPadding.x : right) - keepLeft;

                // Full art width whose opaque middle spans keepWidth. For example, keepWidth 1084
                // with ratio 0.1 gives 1084 / 0.8 = 1355.
                float multiplierOtherWidth = keepWidth / (1f - 2f * transparentRatioX);
                // The growth is centered on the current horizontal center, so both left and right
                // move, even when only one side has bleed enabled.
                if (multiplierOtherWidth > right - left + ChangeTolerance)
                {
                    float center = (left + right) * 0.5f;
                    left = center - multiplierOtherWidth * 0.5f;
                    right = center + multiplierOtherWidth * 0.5f;
                }
            }

            if (keepAspect)
            {
                // Aspect of the original rect in canvas units. For example, a 1000×500 rect has
                // aspect 2; bounds of 1200×500 give 2.4 > 2, so height grows to 600 around cy and
                // spills past the canvas vertically.
                float selfAspect = (selfMax.x - selfMin.x) / (selfMax.y - selfMin.y);
                float width      = right - left;
                float height     = top - bottom;
                if (width / height > selfAspect)
                    height = width / selfAspect;
                else
                    width = height * selfAspect;
                float cx = (left + right) * 0.5f;
                float cy = (bottom + top) * 0.5f;
                left   = cx - width  * 0.5f;
                right  = cx + width  * 0.5f;
                bottom = cy - height * 0.5f;
                top    = cy + height * 0.5f;
            }

            // Centered pivot and anchors make sizeDelta the final size regardless of the parent
            // size; the next Apply restores the captured values before measuring again.
            _rect.pivot     = new Vector2(0.5f, 0.5f);
            _rect.anchorMin = new Vector2(0.5f, 0.5f);
            _rect.anchorMax = new Vector2(0.5f, 0.5f);
            _rect.sizeDelta = new Vector2(right - left, top - bottom);

            // 中心點在畫布座標系算出，轉成世界座標後直接設定 position，
            // 不受自己與父層座標系方向不同的影響。
            Vector3 centerWorld = _canvasRect.TransformPoint(new Vector3((left + right) * 0.5f, (bottom + top) * 0.5f, 0f));
            // Only x and y are taken from the canvas-space center; the current z is kept.
            _rect.position = new Vector3(centerWorld.x, centerWorld.y, _rect.position.z);
        }

        // 記下這次外擴計算時的畫布與父層尺寸。
        private void RememberMetrics()
        {
            _lastCanvasSize = _canvasRect.rect.size;
            RectTransform parentRect = transform.parent as RectTransform;
            _lastParentSize = parentRect != null ? parentRect.rect.size : Vector2.zero;
            _hasLastMetrics = true;
        }

        // 畫布或父層容器尺寸跟上次 Apply 看到的差 ChangeTolerance 以上才回傳 true。
        private bool HasMetricsChanged()
        {
            if (!_hasLastMetrics)
                return true;

            // The parent size is compared too, because a stretch-anchored rect changes size with
            // its parent even when the canvas does not.
            if (!Approximately(_canvasRect.rect.size, _lastCanvasSize))
                return true;

            RectTransform parentRect = transform.parent as RectTransform;
            // A parent without a RectTransform, or no parent at all, is compared as zero size.
            return !Approximately(parentRect != null ? parentRect.rect.size : Vector2.zero, _lastParentSize);
        }

        private static bool Approximately(Vector2 a, Vector2 b)
        {
            return Mathf.Abs(a.x - b.x) <= ChangeTolerance
                && Mathf.Abs(a.y - b.y) <= ChangeTolerance;
        }

        private bool GetSelfRectInCanvas(out Vector2 min, out Vector2 max)
        {
            min = Vector2.zero;
            max = Vector2.zero;

            Rect selfRect = _rect.rect;
            // Returning false leaves the rect in its restored original layout.
            if (selfRect.width <= 0f || selfRect.height <= 0f)
                return false;

            Vector3 worldMin = _rect.TransformPoint(new Vector3(selfRect.xMin, selfRect.yMin, 0f));
            Vector3 worldMax = _rect.TransformPoint(new Vector3(selfRect.xMax, selfRect.yMax, 0f));

            Vector3 localMin = _canvasRect.InverseTransformPoint(worldMin);
            Vector3 localMax = _canvasRect.InverseTransformPoint(worldMax);

            // Component-wise min and max keep min below max even when the transform chain flips an
            // axis and the transformed corners swap.
            min = new Vector2(Mathf.Min(localMin.x, localMax.x), Mathf.Min(localMin.y, localMax.y));
            max = new Vector2(Mathf.Max(localMin.x, localMax.x), Mathf.Max(localMin.y, localMax.y));
            return true;
        }
    }
}
