// Stand-in of Unity's ThreadPriority (Application.backgroundLoadingPriority).
namespace UnityEngine
{
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
}
