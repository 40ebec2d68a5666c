/*
 * Lists fader event kinds and UI sound kinds, each numbered implicitly from zero in declaration
 * order.
 */
namespace Utility.UI
{
    public enum FaderEventType
    {
        DoFading,
        ResetFader,
        SetFaderImage
    }

    public enum SoundType
    {
        ButtonClick,
        Cancel,
        PageBack,
        Reels,
        SwithClick
    }
}
