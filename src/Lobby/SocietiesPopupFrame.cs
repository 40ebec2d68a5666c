/*
 * Sizes its RectTransform on Awake to the width and height that SocietiesPopupSizeTable gives for
 * the serialized size, leaving stretch-anchored rects unchanged; Apply can also be called directly
 * to set the size again.
 */
using UnityEngine;

namespace Lobby
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class SocietiesPopupFrame : MonoBehaviour
    {
        [SerializeField]
        private SocietiesPopupSize _size = SocietiesPopupSize.Large;

        public SocietiesPopupSize Size { get { return _size; } }

        public void Apply()
        {
            RectTransform rect = transform as RectTransform;
            if (rect == null) return;
            // Non-stretch only: stretch panels keep their own size.
            if (rect.anchorMin != rect.anchorMax) return;
            // With equal anchors, sizeDelta is the absolute size, so assigning the table value
            // sets width and height directly.
            Vector2 size = SocietiesPopupSizeTable.Get(_size);
            if (rect.sizeDelta != size) rect.sizeDelta = size;
        }

        private void Awake()
        {
            Apply();
        }
    }
}
