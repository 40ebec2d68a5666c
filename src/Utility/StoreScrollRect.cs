using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// Store scroll that also receives the pointer presses of children that block events (badges,
    /// banners, forwarded by StorePointerForwarder), so a press on them counts as holding the list.
    /// </summary>
    public class StoreScrollRect : ScrollRect, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>True while a pointer is held on the list.</summary>
        public bool IsPointerDown { get; private set; }

        public void OnPointerDown(PointerEventData eventData)
        {
            IsPointerDown = true;
            StopMovement();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            IsPointerDown = false;
        }
    }
}
