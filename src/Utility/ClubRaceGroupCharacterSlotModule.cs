/*
 * Keeps a three-slot character team for club race grouping. SelectedCharacterIDs is the shared
 * state: index 0, 1 and 2 are the 1P, 2P and 3P slots, and 0 means the slot is empty. Clicks from
 * the embedded select list toggle characters in or out of slots, or use slot 1 alone in
 * single-middle mode. Each click updates the slot visuals, refreshes the list and enables the
 * match button once the required slots are filled. InitializeUI must run first, because every
 * other method works on the objects it finds. Portraits load asynchronously through
 * ResourceService callbacks, with separate images for your own and the other side's match view.
 */
using QUAMEDOR;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 公會賽組隊：3 格角色選單槽模塊
    /// </summary>
    public class ClubRaceGroupCharacterSlotModule
    {
        /// <summary>
        /// Raised through NotifySelectionChanged when OnCharacterSelected, OnCharactersDelete,
        /// SetSingleMiddleSlotMode or the slot-clearing helpers write an entry. One click can raise
        /// it several times. ResetFor2POpen, RestoreSelectedCharacters and
        /// UpdateSelectedCharacterIDsFromTableAnimation change or redraw slots without raising it.
        /// </summary>
        public Action OnSelectionChanged;

        /// <summary>
        /// Portraits in the picking slots, filled by UpdateSlot1P, UpdateSlot2P and UpdateSlot3P.
        /// </summary>
        private Image _imgCharacter1p, _imgCharacter2p, _imgCharacter3p;
        /// <summary>
        /// Your own portraits in the match view, filled by LoadAndSetCharacterImages,
        /// Load2PMatchImage and RefreshCharacterImages.
        /// </summary>
        private Image _imgCharacter1pMatch, _imgCharacter2pMatch, _imgCharacter3pMatch;
        /// <summary>
        /// The other side's match portraits, returned by GetMatchSlotImage when isSelf is false.
        /// </summary>
        private Image _imgOtherCharacter1p, _imgOtherCharacter2p, _imgOtherCharacter3p;
        /// <summary>
        /// Shown while a slot holds a character: UpdateCharacterImage turns a mask on and the
        /// ClearSlot methods turn it off.
        /// </summary>
        private GameObject _mask1ploop, _mask2ploop, _mask3ploop;
        /// <summary>
        /// Add icons shown while a slot is empty; they are always toggled opposite to the matching
        /// mask.
        /// </summary>
        private GameObject _img1pAdd, _img2pAdd, _img3pAdd;
        private Button _btnMatch;
        /// <summary>
        /// MatchOff is driven by CheckIsSelectAllCharacters; MatchPrepare and MatchReady are set by
        /// OpenSelectCharacterUI.
        /// </summary>
        private GameObject _matchOff, _matchPrepare, _matchReady;
        private ClubRaceGroupSelectCharacteUI _selectCharacterUI;
        private GameObject _selectCharacterUIObj;
        /// <summary>
        /// -1 means no particular slot is targeted; OpenSelectCharacterUI resets it before sending
        /// it in the list event.
        /// </summary>
        private int _currentSelectingSlot = -1;

        /// <summary>
        /// Portrait local positions: GetDefualPos sends the listed character IDs to indices 1 to 5
        /// and every other ID to index 0.
        /// </summary>
        private readonly List<Vector3> _defualPos = new List<Vector3>
        {
            new Vector3(0f, -27.6f, 0f),
            new Vector3(3.5f, -33f, 0f),
            new Vector3(0f, -35f, 0f),
            new Vector3(7.5f, -27f, 0f),
            new Vector3(0f, -27.5f, 0f),
            new Vector3(0.5f, -40f, 0f),
        };

        /// <summary>
        /// Portrait scales, chosen by index in GetDefualScale; index 0 is full size and the rest
        /// are 0.9.
        /// </summary>
        private readonly List<Vector3> _defualScale = new List<Vector3>
        {
            new Vector3(1f, 1f, 1f),
            new Vector3(0.9f, 0.9f, 0.9f),
            new Vector3(0.9f, 0.9f, 0.9f),
            new Vector3(0.9f, 0.9f, 0.9f),
            new Vector3(0.9f, 0.9f, 0.9f),
            new Vector3(0.9f, 0.9f, 0.9f),
        };

        /// <summary>
        /// Several methods index 1 and 2 directly, for example CheckIsSelectAllCharacters and
        /// HandleSingleMiddleSlotSelection. A replacement array therefore needs at least three
        /// entries.
        /// </summary>
        public int[] SelectedCharacterIDs { get; set; } = new int[3] { 0, 0, 0 };
        /// <summary>
        /// Changed only through SetSingleMiddleSlotMode; while true, only index 1 counts towards a
        /// full team.
        /// </summary>
        public bool IsSingleMiddleSlotMode { get; private set; }
        /// <summary>
        /// Blocks only OnCharacterSelected and OnCharactersDelete; the mode switch and restore
        /// methods still change slots.
        /// </summary>
        public bool IsSelectionLocked { get; private set; }

        /// <summary>
        /// Looks up each object by name through Utilities.Select with the shared cache. Component
        /// lookups use ?., so a missing object leaves its field null, and most later uses check for
        /// that.
        /// </summary>
        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root)
        {
            _imgCharacter1p = Utilities.Select(cache, root, "img_character_1p")?.GetComponent<Image>();
            _imgCharacter2p = Utilities.Select(cache, root, "img_character_2p")?.GetComponent<Image>();
            _imgCharacter3p = Utilities.Select(cache, root, "img_character_3p")?.GetComponent<Image>();
            _imgCharacter1pMatch = Utilities.Select(cache, root, "img_character_1pMatch")?.GetComponent<Image>();
            _imgCharacter2pMatch = Utilities.Select(cache, root, "img_character_2pMatch")?.GetComponent<Image>();
            _imgCharacter3pMatch = Utilities.Select(cache, root, "img_character_3pMatch")?.GetComponent<Image>();
            _imgOtherCharacter1p = Utilities.Select(cache, root, "img_otherCharacter_1p")?.GetComponent<Image>();
            _imgOtherCharacter2p = Utilities.Select(cache, root, "img_otherCharacter_2p")?.GetComponent<Image>();
            _imgOtherCharacter3p = Utilities.Select(cache, root, "img_otherCharacter_3p")?.GetComponent<Image>();
            _img1pAdd = Utilities.Select(cache, root, "img_1pAdd");
            _mask1ploop = Utilities.Select(cache, root, "mask_1ploop");
            _img2pAdd = Utilities.Select(cache, root, "img_2pAdd");
            _mask2ploop = Utilities.Select(cache, root, "mask_2ploop");
            _img3pAdd = Utilities.Select(cache, root, "img_3pAdd");
            _mask3ploop = Utilities.Select(cache, root, "mask_3ploop");
            _btnMatch = Utilities.Select(cache, root, "btn_Match")?.GetComponent<Button>();
            _matchOff = Utilities.Select(cache, root, "MatchOff");
            _matchPrepare = Utilities.Select(cache, root, "MatchPrepare");
            _matchReady = Utilities.Select(cache, root, "MatchReady");
            _selectCharacterUIObj = Utilities.Select(cache, root, "SelectCharacterUI");
            // The embedded list is set up before the masks are hidden, so it already exists when
            // the first selection arrives.
            InitializeSelectCharacterUI();
            InitializeButtonStates();
        }

        /// <summary>
        /// Acts as a toggle. A character already in a slot is cleared without moving the others; a
        /// new one goes to the lowest empty slot. Example: {A,0,C} plus a click on B gives {A,B,C}
        /// and enables match. Clicking A again gives {0,B,C}, and the next new pick fills slot 0.
        /// </summary>
        public void OnCharacterSelected(int characterID)
        {
            if (IsSelectionLocked) return;

            if (IsSingleMiddleSlotMode)
            {
                HandleSingleMiddleSlotSelection(characterID);
                return;
            }

            int existingSlot = FindCharacterSlot(characterID);

            if (existingSlot >= 0)
            {
                // 已选择 → 取消操作（不换位置）
                ClearSlotByIndex(existingSlot);
                RefreshCharacterListUI();
                CheckIsSelectAllCharacters();
            }
            else
            {
                // 未选择 → 分配到第一个空位
                int emptySlot = FindFirstEmptySlot();
                // All three slots are full, so the click is ignored; the list is still refreshed
                // so its marks match the unchanged array.
                if (emptySlot < 0)
                {
                    // 没有空位
                    RefreshCharacterListUI();
                    return;
                }

                // The array is written before the portrait load starts, because the load callback
                // in UpdateCharacterImage only applies the sprite while the slot still holds this
                // ID.
                SelectedCharacterIDs[emptySlot] = characterID;
                NotifySelectionChanged();
                
                switch (emptySlot)
                {
                    case 0: UpdateSlot1P(characterID); break;
                    case 1: UpdateSlot2P(characterID); break;
                    case 2: UpdateSlot3P(characterID); break;
                }
                
                RefreshCharacterListUI();
                CheckIsSelectAllCharacters();
            }
        }

        /// <summary>
        /// Clears the character wherever it sits. An ID that is in no slot changes nothing, but the
        /// list and match button are still refreshed.
        /// </summary>
        public void OnCharactersDelete(int clickedCharacterID)
        {
            if (IsSelectionLocked) return;

            int slotIndex = FindCharacterSlot(clickedCharacterID);
            if (slotIndex >= 0)
            {
                ClearSlotByIndex(slotIndex);
            }

            RefreshCharacterListUI();
            CheckIsSelectAllCharacters();
        }

        /// <summary>
        /// Calling it with the current mode returns early and keeps the selections. A real switch
        /// clears every filled slot so that choices from one mode don't carry into the other.
        /// </summary>
        public void SetSingleMiddleSlotMode(bool isSingleMiddleSlotMode)
        {
            if (IsSingleMiddleSlotMode == isSingleMiddleSlotMode)
                return;

            IsSingleMiddleSlotMode = isSingleMiddleSlotMode;

            for (int i = 0; i < SelectedCharacterIDs.Length; i++)
            {
                if (SelectedCharacterIDs[i] != 0)
                {
                    ClearSlotByIndex(i);
                }
            }

            RefreshCharacterListUI();
            CheckIsSelectAllCharacters();
        }

        /// <summary>
        /// 開啟 2P/3P 準備房子 → 不自動占用 2P 中間位、從第一個房子開始選。
        /// </summary>
        public void ResetFor2POpen()
        {
            // Written directly rather than through ClearSlotByIndex, so OnSelectionChanged does
            // not fire and the list UI is not refreshed here; only the 2P visuals and the match
            // button are reset.
            SelectedCharacterIDs[1] = 0;
            ClearSlot2P();
            CheckIsSelectAllCharacters();
        }

        public void SetSelectionLocked(bool locked)
        {
            IsSelectionLocked = locked;
        }

        /// <summary>
        /// Redraws the slot visuals from the current array, for example after it was replaced from
        /// outside. Positive IDs start a portrait load; any other value shows the add icon and
        /// hides the mask. It neither raises OnSelectionChanged nor refreshes the list.
        /// </summary>
        public void RestoreSelectedCharacters()
        {
            CheckIsSelectAllCharacters();
            for (int i = 0; i < SelectedCharacterIDs.Length; i++)
            {
                int id = SelectedCharacterIDs[i];
                if (id > 0)
                {
                    switch (i)
                    {
                        case 0: UpdateSlot1P(id); break;
                        case 1: UpdateSlot2P(id); break;
                        case 2: UpdateSlot3P(id); break;
                    }
                }
                else
                {
                    switch (i)
                    {
                        case 0:
                            if (_img1pAdd != null) _img1pAdd.gameObject.SetActive(true);
                            if (_mask1ploop != null) _mask1ploop.SetActive(false);
                            break;
                        case 1:
                            if (_img2pAdd != null) _img2pAdd.gameObject.SetActive(true);
                            if (_mask2ploop != null) _mask2ploop.SetActive(false);
                            break;
                        case 2:
                            if (_img3pAdd != null) _img3pAdd.gameObject.SetActive(true);
                            if (_mask3ploop != null) _mask3ploop.SetActive(false);
                            break;
                    }
                }
            }
        }

        public void RefreshCharacterListUI()
        {
            if (_selectCharacterUI != null)
                _selectCharacterUI.RefreshCharacterSelectStates(SelectedCharacterIDs);
        }

        /// <summary>
        /// In single-middle mode only slot 1 must be filled; otherwise all three must be. Example:
        /// {A,B,0} disables the button and shows MatchOff, while {A,B,C} enables it.
        /// </summary>
        public void CheckIsSelectAllCharacters()
        {
            bool allSelected;
            if (IsSingleMiddleSlotMode)
            {
                allSelected = SelectedCharacterIDs[1] != 0;
            }
            else
            {
                allSelected = true;
                for (int i = 0; i < SelectedCharacterIDs.Length; i++)
                {
                    if (SelectedCharacterIDs[i] == 0)
                    {
                        allSelected = false;
                        break;
                    }
                }
            }

            if (allSelected)
            {
                // The scale effect, the MatchOff overlay and interactable are switched together,
                // so a disabled button neither reacts nor animates.
                _btnMatch.transform.GetComponent<ButtonScaleEffect>().enabled = true;
                if (_matchOff != null) _matchOff.SetActive(false);
                _btnMatch.interactable = true;
            }
            else
            {
                _btnMatch.transform.GetComponent<ButtonScaleEffect>().enabled = false;
                if (_matchOff != null) _matchOff.SetActive(true);
                _btnMatch.interactable = false;
            }
        }

        /// <summary>
        /// Does nothing when no embedded list exists. The event passes SelectedCharacterIDs itself,
        /// an array reference, so the list sees the live slot state rather than a snapshot.
        /// </summary>
        public void OpenSelectCharacterUI()
        {
            if (_selectCharacterUI == null) return;

            _matchPrepare.SetActive(true);
            _matchReady.SetActive(false);
            _currentSelectingSlot = -1;

            LobbyCharacterEvent.Trigger(
                LobbyCharacterEventType.OpenSelectCharacterList,
                characterList: CacheData.Inst.CharacterListInfo,
                selectedCharacterIDs: SelectedCharacterIDs,
                currentSelectingSlot: _currentSelectingSlot);

            // The parent object is activated, because the embedded list sits under the container
            // that has to be shown.
            _selectCharacterUI.transform.parent.gameObject.SetActive(true);
        }

        /// <summary>
        /// Loads up to three match portraits. Slots with ID 0 are skipped, and a missing skin entry
        /// falls back to 0. Example: IDs {A,0,C} with skins {s1} queue two loads, A with s1 and C
        /// with skin 0.
        /// </summary>
        public void LoadAndSetCharacterImages(List<int> characterIDs, List<int> skinIDs, bool isSelf, Action onLoaded = null)
        {
            if (characterIDs == null || skinIDs == null) return;

            var slots = new List<(int cid, int skin, Image img)>();
            for (int i = 0; i < characterIDs.Count && i < 3; i++)
            {
                int cid = characterIDs[i];
                if (cid == 0) continue;

                int skin = (i < skinIDs.Count) ? skinIDs[i] : 0;
                var img = GetMatchSlotImage(isSelf, i);
                if (img != null) slots.Add((cid, skin, img));
            }
            // With nothing to load, onLoaded fires at once, so callers waiting on it are not left
            // hanging.
            if (slots.Count == 0)
            {
                onLoaded?.Invoke();
                return;
            }

            int pending = slots.Count;
            // Every queued load passes invokeOnMissing true, so each one reports back even without
            // a sprite. onLoaded then fires once, when the shared counter reaches zero.
            Action done = () => { if (--pending == 0) onLoaded?.Invoke(); };
            foreach (var s in slots)
                LoadCharacterPortrait(s.cid, s.skin, s.img, done, true);
        }

        /// <summary>
        /// Any index outside 0 to 2 returns null; callers skip that slot.
        /// </summary>
        public Image GetMatchSlotImage(bool isSelf, int index)
        {
            switch (index)
            {
                case 0: return isSelf ? _imgCharacter1pMatch : _imgOtherCharacter1p;
                case 1: return isSelf ? _imgCharacter2pMatch : _imgOtherCharacter2p;
                case 2: return isSelf ? _imgCharacter3pMatch : _imgOtherCharacter3p;
                default: return null;
            }
        }

        /// <summary>
        /// Your own side uses the skin you own from the cache; the other side uses the first skin
        /// listed in the table. If the ID is 0, unknown, or the sprite is missing, onLoaded is
        /// never invoked.
        /// </summary>
        public void Load2PMatchImage(int characterID, bool isSelf, Action onLoaded = null)
        {
            if (characterID == 0) return;

            CharacterClass characterData = CharacterTable.Inst.FindDataByID(characterID);
            if (characterData == null) return;

            int skinID = isSelf ? GetCharacterSkin(characterID) : characterData.CHARACTERS_SKINS[0];
            Image targetPicture = isSelf ? _imgCharacter2pMatch : _imgOtherCharacter2p;

            if (targetPicture != null)
                LoadCharacterPortrait(characterID, skinID, targetPicture, onLoaded);
        }

        /// <summary>
        /// Reloads only your own match portraits, using the skins you own. Slot IDs missing from
        /// CharacterTable are skipped.
        /// </summary>
        public void RefreshCharacterImages()
        {
            for (int i = 0; i < 3 && i < SelectedCharacterIDs.Length; i++)
            {
                int characterID = SelectedCharacterIDs[i];
                if (characterID != 0 && CharacterTable.Inst.FindDataByID(characterID) != null)
                {
                    int skinID = GetCharacterSkin(characterID);
                    Image characterImage = null;

                    switch (i)
                    {
                        case 0: characterImage = _imgCharacter1pMatch; break;
                        case 1: characterImage = _imgCharacter2pMatch; break;
                        case 2: characterImage = _imgCharacter3pMatch; break;
                    }

                    if (characterImage != null)
                        LoadCharacterPortrait(characterID, skinID, characterImage);
                }
            }
        }

        /// <summary>
        /// Finds your entry by account name and copies its first one to three IDs into the slots.
        /// If fewer than three arrive, the remaining slots keep their old values. No change
        /// notification is raised, and only the match portraits are redrawn.
        /// </summary>
        public void UpdateSelectedCharacterIDsFromTableAnimation(List<RoomGroupPlayerInfo> players)
        {
            if (players == null || players.Count == 0) return;

            string currentAccount = CacheData.Inst.SelfInfo.Account;
            RoomGroupPlayerInfo selfPlayer = null;

            foreach (var player in players)
            {
                if (player.Account == currentAccount)
                {
                    selfPlayer = player;
                    break;
                }
            }

            if (selfPlayer == null || selfPlayer.CharacterID == null || selfPlayer.CharacterID.Count == 0) return;

            for (int i = 0; i < 3 && i < selfPlayer.CharacterID.Count; i++)
            {
                SelectedCharacterIDs[i] = selfPlayer.CharacterID[i];
            }

            RefreshCharacterImages();
        }

        public List<int> GetCharacterSkills(int characterID)
        {
            // An empty remark cache skips the per-character lookup and goes straight to the
            // default.
            if (CharacterRemarkTool.Inst.GetCharacterRemarkData().Count > 0)
            {
                RemarkCharacterGetClass characterRemarkData = CharacterRemarkTool.Inst.GetCharacterRemarkData(characterID);
                if (characterRemarkData != null && characterRemarkData.SkillDatas != null)
                {
                    // Returns the first skill set marked in use that has entries; otherwise eight
                    // zeros are returned.
                    foreach (var skillData in characterRemarkData.SkillDatas)
                    {
                        if (skillData.isUsing && skillData.SkillList != null && skillData.SkillList.Count > 0)
                        {
                            return skillData.SkillList;
                        }
                    }
                }
            }

            List<int> defaultSkills = new List<int>();
            for (int i = 0; i < 8; i++)
            {
                defaultSkills.Add(0);
            }
            return defaultSkills;
        }

        /// <summary>
        /// Reads the skin from the player's owned character list; it returns 0 when that list is
        /// missing or the character isn't in it.
        /// </summary>
        public int GetCharacterSkin(int characterID)
        {
            if (CacheData.Inst.CharacterListInfo?.Characters == null) return 0;

            var characterData = CacheData.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == characterID);
            return characterData?.SkinID ?? 0;
        }

        /// <summary>
        /// Hides only the slot masks; portraits, add icons and SelectedCharacterIDs stay as they
        /// are.
        /// </summary>
        public void HideAllSlotMasks()
        {
            if (_mask1ploop != null) _mask1ploop.SetActive(false);
            if (_mask2ploop != null) _mask2ploop.SetActive(false);
            if (_mask3ploop != null) _mask3ploop.SetActive(false);
        }

        /// <summary>
        /// Does nothing if InitializeSelectCharacterUI never created the list component.
        /// </summary>
        public void UnregisterSelectCharacterUI()
        {
            _selectCharacterUI?.UnregisterEvent();
        }

        #region Private Methods

        /// <summary>
        /// Reuses the existing list component or adds one, then runs its setup steps in a fixed
        /// order: UI, click events, event registration, then data.
        /// </summary>
        private void InitializeSelectCharacterUI()
        {
            if (_selectCharacterUIObj != null)
            {
                _selectCharacterUI = _selectCharacterUIObj.GetComponent<ClubRaceGroupSelectCharacteUI>();
                if (_selectCharacterUI == null)
                {
                    _selectCharacterUI = _selectCharacterUIObj.AddComponent<ClubRaceGroupSelectCharacteUI>();
                }

                _selectCharacterUI.InitializeUI();
                _selectCharacterUI.InitializeUIClickEvent();
                _selectCharacterUI.RegisterEvent();
                _selectCharacterUI.InitializeData();

                _selectCharacterUIObj.SetActive(true);
                // IsEmbeddedMode is static, so it applies to every item actor of that type, not
                // only to this module's list.
                ClubRaceGroupSelectCharacterItemActor.IsEmbeddedMode = true;
            }
        }

        private void InitializeButtonStates()
        {
            if (_mask1ploop != null) _mask1ploop.SetActive(false);
            if (_mask2ploop != null) _mask2ploop.SetActive(false);
            if (_mask3ploop != null) _mask3ploop.SetActive(false);
        }

        /// <summary>
        /// Returns the first slot holding the ID, or -1 when it is in none.
        /// </summary>
        private int FindCharacterSlot(int characterID)
        {
            for (int i = 0; i < SelectedCharacterIDs.Length; i++)
            {
                if (SelectedCharacterIDs[i] == characterID) return i;
            }
            return -1;
        }

        /// <summary>
        /// Clicking the character already in slot 1 clears all three slots. Any other ID clears
        /// them all and goes into slot 1. Example: slot 1 holds A and B is clicked; A is cleared
        /// and B is placed, which raises OnSelectionChanged twice.
        /// </summary>
        private void HandleSingleMiddleSlotSelection(int characterID)
        {
            if (SelectedCharacterIDs[1] == characterID)
            {
                ClearSlotByIndex(1);

                if (SelectedCharacterIDs[0] != 0) ClearSlotByIndex(0);
                if (SelectedCharacterIDs[2] != 0) ClearSlotByIndex(2);

                RefreshCharacterListUI();
                CheckIsSelectAllCharacters();
                return;
            }

            if (SelectedCharacterIDs[0] != 0) ClearSlotByIndex(0);
            if (SelectedCharacterIDs[1] != 0) ClearSlotByIndex(1);
            if (SelectedCharacterIDs[2] != 0) ClearSlotByIndex(2);

            // Written before UpdateSlot2P so the load callback's slot check finds this ID.
            SelectedCharacterIDs[1] = characterID;
            NotifySelectionChanged();
            UpdateSlot2P(characterID);

            RefreshCharacterListUI();
            CheckIsSelectAllCharacters();
        }

        /// <summary>
        /// Lowest index first, so new picks fill 1P, then 2P, then 3P; -1 means all slots are full.
        /// </summary>
        private int FindFirstEmptySlot()
        {
            for (int i = 0; i < SelectedCharacterIDs.Length; i++)
            {
                if (SelectedCharacterIDs[i] == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Out-of-range indices are ignored. The notification fires even when the slot was already
        /// 0.
        /// </summary>
        private void ClearSlotByIndex(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= SelectedCharacterIDs.Length) return;

            SelectedCharacterIDs[slotIndex] = 0;
            NotifySelectionChanged();
            switch (slotIndex)
            {
                case 0: ClearSlot1P(); break;
                case 1: ClearSlot2P(); break;
                case 2: ClearSlot3P(); break;
            }
        }

        private void ClearSlot1P()
        {
            if (_mask1ploop != null) _mask1ploop.SetActive(false);
            if (_img1pAdd != null) _img1pAdd.gameObject.SetActive(true);
        }

        private void ClearSlot2P()
        {
            if (_mask2ploop != null) _mask2ploop.SetActive(false);
            if (_img2pAdd != null) _img2pAdd.gameObject.SetActive(true);
        }

        private void ClearSlot3P()
        {
            if (_mask3ploop != null) _mask3ploop.SetActive(false);
            if (_img3pAdd != null) _img3pAdd.gameObject.SetActive(true);
        }

        private void UpdateSlot1P(int characterID)
        {
            if (_imgCharacter1p != null)
                UpdateCharacterImage(_imgCharacter1p, characterID, _mask1ploop, _img1pAdd, 0);
        }

        private void UpdateSlot2P(int characterID)
        {
            if (_imgCharacter2p != null)
                UpdateCharacterImage(_imgCharacter2p, characterID, _mask2ploop, _img2pAdd, 1);
        }

        private void UpdateSlot3P(int characterID)
        {
            if (_imgCharacter3p != null)
                UpdateCharacterImage(_imgCharacter3p, characterID, _mask3ploop, _img3pAdd, 2);
        }

        private void NotifySelectionChanged()
        {
            OnSelectionChanged?.Invoke();
        }

        /// <summary>
        /// Always uses the first skin listed in the table, not the owned skin. The load may finish
        /// after the slot has changed. Example: A goes into slot 0, is removed, and B is picked
        /// into slot 0 before A's sprite arrives. A's callback sees B in slot 0 and returns,
        /// leaving B's portrait in place.
        /// </summary>
        private void UpdateCharacterImage(Image characterImage, int characterID, GameObject maskLoop, GameObject imgAdd, int slot)
        {
            CharacterClass characterData = CharacterTable.Inst.FindDataByID(characterID);
            int skinID = characterData.CHARACTERS_SKINS[0];

            ResourceService.Inst.GetSkinFullBodySprite($"{skinID}", sprite =>
            {
                if (characterImage == null || SelectedCharacterIDs[slot] != characterID) return;

                maskLoop.SetActive(true);
                imgAdd.gameObject.SetActive(false);
                characterImage.sprite = sprite;
                // Each character gets its own offset and scale from the tables, so its body sits
                // correctly in the frame.
                characterImage.transform.localPosition = GetDefualPos(characterID);
                characterImage.transform.localScale = GetDefualScale(characterID);
            });
        }

        /// <summary>
        /// Example: 100002 and 100012 both map to index 1; an unlisted ID maps to index 0.
        /// </summary>
        private Vector3 GetDefualPos(int characterID)
        {
            switch (characterID)
            {
                case 100002: return _defualPos[1];
                case 100012: return _defualPos[1];
                case 100003: return _defualPos[2];
                case 100007: return _defualPos[3];
                case 100009: return _defualPos[4];
                case 100004: return _defualPos[5];
                default: return _defualPos[0];
            }
        }

        /// <summary>
        /// Listed IDs use the same index as in GetDefualPos. Any other ID, including 100012, gets
        /// index 0 at full size.
        /// </summary>
        private Vector3 GetDefualScale(int characterID)
        {
            switch (characterID)
            {
                case 100002: return _defualScale[1];
                case 100003: return _defualScale[2];
                case 100007: return _defualScale[3];
                case 100009: return _defualScale[4];
                case 100004: return _defualScale[5];
                default: return _defualScale[0];
            }
        }

        /// <summary>
        /// The skin ID is passed as its decimal string. A null sprite leaves the image unchanged,
        /// and onLoaded then fires only when invokeOnMissing is true. There is no stale-slot check,
        /// unlike UpdateCharacterImage.
        /// </summary>
        private void LoadCharacterPortrait(int characterID, int skinID, Image targetImage, Action onLoaded = null, bool invokeOnMissing = false)
        {
            if (targetImage == null) return;

            ResourceService.Inst.GetSkinFullBodySprite($"{skinID}", sprite =>
            {
                if (sprite != null)
                {
                    targetImage.sprite = sprite;
                    targetImage.transform.localPosition = GetDefualPos(characterID);
                    targetImage.transform.localScale = GetDefualScale(characterID);
                    onLoaded?.Invoke();
                }
                else if (invokeOnMissing)
                {
                    onLoaded?.Invoke();
                }
            });
        }
        #endregion
    }
}
