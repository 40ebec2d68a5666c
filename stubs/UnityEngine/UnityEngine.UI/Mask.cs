// Stand-in of Unity's Mask (UI): plain settings; nothing is clipped.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds mask settings only: GetModifiedMaterial returns the base material, where Unity
    /// substitutes a stencil material, so nothing is clipped.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, IMaterialModifier
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;

        private Graphic m_Graphic;

        protected Mask() { }

        public RectTransform rectTransform => (RectTransform)transform;
        public Graphic graphic => m_Graphic != null ? m_Graphic : (m_Graphic = GetComponent<Graphic>());

        public bool showMaskGraphic
        {
            get => m_ShowMaskGraphic;
            set
            {
                if (m_ShowMaskGraphic == value) return;
                m_ShowMaskGraphic = value;
                if (graphic != null) graphic.SetMaterialDirty();
            }
        }

        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }
}
