// Stand-in of Unity's MaskableGraphic (UI): a Graphic that masks may affect; holds the mask material slot.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        [Serializable]
        public class CullStateChangedEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_Maskable = true;

        protected bool m_ShouldRecalculateStencil = true;
        protected Material m_MaskMaterial;

        public bool maskable
        {
            get => m_Maskable;
            set
            {
                if (m_Maskable == value) return;
                m_Maskable = value;
                m_ShouldRecalculateStencil = true;
                SetMaterialDirty();
            }
        }

        // No stencil here: the base material passes through (m_MaskMaterial stays as the subclass leaves it).
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;

        protected override void OnEnable()
        {
            base.OnEnable();
            m_ShouldRecalculateStencil = true;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            m_ShouldRecalculateStencil = true;
        }
    }
}
