// Stand-in of Unity's RenderTexture: a render target of a given size, pooled by GetTemporary.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> _pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
        }

        public int depth { get; set; }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Create allocates nothing here and always reports success.
        /// </summary>
        public bool Create() => true;

        /// <summary>
        /// Release is empty here, while Unity frees the texture's GPU memory.
        /// </summary>
        public void Release() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
        {
            _pool.RemoveAll(rt => rt == null);
            for (int i = 0; i < _pool.Count; i++)
            {
                var rt = _pool[i];
                if (rt.m_Width == width && rt.m_Height == height && rt.depth == depthBuffer)
                {
                    _pool.RemoveAt(i);
                    return rt;
                }
            }
            var created = new RenderTexture(width, height, depthBuffer);
            created.Create();
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !_pool.Contains(temp)) _pool.Add(temp);
        }
    }
}
