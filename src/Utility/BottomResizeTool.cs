/*
 * Adjusts a bottom UI element once in Awake, only on the tablet layout path with a normal window.
 * On Android wider than 1080 pixels it widens the rect to the screen on tablets and scales it
 * uniformly otherwise. On platforms other than Android, the macOS editor and iPhone it widens the
 * rect, and on the macOS editor and iPhone it does nothing.
 */
using DG.Tweening;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    public class BottomResizeTool : MonoBehaviour
    {
        private void Awake()
        {
            if (!ScreenMetrics.UseTabletLayoutPath)
            {
                return;
            }

            if (ScreenMetrics.IsAbnormalWindow)
            {
                return;
            }

            switch (Application.platform)
            {
                case RuntimePlatform.OSXEditor:
                {
                    break;
                }
                case RuntimePlatform.IPhonePlayer:
                {
                    break;
                }
                case RuntimePlatform.Android:
                {
                    if (Screen.width > 1080)
                    {
                        if (Singleton<StaticData>.Inst.IsTablet())
                        {
                            Table();
                        }
                        else
                        {
                            float scale = Scale();
                            GetComponent<RectTransform>().localScale = new Vector3(scale, scale, scale);
                        }
                    }

                    break;
                }
                default:
                {
                    Table();
                    break;
                }
            }
        }

        /// <summary>
        /// Keeps the current height and sets the sizeDelta width to Screen.width in pixels; at 1080
        /// pixels wide or less it changes nothing.
        /// </summary>
        private void Table()
        {
            if (Screen.width > 1080)
            {
                var rectTransform = GetComponent<RectTransform>();
                float sizeHeight = rectTransform.rect.height;
                rectTransform.sizeDelta = new Vector2(Screen.width, sizeHeight);
            }
        }

        private float Scale()
        {
            float designWidth = 1080f;
            float designHeight = 2400f;
            float scaleX = Screen.width / designWidth;
            float scaleY = Screen.height / designHeight;
            // Example: a 1440x3200 screen gives min(1.333, 1.333), clamped to 1.2.
            return Mathf.Clamp(Mathf.Min(scaleX, scaleY), 0.6f, 1.2f);
        }
    }
}
