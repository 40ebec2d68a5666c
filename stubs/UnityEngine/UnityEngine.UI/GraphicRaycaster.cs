// Stand-in of Unity's GraphicRaycaster (UI): plain settings; hits come from ConsoleInput's pointer (see EventSystem.RaycastAll).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        protected GraphicRaycaster() { }

        public override Camera eventCamera
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                return canvas.worldCamera;
            }
        }
    }
}
