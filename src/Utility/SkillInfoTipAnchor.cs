/*
 * Places a popup RectTransform beside a target RectTransform, working in the popup parent's local
 * space. It converts the target's top-edge and bottom-edge midpoints from world space to screen
 * space, then into that parent space. It picks the side, clamps the popup inside the parent with
 * padding, and writes the result as an anchoredPosition.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Anchors a popup just outside an already-laid-out RectTransform,
    /// preferring the area above it and flipping below when it does not fit.
    ///
    /// Call AFTER the target has been positioned and the popup sized
    /// (the popup is measured from its current rect).
    /// </summary>
    public static class SkillInfoTipAnchor
    {
        private const float DEFAULT_GAP = 16f;
        private const float EDGE_PADDING = 8f;
        /// <summary>
        /// Scratch buffer that GetWorldCorners refills on every call, so nothing is allocated per
        /// placement; its contents only hold for the current call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        public static void PlaceNear(RectTransform view, RectTransform target, float gap = DEFAULT_GAP)
        {
            if (view == null || target == null) return;

            var parent = view.parent as RectTransform;
            if (parent == null) return;

            var cam = GetUICamera(view);

            // Unity returns the corners as bottom-left, top-left, top-right, bottom-right, so 1
            // and 2 span the top edge and 0 and 3 span the bottom edge.
            target.GetWorldCorners(Corners);
            var topMid    = RectTransformUtility.WorldToScreenPoint(cam, (Corners[1] + Corners[2]) * 0.5f);
            var bottomMid = RectTransformUtility.WorldToScreenPoint(cam, (Corners[0] + Corners[3]) * 0.5f);

            // If either point cannot be mapped into the parent, the popup keeps its previous
            // position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, topMid, cam, out Vector2 topLocal))
                return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, bottomMid, cam, out Vector2 bottomLocal))
                return;

            Rect pr = parent.rect;
            float popupWidth  = view.rect.width;
            float popupHeight = view.rect.height;

            // Flip only when the preferred side cannot fit.
            bool canOpenAbove = topLocal.y + gap + popupHeight <= pr.yMax - EDGE_PADDING;
            // A pivot y of 0 makes targetY the popup's bottom edge when it opens above the target,
            // and a pivot y of 1 makes targetY its top edge when it opens below.
            view.pivot = new Vector2(0.5f, canOpenAbove ? 0f : 1f);

            float targetY = canOpenAbove ? topLocal.y + gap : bottomLocal.y - gap;
            // When opening below, the clamp can push the popup back over the target. Example: the
            // bottom midpoint is at -450 with a gap of 16, giving -466. With yMin -500 and a
            // height of 200, the minimum is -292, so the popup's top edge goes to -292.
            targetY = canOpenAbove
                ? Mathf.Clamp(targetY, pr.yMin + EDGE_PADDING, pr.yMax - EDGE_PADDING - popupHeight)
                : Mathf.Clamp(targetY, pr.yMin + EDGE_PADDING + popupHeight, pr.yMax - EDGE_PADDING);

            float halfW   = popupWidth * 0.5f;
            float minCenX = pr.xMin + EDGE_PADDING + halfW;
            float maxCenX = pr.xMax - EDGE_PADDING - halfW;
            // If the popup is wider than the parent minus padding, there is no valid range, and it
            // is centred at x 0.
            float targetX = minCenX <= maxCenX ? Mathf.Clamp(topLocal.x, minCenX, maxCenX) : 0f;

            // anchoredPosition is measured from the anchor point, so the anchor centre is
            // expressed in parent-local space and subtracted. Example: anchors at (0,0), parent
            // pivot 0.5 and width 800 give -400 in x, so a target x of 100 becomes 500.
            Vector2 anchorCenter01   = (view.anchorMin + view.anchorMax) * 0.5f;
            Vector2 parentPivotLocal = new Vector2((anchorCenter01.x - parent.pivot.x) * pr.width,
                                                   (anchorCenter01.y - parent.pivot.y) * pr.height);

            view.anchoredPosition = new Vector2(targetX, targetY) - parentPivotLocal;
        }

        private static Camera GetUICamera(RectTransform view)
        {
            // RectTransformUtility expects a null camera for overlay canvases; other render modes
            // use the root canvas's world camera.
            var canvas = view.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }
    }
}
