// Stand-in of Unity's CanvasUpdateRegistry (UI): the pending layout and graphic rebuilds, run before the canvases "render".
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public static class CanvasUpdateRegistry
    {
        private static readonly List<RectTransform> s_LayoutRoots = new List<RectTransform>();
        private static readonly List<Graphic> s_Graphics = new List<Graphic>();
        private static bool s_Updating;

        internal static void MarkLayout(RectTransform rect)
        {
            if (rect != null && !s_LayoutRoots.Contains(rect)) s_LayoutRoots.Add(rect);
        }

        internal static void MarkGraphic(Graphic graphic)
        {
            if (graphic != null && !s_Graphics.Contains(graphic)) s_Graphics.Add(graphic);
        }

        // Runs the pending layout rebuilds, then the pending mesh rebuilds; an exception is logged, as Unity does.
        internal static void PerformUpdate()
        {
            if (s_Updating) return;
            s_Updating = true;
            try
            {
                // Roots rebuild in mark order; Unity sorts its layout queue by parent depth. Marks
                // made during the run wait for the next call; Unity refuses them with an error.
                var roots = s_LayoutRoots.ToArray();
                s_LayoutRoots.Clear();
                foreach (var root in roots)
                {
                    if (root == null) continue;
                    try { LayoutRebuilder.ForceRebuildLayoutImmediate(root); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                var graphics = s_Graphics.ToArray();
                s_Graphics.Clear();
                foreach (var g in graphics)
                {
                    if (g == null || !g.IsActive()) continue;
                    try { g.RebuildNow(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            finally
            {
                s_Updating = false;
            }
        }
    }
}
