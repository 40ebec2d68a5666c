// Stand-in of EasingCore's Ease: the easing curves the code names.
namespace EasingCore
{
    public enum Ease
    {
        Linear,
        InQuad,
        OutQuad,
        InOutQuad,
        InCubic,
        OutCubic,
        InOutCubic,
    }
}
