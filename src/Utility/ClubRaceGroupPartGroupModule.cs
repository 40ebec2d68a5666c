/*
 * Keeps three parties of three character IDs each and swaps the active party in and out of the
 * shared slot module, which holds only one selection at a time. InitializeUI must run first,
 * because it looks up the UI objects and allocates the per-party arrays that every other method
 * reads. InitializeClickEvents runs after it and binds the tab buttons and the three part buttons.
 * SwitchToPart copies the slot module's selection into the stored party, changes the index, copies
 * the new party back and refreshes the slot module, button tints and group view. The group view
 * and the character-select view are toggled as a pair, with the two block images flipped in
 * opposite directions.
 */
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 部隊模塊：管理 3 個部隊切換、部隊角色存檔/快取、部隊 UI 視覺與按鈕事件。
    /// </summary>
    public class ClubRaceGroupPartGroupModule
    {
        private readonly ClubRaceGroupCharacterSlotModule _slotModule;
        /// <summary>
        /// One array per party, each allocated as int[3] by InitializePartArrays, with 0 marking an
        /// empty slot; until InitializeUI runs the inner arrays are null.
        /// </summary>
        private readonly int[][] _partCharacterIDs = new int[3][];

        /// <summary>
        /// Stays in 0..2, because SwitchToPart is the only writer and it rejects other values.
        /// </summary>
        private int _currentPartIndex;

        private Button _btnPart1;
        private Button _btnPart2;
        private Button _btnPart3;
        private Button _btnSelectCharacter;
        private Button _btnChangeGroup;
        private GameObject _selectCharacterUIObj;
        private GameObject _groupUIObj;
        private GameObject _imgBlockSelectCharacterBtn;
        private GameObject _imgBlockChangeGroupBtn;

        public int CurrentPartIndex => _currentPartIndex;

        public ClubRaceGroupPartGroupModule(ClubRaceGroupCharacterSlotModule slotModule)
        {
            _slotModule = slotModule;
        }

        /// <summary>
        /// 初始化部隊模塊 UI 引用
        /// </summary>
        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root)
        {
            // A missing object leaves the field null through the ?. operator;
            // InitializeClickEvents checks only the three part buttons for null.
            _btnPart1 = Utilities.Select(cache, root, "btn_Part1")?.GetComponent<Button>();
            _btnPart2 = Utilities.Select(cache, root, "btn_Part2")?.GetComponent<Button>();
            _btnPart3 = Utilities.Select(cache, root, "btn_Part3")?.GetComponent<Button>();

            _btnSelectCharacter = Utilities.Select(cache, root, "btn_SelectCharacter")?.GetComponent<Button>();
            _btnChangeGroup = Utilities.Select(cache, root, "btn_ChangeGroup")?.GetComponent<Button>();

            _selectCharacterUIObj = Utilities.Select(cache, root, "SelectCharacterUI");
            _groupUIObj = Utilities.Select(cache, root, "GroupUI");
            _imgBlockSelectCharacterBtn = Utilities.Select(cache, root, "img_BlockSelectCharacterBtn");
            _imgBlockChangeGroupBtn = Utilities.Select(cache, root, "img_BlockChangeGroupBtn");

            InitializePartArrays();
        }

        /// <summary>
        /// 初始化部隊模塊點擊事件
        /// </summary>
        public void InitializeClickEvents()
        {
            // The handler is assigned rather than added, so binding again replaces the previous
            // handler instead of stacking a second one.
            _btnChangeGroup.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                OnClickChangeGroup;
            _btnSelectCharacter.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                OnClickSelectCharacter;

            if (_btnPart1 != null)
            {
                // Each lambda captures a constant index, so button 1 maps to party 0, button 2 to
                // party 1 and button 3 to party 2.
                _btnPart1.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                    () => { SwitchToPart(0); };
            }

            if (_btnPart2 != null)
            {
                _btnPart2.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                    () => { SwitchToPart(1); };
            }

            if (_btnPart3 != null)
            {
                _btnPart3.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                    () => { SwitchToPart(2); };
            }
        }

        /// <summary>
        /// 套用後端回傳的上次選擇角色：僅在當前部隊尚未記錄任何角色時，
        /// 將仍存在於角色清單中的角色填入。
        /// </summary>
        public void ApplyLastSelects(List<SelectsInfo> lastSelects)
        {
            if (lastSelects == null || lastSelects.Count == 0)
                return;

            // This is the stored array itself, so writes land in the party cache and not in the
            // slot module; LoadCurrentPartCharacters is needed to show them.
            var groupIDs = _partCharacterIDs[_currentPartIndex];
            // True only when all three slots are 0, so any existing choice in the current party
            // blocks the fill.
            bool isFirstGroup = groupIDs[0] == 0 && groupIDs[1] == 0 && groupIDs[2] == 0;
            if (!isFirstGroup)
                return;

            var characters = Singleton.Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            if (characters == null)
                return;

            // Bounded by both lengths, so two last selects fill slots 0 and 1 and leave slot 2 at
            // 0, while five last selects use only the first three.
            for (int i = 0; i < groupIDs.Length && i < lastSelects.Count; i++)
            {
                // A null entry becomes 0 and is skipped, and so is an ID missing from the
                // character list; either way that slot stays 0, and the remaining entries keep
                // their own positions.
                int characterID = lastSelects[i]?.CharacterID ?? 0;
                if (characterID != 0
                    && characters.Exists(x => x.CharacterID == characterID))
                {
                    groupIDs[i] = characterID;
                }
            }
        }

        /// <summary>
        /// 載入當前部隊的角色到槽位模塊
        /// </summary>
        public void LoadCurrentPartCharacters()
        {
            // A clone, so edits made in the slot module do not reach the stored party until
            // SaveCurrentPartCharacters runs.
            _slotModule.SelectedCharacterIDs = (int[])_partCharacterIDs[_currentPartIndex].Clone();
        }

        /// <summary>
        /// 保存當前部隊的角色到快取
        /// </summary>
        public void SaveCurrentPartCharacters()
        {
            // Cloned again, so later slot edits cannot change the saved party through a shared
            // array.
            _partCharacterIDs[_currentPartIndex] = (int[])_slotModule.SelectedCharacterIDs.Clone();
            _slotModule.CheckIsSelectAllCharacters();
        }

        /// <summary>
        /// 切換到指定部隊
        /// </summary>
        public void SwitchToPart(int partIndex)
        {
            // An out-of-range index returns before saving, leaving both the index and the slot
            // state untouched.
            if (partIndex < 0 || partIndex >= 3)
                return;

            // Must run before the index changes, or the old party's edits would be lost or written
            // into the new party.
            SaveCurrentPartCharacters();

            _currentPartIndex = partIndex;
            LoadCurrentPartCharacters();
            _slotModule.RestoreSelectedCharacters();
            UpdatePartButtonVisuals();
            UpdateAllGroupCharacterItems();
            _slotModule.RefreshCharacterListUI();
        }

        /// <summary>
        /// 更新部隊按鈕視覺效果
        /// </summary>
        public void UpdatePartButtonVisuals()
        {
            var buttons = new Button[] { _btnPart1, _btnPart2, _btnPart3 };
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null)
                {
                    var image = buttons[i].GetComponent<Image>();
                    if (image != null)
                    {
                        // Only the current party's button gets the gold tint (1, 0.8, 0); the
                        // other two are reset to white.
                        image.color = (i == _currentPartIndex) ? new Color(1f, 0.8f, 0f, 1f) : Color.white;
                    }
                }
            }
        }

        /// <summary>
        /// 更新群組視圖中的所有角色項目
        /// </summary>
        public void UpdateAllGroupCharacterItems()
        {
            if (_groupUIObj == null)
                return;

            for (int i = 0; i < 3; i++)
            {
                UpdateGroupCharacterItem(i);
            }
        }

        /// <summary>
        /// 顯示角色選擇標籤
        /// </summary>
        public void ShowSelectCharacterTab()
        {
            // Same state as OnClickSelectCharacter, but with no click sound and no refresh.
            _selectCharacterUIObj.SetActive(true);
            _groupUIObj.SetActive(false);
            _imgBlockChangeGroupBtn.gameObject.SetActive(true);
            _imgBlockSelectCharacterBtn.gameObject.SetActive(false);
        }

        private void InitializePartArrays()
        {
            for (int i = 0; i < 3; i++)
            {
                _partCharacterIDs[i] = new int[3];
            }
        }

        private void UpdateGroupCharacterItem(int groupIndex)
        {
            if (_groupUIObj == null || _partCharacterIDs == null || groupIndex >= _partCharacterIDs.Length)
                return;

            // groupIndex 0 looks up "ScrollView/Viewport/Content/Group1", 1 looks up Group2, and
            // so on.
            string groupName = $"Group{groupIndex + 1}";
            var groupTransform = _groupUIObj.transform.Find($"ScrollView/Viewport/Content/{groupName}");

            if (groupTransform == null)
                return;

            // Items are matched to slots by hierarchy order, so the first item found shows slot 0
            // of the party.
            var characterItems = groupTransform.GetComponentsInChildren<ClubRaceGroupSelectCharacterItemActor>();

            int itemIndex = 0;
            foreach (var item in characterItems)
            {
                item.SetItemData(_partCharacterIDs[groupIndex][itemIndex]);
                itemIndex++;
            }
        }

        private void OnClickChangeGroup()
        {
            _imgBlockSelectCharacterBtn.gameObject.SetActive(true);
            _imgBlockChangeGroupBtn.gameObject.SetActive(false);
            _selectCharacterUIObj.SetActive(false);
            _groupUIObj.SetActive(true);
            // The group view reads the stored arrays, so the current party's unsaved slot edits
            // appear only after SaveCurrentPartCharacters.
            UpdateAllGroupCharacterItems();
        }

        private void OnClickSelectCharacter()
        {
            _imgBlockSelectCharacterBtn.gameObject.SetActive(false);
            _imgBlockChangeGroupBtn.gameObject.SetActive(true);
            _selectCharacterUIObj.SetActive(true);
            _groupUIObj.SetActive(false);
        }
    }
}
