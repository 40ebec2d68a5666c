// Stand-in of Unity's GUIStyle: the settings of immediate-mode text.
namespace UnityEngine
{
    public sealed class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>
        /// Only these five settings exist here, so only they are copied. Unity's GUIStyle also
        /// carries a font, margins, padding and the other states, which code using this stub cannot
        /// set.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }
}
