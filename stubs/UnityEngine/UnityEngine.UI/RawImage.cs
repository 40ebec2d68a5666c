// Stand-in of Unity's RawImage (UI): a texture and its uv rect as plain values.
namespace UnityEngine.UI
{
    /// <summary>
    /// Holds a texture and a uv rect; mainTexture falls back to white.
    /// </summary>
    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value) return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set
            {
                m_UVRect = value;
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture => m_Texture != null ? m_Texture : Texture2D.whiteTexture;

        public override void SetNativeSize()
        {
            var tex = mainTexture;
            if (tex == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            // Unlike Unity, which rounds the size to whole pixels, this size is not rounded.
            rectTransform.sizeDelta = new Vector2(tex.width * uvRect.width, tex.height * uvRect.height);
        }
    }
}
