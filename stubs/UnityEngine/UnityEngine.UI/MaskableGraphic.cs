// Stand-in of Unity's MaskableGraphic (UI): a Graphic that masks may affect; holds the mask material slot.

namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        [SerializeField] private bool m_Maskable = true;

        protected Material m_MaskMaterial;

        public bool maskable
        {
            get => m_Maskable;
            set
            {
                if (m_Maskable == value) return;
                m_Maskable = value;
                SetMaterialDirty();
            }
        }

        // No stencil here: the base material passes through (m_MaskMaterial stays as the subclass leaves it).
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }
}
