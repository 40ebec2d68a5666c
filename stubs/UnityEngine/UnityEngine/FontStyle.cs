// Stand-in of Unity's FontStyle enum.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal, Bold, Italic, BoldAndItalic,
    }
}
