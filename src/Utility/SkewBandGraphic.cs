/*
 * Draws a single-colour parallelogram filling the rect, its top edge shifted right and its bottom
 * edge shifted left by half of _skew each.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 平行四邊形單色 Mesh；上下邊均水平、左右邊相互平行，僅向同一方向傾斜。
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class SkewBandGraphic : MaskableGraphic
    {
        [SerializeField] private float _skew = 14f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // E.g. the default 14 moves the top corners 7 units right and the bottom corners 7
            // left, a 14-unit lean overall.
            float offset = _skew * 0.5f;
            Color32 c = color;

            vh.AddVert(new Vector3(r.xMin - offset, r.yMin), c, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin + offset, r.yMax), c, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax + offset, r.yMax), c, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax - offset, r.yMin), c, new Vector4(1f, 0f));

            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }
}
