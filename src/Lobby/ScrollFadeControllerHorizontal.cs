using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// Sits on a horizontal scroll viewport and holds the material that fades its content out
    /// toward the left and right edges; items copy it onto their graphics.
    /// </summary>
    public class ScrollFadeControllerHorizontal : MonoBehaviour
    {
        public Material FadeMaterial;
    }
}
