// Stand-in of Unity's CharacterInfo: the metrics of one glyph as Font.GetCharacterInfo reports them.
namespace UnityEngine
{
    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance;
        public int glyphWidth;
        public int glyphHeight;
        public int minX;
        public int maxX;
        public int minY;
        public int maxY;
    }
}
