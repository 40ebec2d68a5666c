// Stand-in of Unity's CanvasRenderer (UI module): holds the colour, alpha and last mesh of a graphic; draws nothing.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private Color _color = Color.white;

        public bool cullTransparentMesh { get; set; }
        public int vertexCount { get; internal set; }
        public Material material { get; set; }

        public void SetColor(Color color) => _color = color;
        public Color GetColor() => _color;
        public float GetAlpha() => _color.a;
        public void SetAlpha(float alpha) => _color.a = alpha;
        public void Clear() => vertexCount = 0;
    }
}
