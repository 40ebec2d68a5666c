// Stand-in of Spine's MixDirection: whether an animation is mixing in or out.
namespace Spine
{
    public enum MixDirection
    {
        In
    }
}
