// Stand-in of DOTween's TweenCallback: a tween's event handler.
namespace DG.Tweening
{
    public delegate void TweenCallback();
}
