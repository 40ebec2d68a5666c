// Stand-in of Unity's LayoutUtility (UI): a rect's layout sizes, from the ILayoutElement components on it.
using System;

namespace UnityEngine.UI
{
    /// <summary>
    /// Reads a rect's layout sizes from its enabled ILayoutElement components, as Unity does: the
    /// highest priority wins, then the largest value; a preferred size never falls below the min,
    /// and a null rect gives 0.
    /// </summary>
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) =>
            GetLayoutProperty(rect, property, defaultValue, out _);

        // As Unity: among the enabled elements with a value >= 0, the highest layoutPriority wins, the largest value on a tie.
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement element)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < maxPriority) continue;
                float value = property(element);
                if (value < 0f) continue;
                if (priority > maxPriority)
                {
                    min = value;
                    maxPriority = priority;
                    source = element;
                }
                else if (value > min)
                {
                    min = value;
                    source = element;
                }
            }
            return min;
        }
    }
}
