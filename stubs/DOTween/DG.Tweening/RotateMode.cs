// Stand-in of DOTween's RotateMode: shortest way, or the plain angles beyond 360.
namespace DG.Tweening
{
    public enum RotateMode
    {
        Fast,
        FastBeyond360
    }
}
