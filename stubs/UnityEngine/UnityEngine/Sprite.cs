// Stand-in of Unity's Sprite: a rectangle of a texture with pivot, border and pixels per unit.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Texture2D _texture;
        private Rect _rect;
        private Vector2 _pivot;
        private float _pixelsPerUnit;
        private Vector4 _border;

        // A sprite made without Create (a placeholder for a missing asset) is a blank 4x4 one.
        private Sprite()
        {
            _texture = Texture2D.whiteTexture;
            _rect = new Rect(0f, 0f, 4f, 4f);
            _pivot = new Vector2(2f, 2f);
            _pixelsPerUnit = 100f;
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        // pivot is given normalized (0..1 of rect); Sprite.pivot returns it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            // extrude and meshType are ignored: vertices and uv below are always the rect's four
            // corners, where Unity's Tight mesh follows the opaque pixels.
            return new Sprite
            {
                _texture = texture,
                _rect = rect,
                _pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                _pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                _border = border,
            };
        }

        public Texture2D texture => _texture;
        public Rect rect => _rect;
        public Rect textureRect => _rect;
        public Vector2 pivot => _pivot;
        public float pixelsPerUnit => _pixelsPerUnit;
        public Vector4 border => _border;
        /// <summary>
        /// packed is fixed at false and packingMode at Rectangle, so no sprite here is ever
        /// atlas-packed.
        /// </summary>
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;

        public Bounds bounds
        {
            get
            {
                float w = _rect.width / _pixelsPerUnit, h = _rect.height / _pixelsPerUnit;
                var center = new Vector3(w * 0.5f - _pivot.x / _pixelsPerUnit, h * 0.5f - _pivot.y / _pixelsPerUnit, 0f);
                return new Bounds(center, new Vector3(w, h, 0f));
            }
        }

        // The four corners of the rect, in units relative to the pivot (bottom-left, top-left, top-right, bottom-right).
        public Vector2[] vertices
        {
            get
            {
                float x0 = -_pivot.x / _pixelsPerUnit, y0 = -_pivot.y / _pixelsPerUnit;
                float x1 = x0 + _rect.width / _pixelsPerUnit, y1 = y0 + _rect.height / _pixelsPerUnit;
                return new[] { new Vector2(x0, y0), new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x1, y0) };
            }
        }

        // The same corners as texture coordinates (0..1 of the texture).
        public Vector2[] uv
        {
            get
            {
                float tw = _texture != null && _texture.width > 0 ? _texture.width : 1f;
                float th = _texture != null && _texture.height > 0 ? _texture.height : 1f;
                float u0 = _rect.x / tw, v0 = _rect.y / th, u1 = (_rect.x + _rect.width) / tw, v1 = (_rect.y + _rect.height) / th;
                return new[] { new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0) };
            }
        }
    }
}
