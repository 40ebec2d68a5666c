// Stand-in of Spine's MixBlend: how an applied animation blends with the current pose.
namespace Spine
{
    public enum MixBlend
    {
        Setup
    }
}
