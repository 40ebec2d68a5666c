/*
 * Builds and refreshes a pooled list of the account's owned characters for picking a club race
 * group member, driven by LobbyCharacterEvent messages. Each handled event reloads the saved sort
 * settings, splits the character table into owned, enabled and disabled groups, sorts them with
 * Lobby.CharacterSorter, and respawns one ClubRaceGroupSelectCharacterItemActor per owned
 * character under HavingArea. The selected IDs and slot that arrive with the open event are stored
 * and handed to every cell, so already-chosen characters show their selected mark. InitializeUI
 * must run before any event arrives, because displaying uses the scroll view, HavingArea and pool
 * it creates without null checks.
 */
using PolyAndCode.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SuperScrollView;
using UnityEngine.U2D;
using Utility.Extensions;
using Utility;

namespace Utility
{
    public class ClubRaceGroupSelectCharacteUI : MonoBehaviour, Utility.Event.IEventListener<LobbyCharacterEvent>
    {
        [Header("Prefabs")]
        public GameObject CharacterItem;

        [Header("Character")]
        public Character character;

        private ScrollRect scrollView;
        private GameObject havingArea;
        private GameObject lockIcon;
        private GameObject stayTunedIcon;

        private List<CharacterClass> currentSortedList = new List<CharacterClass>();
        private List<string> sortTitleList = new List<string>();

        //位置
        private Transform itemPoolTarget;
        /// <summary>
        /// Pool of list cells. Each new instance goes through OnCreateCharacterItem, and the whole
        /// pool is returned before every redisplay.
        /// </summary>
        private Utility.Other.ObjectPool<ClubRaceGroupSelectCharacterItemActor> characterPool;

        private bool isAscendingOrder;
        private int currentSortIndex;
        /// <summary>
        /// Passed to each cell as its open-animation flag. Only UpdateCharacterList and
        /// OpenSelectCharacterList set it to true, and RebuildLayouts clears it again after one
        /// display pass.
        /// </summary>
        private bool isFirstOpen = false;
        /// <summary>
        /// Last selection received from an open event or from RefreshCharacterSelectStates. It may
        /// be null, and then no cell counts as selected.
        /// </summary>
        private int[] selectedCharacterIDs;
        private int currentSelectingSlot = -1;


        private const int POOL_SIZE = 10;
        private const int ARROW_DELAY_MS = 300;

        #region Event

        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            // ReloadCharacterList redraws without the staggered pop-in, and the other two cases
            // redraw with it. Only OpenSelectCharacterList replaces the stored selection and slot
            // and shows the canvas. Any other event type is ignored.
            switch (events.Type)
            {
                case LobbyCharacterEventType.ReloadCharacterList:
                    isFirstOpen = false;
                    LoadSortSettings();
                    SortAndDisplayCharacters();
                    break;
                case LobbyCharacterEventType.UpdateCharacterList:
                    isFirstOpen = true;
                    LoadSortSettings();
                    SortAndDisplayCharacters();
                    break;
                case LobbyCharacterEventType.OpenSelectCharacterList:
                    isFirstOpen = true;
                    selectedCharacterIDs = events.SelectedCharacterIDs;
                    currentSelectingSlot = events.CurrentSelectingSlot;
                    LoadSortSettings();
                    // Clears the marks on cells still in use before the list is respawned. Every
                    // respawned cell then recomputes its mark from selectedCharacterIDs in
                    // ConfigureCell.
                    ResetAllCharacterSelectStates();
                    SortAndDisplayCharacters();
                    ShowCanvas();
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Starts every CharacterMovement module of the preview character with a null argument. The
        /// block overlay is hidden only when the cached navigation position is CharacterList.
        /// </summary>
        public void ShowCanvas()
        {
            foreach (var item in character.FindModules<CharacterMovement>())
            {
                item.DoMovement(null);
            }

            if (Singleton.Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.CharacterList)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
            }
        }

        /// <summary>
        /// Resets the movement modules that ShowCanvas starts. InitializeData uses this to leave
        /// the preview in its reset state.
        /// </summary>
        public void HideCanvas()
        {
            foreach (var item in character.FindModules<CharacterMovement>())
            {
                item.ResetModule();
            }
        }

        #region Initialization Methods

        public void InitializeUI()
        {
            // Order matters here: the preview character is set up first, then the references the
            // pool needs (itemPoolTarget, HavingArea), and the pool itself last.
            InitializeCharacter();
            InitializeUIReferences();
            InitializeObjectPool();
        }

        public void InitializeUIClickEvent()
        {
        }
        public void RegisterEvent()
        {
            Utility.Event.EventMGR.Subscribe(this);
        }

        public void UnregisterEvent()
        {
            Utility.Event.EventMGR.UnSubscribe(this);
        }

        public void InitializeData()
        {
            HideCanvas();
        }

        private void InitializeCharacter()
        {
            character.Initialization();
        }

        private void InitializeUIReferences()
        {
            scrollView = transform.Find("ScrollView").GetOrAddComponent<ScrollRect>();
            havingArea = scrollView.transform.Find("Viewport/Content/HavingArea").gameObject;
            itemPoolTarget = transform.Find("Target").GetOrAddComponent<Transform>();
        }

        private void InitializeObjectPool()
        {
            characterPool = new Utility.Other.ObjectPool<ClubRaceGroupSelectCharacterItemActor>(
                CharacterItem, POOL_SIZE, true, itemPoolTarget, "",
                OnCreateCharacterItem
            );
        }

        #endregion

        #region Sorting and Display Methods

        private void LoadSortSettings()
        {
            // Both values come from the account's local config, so the list follows the order last
            // saved there. currentSortIndex is later cast to Lobby.CharacterSortType.
            isAscendingOrder = Singleton.Singleton<LocalConfig>.Inst.GetAccountData().isAscendOrder;
            currentSortIndex = Singleton.Singleton<LocalConfig>.Inst.GetAccountData().CharacterCurrentOrder;
        }

