/*
 * Animates decorative sprites inside this RectTransform: Awake spawns one child Image per entry of
 * the Flights table (star flight mode) or the Sparks table (twinkle mode), then Tick repositions,
 * rotates, scales and fades every child each frame. Tick reads unscaled time, so the motion
 * continues while the time scale is zero. Flights follow a looped path with a three-stage fade,
 * and twinkles interpolate between shared keyframes. The child lists are indexed in step with the
 * chosen table, and updates pause while any parent CanvasGroup is fully transparent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    [RequireComponent(typeof(RectTransform))]
    public class BeginnerGiftSparkleFx : MonoBehaviour
    {
        /// <summary>
        /// Pixels per unit of Flight.Dx and Dy; for example Dx -28 moves a star 302.4 px left at
        /// full progress.
        /// </summary>
        private const float Cqw = 10.8f;
        /// <summary>
        /// Cycle lengths in seconds. The Delay values stagger slow flights by a third of SlowPeriod
        /// (4.3 s) and fast ones by a sixth of FastPeriod (about 0.717 s).
        /// </summary>
        private const float SlowPeriod = 12.9f;
        private const float FastPeriod = 4.3f;
        private const float TwinklePeriod = 2.6f;

        public enum FxType
        {
            StarFlight,
            RewardTwinkle
        }

        /// <summary>
        /// One star's path: Dx and Dy are end offsets in Cqw units, Size is in pixels, Angle is the
        /// final rotation in degrees, Delay is a negative phase offset in seconds, and FadeIn, Hold
        /// and End are cycle fractions where the fade stages change.
        /// </summary>
        struct Flight
        {
            public float Dx;
            public float Dy;
            public float Size;
            public float Angle;
            public float Delay;
            public bool Outline;
            public bool Slow;
            public float FadeIn;
            public float Hold;
            public float End;

            public Flight(float dx, float dy, float size, float angle, float delay,
                bool outline, bool slow, float fadeIn, float hold, float end)
            {
                Dx = dx; Dy = dy; Size = size; Angle = angle; Delay = delay;
                Outline = outline; Slow = slow;
                FadeIn = fadeIn; Hold = hold; End = end;
            }
        }

        static readonly Flight[] Flights =
        {
            new Flight(-27, -13, 235, -20,  -12.541667f, true,  true,  0.1339535f,  0.6027907f,  0.8372093f),
            new Flight( 26, -12, 270,  18,  -8.241667f,  false, true,  0.14883721f, 0.66976744f, 0.9302326f),
            new Flight(-18, -11, 190,  25,  -3.9416666f, true,  true,  0.11658915f, 0.52465117f, 0.72868216f),
            new Flight(-28, -10,  83, -28,  -4.3f,       true,  false, 0.12697674f, 0.6893023f,  0.90697676f),
            new Flight( 27,  -9.5f, 67, 24, -3.5833333f, false, false, 0.12046512f, 0.6539535f,  0.8604651f),
            new Flight(-22, -11,  47,  31,  -2.8666666f, false, false, 0.11069767f, 0.6009302f,  0.7906977f),
            new Flight( 24,  -8, 102, -24,  -2.15f,      true,  false, 0.14f,       0.76f,       1f),
            new Flight(-26,  -8,  39, -20,  -1.4333333f, false, false, 0.10093023f, 0.547907f,   0.7209302f),
            new Flight( 28, -10.5f, 55, 30, -0.71666664f,false, false, 0.1172093f,  0.63627905f, 0.8372093f)
        };

        // x, y (percent of box), size, delay.
        static readonly Vector4[] Sparks =
        {
            new Vector4(  8, 14, 52, 0f),
            new Vector4( 91, 14, 50, -1.1f),
            new Vector4(  4, 40, 48, -2.3f),
            new Vector4( 28, 42, 56, -0.7f),
            new Vector4( 47, 85, 58, -1.8f),
            new Vector4( 75, 52, 48, -2.9f),
            new Vector4( 95, 85, 54, -0.35f),
            new Vector4( 19, 91, 46, -2.6f),
            new Vector4( 51, 30, 44, -1.5f),
            new Vector4(  8, 76, 60, -0.9f),
            new Vector4( 72, 90, 49, -2f),
            new Vector4( 94, 54, 58, -0.4f),
            new Vector4( 34, 69, 44, -2.4f),
            new Vector4( 61, 62, 52, -1.3f)
        };

        // time, alpha, scale, angle
        static readonly Vector4[] TwinkleKeys =
        {
            new Vector4(0f,    0f,  0.12f, -12f),
            new Vector4(0.33f, 0f,  0.12f, -12f),
            new Vector4(0.44f, 1f,  1f,      0f),
            new Vector4(0.53f, 0.82f, 0.7f,  5f),
            new Vector4(0.66f, 0.3f,  0.35f, 10f),
            new Vector4(0.76f, 0f,   0.1f,  14f),
            new Vector4(1f,   0f,   0.12f, -12f)
        };

        [SerializeField] private FxType _type;
        [SerializeField] private Sprite _starFill;
        [SerializeField] private Sprite _starOutline;
        [SerializeField] private Sprite _sparkle;
        /// <summary>
        /// Fractions of the box height, measured down from the top, where fast (_flightTop) and
        /// slow (_slowTop) flights start.
        /// </summary>
        [SerializeField] private float _flightTop = 0.68f;
        [SerializeField] private float _slowTop = 0.8f;

        private RectTransform _rect;

        /// <summary>
        /// Index i of both lists drives entry i of Flights or Sparks, so their order must match the
        /// table.
        /// </summary>
        private readonly List<RectTransform> _items = new List<RectTransform>();
        private readonly List<Image> _images = new List<Image>();
        private CanvasGroup[] _parentGroups;

        private void Awake()
        {
            _rect = (RectTransform)transform;
            // Includes inactive parents; Update checks these groups to pause while one is faded
            // out.
            _parentGroups = GetComponentsInParent<CanvasGroup>(true);

            int count = _type == FxType.StarFlight ? Flights.Length : Sparks.Length;
            for (int i = 0; i < count; i++)
            {
                Sprite sprite = _type == FxType.StarFlight
                    ? (Flights[i].Outline ? _starOutline : _starFill)
                    : _sparkle;
                GameObject go = new GameObject($"fx_{i}", typeof(RectTransform), typeof(Image));
                go.layer = gameObject.layer;
                RectTransform rect = (RectTransform)go.transform;
                rect.SetParent(transform, false);
                // Top-left anchoring makes anchoredPosition an offset from that corner, which is
                // why the Apply methods negate y; the centred pivot makes that position the
                // sprite's centre.
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0.5f, 0.5f);

                Image image = go.GetComponent<Image>();
                image.sprite = sprite;
                image.raycastTarget = false;

                _items.Add(rect);
                _images.Add(image);
            }

            // Positions everything once so the first rendered frame doesn't show the children at
            // their default place.
            Tick();
        }

        private void Update()
        {
            // Skip while a parent group is hidden.
            for (int i = 0; i < _parentGroups.Length; i++)
            {
                // The null check covers groups destroyed since Awake.
                if (_parentGroups[i] != null && _parentGroups[i].alpha <= 0f)
                    return;
            }
            Tick();
        }

        private void Tick()
        {
            float now = Time.unscaledTime;
            Vector2 box = _rect.rect.size;
            if (_type == FxType.StarFlight)
            {
                for (int i = 0; i < _items.Count; i++)
                    ApplyFlight(i, Flights[i], now, box);
            }
            else
            {
                for (int i = 0; i < _items.Count; i++)
                    ApplyTwinkle(i, Sparks[i], now, box);
            }
        }

        private void ApplyFlight(int index, Flight f, float now, Vector2 box)
        {
            float period = f.Slow ? SlowPeriod : FastPeriod;
            // Cycle gives a 0..1 phase; subtracting a negative Delay advances it, e.g. Delay -2.15
            // with period 4.3 starts at phase 0.5.
            float time = Cycle(now - f.Delay, period);
            float sink = f.Slow ? 0.15f : 0.12f;
            float fromAngle = f.Slow ? -8f : 0f;
            float fromScale = f.Slow ? 0.82f : 0.48f;
            float toScale = f.Slow ? 1.08f : 1.05f;
            float holdAlpha = f.Slow ? 0.28f : 0.62f;
            float endAlpha = f.Slow ? 0.32f : 0.68f;

            bool linear = time >= f.End;
            // Ease's flag receives f.Slow, so slow flights advance linearly while fast ones follow
            // the 0.22,0.5,0.5,1 curve; from End onward t is pinned at 1.
            float t = linear ? 1f : Ease(time / f.End, f.Slow);

            float alpha;
            // The alpha goes from 0 to holdAlpha by FadeIn, from holdAlpha to endAlpha by Hold,
            // and from endAlpha to 0 by End, then stays hidden. For the entry with FadeIn 0.14,
            // Hold 0.76 and End 1, phase 0.45 falls in the middle stage.
            if (time >= f.End) alpha = 0f;
            else if (time < f.FadeIn) alpha = Mathf.Lerp(0f, holdAlpha, Ease(time / f.FadeIn, f.Slow));
            else if (time < f.Hold) alpha = Mathf.Lerp(holdAlpha, endAlpha, Ease((time - f.FadeIn) / (f.Hold - f.FadeIn), f.Slow));
            else alpha = Mathf.Lerp(endAlpha, 0f, Ease((time - f.Hold) / (f.End - f.Hold), f.Slow));

            float x = box.x * 0.5f + f.Dx * Cqw * t;
            float parentTop = f.Slow ? _slowTop : _flightTop;
            // y grows downward from the top, and the sink term starts the star lower by sink times
            // its size before shrinking to zero. For Size 83 (fast), t 0 gives box.y*0.68 + 51.46
            // and t 1 gives box.y*0.68 + 41.5 - 108, so the star rises.
            float y = box.y * parentTop + f.Size * (0.5f + sink * (1f - t)) + f.Dy * Cqw * t;

            RectTransform rect = _items[index];
            rect.sizeDelta = new Vector2(f.Size, f.Size);
            rect.anchoredPosition = new Vector2(x, -y);
            // Negated so positive table angles turn clockwise, since Unity's z rotation is
            // counterclockwise.
            rect.localEulerAngles = new Vector3(0f, 0f, -Mathf.Lerp(fromAngle, f.Angle, t));
            float scale = Mathf.Lerp(fromScale, toScale, t);
            rect.localScale = new Vector3(scale, scale, 1f);
            SetAlpha(index, alpha);
        }

        private void ApplyTwinkle(int index, Vector4 spark, float now, Vector2 box)
        {
            float time = Cycle(now - spark.w, TwinklePeriod);
            int i = 0;
            // Finds the keyframe pair around time; stopping at Length-2 keeps i+1 valid, so phases
            // at or past 0.76 use the last pair.
            for (; i < TwinkleKeys.Length - 2; i++)
            {
                if (time < TwinkleKeys[i + 1].x) break;
            }

            Vector4 a = TwinkleKeys[i], b = TwinkleKeys[i + 1];
            // Each segment gets its own ease-in-out. The spark is hidden outside 0.33 to 0.76 of
            // the 2.6 s cycle and peaks at 0.44 (about 1.14 s).
            float r = EaseInOut(Mathf.InverseLerp(a.x, b.x, time));
            float size = spark.z;

            RectTransform rect = _items[index];
            rect.sizeDelta = new Vector2(size, size);
            // Sparks x and y place the top-left corner as a percent of the box, and half the size
            // is added for the centred pivot. In a 400x300 box, spark (8,14,52) sits at (58,-68).
            rect.anchoredPosition = new Vector2(
                box.x * spark.x / 100f + size * 0.5f,
                -(box.y * spark.y / 100f + size * 0.5f));
            rect.localEulerAngles = new Vector3(0f, 0f, -Mathf.Lerp(a.w, b.w, r));
            float scale = Mathf.Lerp(a.z, b.z, r);
            rect.localScale = new Vector3(scale, scale, 1f);
            SetAlpha(index, Mathf.Lerp(a.y, b.y, r));
        }

        private void SetAlpha(int index, float alpha)
        {
            Image image = _images[index];
            // Skipping near-identical alpha keeps the Image from being re-marked dirty every
            // frame; when set, the colour is reset to white with the new alpha.
            if (Mathf.Approximately(image.color.a, alpha)) return;
            image.color = new Color(1f, 1f, 1f, alpha);
        }

        static float Cycle(float time, float period) => Mathf.Repeat(time, period) / period;

        static float Ease(float t, bool linear)
            => linear ? Mathf.Clamp01(t) : CubicBezier(0.22f, 0.5f, 0.5f, 1f, t);

        static float EaseInOut(float t) => CubicBezier(0.42f, 0f, 0.58f, 1f, t);

        /// <summary>
        /// Evaluates a CSS-style cubic-bezier timing curve with ends (0,0) and (1,1). Twenty
        /// bisection steps find the parameter whose x matches the input to about 1e-6, then that
        /// parameter's y is returned. This works because x rises with the parameter when x1 and x2
        /// lie in 0..1, as in every call here.
        /// </summary>
        static float CubicBezier(float x1, float y1, float x2, float y2, float x)
        {
            x = Mathf.Clamp01(x);
            float low = 0f, high = 1f, u = x;
            for (int i = 0; i < 20; i++)
            {
                u = (low + high) * 0.5f;
                if (Bezier(x1, x2, u) < x) low = u; else high = u;
            }
            return Bezier(y1, y2, u);
        }

        /// <summary>
        /// One coordinate of a cubic Bezier with start 0, end 1 and control values p1 and p2.
        /// </summary>
        static float Bezier(float p1, float p2, float t)
        {
            float u = 1f - t;
            return 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t;
        }
    }
}
