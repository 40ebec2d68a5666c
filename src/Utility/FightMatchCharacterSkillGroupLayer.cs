/*
 * Drives the skill-group picker beside a fight-match character: it fills group buttons from the
 * character's saved remark data, tracks which group is chosen and reports each choice.
 * InitializeUI must run first; it caches the frame, six button rects and title, initializes the
 * Character and routes every group's click to OnClickCallback. SetData picks the character ID and,
 * when any remark data exists, SetSkillShortCut rebuilds the groups and preselects the one flagged
 * in use. Layout takes one of two paths: a paged carousel of three slots when both page buttons
 * are assigned, otherwise two fixed rows sized per card game type in SetMode. Selection state
 * lives in CacheData.SelectSkillGroupIndex and is broadcast through FightMatchCharacterEvent.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Other;

namespace Utility
{
    public class FightMatchCharacterSkillGroupLayer : MonoBehaviour
    {
        private Character character;

        /// <summary>
        /// SetSkillShortCut indexes this list by each remark entry's Index, so an entry's Index
        /// must be a valid position here; ShowPage instead reads each actor's own Index field.
        /// </summary>
        public List<FightMatchSkillGroupActor> skillGroupActor = new List<FightMatchSkillGroupActor>();
        private int characterID;

        /// <summary>
        /// Position within the remark SkillDatas list rather than a group Index; this is the value
        /// sent with OnSelectGroupIndex events.
        /// </summary>
        private int onSelectIndex;
        /// <summary>
        /// Stays null until SetSkillShortCut or a click finds remark data, so callers of
        /// GetSelectedSkillList must handle null.
        /// </summary>
        private System.Collections.Generic.List<int> selectedSkillList;

        protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new System.Collections.Generic.Dictionary<string, GameObject>();
        RectTransform rect_Frame;
        RectTransform rect_Button_0;
        RectTransform rect_Button_1;
        RectTransform rect_Button_2;
        RectTransform rect_Button_3;
        RectTransform rect_Button_4;
        RectTransform rect_Button_5;

        UnityEngine.UI.Text txt_GroupTitle;

        [UnityEngine.Header("牌組翻頁（只有一般配對頁指定）")]
        public UnityEngine.UI.Button btn_PrevPage;
        public UnityEngine.UI.Button btn_NextPage;
        public List<UnityEngine.UI.Image> img_PageDots = new List<UnityEngine.UI.Image>();
        public UnityEngine.Sprite sprite_pageActive;
        public UnityEngine.Sprite sprite_pageNormal;

        /// <summary>
        /// Must equal the length of PageSlotX, because ShowPage uses Index % GroupsPerPage to index
        /// that array.
        /// </summary>
        private const int GroupsPerPage = 3;
        private const float PageSlotY = -10f;
        // 頁內槽 X：左 / 中 / 右
        private static readonly float[] PageSlotX = { -326f, 0f, 326f };
        private int currentPage;

        /// <summary>
        /// Paging is switched on only by assigning both page buttons; with either missing, SetMode
        /// falls back to the fixed two-row layout.
        /// </summary>
        private bool IsPaged
        {
            get { return btn_PrevPage != null && btn_NextPage != null; }
        }

        /// <summary>
        /// Child objects named img_Frame, btn_Group (0) to (5) and txt_GroupTitle must exist, and a
        /// Character component must be on this object, or the lookups fail.
        /// </summary>
        public void InitializeUI()
        {
            character = GetComponent<Character>();
            rect_Frame = RootTransformCache.Select(this.transform, "img_Frame").GetComponent<RectTransform>();
            rect_Button_0 = RootTransformCache.Select(this.transform, "btn_Group (0)").GetComponent<RectTransform>();
            rect_Button_1 = RootTransformCache.Select(this.transform, "btn_Group (1)").GetComponent<RectTransform>();
            rect_Button_2 = RootTransformCache.Select(this.transform, "btn_Group (2)").GetComponent<RectTransform>();
            rect_Button_3 = RootTransformCache.Select(this.transform, "btn_Group (3)").GetComponent<RectTransform>();
            rect_Button_4 = RootTransformCache.Select(this.transform, "btn_Group (4)").GetComponent<RectTransform>();
            rect_Button_5 = RootTransformCache.Select(this.transform, "btn_Group (5)").GetComponent<RectTransform>();
            txt_GroupTitle = RootTransformCache.Select(this.transform, "txt_GroupTitle").GetComponent<UnityEngine.UI.Text>();
            this.character.Initialization();
            foreach (var group in skillGroupActor)
            {
                group.InitializeUI();
                group.clickCallback = OnClickCallback;
            }
            if (IsPaged)
            {
                // The lambdas read currentPage at click time, and ShowPage clamps the result, so
                // pressing past either end stays on the edge page.
                btn_PrevPage.onClick.AddListener(() => ShowPage(currentPage - 1));
                btn_NextPage.onClick.AddListener(() => ShowPage(currentPage + 1));
            }
        }

        public void SetMode()
        {
            txt_GroupTitle.text = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("444");

            if (IsPaged)
            {
                // 分頁由 ShowPage 統一控制顯示與位置，這裡不處理
                ShowPage(currentPage);
                return;
            }

            // These 100 values only apply to card game types not listed in the switch below.
            float frame_sizeY = 100;
            float group_PosY = 100;
            float group2_PosY = 100;
            // Buttons 0 to 2 form the top row at group_PosY and 3 to 5 the bottom row at
            // group2_PosY; for Standard the frame is 284 tall and the rows sit at 85 and -19, 104
            // apart.
            switch (Utility.Singleton.Singleton<CacheData>.Inst.GetCardGameType())
            {
                case CardGameType.Standard:
                    frame_sizeY = 284f;
                    group_PosY = 85f;
                    group2_PosY = -19f;
                    break;
                case CardGameType.Gold:
                    frame_sizeY = 354f;
                    group_PosY = 77f;
                    group2_PosY = -47f;
                    break;
                case CardGameType.EveryShape:
                case CardGameType.SOS:
                    frame_sizeY = 1200f;
                    group_PosY = 77f;
                    group2_PosY = -47f;
                    break;
            }
            rect_Frame.sizeDelta = new Vector2(rect_Frame.sizeDelta.x, frame_sizeY);
            rect_Button_0.localPosition = new Vector2(rect_Button_0.localPosition.x, group_PosY);
            rect_Button_1.localPosition = new Vector2(rect_Button_1.localPosition.x, group_PosY);
            rect_Button_2.localPosition = new Vector2(rect_Button_2.localPosition.x, group_PosY);
            rect_Button_3.localPosition = new Vector2(rect_Button_3.localPosition.x, group2_PosY);
            rect_Button_4.localPosition = new Vector2(rect_Button_4.localPosition.x, group2_PosY);
            rect_Button_5.localPosition = new Vector2(rect_Button_5.localPosition.x, group2_PosY);
        }

        /// <summary>
        /// Returns the picker to its empty state: every group shows unset, selection is cleared,
        /// the carousel goes back to page 0 and movement modules are reset.
        /// </summary>
        public void Reset()
        {
            foreach (var item in skillGroupActor)
            {
                item.Reset();
            }
            onSelectIndex = 0;
            selectedSkillList = null;
            if (IsPaged) ShowPage(0);

            var characterModule = character.FindModules<CharacterMovement>();
            foreach (var move in characterModule)
            {
                move.ResetModule();
            }
        }

        public void SetData(int fightCharacterID = 0)
        {
            
            // An argument of 0 means "use the editor's current fight character".
            characterID = fightCharacterID != 0 ? fightCharacterID : Utility.Singleton.Singleton<UserEditorHandler>.Inst.FightCharacterID;
            
            // When no remark data exists at all, the groups are not rebuilt and keep whatever they
            // showed before.
            if(Utility.Singleton.Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData().Count > 0 ) SetSkillShortCut();
        }
        
        public List<int> GetSelectedSkillList()
        {
            return selectedSkillList;
        }

        public void MoveOut()
        {
            var moves = character.FindModules<CharacterMovement>();
            foreach (var move in moves)
            {
                move.DoOutMovement();
            }
        }
        
        public void OnMoveIn()
        {
            var moves = character.FindModules<CharacterMovement>();
            foreach (var move in moves)
            {
                move.DoMovement();
            }
        }
        private void SetSkillShortCut()
        {
            var data = Utility.Singleton.Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterID);

            // The shared index and the group visuals are cleared before the early return below, so
            // a character with no data never shows another character's groups.
            Utility.Singleton.Singleton<CacheData>.Inst.SelectSkillGroupIndex = 0;
            ResetGroupActor();
            selectedSkillList = null;
            if(data == null || data.SkillDatas == null|| data.SkillDatas.Count == 0) return;

            // Keeps a stale position from a longer list inside the bounds of this character's
            // list.
            if (onSelectIndex >= data.SkillDatas.Count)
            {
                onSelectIndex = 0;
            }
            // If several entries are flagged isUsing the last one wins; if none is, the clamped
            // previous position stays selected.
            for (int i = 0; i < data.SkillDatas.Count; i++)
            {
                if (data.SkillDatas[i].isUsing)
                {
                      onSelectIndex = i;
                }
            }
            // select is the group Index used to highlight and to choose the page, while
            // onSelectIndex stays the list position.
            var select = data.SkillDatas[onSelectIndex].Index;
            selectedSkillList = data.SkillDatas[onSelectIndex].SkillList;

            for (int i = 0; i < data.SkillDatas.Count; i++)
            {
                string value = "";
                var skillGroupIndex = data.SkillDatas[i].Index;
                // An empty name falls back to a localized string keyed by Index plus 5, so group 0
                // uses key "5".
                if (data.SkillDatas[i].Name != ""){
                    value = data.SkillDatas[i].Name;
                }
                else
                {
                    value = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString($"{skillGroupIndex + 5}");
                }
                
                // Zero IDs are dropped; a group actor only shows as set when exactly eight IDs
                // remain.
                var skillIdList = new System.Collections.Generic.List<int>();
                foreach (var item in data.SkillDatas[i].SkillList)
                {
                    if(item != 0) skillIdList.Add(item);
                }
                skillGroupActor[skillGroupIndex].SetData(value, 
                    skillIdList, select);
            }

            // Jumps to the page holding the preselected group; Index 4 with three per page gives
            // page 1.
            if (IsPaged) ShowPage(select / GroupsPerPage);
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnSelectGroupIndex, 0, false, false, false, onSelectIndex);
            // Only the Standard card game type slides the character in after the groups are
            // filled.
            if (Utility.Singleton.Singleton<CacheData>.Inst.GetCardGameType() == CardGameType.Standard)
            {
                OnMoveIn();
            }
        }

        // 依頁顯示三個牌組槽（左 / 中 / 右），並更新導覽按鈕與頁圓點
        private void ShowPage(int page)
        {
            if (!IsPaged) return;
            // Six groups give ceil(2.0) = 2 pages, seven give 3, and an empty list still counts as
            // one page.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(skillGroupActor.Count / (float)GroupsPerPage));
            currentPage = Mathf.Clamp(page, 0, pageCount - 1);

            foreach (var group in skillGroupActor)
            {
                if (group == null) continue;
                // Index 4 lands in slot 1 (center, X 0) and on page 1; every group is repositioned
                // even if it ends up hidden.
                int slot = group.Index % GroupsPerPage;
                bool inPage = (group.Index / GroupsPerPage) == currentPage;
                var rect = group.GetComponent<RectTransform>();
                rect.anchoredPosition = new Vector2(PageSlotX[slot], PageSlotY);
                group.gameObject.SetActive(inPage);
            }

            // The previous button hides on the first page and the next button on the last, so a
            // single page shows neither.
            btn_PrevPage.gameObject.SetActive(currentPage > 0);
            btn_NextPage.gameObject.SetActive(currentPage < pageCount - 1);
            // Dots past the page count are hidden; the dot matching currentPage gets the active
            // sprite.
            for (int i = 0; i < img_PageDots.Count; i++)
            {
                if (img_PageDots[i] == null) continue;
                img_PageDots[i].gameObject.SetActive(i < pageCount);
                img_PageDots[i].sprite = (i == currentPage) ? sprite_pageActive : sprite_pageNormal;
            }
        }

        private void ResetGroupActor()
        {
            for (int i = 0; i < skillGroupActor.Count; i++)
            {
                skillGroupActor[i].Reset();
            }
        }
        
        /// <summary>
        /// Receives a group Index, not a list position: it highlights that group in every actor,
        /// then finds the matching remark entry to update the chosen skill list and list position.
        /// If no entry has that Index the previous list and position stay, but the shared index and
        /// the event are still updated.
        /// </summary>
        private void OnClickCallback(int index)
        {
            foreach (var item in skillGroupActor)
            {
                item.SetSelect(index);
            }
            
            var skillDatas = Utility.Singleton.Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterID)?.SkillDatas;
            var sd = skillDatas?.Find(x => x.Index == index);
            if (sd != null)
            {
                selectedSkillList = sd.SkillList;
                onSelectIndex = skillDatas.IndexOf(sd);
            }
            
            Utility.Singleton.Singleton<CacheData>.Inst.SelectSkillGroupIndex = index;
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnSelectGroupIndex, 0, false, false, false, onSelectIndex);
        }
    }
}