        private void SortAndDisplayCharacters()
        {
            // With no cached character list nothing is redrawn, and the cells from the previous
            // display stay as they are.
            if (Singleton.Singleton<CacheData>.Inst.CharacterListInfo?.Characters == null)
                return;

            // Only the owned part of the sorter's result is displayed. The enabled and disabled
            // groups are built and sorted but not shown here.
            var (owned, enabled, disabled) = CategorizeCharacters();
            // Owned characters are shown in the account's saved sort order and direction.
            var sortedList = Lobby.CharacterSorter.Sort(owned, enabled, disabled, (Lobby.CharacterSortType)currentSortIndex, isAscendingOrder).owned;

            DisplayCharacters(sortedList);
            UpdateCharacterInfoList();
        }

        /// <summary>
        /// Walks every table character and looks it up by ID in the cached owned list. Owned
        /// entries get the cached Level and Score written onto the table object and Have set to
        /// true. Unowned entries are grouped by their ENABLED string: "隱藏" is dropped, "啟用" and
        /// "未啟用" go to their lists, and any other value is also dropped because the switch has no
        /// default. Example: table IDs 3, 1, 2 with only 2 owned and the rest "啟用" gives owned [2],
        /// enabled [1, 3], disabled [].
        /// </summary>
        private (List<CharacterClass> Owned, List<CharacterClass> Enabled, List<CharacterClass> Disabled) CategorizeCharacters()
        {
            var ownedCharacters = new List<CharacterClass>();
            var enabledCharacters = new List<CharacterClass>();
            var disabledCharacters = new List<CharacterClass>();

            // The loop variable hides the character field. Here it is the table entry, not the
            // preview Character. Each entry costs one linear Find over the cached list.
            foreach (var character in Singleton.Singleton<CharacterTable>.Inst.GetAllCharacters())
            {
                var ownedEntry = Singleton.Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == character.CHARACTERS_ID);

                if (ownedEntry != null)
                {
                    character.Level = ownedEntry.Level;
                    character.Score = ownedEntry.Score;

                    character.Have = true;
                    ownedCharacters.Add(character);
                }
                else
                {
                    switch (character.ENABLED)
                    {
                        case "隱藏":
                            continue;
                        case "啟用":
                            enabledCharacters.Add(character);
                            continue;
                        case "未啟用":
                            disabledCharacters.Add(character);
                            continue;
                    }
                }
            }

            // The unowned groups are ordered by ascending CHARACTERS_ID before they go to the
            // sorter.
            enabledCharacters.Sort((a, b) => a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID));
            disabledCharacters.Sort((a, b) => a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID));

            return (ownedCharacters, enabledCharacters, disabledCharacters);
        }

        /// <summary>
        /// Cells are spawned and parented in list order, so the layout shows them in sorted order.
        /// Each cell receives the current open flag, selection and slot.
        /// </summary>
        private void SpawnCharacterItems(List<CharacterClass> characters, Transform parent)
        {
            foreach (var character in characters)
            {
                var item = characterPool.Spawn();
                item.transform.SetParent(parent);
                item.ConfigureCell(character, isFirstOpen, selectedCharacterIDs, currentSelectingSlot);
            }
        }

        /// <summary>
        /// Forces HavingArea's layout to rebuild now, so the respawned cells have their positions
        /// this frame. It then clears isFirstOpen, so later redraws skip the pop-in unless an event
        /// sets the flag again.
        /// </summary>
        private void RebuildLayouts()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(havingArea.GetComponent<RectTransform>());
            isFirstOpen = false;
        }

        private void DisplayCharacters(List<CharacterClass> owned)
        {
            // Every in-use cell is returned first, so after a redraw the number of active cells
            // equals the number of owned characters.
            characterPool.ResetPoolAll();
            SpawnCharacterItems(owned, havingArea.transform);
            RebuildLayouts();
        }

        private void UpdateCharacterInfoList()
        {
        }

        /// <summary>
        /// Runs once for each newly created pool instance. The cell wires its click handler and
        /// clears its selection state, then stays hidden until it is spawned.
        /// </summary>
        private void OnCreateCharacterItem(ClubRaceGroupSelectCharacterItemActor item)
        {
            item.Initialize();
            item.gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing before InitializeObjectPool has run. After that, it clears the selected
        /// mark on every in-use cell and skips null entries.
        /// </summary>
        public void ResetAllCharacterSelectStates()
        {
            if (characterPool == null)
                return;

            foreach (var pool in characterPool.GetInUsePoolList())
            {
                if (pool?.typeObj != null)
                    pool.typeObj.SetAlreadySelected(false);
            }
        }

        /// <summary>
        /// Stores the new selection, then marks each in-use cell whose CharacterID appears in it,
        /// using a linear scan of the array. Example: IDs [5, 9] marks the cells for characters 5
        /// and 9 and clears all others. A null array clears every cell.
        /// </summary>
        public void RefreshCharacterSelectStates(int[] selectedCharacterIDs)
        {
            if (characterPool == null)
                return;

            this.selectedCharacterIDs = selectedCharacterIDs;

            foreach (var pool in characterPool.GetInUsePoolList())
            {
                if (pool?.typeObj != null)
                {
                    bool isSelected = false;
                    if (selectedCharacterIDs != null)
                    {
                        foreach (var id in selectedCharacterIDs)
                        {
                            if (id == pool.typeObj.CharacterID)
                            {
                                isSelected = true;
                                break;
                            }
                        }
                    }
                    pool.typeObj.SetAlreadySelected(isSelected);
                }
            }
        }

        #endregion
    }

}
