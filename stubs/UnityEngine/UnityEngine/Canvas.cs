// Stand-in of Unity's Canvas (UI module): plain settings; willRenderCanvases and ForceUpdateCanvases run the UI rebuilds.
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public bool pixelPerfect { get; set; }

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

        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);

        // Runs what Unity runs before the canvases render: the listeners, then the pending layout and graphic rebuilds.
        public static void ForceUpdateCanvases()
        {
            willRenderCanvases?.Invoke();
            CanvasUpdateRegistry.PerformUpdate();
        }

        internal static void SendWillRenderCanvases() => ForceUpdateCanvases();
    }
}
