// Stand-in of Unity's CanvasScaler (UI): computes the root canvas's scale factor from Screen and sizes its rect to match.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        public enum Unit
        {
            Centimeters,
            Millimeters,
            Inches,
            Points,
            Picas
        }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] protected float m_ScaleFactor = 1f;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight;
        [SerializeField] protected Unit m_PhysicalUnit = Unit.Points;
        [SerializeField] protected float m_FallbackScreenDPI = 96f;

        protected CanvasScaler() { }

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        /// <summary>
        /// Disabling keeps the last scale because there is no OnDisable here, whereas Unity resets
        /// the scale factor to 1.
        /// </summary>
        protected virtual void Update() => Handle();

        // The scale factor as Unity computes it for each mode.
        private float ComputeScale()
        {
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    float w = Screen.width / m_ReferenceResolution.x;
                    float h = Screen.height / m_ReferenceResolution.y;
                    switch (m_ScreenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                        case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                        default:
                            float log = Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), m_MatchWidthOrHeight);
                            return Mathf.Pow(2f, log);
                    }
                }
                case ScaleMode.ConstantPhysicalSize:
                {
                    float dpi = Screen.dpi > 0 ? Screen.dpi : m_FallbackScreenDPI;
                    float unitsPerInch = m_PhysicalUnit switch
                    {
                        Unit.Centimeters => 2.54f,
                        Unit.Millimeters => 25.4f,
                        Unit.Inches => 1f,
                        Unit.Picas => 6f,
                        _ => 72f
                    };
                    return dpi / unitsPerInch;
                }
                default:
                    return m_ScaleFactor;
            }
        }

        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            // A world-space canvas is left as it is, whereas Unity sets its dynamic pixels per
            // unit instead.
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            float scale = ComputeScale();
            if (float.IsNaN(scale) || scale <= 0f) scale = 1f;
            // The reference pixels per unit is passed unchanged in every mode; for
            // ConstantPhysicalSize, Unity scales it by the unit's DPI over the default sprite DPI.
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
            canvas.FitToScreen(scale);
        }
    }
}
