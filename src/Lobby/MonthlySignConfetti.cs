/*
 * Animates each child of this object as a confetti piece that falls, drifts and spins on a loop.
 * Awake caches the children and their starting x; Setup supplies per-piece durations and phase
 * offsets. OnEnable restarts the clock and Update advances it with unscaled time, so the motion
 * keeps running while the time scale is paused. Apply turns each piece's looped progress into a
 * position and a rotation.
 */
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 每月簽到的色片下落動畫。
    /// </summary>
    public class MonthlySignConfetti : MonoBehaviour
    {
        private const float StartTop = -240f;
        private const float FallDistance = 2700f;
        private const float DriftDistance = 90f;
        private const float SpinDegrees = 760f;

        [SerializeField] private float[] _durations;
        [SerializeField] private float[] _phases;

        private RectTransform[] _pieces;
        private float[] _lefts;
        private float _time;

        public void Setup(float[] durations, float[] phases)
        {
            _durations = durations;
            _phases = phases;
        }

        private void Awake()
        {
            // Every direct child must be a RectTransform, because the cast throws otherwise. Only
            // children present at Awake are animated.
            int n = transform.childCount;
            _pieces = new RectTransform[n];
            _lefts = new float[n];

            for (int i = 0; i < n; i++)
            {
                _pieces[i] = (RectTransform)transform.GetChild(i);
                _lefts[i] = _pieces[i].anchoredPosition.x;
            }
        }

        private void OnEnable()
        {
            // Re-enabling restarts every piece from its phase offset rather than continuing
            // mid-fall.
            _time = 0;
            Apply();
        }

        private void Update()
        {
            _time += Time.unscaledDeltaTime;
            Apply();
        }

        private void Apply()
        {
            if (_pieces == null || _durations == null || _phases == null)
            {
                return;
            }

            // Pieces beyond the shortest of the three arrays are never moved.
            int n = Mathf.Min(_pieces.Length, Mathf.Min(_durations.Length, _phases.Length));

            for (int i = 0; i < n; i++)
            {
                float duration = Mathf.Max(0.1f, _durations[i]);
                // Duration has a floor of 0.1 s, so Repeat never divides by zero, and t runs from
                // 0 to 1 and then wraps. At t = 0.5 a piece sits at x = start + 45 and y = 240 −
                // 1350 = −1110, rotated −380°.
                float t = Mathf.Repeat(_time + _phases[i], duration) / duration;
                RectTransform p = _pieces[i];

                p.anchoredPosition = new Vector2(
                    _lefts[i] + DriftDistance * t,
                    -(StartTop + FallDistance * t));
                p.localEulerAngles = new Vector3(0, 0, -SpinDegrees * t);
            }
        }
    }
}
