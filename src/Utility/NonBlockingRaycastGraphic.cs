/*
 * Draws nothing: its mesh is cleared on every rebuild, leaving an invisible Graphic.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class NonBlockingRaycastGraphic : Graphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }
}
