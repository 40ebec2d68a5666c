/*
 * Tints a button image half grey while disabled and back to white otherwise; a null image is
 * ignored.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>社團按鈕的不可用外觀：不可用時圖片壓暗，可用時恢復原色。</summary>
    public static class SocietiesDisabledMask
    {
        private static readonly Color DisabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        public static void Apply(Image image, bool disabled)
        {
            if (image == null) return;
            // White leaves the sprite at its own colours.
            image.color = disabled ? DisabledColor : Color.white;
        }
    }
}
