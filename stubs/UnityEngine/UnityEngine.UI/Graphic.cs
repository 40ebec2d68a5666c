// Stand-in of Unity's Graphic (UI): colour, material and dirty flags; a rebuild fills a VertexHelper and runs the mesh modifiers, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        private RectTransform _rectTransform;
        private CanvasRenderer _canvasRenderer;
        [NonSerialized] private UnityAction _onDirtyLayout;
        [NonSerialized] private UnityAction _onDirtyVertices;
        [NonSerialized] private UnityAction _onDirtyMaterial;

        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color.Equals(value)) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        /// <summary>
        /// Always -1 in this stub; Unity reports the canvas renderer's absolute depth.
        /// </summary>
        public int depth => -1;

        public RectTransform rectTransform => _rectTransform != null ? _rectTransform : (_rectTransform = GetComponent<RectTransform>());

        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null)
                {
                    _canvasRenderer = GetComponent<CanvasRenderer>();
                    if (_canvasRenderer == null) _canvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return _canvasRenderer;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        // The material after every IMaterialModifier on the object.
        public virtual Material materialForRendering
        {
            get
            {
                var m = material;
                foreach (var c in GetComponents<Component>())
                {
                    if (c is IMaterialModifier modifier && (!(c is Behaviour b) || b.enabled))
                        m = modifier.GetModifiedMaterial(m);
                }
                return m;
            }
        }

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            if (gameObject.activeInHierarchy)
            {
                SetLayoutDirty();
                SetVerticesDirty();
            }
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            _onDirtyLayout?.Invoke();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            CanvasUpdateRegistry.MarkGraphic(this);
            _onDirtyVertices?.Invoke();
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            CanvasUpdateRegistry.MarkGraphic(this);
            _onDirtyMaterial?.Invoke();
        }

        public void RegisterDirtyLayoutCallback(UnityAction action) => _onDirtyLayout += action;
        public void UnregisterDirtyLayoutCallback(UnityAction action) => _onDirtyLayout -= action;
        public void RegisterDirtyVerticesCallback(UnityAction action) => _onDirtyVertices += action;
        public void UnregisterDirtyVerticesCallback(UnityAction action) => _onDirtyVertices -= action;
        public void RegisterDirtyMaterialCallback(UnityAction action) => _onDirtyMaterial += action;
        public void UnregisterDirtyMaterialCallback(UnityAction action) => _onDirtyMaterial -= action;

        // The mesh and material as Unity would hand them to the CanvasRenderer.
        internal void RebuildNow()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var c in GetComponents<Component>())
            {
                if (c is IMeshModifier modifier && (!(c is Behaviour b) || b.enabled))
                    modifier.ModifyMesh(vh);
            }
            canvasRenderer.vertexCount = vh.currentVertCount;
            canvasRenderer.material = materialForRendering;
        }

        // A quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// The rect is never pixel-snapped here; Unity snaps it when the canvas is pixel-perfect
        /// and not in world space.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        public virtual void SetNativeSize() { }

        /// <summary>
        /// The point and camera are ignored, so every active, enabled raycast target reports a hit
        /// here; Unity also tests the ICanvasRaycastFilter components on the object and its
        /// parents.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled && raycastTarget;

        // Cross-fades finish at once: no time passes for a colour nobody sees.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            var c = targetColor;
            if (!useAlpha) c.a = canvasRenderer.GetColor().a;
            canvasRenderer.SetColor(c);
        }

        /// <summary>
        /// useRGB is ignored here; Unity fades only alpha when it is false and does nothing when
        /// useAlpha is false too.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB) =>
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha);

        public override string ToString() => name + " (" + GetType().Name + ")";
    }
}
