// Stand-in of Unity's FindObjectsInactive enum.
namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
}
