// Stand-in of Unity's VertexHelper (UI): a list of vertices and triangle indices that a graphic fills.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _verts.Count;

        public void Clear()
        {
            _verts.Clear();
            _indices.Clear();
        }

        public void Dispose() => Clear();

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _verts[i];

        public void SetUIVertex(UIVertex vertex, int i) => _verts[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            _verts.Add(v);
        }

        public void AddVert(UIVertex v) => _verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            _verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) _indices.Add(start + i);
        }

        // The triangles as a flat vertex list, three vertices a triangle.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            if (stream == null) return;
            stream.Clear();
            foreach (var i in _indices) stream.Add(_verts[i]);
        }
    }
}
