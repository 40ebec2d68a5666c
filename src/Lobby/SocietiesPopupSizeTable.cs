/*
 * Maps a SocietiesPopupSize to a fixed body size: all sizes share the 952 width and differ only in
 * height.
 */
using UnityEngine;

namespace Lobby
{
    // Popup body sizes shared by every SocietiesPopupFrame.
    public static class SocietiesPopupSizeTable
    {
        public const float Width = 952f;
        public const float SmallHeight = 760f;
        public const float MediumHeight = 1320f;
        public const float LargeHeight = 1780f;

        public static Vector2 Get(SocietiesPopupSize size)
        {
            switch (size)
            {
                case SocietiesPopupSize.Small:
                    return new Vector2(Width, SmallHeight);
                case SocietiesPopupSize.Medium:
                    return new Vector2(Width, MediumHeight);
                // Large and any value not listed above both get the large height.
                default:
                    return new Vector2(Width, LargeHeight);
            }
        }
    }
}
