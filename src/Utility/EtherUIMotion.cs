/*
 * Plays a short press bounce or slide-up animation on a UI element by moving its anchored position
 * and scaling it each frame. A click starts the press when PressOnClick is set, and PlaySlideUp
 * starts the slide. Only one motion runs at a time: Begin stops the current one, which restores
 * the rest position and scale, then records that position as the new base. Time is measured
 * unscaled, so the motion also plays while the game's time scale is zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Utility
{
    public class EtherUIMotion : MonoBehaviour, IPointerClickHandler
    {
        public bool PressOnClick = true;

        const float PressDuration = 0.4f;
        const float SlideDuration = 0.36f;
        /// <summary>
        /// Keyframe times for the press as fractions of PressDuration; PressScales and PressOffsets
        /// give the scale and vertical offset at each key.
        /// </summary>
        static readonly float[] PressKeys = { 0f, 0.23f, 0.58f, 1f };
        static readonly float[] PressScales = { 1f, 0.97f, 1.022f, 1f };
        static readonly float[] PressOffsets = { 0f, -2f, 2f, 0f };

        RectTransform _rect;
        MotionType _type;
        float _time;
        Vector2 _basePos;
        float _baseScale = 1f;
        float _slideDistance;

        enum MotionType { None, Press, Slide }

        void Awake()
        {
            _rect = transform as RectTransform;
        }

        void Update()
        {
            if (_type == MotionType.None) return;
            _time += Time.unscaledDeltaTime;
            float duration = _type == MotionType.Press ? PressDuration : SlideDuration;
            float p = Mathf.Clamp01(_time / duration);

            switch (_type)
            {
                case MotionType.Press:
                    EvaluatePress(p, out float scale, out float dy);
                    ApplyScale(_baseScale * scale);
                    _rect.anchoredPosition = _basePos + new Vector2(0f, dy);
                    break;
                case MotionType.Slide:
                    float remain = 1f - p;
                    float eased = remain * remain * remain;
                    // The element starts _slideDistance below its base and eases out cubically; at
                    // p = 0.5 the remaining offset is 0.125 of the distance.
                    _rect.anchoredPosition = _basePos - new Vector2(0f, _slideDistance * eased);
                    break;
            }
            if (p >= 1f) Stop();
        }

        void OnDisable() => Stop();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (PressOnClick) PlayPress();
        }

        /// <summary>
        /// A press reapplies _baseScale every frame, so a change made during a press takes effect
        /// on the next frame instead of now.
        /// </summary>
        public void SetBaseScale(float scale)
        {
            _baseScale = scale;
            if (_type != MotionType.Press) ApplyScale(scale);
        }

        public void PlayPress() => Begin(MotionType.Press);
        public void PlaySlideUp(float distance)
        {
            _slideDistance = distance;
            Begin(MotionType.Slide);
        }

        void Begin(MotionType type)
        {
            // Nothing starts before Awake has cached the RectTransform or while the object is
            // inactive.
            if (_rect == null || !isActiveAndEnabled)
                return;

            Stop();
            _basePos = _rect.anchoredPosition;
            _type = type;
            _time = 0f;
        }

        public void Stop()
        {
            if (_type == MotionType.None) return;
            _type = MotionType.None;
            _rect.anchoredPosition = _basePos;
            ApplyScale(_baseScale);
        }

        void ApplyScale(float scale)
        {
            transform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Finds the key segment containing p, smoothsteps the position within it and interpolates.
        /// For p = 0.4 the segment is 0.23 to 0.58, t = 0.486, smoothed 0.479, giving scale 0.995
        /// and dy about -0.09.
        /// </summary>
        static void EvaluatePress(float p, out float scale, out float dy)
        {
            int i = 0;
            while (i < PressKeys.Length - 2 && p > PressKeys[i + 1]) i++;
            float t = (p - PressKeys[i]) / (PressKeys[i + 1] - PressKeys[i]);
            t = t * t * (3f - 2f * t);
            scale = Mathf.Lerp(PressScales[i], PressScales[i + 1], t);
            dy = Mathf.Lerp(PressOffsets[i], PressOffsets[i + 1], t);
        }
    }
}
