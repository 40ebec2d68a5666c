/*
 * Places and sizes an FTUE guide tip over a target UI element that may live on a different canvas
 * than the guide. MoveNodeOnto and FitTipSizeTo both project target world points to the screen
 * through the target's root canvas camera, then back into the tip's parent space through the guide
 * canvas camera. FitTipSizeTo passes the resulting bounds plus padding to SetTipSize, which
 * resizes the button and stretches an optional spine transform. The *IfChanged setters skip writes
 * when the value already matches. A static corner buffer and a one-entry canvas cache are shared
 * by every call.
 */
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public static class GuideNodeUtility
    {
        /// <summary>
        /// Localization key that ApplyTipTitle resolves into the tip title text.
        /// </summary>
        public const string GuideTipTitleKey = "M_CHAR_PRINCIPAL";
        /// <summary>
        /// Reused by FitTipSizeTo for GetWorldCorners so no array is allocated per call; it keeps
        /// the corners of the last measured target.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];

        /// <summary>
        /// One-entry cache for GetTargetCanvas: the last target passed in and the canvas found for
        /// it.
        /// </summary>
        private static RectTransform _cachedTarget;
        private static Canvas _cachedCanvas;

        /// <summary>
        /// SizeTolerance bounds sizeDelta comparisons in Approximately; ScaleTolerance bounds each
        /// localScale axis in SetLocalScaleIfChanged.
        /// </summary>
        private const float SizeTolerance = 0.01f;
        private const float ScaleTolerance = 0.0001f;

        // FTUE 팁 타이틀 텍스트(Text) 찾기 — 여러 UI에서 공용
        public static Text FindTipTitle(GameObject tipFrame, GameObject canvasRoot)
        {
            // The tip frame is searched first and the whole canvas root is the fallback; null
            // comes back if neither holds a txtTitle or the match has no Text component.
            var title = FindChildByName(tipFrame, "txtTitle");
            if (title == null)
            {
                title = FindChildByName(canvasRoot, "txtTitle");
            }
            return title != null ? title.GetComponent<Text>() : null;
        }

        // FTUE 팁 제목을 현재 로컬라이징 언어로 갱신한다.
        public static void ApplyTipTitle(Text txtTitle)
        {
            if (txtTitle != null)
            {
                txtTitle.text = LocalizationMGR.Inst.GetLocalizedString(GuideTipTitleKey);
            }
        }

        // 활성화 여부에 관계없이(자식까지) 이름으로 오브젝트를 찾는다.
        public static GameObject FindChildByName(GameObject root, string name)
        {
            if (root == null)
            {
                return null;
            }
            // The array includes root itself and inactive descendants; when names repeat, the
            // first match in the array wins.
            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == name)
                {
                    return transforms[i].gameObject;
                }
            }
            return null;
        }

        // FTUE 팁(tip/frame) 표시/숨김
        public static void SetTip(GameObject tip, GameObject frame, bool active)
        {
            if (tip != null)
            {
                tip.SetActive(active);
            }
            if (frame != null)
            {
                frame.SetActive(active);
            }
        }

        // node를 가이드 캔버스 기준으로 target 중심 위에 올려놓기 (node의 z는 유지)
        public static bool MoveNodeOnto(RectTransform node, RectTransform target, Canvas guideCanvas, Vector2 localOffset = default)
        {
            if (node == null || target == null || guideCanvas == null)
            {
                return false;
            }

            var parent = node.parent as RectTransform;
            var targetCanvas = GetTargetCanvas(target);
            if (parent == null || targetCanvas == null)
            {
                return false;
            }

            // rect.center is in the target's local space, so TransformPoint gives the world center
            // whatever the pivot is.
            Vector3 worldCenter = target.TransformPoint(target.rect.center);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(GetCanvasCamera(targetCanvas.rootCanvas), worldCenter);
            Vector3 worldInNodeSpace;
            // Fails when the screen ray cannot hit the parent's plane, and the node is then left
            // where it was.
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen,
                GetCanvasCamera(guideCanvas.rootCanvas), out worldInNodeSpace))
            {
                return false;
            }

            // The node's current world z replaces the projected z so only x and y move;
            // localOffset is then added in parent-local units.
            Vector3 local = parent.InverseTransformPoint(new Vector3(worldInNodeSpace.x, worldInNodeSpace.y, node.position.z));
            local.x += localOffset.x;
            local.y += localOffset.y;
            SetLocalPositionIfChanged(node, local);
            return true;
        }

        // 팁 버튼의 크기를 가이드 캔버스 화면 바운딩 + padding으로 재설정
        public static void FitTipSizeTo(RectTransform tipBtn, Vector2 btnBaseSize, Transform spine, Vector3 spineBaseScale, RectTransform target, Vector2 padding, Canvas guideCanvas)
        {
            if (target == null || tipBtn == null || guideCanvas == null)
            {
                return;
            }
            // The base size later becomes a divisor in SetTipSize, so zero or negative values are
            // rejected before any work.
            if (btnBaseSize.x <= 0f || btnBaseSize.y <= 0f)
            {
                return;
            }

            var parent = tipBtn.parent as RectTransform;
            var targetCanvas = GetTargetCanvas(target);
            if (parent == null || targetCanvas == null)
            {
                return;
            }

            // Each corner is projected on its own and min/max gives an axis-aligned box in parent
            // space; corners at (-50,-20) and (50,20) with padding (10,10) give a size of
            // (110,50).
            target.GetWorldCorners(_corners);
            var targetCam = GetCanvasCamera(targetCanvas.rootCanvas);
            var guideCam = GetCanvasCamera(guideCanvas.rootCanvas);
            Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
            for (int i = 0; i < _corners.Length; i++)
            {
                var screen = RectTransformUtility.WorldToScreenPoint(targetCam, _corners[i]);
                Vector2 local;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, guideCam, out local))
                {
                    // If any corner fails to project, the whole fit is abandoned and the button
                    // keeps its old size.
                    return;
                }
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }

            SetTipSize(tipBtn, btnBaseSize, spine, spineBaseScale, (max - min) + padding);
        }

        public static void SetTipSize(RectTransform tipBtn, Vector2 btnBaseSize, Transform spine, Vector3 spineBaseScale, Vector2 size)
        {
            if (tipBtn == null || btnBaseSize.x <= 0f || btnBaseSize.y <= 0f)
            {
                return;
            }
            if (size.x <= 0f || size.y <= 0f)
            {
                return;
            }

            SetSizeDeltaIfChanged(tipBtn, size);

            if (spine == null)
            {
                return;
            }

            // Ratios of new size to base size; base (200,100) and size (300,50) give w 1.5 and h
            // 0.5.
            float w = size.x / btnBaseSize.x;
            float h = size.y / btnBaseSize.y;
            // 90도 회전된 스파인은 가로/세로 스케일 축을 바꿔 적용 (가로형↔세로형 전환 대응)
            bool isRotated90 = Mathf.Abs(Mathf.Repeat(spine.localEulerAngles.z, 180f) - 90f) < 45f;
            // A z angle of 270 wraps to 90, which counts as rotated, so x takes base.x*h and y
            // takes base.y*w.
            var newScale = new Vector3(
                spineBaseScale.x * (isRotated90 ? h : w),
                spineBaseScale.y * (isRotated90 ? w : h),
                spineBaseScale.z);
            SetLocalScaleIfChanged(spine, newScale);
        }

        public static void SetSizeDeltaIfChanged(RectTransform rect, Vector2 size)
        {
            // Differences of 0.01 or less on both axes skip the assignment.
            if (rect != null && !Approximately(rect.sizeDelta, size))
            {
                rect.sizeDelta = size;
            }
        }

        public static void SetLocalScaleIfChanged(Transform t, Vector3 scale)
        {
            if (t == null)
            {
                return;
            }

            var s = t.localScale;
            if (Mathf.Abs(s.x - scale.x) > ScaleTolerance
                || Mathf.Abs(s.y - scale.y) > ScaleTolerance
                || Mathf.Abs(s.z - scale.z) > ScaleTolerance)
            {
                t.localScale = scale;
            }
        }

        public static void SetLocalPositionIfChanged(Transform t, Vector3 position)
        {
            // Unity's Vector3 and Quaternion equality are approximate, so near-equal values are
            // also left unwritten.
            if (t != null && t.localPosition != position)
            {
                t.localPosition = position;
            }
        }

        public static void SetLocalRotationIfChanged(Transform t, Quaternion rotation)
        {
            if (t != null && t.localRotation != rotation)
            {
                t.localRotation = rotation;
            }
        }

        // target이 속한 캔버스를 찾는다. 마지막 타겟의 캔버스를 캐시해 재사용한다.
        private static Canvas GetTargetCanvas(RectTransform target)
        {
            // The cache is used only for the same target while the canvas is alive, active and
            // still an ancestor; otherwise it searches upward again.
            if (target == _cachedTarget && _cachedCanvas != null
                && _cachedCanvas.isActiveAndEnabled && target.IsChildOf(_cachedCanvas.transform))
            {
                return _cachedCanvas;
            }

            _cachedTarget = target;
            // Null when the target has no Canvas ancestor, and both layout methods then bail out.
            _cachedCanvas = target.GetComponentInParent<Canvas>();
            return _cachedCanvas;
        }

        private static bool Approximately(Vector2 a, Vector2 b)
        {
            return Mathf.Abs(a.x - b.x) <= SizeTolerance && Mathf.Abs(a.y - b.y) <= SizeTolerance;
        }

        // Overlay 캔버스는 카메라 없이 변환하므로 null
        public static Camera GetCanvasCamera(Canvas canvas)
        {
            // Screen Space Camera and World Space canvases use worldCamera; canvas itself must not
            // be null.
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }
    }
}
