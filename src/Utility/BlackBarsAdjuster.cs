/*
 * Sizes two side bars so that a screen wider than the 1080 by 2400 reference shape gets bars
 * covering the extra width, while narrower or equal screens get zero-size bars. The screen is
 * first scaled to the reference height, so bar widths are in reference units.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class BlackBarsAdjuster : MonoBehaviour
    {
        public RectTransform leftBar;
        public RectTransform rightBar;
        float referenceWidth = 1080f;
        float referenceHeight = 2400f;

        void Start()
        {
        }

        void AdjustBlackBars()
        {
            // 螢幕解析度
            float actualWidth = Screen.width;
            float actualHeight = Screen.height;

            // 根據實際寬高比計算調整量
            float actualAspectRatio = actualWidth / actualHeight;
            float referenceAspectRatio = referenceWidth / referenceHeight;

            if (actualAspectRatio > referenceAspectRatio)
            {
                // Example: a 1440 by 2560 screen gives a scale of 0.9375 and a scaled width of
                // 1350. The difference is 270 once made positive, so each bar is 135 wide.
                float widthScale = referenceHeight / actualHeight;
                float widthDifference = referenceWidth - actualWidth * widthScale;
                if (widthDifference < 0)
                {
                    widthDifference = -widthDifference;
                }

                float adjustmentWidth = widthDifference / 2f;
                leftBar.sizeDelta = new Vector2(adjustmentWidth, leftBar.sizeDelta.y);
                rightBar.sizeDelta = new Vector2(adjustmentWidth, rightBar.sizeDelta.y);
            }
            else
            {
                leftBar.sizeDelta = Vector2.zero;
                rightBar.sizeDelta =Vector2.zero;
            }
        }
    }
}
