// Stand-in of Unity's Outline (UI): four shadow copies of the mesh, one per diagonal.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    /// <summary>
    /// Draws four tinted copies, offset diagonally by effectDistance, beneath the original
    /// vertices.
    /// </summary>
    public class Outline : Shadow
    {
        protected Outline() { }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            int count = verts.Count;
            int start = 0;
            foreach (var (x, y) in new[] { (1f, 1f), (1f, -1f), (-1f, 1f), (-1f, -1f) })
            {
                ApplyShadow(verts, effectColor, start, start + count, effectDistance.x * x, effectDistance.y * y);
                start += count;
            }
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
