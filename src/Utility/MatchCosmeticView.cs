/*
 * Builds and drives two cosmetic decorations for match UI: a title text cloned beside a nickname
 * Text, and a Spine match effect node under a given parent. Callers first get the nodes with
 * EnsureTitle or FindMatchEffect. They then pass IDs to SetTitle or SetMatchEffect, which look the
 * content up through SeasonCosmeticPlaceholder and hide the node when nothing applies. Nodes are
 * found again by child name, so repeated calls reuse the same GameObject. SetMatchEffect takes the
 * effect by ref because it may create the node and must hand it back to the caller's field or
 * array slot.
 */
using DG.Tweening;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public static class MatchCosmeticView
    {
        public const string TitleNodeName = "txt_title";
        public const string MatchEffectNodeName = "spine_matchEffect";
        public const int TitleFontSize = 26;
        public const int TitleMinFontSize = 20;
        public const float TitleHeight = 30f;
        public const float MatchEffectScale = 0.5f;

        private static readonly Color TitleColor = new Color(1f, 0.86f, 0.42f, 1f);
        private static readonly Color TitleOutlineColor = new Color(0.16470589f, 0.16470589f, 0.16470589f, 1f);
        private static readonly Vector2 TitleOutlineDistance = new Vector2(2f, -2f);

        /// <summary>
        /// 在 nameText 旁查找或克隆称号文本节点
        /// placeAbove=true 放在昵称上方；否则放下方
        /// overlap>0 时让称号紧贴昵称侧，向昵称内部多盖住 overlap 像素
        /// </summary>
        public static Text EnsureTitle(Text nameText, string nodeName = TitleNodeName, bool placeAbove = false, float overlap = 0f)
        {
            // Only a sibling with this exact name is reused, and placeAbove and overlap apply only
            // when the node is first cloned. A later call with different values leaves an existing
            // title where it is.
            if (nameText == null) return null;
            var parent = nameText.transform.parent;
            var existed = parent.Find(nodeName);
            // If the found node has no Text, GetComponent gives null and no clone is made.
            if (existed != null) return existed.GetComponent<Text>();
            return CreateTitle(nameText, nodeName, placeAbove, overlap);
        }

        /// <summary>称号为空时隐藏节点</summary>
        public static void SetTitle(Text title, int titleID)
        {
            if (title == null) return;
            string text = SeasonCosmeticPlaceholder.GetTitleText(titleID);
            // A null or empty lookup result blanks and deactivates the node, so the title shows
            // only while there is real text.
            if (string.IsNullOrEmpty(text))
            {
                title.text = string.Empty;
                title.gameObject.SetActive(false);
                return;
            }
            title.gameObject.SetActive(true);
            LegacyTextSingleLine.Set(title, text, TitleFontSize, TitleMinFontSize);
        }

        public static SkeletonGraphic FindMatchEffect(Transform parent, string nodeName = MatchEffectNodeName)
        {
            if (parent == null) return null;
            var t = parent.Find(nodeName);
            return t != null ? t.GetComponent<SkeletonGraphic>() : null;
        }

        /// <summary>
        /// 套用对局特效：特效无效、无法创建节点或缺少对应动画时隐藏。
        /// </summary>
        public static void SetMatchEffect(ref SkeletonGraphic effect, Transform parent, SkeletonGraphic source, int effectID, string nodeName = MatchEffectNodeName)
        {
            // The checks short-circuit in order, so no node is created for an effect ID that does
            // not resolve, and HasAnimation runs only once effect is non-null. HideMatchEffect
            // copes with an effect that is still null.
            if (!SeasonCosmeticPlaceholder.TryGetMatchEffect(effectID, out var animation)
                || !EnsureMatchEffect(ref effect, parent, source, nodeName)
                || !HasAnimation(effect, animation))
            {
                HideMatchEffect(effect);
                return;
            }

            effect.gameObject.SetActive(true);
            // The skeleton is reinitialised with overwrite before the resolved animation is set
            // looping on track 0, the same track HideMatchEffect clears.
            effect.Initialize(true);
            effect.AnimationState.SetAnimation(0, animation, true);
        }

        public static void HideMatchEffect(SkeletonGraphic effect)
        {
            if (effect == null) return;
            // The null-conditional skips clearing when AnimationState is null, but the object is
            // still deactivated.
            effect.AnimationState?.ClearTrack(0);
            effect.gameObject.SetActive(false);
        }

        /// <summary>清空称号并隐藏特效</summary>
        public static void Clear(Text title, SkeletonGraphic effect)
        {
            SetTitle(title, 0);
            HideMatchEffect(effect);
        }

        /// <summary>按对局槽位套用特效：有角色则解析 rawMatchEffectIDs[i]，否则隐藏</summary>
        public static void ApplySlotMatchEffects(SkeletonGraphic[] effects, System.Func<int, Image> slotImageAt, SkeletonGraphic source,
                                                 List<int> characterIDs, List<int> rawMatchEffectIDs, string account, string nodeNamePrefix)
        {
            if (effects == null || slotImageAt == null) return;
            for (int i = 0; i < effects.Length; i++)
            {
                // A slot without a character (ID 0, or an index past the end of characterIDs) gets
                // effect ID 0 without resolving anything. Otherwise the raw ID at i is resolved
                // together with account.
                int effectID = ValueAt(characterIDs, i) == 0 ? 0 : SeasonCosmeticPlaceholder.ResolveMatchEffectID(ValueAt(rawMatchEffectIDs, i), account);
                var slotImage = slotImageAt(i);
                var parent = slotImage != null ? (Transform)slotImage.transform.parent : null;
                // Node names are 1-based, so with prefix "fx" slot 0 uses "fx1".
                string nodeName = $"{nodeNamePrefix}{i + 1}";
                // An empty slot first adopts an existing child of that name, so only a missing
                // node gets created, and SetMatchEffect writes a created node back into the array.
                if (effects[i] == null) effects[i] = FindMatchEffect(parent, nodeName);
                SetMatchEffect(ref effects[i], parent, source, effectID, nodeName);
            }
        }

        /// <summary>隐藏全部特效（空元素会被安全跳过）</summary>
        public static void HideMatchEffects(SkeletonGraphic[] effects)
        {
            if (effects == null) return;
            foreach (var e in effects) HideMatchEffect(e);
        }

        /// <summary>按索引取值，列表为空或索引越界时返回 0</summary>
        public static int ValueAt(List<int> list, int index)
        {
            // Negative indexes also give 0, which ApplySlotMatchEffects reads as no character.
            return list != null && index >= 0 && index < list.Count ? list[index] : 0;
        }

        private static Text CreateTitle(Text nameText, string nodeName, bool placeAbove, float overlap)
        {
            // Cloning the nickname keeps its font, pivot, anchors and parent, which the position
            // maths below relies on; only colour, font size, text and outline are overridden.
            var go = Object.Instantiate(nameText.gameObject, nameText.transform.parent);
            go.name = nodeName;
            var title = go.GetComponent<Text>();
            title.color = TitleColor;
            // Best fit is turned off so the fixed TitleFontSize applies.
            title.resizeTextForBestFit = false;
            title.fontSize = TitleFontSize;
            title.text = string.Empty;

            // Outline components copied from the nickname are destroyed, and a BoxOutline is
            // reused or added with the title's own colour and offset.
            foreach (var existingOutline in go.GetComponents<Outline>())
                Object.Destroy(existingOutline);
            var outline = go.GetComponent<BoxOutline>();
            if (outline == null) outline = go.AddComponent<BoxOutline>();
            outline.effectColor = TitleOutlineColor;
            outline.effectDistance = TitleOutlineDistance;
            outline.halfSampleCountX = 1;
            outline.halfSampleCountY = 1;

            var nameRect = nameText.rectTransform;
            var titleRect = title.rectTransform;
            titleRect.sizeDelta = new Vector2(nameRect.sizeDelta.x, TitleHeight);
            // 紧贴昵称侧（上方贴 nameRect.pivot.y 侧，下方贴 (1 - pivot.y) 侧），不依赖固定间距
            float namePivotY = nameRect.pivot.y;
            float nameScreenHeight = nameRect.rect.height;
            // Example with name height 40, pivot.y 0.5 and overlap 0: above gives 40*0.5 + 30*0.5
            // = 35 and below gives -35, so the edges meet. The clone shares the name's pivot, and
            // overlap pulls the title that many pixels back toward the name.
            float localY = placeAbove
                ? nameScreenHeight * (1f - namePivotY) + TitleHeight * namePivotY - overlap
                : -(nameScreenHeight * namePivotY + TitleHeight * (1f - namePivotY)) + overlap;
            // The offset is rotated by the name's local rotation, so a tilted nickname gets its
            // title along its own vertical axis.
            var offset = nameRect.localRotation * new Vector3(0f, localY, 0f);
            titleRect.anchoredPosition = nameRect.anchoredPosition + new Vector2(offset.x, offset.y);

            // Returned inactive; SetTitle activates it once there is text.
            go.SetActive(false);
            return title;
        }

        private static bool EnsureMatchEffect(ref SkeletonGraphic effect, Transform parent, SkeletonGraphic source, string nodeName)
        {
            // An existing effect is accepted as is, even when parent is null.
            if (effect != null) return true;
            // Creation needs a parent and a source with skeleton data; the new graphic takes the
            // source's data asset and material.
            if (parent == null || source == null || source.skeletonDataAsset == null) return false;

            effect = SkeletonGraphic.NewSkeletonGraphicGameObject(source.skeletonDataAsset, parent, source.material);
            effect.name = nodeName;
            // raycastTarget off keeps the effect from catching UI pointer events.
            effect.raycastTarget = false;
            var rt = effect.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.localScale = Vector3.one * MatchEffectScale;
            // 置于同级最底层，避免压住头像图
            rt.SetAsFirstSibling();
            // Created inactive; SetMatchEffect activates it only after the animation check passes.
            effect.gameObject.SetActive(false);
            return true;
        }

        private static bool HasAnimation(SkeletonGraphic effect, string animation)
        {
            // Returns false when the data asset, its skeleton data or the named animation is
            // missing, and SetMatchEffect turns that into hiding.
            var asset = effect.skeletonDataAsset;
            if (asset == null) return false;
            var skeletonData = asset.GetSkeletonData(true);
            return skeletonData != null && skeletonData.FindAnimation(animation) != null;
        }
    }
}
