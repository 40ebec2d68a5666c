// Stand-in of Unity's Canvas (UI module): plain settings; a root screen-space canvas covers the screen (world units are
// screen pixels); willRenderCanvases and ForceUpdateCanvases run the UI rebuilds.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        private static readonly List<Canvas> s_All = new List<Canvas>();

        public Canvas()
        {
            s_All.Add(this);
        }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;

        public bool isRootCanvas
        {
            get
            {
                var p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        // The outermost canvas above this one (itself when it has none above it).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        private static bool s_Sending;

        // Sizes a root screen-space canvas to the screen at the given scale factor, centred on it.
        internal void FitToScreen(float scale)
        {
            scaleFactor = scale;
            var rt = transform as RectTransform;
            if (rt == null) return;
            var size = new Vector2(Screen.width / scale, Screen.height / scale);
            if (rt.sizeDelta.x == size.x && rt.sizeDelta.y == size.y && rt.localScale.x == scale) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.localScale = new Vector3(scale, scale, scale);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        // Root screen-space canvases without a CanvasScaler cover the screen at scale 1.
        private static void FitRootCanvases()
        {
            for (int i = s_All.Count - 1; i >= 0; i--)
            {
                var c = s_All[i];
                if (c is null || c.m_Destroyed) { s_All.RemoveAt(i); continue; }
                if (!c.isActiveAndEnabled || c.renderMode == RenderMode.WorldSpace || !c.isRootCanvas) continue;
                var scaler = c.GetComponent<CanvasScaler>();
                if (scaler != null && scaler.enabled) continue;
                c.FitToScreen(1f);
            }
        }

        // Runs what Unity runs before the canvases render: the listeners (not again from inside one of them), then the
        // pending layout and graphic rebuilds.
        public static void ForceUpdateCanvases()
        {
            FitRootCanvases();
            if (!s_Sending)
            {
                s_Sending = true;
                try
                {
                    foreach (var d in willRenderCanvases?.GetInvocationList() ?? new System.Delegate[0])
                    {
                        try { ((WillRenderCanvases)d)(); }
                        catch (System.Exception e) { Debug.LogException(e); }
                    }
                }
                finally { s_Sending = false; }
            }
            CanvasUpdateRegistry.PerformUpdate();
        }
    }
}
