// Stand-in of Unity's GUIStyleState: the colour of one state of a GUIStyle.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }
}
