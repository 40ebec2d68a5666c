// Stand-in of spine-unity's UpdateMode: how much of a skeleton component updates each frame.
namespace Spine.Unity
{
    public enum UpdateMode
    {
        Nothing,
        FullUpdate
    }
}
