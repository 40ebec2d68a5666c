// Stand-in of DOTween's UpdateType: tweens run in the frame's Update.
namespace DG.Tweening
{
    public enum UpdateType
    {
        Normal
    }
}
