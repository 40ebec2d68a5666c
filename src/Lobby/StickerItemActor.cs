/*
 * Renders one sticker cell in a recycled scroll list and reports its TargetID when tapped.
 * Initialize fills in missing references and wires the button. ConfigureCell stores the data and
 * starts an asynchronous icon load from the shared texture cache. The load callback applies the
 * sprite only if the cell still shows the same IconKey.
 */
using System;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 记录表情 ID 的组件。
    /// </summary>
    public class StickerItem : MonoBehaviour
    {
        public string StickerID = "";
    }

    /// <summary>
    /// 表情窗口循环列表的每个单元，实现循环列表要求的接口 ICell：
    /// Initialize 拿节点引用并绑定点击，ConfigureCell 把数据填到节点组件上。
    /// </summary>
    public class StickerItemActor : MonoBehaviour, ICell
    {
        public Image img_Sticker;
        public Button btn_Sticker;

        public System.Action<string> OnClickCall;

        private StickerItemInfo _info;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            EnsureReferences();
            if (btn_Sticker != null)
            {
                // Initialize can run on every bind, so listeners are cleared before the handler is
                // added, keeping one handler per cell.
                btn_Sticker.onClick.RemoveAllListeners();
                btn_Sticker.onClick.AddListener(OnClicked);
            }
        }

        public void ConfigureCell(StickerItemInfo info, int cellIndex)
        {
            _info = info;
            EnsureReferences();
            ApplyIcon(info);
        }

        private void EnsureReferences()
        {
            // 未配置按钮时取自身上的 Button
            if (btn_Sticker == null)
            {
                btn_Sticker = GetComponent<Button>();
            }

            // 未配置图标时取第一个子节点上的 Image
            if (img_Sticker != null)
            {
                return;
            }

            // The search includes inactive objects and this object itself, so this object's own
            // Image is skipped and the first other Image in hierarchy order is used.
            Image[] images = GetComponentsInChildren<Image>(true);
            foreach (Image image in images)
            {
                if (image == null || image.gameObject == gameObject)
                {
                    continue;
                }
                img_Sticker = image;
                break;
            }
        }

        /// <summary>
        /// 表情小图标走共享纹理缓存，按 IconKey 加载。
        /// </summary>
        private void ApplyIcon(StickerItemInfo info)
        {
            if (img_Sticker == null)
            {
                return;
            }

            // 先清空旧图片与显示状态，避免复用时闪到上一个表情
            img_Sticker.sprite = null;
            img_Sticker.enabled = false;

            // With no info or no key, the image stays blank and disabled.
            if (info == null || string.IsNullOrEmpty(info.IconKey))
            {
                return;
            }

            string expectKey = info.IconKey;
            TextureCacheData.Inst.LoadData(expectKey, sprite =>
            {
                // Guards against recycling: if the cell was configured with key A and then reused
                // with key B before A finished loading, A's callback sees B and drops its sprite.
                if (_info == null || _info.IconKey != expectKey)
                {
                    return;
                }
                if (img_Sticker == null)
                {
                    return;
                }
                img_Sticker.sprite = sprite;
                // A null sprite from the cache leaves the image hidden.
                img_Sticker.enabled = sprite != null;
            }, true);
        }

        private void OnClicked()
        {
            if (_info == null)
            {
                return;
            }
            // Sends TargetID, not ItemName or IconKey; a tap before the first ConfigureCell does
            // nothing.
            OnClickCall?.Invoke(_info.TargetID);
        }
    }
}
