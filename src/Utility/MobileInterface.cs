using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Calls into the phone's native layer. Outside a phone there is no in-app web view, so a page
    /// opens in the system browser.
    /// </summary>
    public class MobileInterface : Singleton<MobileInterface>
    {
        /// <summary>
        /// Shows <paramref name="url"/> with a title bar; the margins are the native view's top
        /// and bottom insets (unused by the browser).
        /// </summary>
        public void WebView(string url, string topMargin, string bottomMargin, string title)
        {
            if (string.IsNullOrEmpty(url)) return;
            Application.OpenURL(url);
        }
    }
}
