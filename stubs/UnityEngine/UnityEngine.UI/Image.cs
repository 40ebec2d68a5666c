// Stand-in of Unity's Image (UI): sprite, fill and type as plain values; native and preferred sizes from the sprite.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        private Sprite activeSprite => m_Sprite;

        public Type type { get => m_Type; set { if (m_Type != value) { m_Type = value; SetVerticesDirty(); } } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get => m_FillCenter; set { m_FillCenter = value; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                var c = canvas;
                float referencePpu = c != null ? c.referencePixelsPerUnit : 100f;
                // The multiplier is folded in here, so native and preferred sizes shrink as it
                // grows; Unity's pixelsPerUnit leaves it out.
                return spritePpu / referencePpu * m_PixelsPerUnitMultiplier;
            }
        }

        public override Texture mainTexture
        {
            get
            {
                var s = activeSprite;
                if (s != null && s.texture != null) return s.texture;
                return Texture2D.whiteTexture;
            }
        }

        public override void SetNativeSize()
        {
            var s = activeSprite;
            if (s == null) return;
            float ppu = pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(s.rect.width / ppu, s.rect.height / ppu);
            SetAllDirty();
        }

        public virtual float minWidth => 0f;
        /// <summary>
        /// Sliced and tiled images use the sprite's full rect here; Unity uses the border-based
        /// minimum size for those types.
        /// </summary>
        public virtual float preferredWidth => activeSprite == null ? 0f : activeSprite.rect.width / pixelsPerUnit;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => activeSprite == null ? 0f : activeSprite.rect.height / pixelsPerUnit;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }
}
