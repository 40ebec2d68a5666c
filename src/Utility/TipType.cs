/*
 * Defines tip display styles and tip events; the first three members of the two enums share the
 * values 0, 1 and 2.
 */
namespace Utility
{
    public enum TipType
    {
        Normal = 0,
        Fade = 1,
        TopToBottom = 2,
    }

    public enum TipEventType
    {
        Normal,
        Fade,
        TopToBottom,
        HideCanvas
    }
}
