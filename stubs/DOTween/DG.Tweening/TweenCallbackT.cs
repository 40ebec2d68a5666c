// Stand-in of DOTween's TweenCallback<T>: a handler that gets a value (DOVirtual).
namespace DG.Tweening
{
    public delegate void TweenCallback<in T>(T value);
}
