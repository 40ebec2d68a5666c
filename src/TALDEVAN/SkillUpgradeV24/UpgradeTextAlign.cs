/*
 * Moves every vertex of a UI Graphic's mesh by one shared offset. With centerVisibleLine, the
 * horizontal extent of the vertices is centered on x = 0. With bottomVisibleLine, the lowest
 * vertex is moved onto the bottom edge of the RectTransform. The mesh is read as a triangle list
 * and written back, so only positions change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TALDEVAN.SkillUpgradeV24
{
	[RequireComponent(typeof(Graphic))]
	public sealed class UpgradeTextAlign : BaseMeshEffect
	{
		public bool centerVisibleLine;
		public bool bottomVisibleLine;

		/// <summary>
		/// The list is reused across rebuilds to avoid allocating a new vertex list each time.
		/// </summary>
		private readonly List<UIVertex> _stream = new List<UIVertex>();

		public override void ModifyMesh(VertexHelper vh)
		{
			if (!IsActive()) return;
			if (!centerVisibleLine && !bottomVisibleLine) return;

			_stream.Clear();
			vh.GetUIVertexStream(_stream);
			if (_stream.Count == 0) return;

			float xShift = 0f;
			float yShift = 0f;

			if (centerVisibleLine)
			{
				float minX = float.MaxValue;
				float maxX = float.MinValue;
				foreach (UIVertex v in _stream)
				{
					minX = Mathf.Min(minX, v.position.x);
					maxX = Mathf.Max(maxX, v.position.x);
				}
				// The extent's midpoint moves to zero. For example, a minX of -40 and a maxX of 60
				// give a shift of -10, so the extent becomes -50 to 50.
				xShift = -(minX + maxX) * 0.5f;
			}

			if (bottomVisibleLine)
			{
				float minY = float.MaxValue;
				foreach (UIVertex v in _stream) minY = Mathf.Min(minY, v.position.y);
				// For example, a rect yMin of -20 and a lowest vertex at -12 give a shift of -8,
				// which puts that vertex on the bottom edge.
				yShift = graphic.rectTransform.rect.yMin - minY;
			}

			for (int i = 0; i < _stream.Count; i++)
			{
				UIVertex v = _stream[i];
				v.position.x += xShift;
				v.position.y += yShift;
				_stream[i] = v;
			}

			vh.Clear();
			// GetUIVertexStream returns three vertices per triangle, so the mesh is rebuilt with
			// the triangle stream call.
			vh.AddUIVertexTriangleStream(_stream);
		}
	}
}
