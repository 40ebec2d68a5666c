// Stand-in of Unity's GUI: immediate-mode drawing, which draws nothing here.
namespace UnityEngine
{
    public class GUI
    {
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}
