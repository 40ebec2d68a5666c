using UnityEngine;

namespace Utility
{
    /// <summary>
    /// On a full-screen blocker (a dim or a close-on-tap background): presses over the bottom
    /// navigation bar pass through to it instead of being caught by the blocker.
    /// </summary>
    public class BottomNavPassThroughFilter : MonoBehaviour
    {
        /// <summary>Height of the bottom navigation bar as a share of the screen height.</summary>
        public float BottomNavScreenRatio = 0.12f;

        /// <summary>False (not a hit) for points over the bottom navigation bar.</summary>
        public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            return screenPoint.y > Screen.height * BottomNavScreenRatio;
        }
    }
}
