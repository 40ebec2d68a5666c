// Stand-in of Unity's RectMask2D (UI): padding and softness as plain values; nothing is clipped.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        [SerializeField] private Vector4 m_Padding;
        [SerializeField] private Vector2Int m_Softness;

        protected RectMask2D() { }

        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        public Vector2Int softness { get => m_Softness; set => m_Softness = value; }
        public RectTransform rectTransform => (RectTransform)transform;

        public Rect canvasRect => rectTransform.rect;
    }
}
