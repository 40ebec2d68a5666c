// Stand-in of Unity's Shadow (UI): adds an offset, tinted copy of the mesh under it.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Shadow : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] private bool m_UseGraphicAlpha = true;

        protected Shadow() { }

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; if (graphic != null) graphic.SetVerticesDirty(); } }

        // Copies verts[start..end) to the end of the list, offset by (x, y) and tinted, then swaps them to the front.
        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            for (int i = start; i < end; i++)
            {
                var v = verts[i];
                var copy = v;
                copy.position = v.position + new Vector3(x, y, 0f);
                var c = color;
                if (m_UseGraphicAlpha) c.a = (byte)(c.a * v.color.a / 255);
                copy.color = c;
                verts.Add(v);
                verts[i] = copy;
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var output = new List<UIVertex>();
            vh.GetUIVertexStream(output);
            ApplyShadow(output, effectColor, 0, output.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }
    }
}
