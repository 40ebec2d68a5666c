// Stand-in of Unity's ParticleSystemStopAction enum.
namespace UnityEngine
{
    public enum ParticleSystemStopAction
    {
        None, Disable, Destroy, Callback,
    }
}
