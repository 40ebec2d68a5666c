// Stand-in of Unity's LayoutRebuilder (UI): a rebuild applies the ContentSizeFitters and AspectRatioFitters below a root,
// deepest first; layout groups do not move their children.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Rebuild(layoutRoot);
        }

        private static void Rebuild(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            for (int i = 0; i < t.childCount; i++) Rebuild(t.GetChild(i));
            foreach (var fitter in t.GetComponents<ContentSizeFitter>())
            {
                if (!fitter.isActiveAndEnabled) continue;
                fitter.SetLayoutHorizontal();
                fitter.SetLayoutVertical();
            }
            foreach (var fitter in t.GetComponents<AspectRatioFitter>())
                fitter.UpdateRect();
        }

        // The rebuild runs before the canvases next render (Canvas.ForceUpdateCanvases or the end of the frame).
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            // Rebuild from the outermost layout-driven ancestor, as Unity does.
            var root = rect;
            for (var p = rect.parent as RectTransform; p != null; p = p.parent as RectTransform)
            {
                if (p.GetComponent<LayoutGroup>() == null && p.GetComponent<ContentSizeFitter>() == null) break;
                root = p;
            }
            CanvasUpdateRegistry.MarkLayout(root);
        }
    }
}
