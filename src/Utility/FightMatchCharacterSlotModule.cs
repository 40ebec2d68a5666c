/*
 * Tracks up to three chosen character IDs in SelectedCharacterIDs, where 0 marks an empty slot,
 * and keeps the slot portraits, add icons, loop masks and match button in step with that array.
 * Selection calls such as OnCharacterSelected, OnCharactersDelete and SetSingleMiddleSlotMode
 * change the array through direct writes or ClearSlotByIndex and raise OnSelectionChanged. They
 * then push the array to the embedded character list and decide again whether the match button may
 * be pressed. InitializeUI must run before the UI methods, since they read the widgets it looks
 * up. Separate loaders fill the match-screen portraits for self and for the other side with skin
 * sprites fetched through ResourceService callbacks, each placed with a position and scale chosen
 * per character.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Utility.Other;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;
using QUAMEDOR;
using Cysharp.Threading.Tasks;

namespace Utility
{
    // Handles the 1P/2P/3P character slot panel + character match buttons:
    // owns the slot images, the embedded CanvasSelectCharacteUI and the
    // select/match state. Also loads the character portraits and remark data.
    public class FightMatchCharacterSlotModule
    {
        /// <summary>
        /// Raised after each write to SelectedCharacterIDs made by the selection and clear paths.
        /// ResetFor2POpen, UpdateSelectedCharacterIDsFromTableAnimation and assigning a new array
        /// through the property change the selection without raising it.
        /// </summary>
        public Action OnSelectionChanged;

        /// <summary>
        /// The plain 1p/2p/3p images are the selection-panel portraits set by UpdateSlot1P to
        /// UpdateSlot3P. The Match images hold this side's match portraits, and the otherCharacter
        /// images hold the opposing side's.
        /// </summary>
        private Image _imgCharacter1p;
        private Image _imgCharacter2p;
        private Image _imgCharacter3p;
        private Image _imgCharacter1pMatch;
        private Image _imgCharacter2pMatch;
        private Image _imgCharacter3pMatch;
        private Image _imgOtherCharacter1p;
        private Image _imgOtherCharacter2p;
        private Image _imgOtherCharacter3p;

        /// <summary>
        /// A slot's loop mask is shown once its portrait has loaded and hidden when it is cleared.
        /// Its add icon is toggled the opposite way, so an empty slot shows the icon and no mask.
        /// </summary>
        private GameObject _mask1ploop;
        private GameObject _mask2ploop;
        private GameObject _mask3ploop;

        private GameObject _img1pAdd;
        private GameObject _img2pAdd;
        private GameObject _img3pAdd;

        /// <summary>
        /// _matchOff is shown while the match button is disabled. _matchPrepare and _matchReady are
        /// switched by OpenSelectCharacterUI.
        /// </summary>
        private Button _btnMatch;
        private GameObject _matchOff;
        private GameObject _matchPrepare;
        private GameObject _matchReady;

        private CanvasSelectCharacteUI _selectCharacterUI;
        private GameObject _selectCharacterUIObj;
        /// <summary>
        /// The only write in this class is -1 in OpenSelectCharacterUI, and that value is passed on
        /// with the open-list event.
        /// </summary>
        private int _currentSelectingSlot;
        /// <summary>
        /// GetDefualPos picks an entry from this list. Index 0 is the fallback for any character ID
        /// it does not list.
        /// </summary>
        private readonly List<Vector3> _defualPos = new List<Vector3>
        {
            new Vector3(43f, -20f, 0f),      // default
            new Vector3(80f, -20f, 0f),
            new Vector3(75f, 0f, 0f),
            new Vector3(45f, -27.5f, 0f),
            new Vector3(90f, -27.5f, 0f),
            new Vector3(30f, -35f, 0f),
        };

        /// <summary>
        /// GetDefualScale picks an entry from this list by the same pattern. Index 0 is the
        /// fallback.
        /// </summary>
        private readonly List<Vector3> _defualScale = new List<Vector3>
        {
            new Vector3(0.6f, 0.6f, 1f),      // default
            new Vector3(0.4f, 0.4f, 1f),
            new Vector3(0.5f, 0.5f, 1f),
            new Vector3(0.6f, 0.6f, 1f),
            new Vector3(0.4f, 0.4f, 1f),
            new Vector3(0.5f, 0.5f, 1f),
        };

        /// <summary>
        /// One entry per slot, with 0 meaning empty. The slot switches only handle indexes 0 to 2,
        /// and HandleSingleMiddleSlotSelection reads indexes 0, 1 and 2 directly, so the array
        /// needs at least three entries.
        /// </summary>
        public int[] SelectedCharacterIDs { get; set; } = { 0, 0, 0 };
        /// <summary>
        /// When true, only index 1 counts for selection and for enabling the match button.
        /// </summary>
        public bool IsSingleMiddleSlotMode { get; private set; }
        /// <summary>
        /// Blocks only OnCharacterSelected and OnCharactersDelete. The other methods still change
        /// the selection while it is set.
        /// </summary>
        public bool IsSelectionLocked { get; private set; }

        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root)
        {
            // When an element is not found, the null-conditional leaves the field null, and most
            // later uses check for that before touching it.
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

            // The embedded list is set up first. InitializeButtonStates then hides all three loop
            // masks, so every slot starts out looking empty.
            InitializeSelectCharacterUI();
            InitializeButtonStates();
        }

        /// <summary>
        /// Acts as a toggle. Example: from {5,0,0}, selecting 5 clears slot 0 and gives {0,0,0},
        /// while selecting 7 fills the first empty slot and gives {5,7,0}. From {5,7,9}, selecting
        /// 3 finds no empty slot, so only the list is refreshed.
        /// </summary>
        public void OnCharacterSelected(int characterID)
        {
            if (IsSelectionLocked)
            {
                return;
            }

            if (IsSingleMiddleSlotMode)
            {
                HandleSingleMiddleSlotSelection(characterID);
                return;
            }

            int existingSlot = FindCharacterSlot(characterID);
            if (existingSlot >= 0)
            {
                ClearSlotByIndex(existingSlot);
                RefreshCharacterListUI();
                CheckIsSelectAllCharacters();
                return;
            }

            int emptySlot = FindFirstEmptySlot();
            if (emptySlot < 0)
            {
                RefreshCharacterListUI();
                return;
            }

            // The ID is written before UpdateSlotXP runs because the sprite callback in
            // UpdateCharacterImage applies the image only if the slot still holds this ID.
            SelectedCharacterIDs[emptySlot] = characterID;
            OnSelectionChanged?.Invoke();

            switch (emptySlot)
            {
                case 0:
                    UpdateSlot1P(characterID);
                    break;
                case 1:
                    UpdateSlot2P(characterID);
                    break;
                case 2:
                    UpdateSlot3P(characterID);
                    break;
            }

            RefreshCharacterListUI();
            CheckIsSelectAllCharacters();
        }

        /// <summary>
        /// Only removes a character and never adds one. An ID that is not selected changes nothing,
        /// but the list and the button are still refreshed.
        /// </summary>
        public void OnCharactersDelete(int clickedCharacterID)
        {
            if (IsSelectionLocked)
            {
                return;
            }

            int existingSlot = FindCharacterSlot(clickedCharacterID);
            if (existingSlot >= 0)
            {
                ClearSlotByIndex(existingSlot);
            }

            RefreshCharacterListUI();
            CheckIsSelectAllCharacters();
        }

        /// <summary>
        /// Calling with the current mode returns early and keeps the selections. A real switch
        /// clears every filled slot, and each clear raises OnSelectionChanged.
        /// </summary>
        public void SetSingleMiddleSlotMode(bool isSingleMiddleSlotMode)
        {
            if (IsSingleMiddleSlotMode == isSingleMiddleSlotMode)
            {
                return;
            }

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
        /// Empties only the middle slot and updates the button. It ignores the lock and does not
        /// raise OnSelectionChanged or refresh the character list.
        /// </summary>
        public void ResetFor2POpen()
        {
            SelectedCharacterIDs[1] = 0;
            ClearSlot2P();
            CheckIsSelectAllCharacters();
        }

        public void SetSelectionLocked(bool locked)
        {
            IsSelectionLocked = locked;
        }

        // Restores selected-character images + add/mask visuals.
        public void RestoreSelectedCharacters()
        {
            // The match button state is set first. Filled slots then reload their portraits
            // through the sprite callback, while empty slots get their add icon back and their
            // mask hidden directly.
            CheckIsSelectAllCharacters();

            for (int i = 0; i < SelectedCharacterIDs.Length; i++)
            {
                int characterID = SelectedCharacterIDs[i];
                if (characterID > 0)
                {
                    switch (i)
                    {
                        case 0:
                            UpdateSlot1P(characterID);
                            break;
                        case 1:
                            UpdateSlot2P(characterID);
                            break;
                        case 2:
                            UpdateSlot3P(characterID);
                            break;
                    }
                    continue;
                }

                switch (i)
                {
                    case 0:
                        if (_img1pAdd != null)
                        {
                            _img1pAdd.gameObject.SetActive(true);
                        }
                        if (_mask1ploop != null)
                        {
                            _mask1ploop.SetActive(false);
                        }
                        break;
                    case 1:
                        if (_img2pAdd != null)
                        {
                            _img2pAdd.gameObject.SetActive(true);
                        }
                        if (_mask2ploop != null)
                        {
                            _mask2ploop.SetActive(false);
                        }
                        break;
                    case 2:
                        if (_img3pAdd != null)
                        {
                            _img3pAdd.gameObject.SetActive(true);
                        }
                        if (_mask3ploop != null)
                        {
                            _mask3ploop.SetActive(false);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Hands the whole array to the list so it can mark which entries are already chosen. It
        /// does nothing when the embedded UI was not found.
        /// </summary>
        public void RefreshCharacterListUI()
        {
            if (_selectCharacterUI != null)
            {
                _selectCharacterUI.RefreshCharacterSelectStates(SelectedCharacterIDs);
            }
        }

        /// <summary>
        /// Example: {5,0,9} disables the button in normal mode because one entry is 0, while
        /// {0,7,0} enables it in single-middle mode. _btnMatch and its ButtonScaleEffect are used
        /// directly, so both must exist after InitializeUI.
        /// </summary>
        public void CheckIsSelectAllCharacters()
        {
            bool isSelectAllDone;

            if (IsSingleMiddleSlotMode)
            {
                isSelectAllDone = SelectedCharacterIDs[1] != 0;
            }
            else
            {
                isSelectAllDone = true;
                for (int i = 0; i < SelectedCharacterIDs.Length; i++)
                {
                    if (SelectedCharacterIDs[i] == 0)
                    {
                        isSelectAllDone = false;
                        break;
                    }
                }
            }

            if (isSelectAllDone)
            {
                _btnMatch.transform.GetComponent<ButtonScaleEffect>().enabled = true;
                if (_matchOff != null)
                {
                    _matchOff.SetActive(false);
                }
                _btnMatch.interactable = true;
            }
            else
            {
                _btnMatch.transform.GetComponent<ButtonScaleEffect>().enabled = false;
                if (_matchOff != null)
                {
                    _matchOff.SetActive(true);
                }
                _btnMatch.interactable = false;
            }
        }

        /// <summary>
        /// Returns early when the embedded UI is missing. Otherwise it shows the prepare state,
        /// sends the current IDs with slot -1 through the open-list event, and then activates the
        /// select UI's parent. _matchPrepare and _matchReady must be present for this.
        /// </summary>
        public void OpenSelectCharacterUI()
        {
            if (_selectCharacterUI == null)
            {
                return;
            }

            _matchPrepare.SetActive(true);
            _matchReady.SetActive(false);
            _currentSelectingSlot = -1;

            LobbyCharacterEvent.Trigger(
                type: LobbyCharacterEventType.OpenSelectCharacterList,
                characterList: Singleton<CacheData>.Inst.CharacterListInfo,
                characterMode: CharacterMode.None,
                skillEditorType: global::SkillEditorType.TrailEditor,
                selectedCharacterIDs: SelectedCharacterIDs,
                currentSelectingSlot: _currentSelectingSlot);

            _selectCharacterUI.transform.parent.gameObject.SetActive(true);
        }

        // Loads the portrait for each filled slot in characterIDs/skinIDs into
        // the isSelf slot images, invoking onLoaded once all of them resolve.
        public void LoadAndSetCharacterImages(List<int> characterIDs, List<int> skinIDs, bool isSelf, Action onLoaded = null)
        {
            if (characterIDs == null || skinIDs == null)
            {
                return;
            }

            var targets = new List<(int characterID, int skinID, Image image)>();
            // Looks at no more than three entries and skips IDs of 0. A skin list shorter than the
            // ID list gives skin 0 for the missing positions.
            for (int i = 0; i < characterIDs.Count && i < 3; i++)
            {
                int characterID = characterIDs[i];
                if (characterID == 0)
                {
                    continue;
                }

                int skinID = i < skinIDs.Count ? skinIDs[i] : 0;
                Image slotImage = GetMatchSlotImage(isSelf, i);
                if (slotImage != null)
                {
                    targets.Add((characterID, skinID, slotImage));
                }
            }

            // When nothing is left to load, onLoaded runs right away, so a caller waiting on it is
            // not left hanging.
            if (targets.Count == 0)
            {
                onLoaded?.Invoke();
                return;
            }

            // Each portrait callback counts down once. Example: with two targets, onLoaded fires
            // on the second callback. invokeOnMissing makes a null sprite count as well, so a
            // failed load still lets the count reach zero.
            int pending = targets.Count;
            Action onEach = () =>
            {
                if (--pending == 0)
                {
                    onLoaded?.Invoke();
                }
            };

            foreach (var t in targets)
            {
                LoadCharacterPortrait(t.characterID, t.skinID, t.image, onEach, invokeOnMissing: true);
            }
        }

        /// <summary>
        /// Index 0 to 2 picks the slot, and isSelf chooses this side's images or the other side's.
        /// Any other index returns null.
        /// </summary>
        public Image GetMatchSlotImage(bool isSelf, int index)
        {
            switch (index)
            {
                case 0:
                    return isSelf ? _imgCharacter1pMatch : _imgOtherCharacter1p;
                case 1:
                    return isSelf ? _imgCharacter2pMatch : _imgOtherCharacter2p;
                case 2:
                    return isSelf ? _imgCharacter3pMatch : _imgOtherCharacter3p;
                default:
                    return null;
            }
        }

        /// <summary>
        /// This side uses the skin it owns in CacheData, which is 0 when not found. The other side
        /// uses the first skin in the table entry. A zero or unknown ID, or a null sprite, returns
        /// without calling onLoaded.
        /// </summary>
        public void Load2PMatchImage(int characterID, bool isSelf, Action onLoaded = null)
        {
            if (characterID == 0)
            {
                return;
            }

            var characterData = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (characterData == null)
            {
                return;
            }

            int skinID = isSelf ? GetCharacterSkin(characterID) : characterData.CHARACTERS_SKINS[0];
            var targetImage = isSelf ? _imgCharacter2pMatch : _imgOtherCharacter2p;

            if (targetImage != null)
            {
                LoadCharacterPortrait(characterID, skinID, targetImage, onLoaded);
            }
        }

        /// <summary>
        /// Reloads this side's match portraits with the owned skins. Slots holding 0, and IDs not
        /// in CharacterTable, are skipped.
        /// </summary>
        public void RefreshCharacterImages()
        {
            for (int i = 0; i < 3 && i < SelectedCharacterIDs.Length; i++)
            {
                int characterID = SelectedCharacterIDs[i];
                if (characterID == 0)
                {
                    continue;
                }

                var characterData = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
                if (characterData == null)
                {
                    continue;
                }

                int skinID = GetCharacterSkin(characterID);
                Image targetImage = null;
                switch (i)
                {
                    case 0:
                        targetImage = _imgCharacter1pMatch;
                        break;
                    case 1:
                        targetImage = _imgCharacter2pMatch;
                        break;
                    case 2:
                        targetImage = _imgCharacter3pMatch;
                        break;
                }

                if (targetImage != null)
                {
                    LoadCharacterPortrait(characterID, skinID, targetImage);
                }
            }
        }

        /// <summary>
        /// Finds the player whose Account equals this client's account and copies up to three of
        /// its IDs into the slots. A shorter list leaves the later slots as they were: {5,7,9} with
        /// [3] becomes {3,7,9}. No event, list refresh or button check follows.
        /// </summary>
        public void UpdateSelectedCharacterIDsFromTableAnimation(List<RoomGroupPlayerInfo> players)
        {
            if (players == null || players.Count == 0)
            {
                return;
            }

            string currentAccount = Singleton<CacheData>.Inst.SelfInfo.Account;
            RoomGroupPlayerInfo selfPlayer = null;
            foreach (var player in players)
            {
                if (player.Account == currentAccount)
                {
                    selfPlayer = player;
                    break;
                }
            }

            if (selfPlayer == null || selfPlayer.CharacterID == null || selfPlayer.CharacterID.Count == 0)
            {
                return;
            }

            for (int j = 0; j < 3 && j < selfPlayer.CharacterID.Count; j++)
            {
                SelectedCharacterIDs[j] = selfPlayer.CharacterID[j];
            }

            RefreshCharacterImages();
        }

        /// <summary>
        /// Returns the first SkillDatas entry that is marked isUsing and has a non-empty list, and
        /// that list itself is returned. In every other case the result is a new list of eight
        /// zeros.
        /// </summary>
        public List<int> GetCharacterSkills(int characterID)
        {
            if (Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData().Count > 0)
            {
                var remarkClass = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterID);
                if (remarkClass != null && remarkClass.SkillDatas != null)
                {
                    foreach (var shortcut in remarkClass.SkillDatas)
                    {
                        if (shortcut.isUsing && shortcut.SkillList != null && shortcut.SkillList.Count > 0)
                        {
                            return shortcut.SkillList;
                        }
                    }
                }
            }

            return new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 };
        }

        /// <summary>
        /// Returns the SkinID of the cached character entry, or 0 when the cached list is missing
        /// or does not contain the character.
        /// </summary>
        public int GetCharacterSkin(int characterID)
        {
            if (Singleton<CacheData>.Inst.CharacterListInfo?.Characters == null)
            {
                return 0;
            }

            var characterInfo = Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == characterID);
            if (characterInfo == null)
            {
                return 0;
            }

            return characterInfo.SkinID;
        }

        /// <summary>
        /// Hides only the masks. The add icons and SelectedCharacterIDs stay as they are.
        /// </summary>
        public void HideAllSlotMasks()
        {
            if (_mask1ploop != null)
            {
                _mask1ploop.SetActive(false);
            }
            if (_mask2ploop != null)
            {
                _mask2ploop.SetActive(false);
            }
            if (_mask3ploop != null)
            {
                _mask3ploop.SetActive(false);
            }
        }

        /// <summary>
        /// Counterpart of the RegisterEvent call made in InitializeSelectCharacterUI.
        /// </summary>
        public void UnregisterSelectCharacterUI()
        {
            _selectCharacterUI?.UnregisterEvent();
        }

        /// <summary>
        /// Reuses the component if present and adds it otherwise, then runs its setup calls in a
        /// fixed order. IsEmbeddedMode is set through the type name, so the change affects every
        /// SelectCharacterItemActor, not just this panel's.
        /// </summary>
        private void InitializeSelectCharacterUI()
        {
            if (_selectCharacterUIObj != null)
            {
                _selectCharacterUI = _selectCharacterUIObj.GetComponent<CanvasSelectCharacteUI>();
                if (_selectCharacterUI == null)
                {
                    _selectCharacterUI = _selectCharacterUIObj.AddComponent<CanvasSelectCharacteUI>();
                }

                _selectCharacterUI.InitializeUI();
                _selectCharacterUI.InitializeUIClickEvent();
                _selectCharacterUI.RegisterEvent();
                _selectCharacterUI.InitializeData();
                _selectCharacterUIObj.SetActive(true);

                SelectCharacterItemActor.IsEmbeddedMode = true;
            }
        }

        private void InitializeButtonStates()
        {
            if (_mask1ploop != null)
            {
                _mask1ploop.SetActive(false);
            }
            if (_mask2ploop != null)
            {
                _mask2ploop.SetActive(false);
            }
            if (_mask3ploop != null)
            {
                _mask3ploop.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the lowest index holding characterID, or -1 when no slot holds it.
        /// </summary>
        private int FindCharacterSlot(int characterID)
        {
            for (int i = 0; i < SelectedCharacterIDs.Length; i++)
            {
                if (SelectedCharacterIDs[i] == characterID)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Example: from {0,7,0}, selecting 7 clears everything to {0,0,0}, while selecting 4
        /// clears all slots and gives {0,4,0}. Each clear and the final write raise
        /// OnSelectionChanged separately.
        /// </summary>
        private void HandleSingleMiddleSlotSelection(int characterID)
        {
            if (SelectedCharacterIDs[1] == characterID)
            {
                ClearSlotByIndex(1);

                if (SelectedCharacterIDs[0] != 0)
                {
                    ClearSlotByIndex(0);
                }

                if (SelectedCharacterIDs[2] != 0)
                {
                    ClearSlotByIndex(2);
                }

                RefreshCharacterListUI();
                CheckIsSelectAllCharacters();
                return;
            }

            if (SelectedCharacterIDs[0] != 0)
            {
                ClearSlotByIndex(0);
            }
            if (SelectedCharacterIDs[1] != 0)
            {
                ClearSlotByIndex(1);
            }
            if (SelectedCharacterIDs[2] != 0)
            {
                ClearSlotByIndex(2);
            }

            SelectedCharacterIDs[1] = characterID;
            OnSelectionChanged?.Invoke();
            UpdateSlot2P(characterID);

            RefreshCharacterListUI();
            CheckIsSelectAllCharacters();
        }

        /// <summary>
        /// Returns the lowest index holding 0, or -1 when all slots are filled.
        /// </summary>
        private int FindFirstEmptySlot()
        {
            for (int i = 0; i < SelectedCharacterIDs.Length; i++)
            {
                if (SelectedCharacterIDs[i] == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Indexes outside the array are ignored. The ID is zeroed and the event raised before the
        /// visuals change.
        /// </summary>
        private void ClearSlotByIndex(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= SelectedCharacterIDs.Length)
            {
                return;
            }

            SelectedCharacterIDs[slotIndex] = 0;
            OnSelectionChanged?.Invoke();

            switch (slotIndex)
            {
                case 0:
                    ClearSlot1P();
                    break;
                case 1:
                    ClearSlot2P();
                    break;
                case 2:
                    ClearSlot3P();
                    break;
            }
        }

        /// <summary>
        /// Toggles only the mask and the add icon. The previous sprite stays on the portrait image,
        /// hidden behind the empty-slot visuals.
        /// </summary>
        private void ClearSlot1P()
        {
            if (_mask1ploop != null)
            {
                _mask1ploop.SetActive(false);
            }
            if (_img1pAdd != null)
            {
                _img1pAdd.gameObject.SetActive(true);
            }
        }

        private void ClearSlot2P()
        {
            if (_mask2ploop != null)
            {
                _mask2ploop.SetActive(false);
            }
            if (_img2pAdd != null)
            {
                _img2pAdd.gameObject.SetActive(true);
            }
        }

        private void ClearSlot3P()
        {
            if (_mask3ploop != null)
            {
                _mask3ploop.SetActive(false);
            }
            if (_img3pAdd != null)
            {
                _img3pAdd.gameObject.SetActive(true);
            }
        }

        private void UpdateSlot1P(int characterID)
        {
            if (_imgCharacter1p != null)
            {
                UpdateCharacterImage(_imgCharacter1p, characterID, _mask1ploop, _img1pAdd, 0);
            }
        }

        private void UpdateSlot2P(int characterID)
        {
            if (_imgCharacter2p != null)
            {
                UpdateCharacterImage(_imgCharacter2p, characterID, _mask2ploop, _img2pAdd, 1);
            }
        }

        private void UpdateSlot3P(int characterID)
        {
            if (_imgCharacter3p != null)
            {
                UpdateCharacterImage(_imgCharacter3p, characterID, _mask3ploop, _img3pAdd, 2);
            }
        }

        /// <summary>
        /// Always uses the first skin in the table entry, not the owned skin. The callback drops
        /// the sprite if the slot has changed since the request. Example: select 5 into slot 0 and
        /// remove it before the sprite arrives; slot 0 then holds 0, not 5, so nothing is applied.
        /// </summary>
        private void UpdateCharacterImage(Image characterImage, int characterID, GameObject maskLoop, GameObject imgAdd, int slot)
        {
            var characterData = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            int skinID = characterData.CHARACTERS_SKINS[0];

            Singleton<ResourceService>.Inst.GetSkinFullBodySprite($"{skinID}", (sprite) =>
            {
                if (characterImage == null || SelectedCharacterIDs[slot] != characterID)
                {
                    return;
                }

                maskLoop.SetActive(true);
                imgAdd.gameObject.SetActive(false);
                characterImage.sprite = sprite;
                characterImage.transform.localPosition = GetDefualPos(characterID);
                characterImage.transform.localScale = GetDefualScale(characterID);
            });
        }

        /// <summary>
        /// Each listed character ID maps to a fixed entry, and two IDs share entry 1. Any ID not
        /// listed gets entry 0.
        /// </summary>
        private Vector3 GetDefualPos(int characterID)
        {
            switch (characterID)
            {
                case 100002:
                    return _defualPos[1];
                case 100012:
                    return _defualPos[1];
                case 100003:
                    return _defualPos[2];
                case 100007:
                    return _defualPos[3];
                case 100009:
                    return _defualPos[4];
                case 100004:
                    return _defualPos[5];
                default:
                    return _defualPos[0];
            }
        }

        /// <summary>
        /// Each listed ID maps to a fixed scale entry. Any ID not listed, including one that has
        /// its own position entry, gets entry 0.
        /// </summary>
        private Vector3 GetDefualScale(int characterID)
        {
            switch (characterID)
            {
                case 100002:
                    return _defualScale[1];
                case 100003:
                    return _defualScale[2];
                case 100007:
                    return _defualScale[3];
                case 100009:
                    return _defualScale[4];
                case 100004:
                    return _defualScale[5];
                default:
                    return _defualScale[0];
            }
        }

        /// <summary>
        /// Unlike UpdateCharacterImage, nothing here checks whether the slot changed, so the latest
        /// callback to arrive wins. A null sprite leaves the image unchanged and calls onLoaded
        /// only when invokeOnMissing is set.
        /// </summary>
        private void LoadCharacterPortrait(int characterID, int skinID, Image targetImage, Action onLoaded = null, bool invokeOnMissing = false)
        {
            if (targetImage == null)
            {
                return;
            }

            Singleton<ResourceService>.Inst.GetSkinFullBodySprite($"{skinID}", (sprite) =>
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
    }
}
