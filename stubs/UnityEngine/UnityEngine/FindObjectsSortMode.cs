// Stand-in of Unity's FindObjectsSortMode enum.
namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
}
