// Stand-in of Unity's GL: immediate GPU commands, which do nothing here.
namespace UnityEngine
{
    public sealed class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
