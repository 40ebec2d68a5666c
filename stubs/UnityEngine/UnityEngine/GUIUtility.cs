// Stand-in of Unity's GUIUtility: the system clipboard is a string held in memory.
namespace UnityEngine
{
    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
