/*
 * Holds references to the skin panel's UI nodes and wraps the small updates the panel needs. Bind
 * must run first. It finds nodes by name through Utilities.Select and the shared cache, makes sure
 * the set-skin button has a CanvasGroup, and fills the try-out label from localization key "8161".
 * BindButtons then attaches click callbacks. The remaining methods change the title, the action
 * button, the switch group, the blocker and the scroll position, and all of them use fields filled
 * by Bind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public sealed class CanvasSetSkinView
    {
        /// <summary>
        /// Alpha for the action button when it is either not interactable or dimmed.
        /// </summary>
        private const float ActionButtonDisabledAlpha = 0.5f;

        private const float ActionButtonEnabledAlpha = 1f;

        /// <summary>
        /// Becomes the ClickCooldown of the try-out button's handler in BindButtons; no other
        /// button gets a cooldown.
        /// </summary>
        private const float TryOutClickCooldown = 1f;

        public GameObject ImgBlock;
        public CanvasGroup SwitchCanvasGroup;
        public GameObject BtnSetSkin;
        public GameObject BtnTryOut;
        public Text TxtSetSkinItem;
        public Text TxtTitle;
        public Image ImgTshirt;
        public ScrollRect WardrobeScrollView;
        /// <summary>
        /// Cached from BtnSetSkin in Bind so that SetActionButton can toggle clickability and
        /// alpha.
        /// </summary>
        private Button _btnSetSkinSelectable;
        private CanvasGroup _btnSetSkinGroup;
        public GameObject BtnBack;
        public void Bind(Transform root, Dictionary<string, GameObject> rootTransformCache)
        {
            ImgBlock = Utilities.Select(rootTransformCache, root, "Img_Block").gameObject;
            SwitchCanvasGroup = Utilities.Select(rootTransformCache, root, "Swtich").GetComponent<CanvasGroup>();
            BtnSetSkin = Utilities.Select(rootTransformCache, root, "btn_SetSkin");
            _btnSetSkinSelectable = BtnSetSkin.GetComponent<Button>();
            _btnSetSkinGroup = BtnSetSkin.GetComponent<CanvasGroup>();
            // A CanvasGroup is added when missing, so SetActionButton always has something to
            // fade.
            if (_btnSetSkinGroup == null) _btnSetSkinGroup = BtnSetSkin.AddComponent<CanvasGroup>();
            BtnTryOut = Utilities.Select(rootTransformCache, root, "btn_TryOut");
            // Each null-conditional step lets a missing button, child path or Text leave the label
            // untouched instead of throwing.
            var tryOutText = BtnTryOut?.transform.Find("img_SetBuySkin/txt_buyskin_item")?.GetComponent<Text>();
            if (tryOutText != null) tryOutText.text = LocalizationMGR.Inst.GetLocalizedString("8161");
            TxtTitle = Utilities.Select(rootTransformCache, root, "txt_title").GetComponent<Text>();
            ImgTshirt = Utilities.Select(rootTransformCache, root, "img_Tshirt").GetComponent<Image>();

            TxtSetSkinItem = Utilities.Select(rootTransformCache, root, "txt_SetSkinitem").GetComponent<Text>();

            WardrobeScrollView = Utilities.Select(rootTransformCache, root, "WardrobeScrollView").GetComponent<ScrollRect>();

            BtnBack = Utilities.Select(rootTransformCache, root, "btn_CloseView");
        }

        /// <summary>
        /// Replaces any earlier OnClickCall on each button rather than adding to it.
        /// </summary>
        public void BindButtons(Action onBack, Action onSetSkin, Action onTryOut)
        {
            BtnBack.GetOrAddComponent<ClickEventWithSound>().OnClickCall = onBack;
            BtnSetSkin.GetOrAddComponent<ClickEventWithSound>().OnClickCall = onSetSkin;
            var tryOut = BtnTryOut.GetOrAddComponent<ClickEventWithSound>();
            tryOut.ClickCooldown = TryOutClickCooldown;
            tryOut.OnClickCall = onTryOut;
        }

        /// <summary>
        /// The T-shirt icon is tinted with the same colour as the title.
        /// </summary>
        public void SetTitle(string title, Color color)
        {
            TxtTitle.text = title;
            TxtTitle.color = color;
            ImgTshirt.color = color;
        }

        public void SetActionButton(bool visible, string text = null,
                                    bool interactable = true, bool dimmed = false)
        {
            BtnSetSkin.SetActive(visible);
            // The label is written only when the button is shown, so a hidden button keeps its
            // previous text.
            if (visible && TxtSetSkinItem != null) TxtSetSkinItem.text = text;
            // Alpha is 1 only when interactable is true and dimmed is false. With interactable
            // false, or with dimmed true, it drops to 0.5.
            if (_btnSetSkinSelectable != null) _btnSetSkinSelectable.interactable = interactable;
            // dimmed 只控制置灰，不影響互動（需求：亮度調低但仍可點）
            if (_btnSetSkinGroup != null)
                _btnSetSkinGroup.alpha = (interactable && !dimmed)
                    ? ActionButtonEnabledAlpha
                    : ActionButtonDisabledAlpha;
        }
        /// <summary>
        /// Restores full opacity, raycast blocking and interactivity on the switch group.
        /// </summary>
        public void ResetSwitchInteractable()
        {
            SwitchCanvasGroup.alpha =  1f;
            SwitchCanvasGroup.blocksRaycasts = true;
            SwitchCanvasGroup.interactable = true;
        }

        public void SetBlockVisible(bool visible)
        {
            if (ImgBlock != null)
                ImgBlock.SetActive(visible);
        }

        /// <summary>
        /// 將橫向 ScrollRect 捲到指定 index：
        /// 依 index 在 count 中的比例設定 horizontalNormalizedPosition。
        /// </summary>
        public void SetScrollNormalizedByIndex(int index, int count)
        {
            if (WardrobeScrollView == null) return;
            // With a count of 0 or 1, count−1 would be 0 or negative, so the scroll position is
            // left unchanged.
            if (count <= 1) return;
            // For example, index 2 of 5 gives 2/4 = 0.5. Out-of-range indices are clamped to 0 or
            // 1.
            var normalized = Mathf.Clamp01((float)index / (count - 1));
            WardrobeScrollView.horizontalNormalizedPosition = normalized;
        }
    }
}
