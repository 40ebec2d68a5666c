// Stand-in of DOTween's Tweener: a tween that drives one value from its start to its end.
namespace DG.Tweening
{
    public abstract class Tweener : Tween
    {
    }
}
