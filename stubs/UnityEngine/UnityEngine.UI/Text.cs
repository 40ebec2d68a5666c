// Stand-in of Unity's legacy Text (UI): the string and font settings as plain values; sizes come from the TextGenerator stand-in.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private float m_LineSpacing = 1f;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private bool m_AlignByGeometry;
        [SerializeField] private bool m_BestFit;
        [SerializeField] private int m_MinSize = 10;
        [SerializeField] private int m_MaxSize = 40;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;

        [System.NonSerialized] private TextGenerator _textCache;
        [System.NonSerialized] private TextGenerator _textCacheForLayout;

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        /// <summary>
        /// This setter and the ones below it mark the graphic dirty even when the new value equals
        /// the old one; Unity's Text returns early on an unchanged value.
        /// </summary>
        public FontStyle fontStyle { get => m_FontStyle; set { m_FontStyle = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public float lineSpacing { get => m_LineSpacing; set { m_LineSpacing = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool supportRichText { get => m_RichText; set { m_RichText = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { m_Alignment = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool alignByGeometry { get => m_AlignByGeometry; set { m_AlignByGeometry = value; SetVerticesDirty(); } }
        public bool resizeTextForBestFit { get => m_BestFit; set { m_BestFit = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public int resizeTextMinSize { get => m_MinSize; set { m_MinSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public int resizeTextMaxSize { get => m_MaxSize; set { m_MaxSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { m_HorizontalOverflow = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { m_VerticalOverflow = value; SetVerticesDirty(); SetLayoutDirty(); } }

        public TextGenerator cachedTextGenerator => _textCache ??= new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => _textCacheForLayout ??= new TextGenerator();

        /// <summary>
        /// Always the canvas scale factor, or 1 with no canvas. For a font that is not dynamic,
        /// Unity's Text divides the font's own size by fontSize instead.
        /// </summary>
        public float pixelsPerUnit
        {
            get
            {
                var c = canvas;
                return c == null ? 1f : c.scaleFactor;
            }
        }

        /// <summary>
        /// Always the white texture; Unity's Text returns its font's material texture when there is
        /// one, and otherwise its own material's texture.
        /// </summary>
        public override Texture mainTexture => Texture2D.whiteTexture;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            var settings = new TextGenerationSettings();
            settings.generationExtents = extents;
            settings.font = m_Font;
            settings.fontSize = m_FontSize;
            settings.fontStyle = m_FontStyle;
            settings.lineSpacing = m_LineSpacing;
            settings.richText = m_RichText;
            settings.textAnchor = m_Alignment;
            settings.alignByGeometry = m_AlignByGeometry;
            settings.resizeTextForBestFit = m_BestFit;
            settings.resizeTextMinSize = m_MinSize;
            settings.resizeTextMaxSize = m_MaxSize;
            settings.horizontalOverflow = m_HorizontalOverflow;
            settings.verticalOverflow = m_VerticalOverflow;
            settings.color = color;
            settings.scaleFactor = pixelsPerUnit;
            settings.pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f);
            settings.updateBounds = false;
            settings.generateOutOfBounds = true;
            return settings;
        }

        // No glyphs are drawn: the mesh stays empty.
        protected override void OnPopulateMesh(VertexHelper toFill) => toFill.Clear();

        public virtual float minWidth => 0f;
        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight =>
            cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(GetPixelAdjustedRect().size.x, 0f))) / pixelsPerUnit;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public override string ToString() => m_Text;
    }
}
