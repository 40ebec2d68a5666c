// Stand-in of Unity's Renderer: holds its material (nothing is drawn).
namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material _material;
        private bool _ownsMaterial;

        public bool enabled { get; set; } = true;

        // As in Unity, the first read makes this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!_ownsMaterial)
                {
                    _material = _material != null ? new Material(_material) : new Material(Shader.Find("Sprites/Default"));
                    _ownsMaterial = true;
                }
                return _material;
            }
            set
            {
                _material = value;
                _ownsMaterial = true;
            }
        }
    }
}
