/*
 * Moves the top UI rect up by a scaled share of the screen's top notch height, always measured
 * from the y it had on the first call, so repeated calls do not stack.
 */
using UnityEngine;

// Utility.TopUISafeAreaActor
namespace Utility
{
    public class TopUISafeAreaActor : MonoBehaviour
    {
        [SerializeField] private RectTransform _topRect;

        [Tooltip("瀏海上移比例：1=完整瀏海高（預設），覺得往上太多時調小（如 0.5）即可減少上移量；0=不位移")]
        [SerializeField, Range(0f, 1f)] private float _notchOffsetScale = 0.7f;

        private float _originalY;
        private bool _hasOriginalY;

        public void ApplyNotchOffsetToUserFrame()
        {
            if (_topRect == null)
            {
                return;
            }

            if (!_hasOriginalY)
            {
                _originalY = _topRect.localPosition.y;
                _hasOriginalY = true;
            }

            // Notch height is the screen pixels above the safe area; e.g. screen height 2400 and
            // safeArea.yMax 2310 give 90.
            float notchHeight = Mathf.Max(0f, Screen.height - Screen.safeArea.yMax);
            Canvas canvas = _topRect.GetComponentInParent<Canvas>();
            float scaleFactor = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;

            Vector3 pos = _topRect.localPosition;
            // Dividing by the canvas scale turns pixels into local units: 90 px at scale 2 with
            // factor 0.7 moves the rect up 31.5 units.
            pos.y = _originalY + (notchHeight / scaleFactor) * _notchOffsetScale;
            _topRect.localPosition = pos;
        }
    }
}
