// Stand-in of DOTween's EaseFunction: a custom ease, returning the eased progress.
namespace DG.Tweening
{
    public delegate float EaseFunction(float time, float duration, float overshootOrAmplitude, float period);
}
