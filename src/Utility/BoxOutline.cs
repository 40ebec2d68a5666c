/*
 * Draws a filled outline by copying the UI mesh once at every offset on a grid around it, with the
 * centre left out. ModifyMesh reads the graphic's triangle stream and lets Shadow.ApplyShadow turn
 * each block into a tinted, shifted copy. It then rebuilds the mesh from the grown list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// Thick outline: shadow copies of the mesh on a grid of (2X+1) x (2Y+1) offsets spanning
    /// effectDistance, so the outline is filled instead of four corner copies.
    /// </summary>
    public class BoxOutline : Shadow
    {
        [SerializeField] private int m_HalfSampleCountX = 1;
        [SerializeField] private int m_HalfSampleCountY = 1;

        public int halfSampleCountX
        {
            get => m_HalfSampleCountX;
            // The setters clamp to 1..20 and mark the vertices dirty, so the mesh is rebuilt with
            // the new grid.
            set { m_HalfSampleCountX = Mathf.Clamp(value, 1, 20); if (graphic != null) graphic.SetVerticesDirty(); }
        }

        public int halfSampleCountY
        {
            get => m_HalfSampleCountY;
            set { m_HalfSampleCountY = Mathf.Clamp(value, 1, 20); if (graphic != null) graphic.SetVerticesDirty(); }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            int count = verts.Count;
            int start = 0;
            // Offsets step evenly out to effectDistance: with effectDistance (4, -4) and both
            // halves at 2, the steps are 2 and -2, so each axis gets offsets -4, -2, 0, 2, 4.
            float stepX = effectDistance.x / m_HalfSampleCountX;
            float stepY = effectDistance.y / m_HalfSampleCountY;
            for (int x = -m_HalfSampleCountX; x <= m_HalfSampleCountX; x++)
            {
                for (int y = -m_HalfSampleCountY; y <= m_HalfSampleCountY; y++)
                {
                    if (x == 0 && y == 0) continue;
                    // Each call turns verts[start, start+count) into a copy and appends the
                    // originals, so the list grows by count and the real mesh stays last, drawn
                    // above the 8 copies that halves of 1 give.
                    ApplyShadow(verts, effectColor, start, start + count, stepX * x, stepY * y);
                    start += count;
                }
            }
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
