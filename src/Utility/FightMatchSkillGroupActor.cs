/*
 * Runs one selectable skill-group button: it shows an unset look until SetData supplies exactly
 * eight skill IDs, then the set look plus a highlight when its Index matches the chosen one.
 * InitializeUI must run before Reset, SetData or SetSelect, since they use the child objects and
 * title it caches. A click is forwarded through clickCallback with this group's Index, but only
 * once eight IDs are held.
 */
using System;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    public class FightMatchSkillGroupActor : MonoBehaviour
    {
        protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new System.Collections.Generic.Dictionary<string, GameObject>();
        private System.Collections.Generic.List<int> skillIDs = new System.Collections.Generic.List<int>();
        GameObject img_NotYetSet;
        GameObject img_AlreadySet;
        GameObject img_Select;
        UnityEngine.UI.Text txt_title;
        UnityEngine.UI.Button btn_Click;
        public System.Action<int> clickCallback;
        /// <summary>
        /// Compared with the selection passed to SetSelect, and used by the paged layout to pick
        /// slot and page.
        /// </summary>
        public int Index;
        public bool useSelectedTitleColor;
        public Color selectedTitleColor = Color.white;
        public float selectedTitleOffsetY;
        private Color normalTitleColor = Color.black;
        private RectTransform rect_title;
        private Vector2 normalTitlePosition;

        /// <summary>
        /// The title's color and position are read before Reset, so selected styling can later be
        /// undone back to these values.
        /// </summary>
        public void InitializeUI()
        {
            btn_Click = GetComponent<UnityEngine.UI.Button>();
            img_NotYetSet = RootTransformCache.Select(this.transform, "img_NotYetSet");
            img_AlreadySet = RootTransformCache.Select(this.transform, "img_AlreadySet");
            img_Select = RootTransformCache.Select(this.transform, "img_Select");
            txt_title = RootTransformCache.Select(this.transform, "txt_title").GetComponent<UnityEngine.UI.Text>();
            normalTitleColor = txt_title.color; 
            rect_title = txt_title.rectTransform;
            normalTitlePosition = rect_title.anchoredPosition;
            Reset();
            btn_Click.onClick.AddListener(OnClick);
        }

        public void SetData(string title, System.Collections.Generic.List<int> ids, int selectIndex)
        {
            txt_title.text = title;
            skillIDs = ids;
            SetSelect(selectIndex);
        }

        public void SetSelect(int selectIndex)
        {
            // With any count other than eight nothing changes, so the images keep the unset state
            // Reset left.
            if (skillIDs.Count == 8)
            {
                bool isSelected = selectIndex == Index;
                img_NotYetSet.SetActive(false);
                img_AlreadySet.SetActive(true);
                img_Select.SetActive(isSelected);
                ApplyTitleColor(isSelected);
            }
        }

        /// <summary>
        /// Replaces the ID list, so OnClick ignores clicks until SetData supplies eight IDs again.
        /// </summary>
        public void Reset()
        {
            skillIDs = new System.Collections.Generic.List<int>();
            txt_title.text = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("7216");
            img_NotYetSet.SetActive(true);
            img_AlreadySet.SetActive(false);
            img_Select.SetActive(false);
            ApplyTitleColor(false);
        }

        private void ApplyTitleColor(bool selected)
        {
            // An offset of zero leaves the title where it is; an offset of 6 lifts a selected
            // title 6 units above its stored position.
            if (rect_title != null && selectedTitleOffsetY != 0f)
                rect_title.anchoredPosition = normalTitlePosition + new Vector2(0f, selected ? selectedTitleOffsetY : 0f);
            if (!useSelectedTitleColor) return;
            txt_title.color = selected ? selectedTitleColor : normalTitleColor;
        }

        private void OnClick()
        {
            if (skillIDs.Count == 8)
            {
                clickCallback?.Invoke(Index);
            }
        }
    }
}
