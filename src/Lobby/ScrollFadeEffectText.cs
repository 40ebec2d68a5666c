using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// Makes the outline and shadow effects of texts follow their text's alpha, so they fade out
    /// together with the text at a scroll edge.
    /// </summary>
    public static class ScrollFadeEffectText
    {
        /// <summary>Applies to every text effect under <paramref name="root"/> (inactive ones included).</summary>
        public static void EnsureOn(Transform root)
        {
            if (root == null) return;
            foreach (var effect in root.GetComponentsInChildren<Shadow>(true))
            {
                if (effect.GetComponent<Text>() != null && !effect.useGraphicAlpha)
                    effect.useGraphicAlpha = true;
            }
        }

        /// <summary>
        /// Applies again only when the texts under the viewport changed since the last scan
        /// (tracked by <paramref name="signature"/>) or no scan was made yet.
        /// </summary>
        public static void EnsureOnChanged(RectTransform viewport, ref int signature, ref bool scanned)
        {
            if (viewport == null) return;
            int current = viewport.GetComponentsInChildren<Text>(true).Length;
            if (scanned && current == signature) return;
            EnsureOn(viewport);
            signature = current;
            scanned = true;
        }
    }
}
