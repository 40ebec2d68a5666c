// Stand-in of DOTween's LinkBehaviour: what a tween does as its linked GameObject changes.
namespace DG.Tweening
{
    public enum LinkBehaviour
    {
        KillOnDestroy,
        PlayOnEnable,
        PauseOnDisablePlayOnEnable
    }
}
