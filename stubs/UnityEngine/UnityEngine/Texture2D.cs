// Stand-in of Unity's Texture2D: a pixel buffer in memory; LoadImage reads the size of a PNG or JPEG.
namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private static Texture2D _white;

        // A texture made without a size (a placeholder for a missing asset) is a blank 4x4 one.
        private Texture2D() : this(4, 4) { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored in this stub, while Unity builds a mipmap chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = Color.white;
                }
                return _white;
            }
        }

        private void Allocate(int w, int h)
        {
            m_Width = w < 0 ? 0 : w;
            m_Height = h < 0 ? 0 : h;
            _pixels = new Color[m_Width * m_Height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            _pixels[y * m_Width + x] = color;
        }

        public void Apply() => Apply(true, false);

        /// <summary>
        /// Apply uploads nothing here: unlike Unity, which copies the pixels to the GPU, it only
        /// clears isReadable when asked, and updateMipmaps is ignored.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        // Reads only the image size (PNG IHDR or JPEG SOF); the pixels stay blank.
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (!TryReadSize(data, out int w, out int h)) return false;
            Allocate(w, h);
            if (markNonReadable) isReadable = false;
            return true;
        }

        private static bool TryReadSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 24) return false;
            if (d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }
}
