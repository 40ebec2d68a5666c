/*
 * Hands pointer down and up events from this object to the nearest StoreScrollRect on itself or a
 * parent, doing nothing when there is none.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Utility
{
    /// <summary>
    /// 掛在可阻擋事件的子物件（徽章、Banner）上，將事件轉交給上層的 StoreScrollRect。
    /// </summary>
    public class StorePointerForwarder : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public void OnPointerDown(PointerEventData eventData)
        {
            
            // Looked up on each event rather than cached, so a change of parent is followed.
            var snap = gameObject.GetComponentInParent<StoreScrollRect>();
            if (snap != null)
            {
                snap.OnPointerDown(eventData);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            var snap = gameObject.GetComponentInParent<StoreScrollRect>();
            if (snap != null)
            {
                snap.OnPointerUp(eventData);
            }
        }
        
        
    }
}
