using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// Sits on a scroll viewport and holds the material that fades its content out toward the
    /// viewport's edges. ApplyTo gives that material to every graphic under a content item.
    /// </summary>
    public class ScrollFadeController : MonoBehaviour
    {
        public Material FadeMaterial;

        /// <summary>
        /// Puts the viewport's fade material on all graphics under <paramref name="target"/>
        /// (inactive ones included). False when the viewport has no controller or no material.
        /// </summary>
        public static bool ApplyTo(Transform viewport, Component target)
        {
            if (viewport == null || target == null) return false;
            var controller = viewport.GetComponent<ScrollFadeController>();
            if (controller == null || controller.FadeMaterial == null) return false;

            foreach (var graphic in target.GetComponentsInChildren<Graphic>(true))
                graphic.material = controller.FadeMaterial;
            ScrollFadeEffectText.EnsureOn(target.transform);
            return true;
        }
    }
}
