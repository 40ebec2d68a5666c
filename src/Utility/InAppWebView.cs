using UnityEngine;

namespace Utility
{
    /// <summary>
    /// One web page shown inside the app over a RectTransform's rectangle. This build has no
    /// native web view, so the page is held as state (address, frame, visibility) and not drawn.
    /// </summary>
    public static class InAppWebView
    {
        public static string Url { get; private set; }
        public static RectTransform Frame { get; private set; }
        public static bool IsOpen => Url != null;
        public static bool IsVisible { get; private set; }

        /// <summary>Opens url over frame's rectangle, replacing any page already open; it starts visible.</summary>
        public static void Open(string url, RectTransform frame)
        {
            Url = url ?? "";
            Frame = frame;
            IsVisible = true;
        }

        /// <summary>Hides or shows the open page without closing it; nothing happens when none is open.</summary>
        public static void SetVisible(bool visible)
        {
            if (!IsOpen)
                return;
            IsVisible = visible;
        }

        public static void Close()
        {
            Url = null;
            Frame = null;
            IsVisible = false;
        }
    }
}
