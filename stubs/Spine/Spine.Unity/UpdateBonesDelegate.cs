// Stand-in of spine-unity's UpdateBonesDelegate: a hook into a skeleton component's update.
namespace Spine.Unity
{
    public delegate void UpdateBonesDelegate(ISkeletonAnimation animated);
}
