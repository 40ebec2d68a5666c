// Stand-in of Unity's SpriteAtlas (U2D): no packed art, so GetSprite gives a blank sprite of that name (one per name).
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        public string tag => name;

        public Sprite GetSprite(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_sprites.TryGetValue(name, out var sprite) && sprite != null) return sprite;
            sprite = Sprite.Create(new Texture2D(4, 4) { name = this.name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            _sprites[name] = sprite;
            return sprite;
        }

        public bool CanBindTo(Sprite sprite) => sprite != null && _sprites.ContainsValue(sprite);
    }
}
