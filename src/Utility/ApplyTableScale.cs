/*
 * Scales the listed RectTransforms uniformly on tablets, based on how the current screen compares
 * with the 1080×2400 design size. It does this once in Awake and returns without changing anything
 * unless the tablet layout path is on, the window is normal and StaticData reports a tablet.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class ApplyTableScale : MonoBehaviour
    {
        [SerializeField] bool withWidth = true;
        [SerializeField] bool withHeight = true;
        [SerializeField] List<RectTransform> rects = new();
        [SerializeField] bool isPopUp;

        const float DesignWidth = 1080f;
        const float DesignHeight = 2400f;

        void Awake()
        {
            if (!ScreenMetrics.UseTabletLayoutPath) return;

            if (ScreenMetrics.IsAbnormalWindow) return;

            if (!StaticData.Inst.IsTablet()) return;

            float uniformScaleWidth = UnityEngine.Screen.width / DesignWidth;
            float uniformScaleHeight = UnityEngine.Screen.height / DesignHeight;
            float rightScale = 1f;

            // Example for a 1536×2048 screen: width ratio 1.422 and height ratio 0.853 average to
            // 1.138, and a pop-up uses 0.45 instead of 0.5, giving 1.024. A pop-up with only one
            // axis, or neither axis selected, falls through and keeps scale 1.
            if (withWidth && withHeight && !isPopUp)
                rightScale = (uniformScaleWidth + uniformScaleHeight) * 0.5f;
            else if (withWidth && withHeight && isPopUp)
                rightScale = (uniformScaleWidth + uniformScaleHeight) * 0.45f;
            else if (withWidth && !withHeight && !isPopUp)
                rightScale = uniformScaleWidth;
            else if (!withWidth && withHeight && !isPopUp)
                rightScale = uniformScaleHeight;

            foreach (var rect in rects)
                rect.localScale = new Vector3(rightScale, rightScale, 1f);
        }
    }
}
