// Stand-in of Unity's ForcedCrashCategory enum.
namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory
    {
        AccessViolation,
        FatalError,
        Abort,
        PureVirtualFunction,
    }
}
