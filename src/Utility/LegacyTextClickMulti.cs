using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Utility
{
    /// <summary>
    /// Makes a Text clickable as a whole (its text keeps its own line breaks, so the auto wrap
    /// leaves it alone). A click raises OnClick.
    /// </summary>
    public class LegacyTextClickMulti : MonoBehaviour, IPointerClickHandler
    {
        public UnityEvent OnClick = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            OnClick.Invoke();
        }
    }
}
