// Stand-in of DOTween's Ease: the easing curves the code picks.
namespace DG.Tweening
{
    public enum Ease
    {
        Unset,
        Linear,
        InSine,
        OutSine,
        InOutSine,
        InQuad,
        OutQuad,
        InOutQuad,
        InCubic,
        OutCubic,
        InOutCubic,
        OutQuint,
        OutExpo,
        OutElastic,
        InBack,
        OutBack,
        InOutBack
    }
}
