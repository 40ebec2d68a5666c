// Stand-in of Unity's Font: no glyph data, a plain metric (0.55 em for narrow characters, 0.3 em for a space, a full em for wide ones).
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font() { }

        public Font(string name)
        {
            this.name = name;
        }

        public bool dynamic => true;

        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : 16;
            float advance = Advance(ch, s);
            info = new CharacterInfo
            {
                index = ch,
                size = size,
                style = style,
                advance = Mathf.RoundToInt(advance),
                glyphWidth = Mathf.RoundToInt(advance),
                glyphHeight = s,
                minX = 0,
                maxX = Mathf.RoundToInt(advance),
                minY = -Mathf.RoundToInt(s * 0.2f),
                maxY = Mathf.RoundToInt(s * 0.8f),
            };
            return true;
        }

        // The advance of one character at a pixel size; shared with TextGenerator.
        internal static float Advance(char c, float size)
        {
            if (c == '\n' || c == '\r' || char.IsControl(c) || c == '\u200B') return 0f;
            if (c == ' ' || c == '\u00A0') return size * 0.3f;
            return IsWide(c) ? size : size * 0.55f;
        }

        internal static bool IsWide(char c) =>
            (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) ||
            (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) ||
            (c >= 0xFFE0 && c <= 0xFFE6) || char.IsSurrogate(c);
    }
}
