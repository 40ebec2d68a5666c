// Stand-in of Unity's LineRenderer: holds its points (nothing is drawn).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, this stub has no GetPosition to read points back.
    /// </summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            _positions[index] = position;
        }

    }
}
