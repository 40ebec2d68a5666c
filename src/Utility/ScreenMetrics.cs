/*
 * Supplies screen-derived layout numbers in canvas units: a scale factor following CanvasScaler's
 * rules, the canvas size, safe-area insets and a design-sized frame fitted inside them. Poll
 * compares the screen size and safe area with the last values it saw. It raises OnChanged on a
 * change and on each of the next two unchanged polls. Broadcast logs a subscriber's exception and
 * moves on to the next subscriber.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public static class ScreenMetrics
    {
        /// <summary>
        /// Width-to-height ratios above this count as abnormal; a 1080x2400 portrait screen is
        /// 0.45.
        /// </summary>
        public const float AbnormalAspect = 0.85f;
        /// <summary>
        /// Only this fraction of the bottom safe inset is applied; the other insets are used in
        /// full.
        /// </summary>
        public const float BottomInsetRatio = 1f / 3f;

        public static readonly Vector2 Design = new Vector2(1080f, 2400f);
        public static readonly bool UseTabletLayoutPath = false;

        public static event Action OnChanged;

        private static Vector2Int _lastSize;
        private static Rect _lastSafeArea;
        private const int RebroadcastFrames = 2;
        private static int _pendingRebroadcast;

        public static int ScreenWidth { get { return Screen.width; } }

        public static int ScreenHeight { get { return Screen.height; } }

        public static Rect SafeAreaRect { get { return Screen.safeArea; } }

        public static bool IsAbnormalWindow
        {
            get
            {
                if (ScreenHeight <= 0)
                {
                    return false;
                }
                return ScreenWidth / (float)ScreenHeight > AbnormalAspect;
            }
        }

        public static float GetScaleFactor(CanvasScaler scaler)
        {
            if (ScreenWidth <= 0 || ScreenHeight <= 0)
            {
                return 1f;
            }
            if (scaler != null && scaler.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize)
            {
                return scaler.scaleFactor > 0f ? scaler.scaleFactor : 1f;
            }
            // Without a scaler, or for modes other than the two handled, the design resolution is
            // used with Expand matching.
            Vector2 reference = Design;
            CanvasScaler.ScreenMatchMode matchMode = CanvasScaler.ScreenMatchMode.Expand;
            float match = 0.5f;
            if (scaler != null && scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize)
            {
                if (scaler.referenceResolution.x > 0f && scaler.referenceResolution.y > 0f)
                {
                    reference = scaler.referenceResolution;
                }
                matchMode = scaler.screenMatchMode;
                match = scaler.matchWidthOrHeight;
            }
            float widthScale = ScreenWidth / reference.x;
            float heightScale = ScreenHeight / reference.y;
            if (matchMode == CanvasScaler.ScreenMatchMode.MatchWidthOrHeight)
            {
                float logWidth = Mathf.Log(widthScale, 2f);
                float logHeight = Mathf.Log(heightScale, 2f);
                // Interpolates in log2 space as CanvasScaler does. Example: screen 1080x2400
                // against reference 1080x1920 with match 0.5 gives scales 1 and 1.25, and 2^(0.5 *
                // log2 1.25) ≈ 1.118.
                return Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, Mathf.Clamp01(match)));
            }
            if (matchMode == CanvasScaler.ScreenMatchMode.Shrink)
            {
                return Mathf.Max(widthScale, heightScale);
            }
            // Expand takes the smaller scale so the whole reference fits: 1800x2400 against
            // 1080x2400 gives min(1.667, 1) = 1, a 1800x2400 canvas.
            return Mathf.Min(widthScale, heightScale);
        }

        public static Vector2 GetCanvasSize(CanvasScaler scaler)
        {
            float scaleFactor = GetScaleFactor(scaler);
            if (scaleFactor <= 0f)
            {
                return Design;
            }
            return new Vector2(ScreenWidth / scaleFactor, ScreenHeight / scaleFactor);
        }

        public static Vector4 GetSafeInsets(float scaleFactor)
        {
            if (scaleFactor <= 0f || ScreenWidth <= 0 || ScreenHeight <= 0)
            {
                return Vector4.zero;
            }
            Rect safeArea = SafeAreaRect;
            // NaN values, an empty area, or one larger than the screen count as no safe area and
            // give zero insets.
            bool validSafeArea = !float.IsNaN(safeArea.x) && !float.IsNaN(safeArea.y)
                && !float.IsNaN(safeArea.width) && !float.IsNaN(safeArea.height)
                && safeArea.width > 0f && safeArea.height > 0f
                && safeArea.width <= ScreenWidth && safeArea.height <= ScreenHeight;
            if (!validSafeArea)
            {
                return Vector4.zero;
            }
            // Components are left, bottom, right and top in canvas units. Example at scale 1 on a
            // 1080x2400 screen with a safe area from y 60 to 2300: bottom is 60 / 3 = 20 and top
            // is 100.
            return new Vector4(
                Mathf.Max(0f, safeArea.xMin) / scaleFactor,
                Mathf.Max(0f, safeArea.yMin) * BottomInsetRatio / scaleFactor,
                Mathf.Max(0f, ScreenWidth - safeArea.xMax) / scaleFactor,
                Mathf.Max(0f, ScreenHeight - safeArea.yMax) / scaleFactor);
        }

        public static void GetSafeFrame(CanvasScaler scaler, Vector2 design, out Vector2 size, out Vector2 center)
        {
            // Each non-positive design axis falls back to Design, so callers pass Vector2.zero to
            // get the default frame.
            if (design.x <= 0f)
            {
                design.x = Design.x;
            }
            if (design.y <= 0f)
            {
                design.y = Design.y;
            }
            float scaleFactor = GetScaleFactor(scaler);
            Vector2 canvasSize = GetCanvasSize(scaler);
            Vector4 insets = GetSafeInsets(scaleFactor);
            float safeWidth = canvasSize.x - insets.x - insets.z;
            float safeHeight = canvasSize.y - insets.y - insets.w;
            size = new Vector2(
                Mathf.Min(design.x, Mathf.Max(0f, safeWidth)),
                Mathf.Min(design.y, Mathf.Max(0f, safeHeight)));
            // Center is the safe area's offset from the canvas center; with a bottom inset of 20
            // and a top inset of 100 it is (0, -40).
            center = new Vector2((insets.x - insets.z) * 0.5f, (insets.y - insets.w) * 0.5f);
        }

        public static bool Poll()
        {
            // The stored size and safe area start at their defaults, so the first poll with a real
            // screen reports a change.
            if (ScreenWidth == _lastSize.x && ScreenHeight == _lastSize.y
                && SafeAreaRect == _lastSafeArea)
            {
                if (_pendingRebroadcast > 0)
                {
                    _pendingRebroadcast--;
                    Broadcast();
                }
                return false;
            }
            _lastSize = new Vector2Int(ScreenWidth, ScreenHeight);
            _lastSafeArea = SafeAreaRect;
            // If the screen then stays the same, one change reaches subscribers three times in
            // total.
            _pendingRebroadcast = RebroadcastFrames;
            Broadcast();
            return true;
        }

        private static void Broadcast()
        {
            Delegate[] subscribers = OnChanged?.GetInvocationList();
            if (subscribers == null)
            {
                return;
            }
            for (int i = 0; i < subscribers.Length; i++)
            {
                try
                {
                    ((Action)subscribers[i]).Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogError(string.Format("[ScreenMetrics] OnChanged 訂閱者拋出例外：{0}", e));
                }
            }
        }
    }
}
