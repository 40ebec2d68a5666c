/*
 * Hides a red-dot node's graphics without deactivating the node itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>成就項目：紅點節點保持啟用狀態（供邏輯判斷），但不顯示紅點圖像。</summary>
    public class AchievementItemActor : MonoBehaviour
    {
        public static void HideRedPointVisual(GameObject redPoint)
        {
            if (redPoint == null) return;
            // Passing true includes inactive children, so hidden descendants are disabled too.
            foreach (var graphic in redPoint.GetComponentsInChildren<Graphic>(true))
                graphic.enabled = false;
        }
    }
}
