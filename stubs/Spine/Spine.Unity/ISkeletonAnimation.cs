// Stand-in of spine-unity's ISkeletonAnimation: a component that animates a skeleton and exposes its update hooks.
namespace Spine.Unity
{
    public interface ISkeletonAnimation
    {
        event UpdateBonesDelegate UpdateLocal;
        event UpdateBonesDelegate UpdateComplete;
        Skeleton Skeleton { get; }
    }
}
