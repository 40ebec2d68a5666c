// Stand-in of Unity's Bounds: an axis-aligned box given by centre and size.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Bounds, this stub has no min, max, Contains, Encapsulate or Intersects.
    /// </summary>
    [Serializable]
    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = new Vector3(size.x * 0.5f, size.y * 0.5f, size.z * 0.5f);
        }

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }

        public Vector3 size
        {
            get => new Vector3(m_Extents.x * 2f, m_Extents.y * 2f, m_Extents.z * 2f);
            set => m_Extents = new Vector3(value.x * 0.5f, value.y * 0.5f, value.z * 0.5f);
        }

    }
}
