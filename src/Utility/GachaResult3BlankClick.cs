using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Utility
{
    // Attach to the event-layer child of GachaResult3 so the 3-result batch
    // page can be skipped: fires OnBlankClick when a click lands on the blank
    // area, while clicks on slots and drags are ignored.
    public class GachaResult3BlankClick : MonoBehaviour, IPointerClickHandler
    {
        public Action OnBlankClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Without a listener, clicks are ignored.
            if (eventData == null || OnBlankClick == null)
            {
                return;
            }

            // Drags do not skip.
            if (eventData.dragging)
            {
                return;
            }

            // This uses the press raycast, not the release target. A press that began on a slot,
            // or on any child of one, never counts as a blank click.
            var pressTarget = eventData.pointerPressRaycast.gameObject;

            if (pressTarget != null && pressTarget.GetComponentInParent<GachaResult3Slot>() != null)
            {
                return;
            }

            OnBlankClick();
        }
    }
}
