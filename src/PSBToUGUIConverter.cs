/*
 * Context-menu tool that rebuilds a SpriteRenderer hierarchy, such as one imported from a PSB, as
 * UGUI. First it turns every group node, deepest first, into a centered RectTransform, with its
 * offset scaled by PPU; the root is given the design canvas size. Next it replaces each
 * SpriteRenderer with a non-raycast Image that keeps the sprite, rotation and scale, sized from
 * the sprite bounds. Finally it reverses sibling order at every level to suit UGUI draw order.
 */
using UnityEngine;
using UnityEngine.UI;

public class PSBToUGUIConverter : MonoBehaviour
{
    [Tooltip("PSB 設計稿尺寸（例如 1080x2400）")]
    public Vector2 canvasSize = new Vector2(1080, 2400);

    [Tooltip("高清圖檔的根資料夾（Assets 內路徑，例如 Assets/Project/Texture）\n留空則不替換圖片")]
    public string hdTextureRootFolder = "";

    /// <summary>
    /// Pixels per unit: a localPosition x of 2.5 becomes an anchoredPosition x of 250.
    /// </summary>
    private const float PPU = 100f;

    [ContextMenu("Convert SpriteRenderer to Image")]
    void Convert()
    {
        // 1. 先把所有群組平移轉換到 RectTransform
        UpgradeGroupTransforms(transform, true);

        // Inactive children are included, so hidden layers are converted too.
        var renderers = GetComponentsInChildren<SpriteRenderer>(true);
        int replacedCount = 0;

        foreach (var sr in renderers)
        {
            var go = sr.gameObject;
            // The sprite is kept before the SpriteRenderer is destroyed so the new Image can reuse
            // it.
            Sprite originalSprite = sr.sprite;

            // 修正 Y 軸：Unity(Y↑) → UGUI(Y↓)
            Vector2 uguiPos = new Vector2(
                go.transform.localPosition.x * PPU,
                go.transform.localPosition.y * PPU - canvasSize.y * 0.5f
            );

            // With a canvas height of 2400, a localPosition of (1.5, 3) became (150, 300 - 1200 =
            // -900). Rotation and scale are saved here and written back after the component swap.
            Quaternion savedRotation = go.transform.localRotation;
            Vector3 savedScale = go.transform.localScale;

            // Destroy is not allowed outside play mode, so edit mode needs DestroyImmediate.
            if (Application.isPlaying)
                Destroy(sr);
            else
                DestroyImmediate(sr);

            var image = go.AddComponent<Image>();
            // Converted images do not block pointer events.
            image.raycastTarget = false;
            image.sprite = originalSprite;

            var rt = go.GetComponent<RectTransform>();

            // 設定為中心錨點
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            // 圖片尺寸
            if (image.sprite != null)
            {
                // Sprite bounds are in world units, so 2 x 1 bounds give a sizeDelta of 200 x 100.
                Vector2 size = image.sprite.bounds.size;
                rt.sizeDelta = new Vector2(size.x * PPU, size.y * PPU);
            }

            // 設定 UGUI 位置（水平翻轉由 localScale.x = -1 自然處理）
            rt.anchoredPosition = uguiPos;
            rt.localRotation = savedRotation;
            rt.localScale = savedScale;

        }


        // 2. 反轉子物件順序
        ReverseChildrenOrder(transform);

        Debug.Log($"轉換完成！共 {renderers.Length} 個 SpriteRenderer → Image，替換高清圖 {replacedCount} 張");
    }

    /// <summary>
    /// 由下而上遞迴：把群組節點轉換成 RectTransform
    /// </summary>
    private void UpgradeGroupTransforms(Transform node, bool isRoot = false)
    {
        // 1. 先處理子物件：確保最下層節點先被處理
        for (int i = node.childCount - 1; i >= 0; i--)
        {
            UpgradeGroupTransforms(node.GetChild(i), false);
        }

        // 2. 如果當前這個 node 本身有 SpriteRenderer，那它是「最底層的圖」，不在這裡處理
        // 所以這裡只處理「群組」
        if (node.GetComponent<SpriteRenderer>() != null)
        {
            return; 
        }

        Vector3 savedPos = node.localPosition;
        Quaternion savedRot = node.localRotation;
        Vector3 savedScale = node.localScale;

        // A RectTransform added to a GameObject takes the place of its Transform, which is why the
        // values were saved above and are written back below.
        RectTransform rt = node.GetComponent<RectTransform>();
        if (rt == null)
        {
            rt = node.gameObject.AddComponent<RectTransform>();
        }

        // 還原旋轉與縮放
        rt.localRotation = savedRot;
        rt.localScale = savedScale;

        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);

        // Only the root is centered and sized to the canvas. Other groups keep their local offset
        // scaled by PPU, without the half-canvas Y shift applied to sprites, so (0, -2) becomes
        // (0, -200).
        if (isRoot)
        {
            rt.sizeDelta = canvasSize;
            rt.anchoredPosition = Vector2.zero;
        }
        else
        {
            rt.anchoredPosition = new Vector2(
                savedPos.x * PPU,
                savedPos.y * PPU 
            );
        }
    }
    /// <summary>
    /// UGUI draws later siblings on top, so reversing flips which layer is in front. For A,B,C: i=0
    /// moves A to index 2 (B,C,A), i=1 moves B to 1 (C,B,A), and i=2 moves C to 0, leaving C,B,A.
    /// </summary>
    private void ReverseChildrenOrder(Transform parent)
    {
        int childCount = parent.childCount;

        // 1. 先反轉當前層級
        for (int i = 0; i < childCount; i++)
        {
            parent.GetChild(0).SetSiblingIndex(childCount - 1 - i);
        }

        // 2. 再遞迴子物件
        foreach (Transform child in parent)
        {
            // Only nodes with children recurse, and each level is reversed exactly once.
            if (child.childCount > 0)
            {
                ReverseChildrenOrder(child);
            }
        }
    }
}
