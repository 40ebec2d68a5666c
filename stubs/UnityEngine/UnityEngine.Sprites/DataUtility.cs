// Stand-in of Unity's Sprites.DataUtility: texture coordinates of a sprite's rect.
namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        // (xMin, yMin, xMax, yMax) of the sprite's rect in 0..1 of its texture.
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null || sprite.texture.width <= 0 || sprite.texture.height <= 0)
                return new Vector4(0f, 0f, 1f, 1f);
            Rect r = sprite.textureRect;
            float w = sprite.texture.width, h = sprite.texture.height;
            return new Vector4(r.xMin / w, r.yMin / h, r.xMax / w, r.yMax / h);
        }
    }
}
