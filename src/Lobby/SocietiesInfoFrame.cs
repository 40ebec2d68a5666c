/*
 * Gives a UI Image an outlined, drop-shadowed look at runtime by adding a child node that holds
 * copies of its sprite. Build is the only entry point, and it returns early if the image already
 * has that node, so calling it twice adds nothing. Layers are added back to front, and the face
 * layer takes over the image's original color before the image itself is made transparent or
 * disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    // 社團資訊底圖的描邊框，於執行期在底圖下方疊出四層:
    // line(白色線色層) > shadow(偏移投影) > border(描邊) > face(原圖顏色)。
    // 各層沿用底圖的 sprite 與 9-slice 設定，依 expand 向外擴出。
    public static class SocietiesInfoFrame
    {
        private const float FrameWidth = 4f; // shadow/border 各自在底圖範圍外展開 4px
        private const float ShadowLine = 2f; // 線色層比 shadow 再外擴 2px
        private const string NodeFrame = "InfoFrame";
        private static readonly Color FrameColor = new Color32(53, 53, 53, 255);
        private static readonly Vector2 ShadowOffset = new Vector2(5f, -7f);

        public static void Build(Image box)
        {
            if (box == null || box.sprite == null || box.transform.Find(NodeFrame) != null)
                return;

            var frame = new GameObject(NodeFrame, typeof(RectTransform));
            var frameRect = (RectTransform)frame.transform;
            frameRect.SetParent(box.transform, false);
            Stretch(frameRect);
            // As first sibling, the frame renders before, and so beneath, any children the box
            // already has, such as text.
            frameRect.SetAsFirstSibling();

            var lineExpand = FrameWidth + ShadowLine; // 線色層要比 shadow 再大 2px 才露出線色
            // Order matters here: each later sibling draws over the earlier ones. The 6px white
            // layer therefore shows as a 2px line around the offset shadow, and the border and
            // face sit on top of it.
            AddLayer(frameRect, box, "img_InfoFrameShadowLine", Color.white, lineExpand, ShadowOffset);
            AddLayer(frameRect, box, "img_InfoFrameShadow", FrameColor, FrameWidth, ShadowOffset);
            AddLayer(frameRect, box, "img_InfoFrameBorder", FrameColor, FrameWidth, Vector2.zero);
            AddLayer(frameRect, box, "img_InfoFrameFace", box.color, 0f, Vector2.zero);

            // The face layer now carries the original color. A raycast-target box stays enabled
            // but transparent so it keeps receiving clicks; any other box is simply disabled.
            if (box.raycastTarget)
                box.color = Color.clear; // 保留點擊接收
            else
                box.enabled = false;
        }

        // expand>0 向外擴出；expand=0 與原圖同大；offset 為整體位移。
        private static void AddLayer(RectTransform parent, Image source, string name, Color color, float expand, Vector2 offset)
        {
            var layer = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)layer.transform;
            rect.SetParent(parent, false);
            Stretch(rect);
            // Example: expand 4 with offset (5,-7) gives offsetMin (1,-11) and offsetMax (9,-3),
            // which is a rect 8px wider and taller, shifted right and down.
            rect.offsetMin = new Vector2(-expand, -expand) + offset; // left/bottom 外擴
            rect.offsetMax = new Vector2(expand, expand) + offset; // right/top 外擴

            var image = layer.GetComponent<Image>();
            image.sprite = source.sprite;
            image.type = source.type;
            image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier; // 沿用原圖 9-slice 設定
            image.fillCenter = true;
            image.color = color;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Anchors the child to the parent's full rect with zero offsets, so it matches the parent
        /// exactly before AddLayer applies any expansion.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
        }
    }
}
