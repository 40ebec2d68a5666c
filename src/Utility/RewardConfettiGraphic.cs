/*
 * Draws one layer of falling confetti as a procedural UI mesh with no texture. Play resets the
 * clock, and Update advances it with unscaled time and marks the mesh dirty every frame.
 * OnPopulateMesh rebuilds every piece from the index and the clock alone, keeping no per-piece
 * state. The batch fades in, starts fading out at 3 s, and Update stops it at 4.2 s; coordinates
 * are worked out in a 1080 by 2400 design space and scaled to the rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 獎勵通知的五彩紙屑。
    /// 每個元件繪製一個圖層的合批紙片；不引用 Sprite。
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class RewardConfettiGraphic : MaskableGraphic
    {
        private const float DesignWidth = 1080f;
        private const float DesignHeight = 2400f;
        /// <summary>
        /// Design y grows downward, so pieces start 120 units above the top edge and after 2640
        /// units end 120 below the 2400 bottom.
        /// </summary>
        private const float StartY = -120f;
        private const float TravelY = 2640f;
        private const float FadeInDuration = 0.16f;
        private const float FadeOutStart = 3f;
        private const float FadeOutDuration = 1.2f;
        /// <summary>
        /// 4.2 s; Update stops playback once the clock reaches this.
        /// </summary>
        private const float BatchEnd = FadeOutStart + FadeOutDuration;
        private const float PieceFadeIn = 0.045f;
        private const float PieceFadeOut = 0.055f;
        private const int RibbonSegments = 8;
        private const int GapItemThreshold = 4;
        private const float GapLeftX = 292f;
        private const float GapRightX = 788f;
        private const int LayerFar = 0;
        private const int LayerMid = 1;

        /// <summary>
        /// Indexed by layer 0 to 2; each of these arrays has three entries, which is why Layer is
        /// clamped to 0..2.
        /// </summary>
        private static readonly int[] LayerCounts = { 26, 16, 10 };
        private static readonly float[] LayerBaseDuration = { 11f, 8f, 6f };
        private static readonly float[] LayerOpacity = { 0.58f, 0.86f, 0.96f };
        private static readonly float[] LayerEdgeX = { 0f, 31f, 14f };
        private static readonly float[] LayerSwayAmplitude = { 34f, 7f, 24f };
        private static readonly float[] LayerBaseWidth = { 11f, 16f, 32f };
        private static readonly float[] LayerWidthStep = { 2f, 2f, 7f };
        private static readonly float[] LayerSpinSpeed = { 48f, 78f, 105f };
        private static readonly Color32[] Palette =
        {
            new Color32(0, 200, 255, 255),
            new Color32(255, 212, 0, 255),
            new Color32(255, 77, 112, 255),
            new Color32(148, 101, 255, 255),
            new Color32(54, 231, 139, 255)
        };

        [SerializeField, Range(0, 2)] private int _layer;
        /// <summary>
        /// Shared vertex buffer; 18 fits the largest shape, the ribbon's 9 pairs of points.
        /// </summary>
        private readonly Vector2[] _shape = new Vector2[18];
        private float _elapsed;
        private bool _isPlaying;
        private int _itemCount;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnDisable()
        {
            // Disabling ends playback, so re-enabling shows nothing until Play is called again.
            _isPlaying = false;
            base.OnDisable();
        }

        private void Update()
        {
            if (!_isPlaying) return;

            // Unscaled time keeps the confetti moving even when Time.timeScale is 0.
            _elapsed += Time.unscaledDeltaTime;
            if (_elapsed >= BatchEnd)
            {
                Stop();
                return;
            }

            SetVerticesDirty();
        }

        public int Layer
        {
            get => _layer;
            set => _layer = Mathf.Clamp(value, 0, 2);
        }

        public void Play(int itemCount)
        {
            _itemCount = itemCount;
            _elapsed = 0f;
            _isPlaying = true;
            SetVerticesDirty();
        }

        public void Stop()
        {
            _isPlaying = false;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!_isPlaying) return;

            float age = _elapsed;
            // Cubic ease-out over 0.16 s and quadratic fade from 3 s to 4.2 s; e.g. at 0.08 s
            // fadeIn is 1 - 0.5^3 = 0.875, and at 3.6 s fadeOut is (1 - 0.5)^2 = 0.25.
            float fadeIn = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / FadeInDuration), 3f);
            float fadeOut = Mathf.Pow(1f - Mathf.Clamp01((age - FadeOutStart) / FadeOutDuration), 2f);
            float opacity = fadeIn * fadeOut;
            if (opacity <= 0f) return;

            Rect rect = rectTransform.rect;
            float scaleX = rect.width / DesignWidth;
            float scaleY = rect.height / DesignHeight;
            int count = LayerCounts[_layer];
            for (int i = 0; i < count; i++)
                AddPiece(vh, i, _layer, age, opacity, rect, scaleX, scaleY);
        }

        private void AddPiece(VertexHelper vh, int i, int layer, float t, float opacity, Rect rect, float scaleX, float scaleY)
        {
            // Indexes share a duration in steps of five; e.g. on layer 0 indexes 0 to 4 take 11,
            // 11.7, 12.4, 13.1 and 13.8 s to fall.
            float duration = LayerBaseDuration[layer] + (i % 5) * 0.7f;
            // Golden-ratio stepping spreads start points over 0..1, so pieces begin part-way down
            // the screen; e.g. on layer 0 index 0 gives 0.09 and index 1 gives 0.708.
            float offset = Fract(i * 0.618034f + layer * 0.173f + 0.09f);
            float progress = t / duration + offset;
            // A piece is drawn only while progress is strictly between 0 and 1; e.g. layer 0 index
            // 1 (offset 0.708, 11.7 s) passes 1 at about 3.4 s, before the batch ends.
            if (progress <= 0f || progress >= 1f) return;

            float pieceOpacity = Mathf.Clamp01(progress / PieceFadeIn) *
                                 Mathf.Clamp01((1f - progress) / PieceFadeOut) *
                                 LayerOpacity[layer] *
                                 opacity;
            if (pieceOpacity <= 0f) return;

            float x;
            // Far pieces scatter across the width, e.g. index 1 at 186 and index 8 at 1145 mod
            // 1080 = 65; the other layers alternate between the two edges.
            if (layer == LayerFar)
                x = (i * 137 + 49) % DesignWidth;
            else
                x = i % 2 == 0 ? LayerEdgeX[layer] : DesignWidth - LayerEdgeX[layer];

            // 中圖層避開獎勵格，達 4 個後至少保留兩個開放格寬度。
            if (layer == LayerMid && _itemCount >= GapItemThreshold && i % 4 >= 2)
                x = i % 4 == 2 ? GapLeftX : GapRightX;

            // Horizontal sway whose frequency reuses the 1.2 of FadeOutDuration plus 0.25 per
            // layer; the i * 1.9 phase keeps neighbours out of step.
            float wave = Mathf.Sin(t * (FadeOutDuration + layer * 0.25f) + i * 1.9f);
            x += wave * LayerSwayAmplitude[layer];
            float y = StartY + progress * TravelY;

            float width = LayerBaseWidth[layer] + (i % 4) * LayerWidthStep[layer];
            int shapeType = i % 3;
            // i % 3 picks the shape: 0 is a ribbon 1.9 times as tall as wide, 1 a diamond at 0.72,
            // 2 a slanted quad at 1.28.
            float height = shapeType == 1 ? width * 0.72f : (shapeType == 0 ? width * 1.9f : width * 1.28f);
            float angle = (i * 37f + t * LayerSpinSpeed[layer]) * Mathf.Deg2Rad;
            // A width squash between 0.28 and 1 makes the piece look like it tumbles in depth.
            float xScale = 0.28f + 0.72f * Mathf.Abs(Mathf.Cos(t * (1.5f + layer * 0.4f) + i));
            Color32 color = Palette[(i + layer * 2) % Palette.Length];
            color.a = (byte)Mathf.RoundToInt(pieceOpacity * 255f);

            int count = BuildShape(shapeType, width, height);
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            int start = vh.currentVertCount;

            for (int p = 0; p < count; p++)
            {
                float localX = _shape[p].x * xScale;
                float localY = _shape[p].y;
                float designX = x + localX * cos - localY * sin;
                float designY = y + localX * sin + localY * cos;
                // Design x runs right from xMin and design y runs down from yMax, each multiplied
                // by its scale.
                vh.AddVert(
                    new Vector3(rect.xMin + designX * scaleX, rect.yMax - designY * scaleY, 0f),
                    color,
                    Vector4.zero);
            }

            if (shapeType == 0)
            {
                // Ribbon vertices alternate between the two curves, so each segment's quad is p,
                // p+1 on one row and p+2, p+3 on the next, split into two triangles.
                for (int s = 0; s < RibbonSegments; s++)
                {
                    int p = start + s * 2;
                    vh.AddTriangle(p, p + 1, p + 3);
                    vh.AddTriangle(p, p + 3, p + 2);
                }
                return;
            }

            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }

        private int BuildShape(int shapeType, float w, float h)
        {
            if (shapeType == 1)
            {
                // 菱形：左右尖頭上下對稱。
                _shape[0] = new Vector2(0f, -h / 2f);
                _shape[1] = new Vector2(w / 2f, 0f);
                _shape[2] = new Vector2(0f, h / 2f);
                _shape[3] = new Vector2(-w / 2f, 0f);
                return 4;
            }

            if (shapeType == 2)
            {
                _shape[0] = new Vector2(-w / 2f, -h / 2f);
                _shape[1] = new Vector2(w / 2f, -h * 0.37f);
                _shape[2] = new Vector2(w / 2f, h / 2f);
                _shape[3] = new Vector2(-w / 2f, h * 0.37f);
                return 4;
            }

            // 貝茲緞帶：以兩條三次貝茲曲線組成帶狀。
            Vector2 p0 = new Vector2(-w / 2f, -h / 2f);
            Vector2 p1 = new Vector2(w * 0.8f, -h * 0.12f);
            Vector2 p2 = new Vector2(-w * 0.65f, h * 0.12f);
            Vector2 p3 = new Vector2(w / 2f, h / 2f);
            Vector2 p4 = new Vector2(-w * 0.88f, -h / 2f);
            Vector2 p5 = new Vector2(w * 0.42f, -h * 0.12f);
            Vector2 p6 = new Vector2(-w, h * 0.12f);
            Vector2 p7 = new Vector2(w * 0.12f, h / 2f);

            for (int i = 0; i <= RibbonSegments; i++)
            {
                float u = i / (float)RibbonSegments;
                _shape[i * 2] = Bezier(p0, p1, p2, p3, u);
                _shape[i * 2 + 1] = Bezier(p4, p5, p6, p7, u);
            }

            return (RibbonSegments + 1) * 2;
        }

        private static Vector2 Bezier(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float u)
        {
            float v = 1f - u;
            // Cubic Bezier in Bernstein form; u = 0 returns p0 and u = 1 returns p3.
            return v * v * v * p0 +
                   3f * v * v * u * p1 +
                   3f * v * u * u * p2 +
                   u * u * u * p3;
        }

        private static float Fract(float value)
        {
            return value - Mathf.Floor(value);
        }
    }
}
