/*
 * Mesh effect that tints a UI graphic with a vertical gradient, from the bottom colour at the
 * lowest vertex to the top colour at the highest, multiplied into each vertex's own colour.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// 把此檔加到要新增漸層的UI.Text身上即可，此功能不可同時與Outline相關特效使用，即Text不能同時加入此功能與Outline、Shadow等功能，不然會發生此功能不會失效，就是色彩不會變化的問題。

namespace Utility
{
    [AddComponentMenu("UI/Effects/Text Gradient")]
    public class TextGradient : BaseMeshEffect
    {
        [SerializeField]
        private Color _topColor = Color.white;

        [SerializeField]
        private Color _bottomColor = new Color(0.6f, 0.6f, 0.6f, 1f);

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0)
                return;

            List<UIVertex> vertexList = new List<UIVertex>();
            vh.GetUIVertexStream(vertexList);

            float minY = float.MaxValue;
            float maxY = float.MinValue;

            // 找字的上下边界
            for (int i = 0; i < vertexList.Count; i++)
            {
                float y = vertexList[i].position.y;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            float height = maxY - minY;
            // When every vertex shares one y, height falls back to 1 to avoid dividing by zero,
            // and every vertex gets the bottom colour.
            if (height <= 0) height = 1;

            // 根据垂直位置渐变
            for (int i = 0; i < vertexList.Count; i++)
            {
                var vertex = vertexList[i];
                // Example: minY -10 and maxY 30 give height 40; a vertex at y 10 gets 20 / 40 =
                // 0.5, halfway between the two colours.
                float verticalPos = (vertex.position.y - minY) / height;
                Color gradientColor = Color.Lerp(_bottomColor, _topColor, verticalPos);
                // Multiplying keeps the text's own colour and alpha, so white text shows the
                // gradient unchanged.
                vertex.color = gradientColor * vertex.color;
                vertexList[i] = vertex;
            }

            // GetUIVertexStream yields a triangle list, so the mesh is cleared and rebuilt with
            // AddUIVertexTriangleStream.
            vh.Clear();
            vh.AddUIVertexTriangleStream(vertexList);
        }
    }
}
