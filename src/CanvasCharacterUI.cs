/*
 * Drives the lobby character-list screen by reacting to lobby, character and back events and
 * rebuilding a pooled grid of character cells. It merges the static character table with the
 * player's owned-character data into owned, locked and unenabled groups, then sorts them with
 * CharacterSorter and spawns them into three area containers. The sort option and direction live
 * in fields that mirror LocalConfig account data, so the dropdown and arrow persist their choice
 * across openings. Every display refills a characterId lookup, which ShowCanvas uses to scroll to
 * a pending character or else resets the scroll to the top.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.UI;
using DG.Tweening;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

public class CanvasCharacterUI : BaseUIController,
    IEventListener<LobbyCharacterEvent>,
    IEventListener<LobbyEvent>,
    IEventListener<BackEvent>
{
    // Serialize Fields
    [SerializeField] private GameObject CharacterItem;
    /// <summary>
    /// Scene character whose CharacterMovement modules play when the screen shows and reset when it
    /// hides; it is initialized first in InitializeUI.
    /// </summary>
    [SerializeField] private Character character;

    // UI Components
    private ScrollRect _scrollView;
    /// <summary>
    /// Parent containers for the owned, locked and unenabled groups, in that order.
    /// </summary>
    private GameObject _havingArea;
    private GameObject _lockArea;
    private GameObject _stayTunedArea;
    /// <summary>
    /// Header icons, each active only while its group has at least one character.
    /// </summary>
    private GameObject _lockIcon;
    private GameObject _stayTunedIcon;
    /// <summary>
    /// Parent given to the pool for its items.
    /// </summary>
    private Transform _itemPoolTarget;
    private Text _dropdownTitle;
    private GameObject _dropdownTemplate;
    private GameObject _dropdownButton;
    private RectTransform _arrowButton;
    private Button _arrowBtn;

    // Data
    private List<CharacterMenuDropDownItem> _dropdownItems = new();
    /// <summary>
    /// Filled on GoTo Character and indexed by sort index, so its order must match the dropdown
    /// items' OptionIndex values and the CharacterSortType cast.
    /// </summary>
    private List<string> _sortTitleList = new();

    /// <summary>
    /// Reused on every redisplay: ResetPoolAll returns all cells before the groups are spawned
    /// again.
    /// </summary>
    private ObjectPool<CharacterItemActor> _characterPool;
    private bool _isAscendingOrder = false; // 判斷是否升序
    /// <summary>
    /// Cast to CharacterSortType for sorting and used as an index into _sortTitleList.
    /// </summary>
    private int _currentSortIndex = 0; // 保存目前的排序方式

    // 指示是否是第一次打開角色頁面
    private bool _isFirstOpen;

    // 開啟角色列表後捲動到此角色 ID（由升級顯示捷徑傳入）
    private int _pendingScrollCharacterId;

    // 緩存 characterId -> CharacterItemActor，供 ScrollToCharacter O(1) 查找
    private readonly Dictionary<int, CharacterItemActor> _itemByCharacterId
        = new Dictionary<int, CharacterItemActor>();

    // Constants
    private const int PoolSize = 10;
    /// <summary>
    /// The arrow button stays disabled this long after a toggle, so rapid clicks cannot flip the
    /// order repeatedly.
    /// </summary>
    private const int ArrowDelayMs = 300;
    private const string LocKeySortDefault = "20";
    private const string LocKeySortLevel = "8351";
    private const string LocKeySortScore = "470";

    public void OnEventTrigger(BackEvent events)
    {
        if (events.Type == BackEventType.CloseCharacterListDropDown)
        {
            // CloseDropdown also sets the position back to CharacterList.
            CloseDropdown();
        }
    }

    public void OnEventTrigger(LobbyCharacterEvent events)
    {
        switch (events.Type)
        {
            case LobbyCharacterEventType.SetCharacterList:
                // _isFirstOpen reaches ConfigureCell, and RebuildLayouts clears it after each
                // display, so only the display triggered here sees true.
                _isFirstOpen = true; // 第一次進入角色頁時強制
                LoadSortSettings();
                SortAndDisplayCharacters();
                // The canvas is shown here, after the grid is built, not on the GoTo event.
                ShowCanvas();
                break;

            case LobbyCharacterEventType.ReloadCharacterList:
                _isFirstOpen = false; // 後續刷新時不強制刷新
                LoadSortSettings();
                SortAndDisplayCharacters();
                break;
            case LobbyCharacterEventType.CloseCharacterInfo:
                LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom, LobbyTarget.None, StoreTarget.None);
                break;

            // Refresh and Reset take the same path as SetCharacterList but do not show the canvas.
            case LobbyCharacterEventType.RefreshCharacterList:
            case LobbyCharacterEventType.ResetCharacterList:
                _isFirstOpen = true;
                LoadSortSettings();
                SortAndDisplayCharacters();
                break;

            case LobbyCharacterEventType.BackCharacterList:
                // Only records the ID; the next ShowCanvas scrolls to it and clears it, and 0
                // means no pending scroll.
                _pendingScrollCharacterId = events.CharacterID;
                break;
        }
    }

    public void OnEventTrigger(LobbyEvent events)
    {
        switch (events.Type)
        {
            case LobbyEventType.GoTo:
                if (events.LobbyTarget == LobbyTarget.Character)
                {
                    // Titles are built here because they need localized strings; the grid and
                    // canvas follow from the SetCharacterList event.
                    InitializeSortTitles();
                    ClientSend.Inst.StorePurchaselist("角色介面");
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.CharacterList);
                }
                else
                {
                    // Any other GoTo target hides this screen.
                    HideCanvas();
                }
                break;

            case LobbyEventType.Close:
                HideCanvas();
                break;
        }
    }

    /// <summary>
    /// 顯示角色頁面
    /// </summary>
    public override void ShowCanvas()
    {
        base.ShowCanvas();
        // Makes the arrow clickable on every show, whatever state an earlier toggle left it in.
        _arrowBtn.interactable = true;

        // 角色頁面的所有動畫
        var modules = character.FindModules<CharacterMovement>();

        for (var i = 0; i < modules.Length; i++)
        {
            modules[i].DoMovement();
        }

        // block event
        if (Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.CharacterList)
            BlockEvent.Trigger(BlockEventType.HideBlock);

        // The pending ID is consumed once. For example, BackCharacterList with ID 1005 makes the
        // next show scroll to 1005, and later shows return to the top.
        if (_pendingScrollCharacterId != 0)
        {
            ScrollToCharacter(_pendingScrollCharacterId);
            _pendingScrollCharacterId = 0;
        }
        else
            ResetScrollToTop();
    }

    /// <summary>內容重建後把 Content 歸位到頂端頭像可完整顯示的位置（依 LayoutGroup 實際 padding.top 計算）</summary>
    private void ResetScrollToTop()
    {
        if (_scrollView == null || _scrollView.content == null) return;
        var content = _scrollView.content;
        // The layout is rebuilt first so padding and content height are current. With padding.top
        // 20, the content y becomes -20.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        float topY = 0f;
        var layoutGroup = content.GetComponent<LayoutGroup>();
        if (layoutGroup != null) topY = layoutGroup.padding.top;

        content.anchoredPosition = new Vector2(content.anchoredPosition.x, -topY);
    }

    public override void HideCanvas()
    {
        base.HideCanvas();

        // Close dropdown visuals without updating sort state
        CloseDropdownVisual();

        // 角色頁面的所有動畫
        var modules = character.FindModules<CharacterMovement>();

        for (var i = 0; i < modules.Length; i++)
        {
            // Undoes the movements started by DoMovement in ShowCanvas.
            modules[i].ResetModule();
        }
    }

    /// <summary>
    /// Closes dropdown visual elements without triggering state changes
    /// </summary>
    private void CloseDropdownVisual()
    {
        // The null checks let this run even when references are not yet resolved.
        if (_dropdownButton != null)
        {
            _dropdownButton.SetActive(false);
        }

        if (_dropdownTemplate != null)
        {
            _dropdownTemplate.SetActive(false);
        }
    }

    #region Initialization

    protected override void InitializeUI()
    {
        base.InitializeUI();
        InitializeCharacter();
        InitializeUIReferences();
        InitializeDropdown();
        // The pool comes after the references because it needs _itemPoolTarget as its parent.
        InitializeObjectPool();
    }

    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();

        // Setup dropdown toggle
        Utilities.Select(RootTransformCache, transform, "Dropdown")
            .AddComponent<ClickEventWithSound>()
            .OnClickCall = ShowDropdown;

        // Setup close dropdown
        Utilities.Select(RootTransformCache, transform, "btn_dropDown")
            .AddComponent<ClickEventWithSound>()
            .OnClickCall = CloseDropdown;

        Utilities.Select(RootTransformCache, transform, "select_on")
            .AddComponent<ClickEventWithSound>()
            .OnClickCall = CloseDropdown;

        // Setup sort order toggle
        Utilities.Select(RootTransformCache, transform, "btn_Arrow")
            .AddComponent<ClickEventWithSound>()
            .OnClickCall = () => ToggleSortOrder().Forget();
    }

    /// <summary>
    /// Subscriptions here are paired one for one with UnregisterEvent.
    /// </summary>
    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<LobbyCharacterEvent>(this);
        EventMGR.Subscribe<LobbyEvent>(this);
        EventMGR.Subscribe<BackEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
        EventMGR.UnSubscribe<LobbyEvent>(this);
        EventMGR.UnSubscribe<BackEvent>(this);
    }

    protected override void InitializeData()
    {
        base.InitializeData();
        // The screen starts hidden until an event shows it.
        HideCanvas();
    }

    private void InitializeCharacter()
    {
        character.Initialization();
    }

    private void InitializeUIReferences()
    {
        _scrollView = Utilities.Select(RootTransformCache, transform, "ScrollView")
            .GetOrAddComponent<ScrollRect>();
        _havingArea = Utilities.Select(RootTransformCache, transform, "HavingArea");
        _lockArea = Utilities.Select(RootTransformCache, transform, "LockArea");
        _stayTunedArea = Utilities.Select(RootTransformCache, transform, "StayTunedArea");
        _arrowButton = Utilities.Select(RootTransformCache, transform, "btn_Arrow")
            .GetComponent<RectTransform>();
        // Taken from the same object as _arrowButton, so both refer to btn_Arrow.
        _arrowBtn = _arrowButton.GetComponent<Button>();
        _itemPoolTarget = Utilities.Select(RootTransformCache, transform, "Target")
            .GetOrAddComponent<Transform>();
        _lockIcon = Utilities.Select(RootTransformCache, transform, "img_Lock");
        _stayTunedIcon = Utilities.Select(RootTransformCache, transform, "img_StayTuned");
        _dropdownTemplate = Utilities.Select(RootTransformCache, transform, "DropdownTemplate");
        _dropdownTitle = Utilities.Select(RootTransformCache, transform, "txt_DropdownTitle")
            .GetOrAddComponent<Text>();
        _dropdownButton = Utilities.Select(RootTransformCache, transform, "btn_dropDown");
    }

    private void InitializeDropdown()
    {
        var itemContent = Utilities.Select(RootTransformCache, transform, "DropdownContent")
            .GetComponent<RectTransform>();

        // Every child of DropdownContent must carry CharacterMenuDropDownItem, because the
        // callback is attached without a null check.
        foreach (Transform itemTransform in itemContent)
        {
            var item = itemTransform.GetComponent<CharacterMenuDropDownItem>();
            item.SelectCallback += OnDropdownItemSelected;
            _dropdownItems.Add(item);
        }

        int currentOrder = LocalConfig.Inst.GetAccountData().CharacterCurrentOrder;
        foreach (var item in _dropdownItems)
        {
            // Each item receives the stored order, so each can mark itself as selected or not.
            item.OnSelect(currentOrder);
        }
    }

    private void InitializeObjectPool()
    {
        // OnCreateCharacterItem runs for each item the pool creates.
        _characterPool = new ObjectPool<CharacterItemActor>(
            CharacterItem, 
            PoolSize, 
            true,
            _itemPoolTarget, 
            "", 
            OnCreateCharacterItem
        );
    }

    /// <summary>
    /// Initializes sortable titles with 3 default options
    /// </summary>
    private void InitializeSortTitles()
    {
        // Positions 0, 1 and 2 are the default, level and third options, and their order matters
        // because sort indices address this list.
        _sortTitleList = new List<string>
        {
            LocalizationMGR.Inst.GetLocalizedString(LocKeySortDefault),
            LocalizationMGR.Inst.GetLocalizedString(LocKeySortLevel),
            LocalizationMGR.Inst.GetLocalizedString("182")
        };

        int currentOrder = LocalConfig.Inst.GetAccountData().CharacterCurrentOrder;
        _isAscendingOrder = LocalConfig.Inst.GetAccountData().isAscendOrder;
        _currentSortIndex = currentOrder;

        // The stored order indexes the list without a bounds check, so it must be 0 to 2.
        _dropdownTitle.text = _sortTitleList[currentOrder];
        
        // Update dropdown items with localized titles
        foreach (var item in _dropdownItems)
        {
            // Items whose OptionIndex falls outside the list keep their current title.
            if (item != null && item.OptionIndex >= 0 && item.OptionIndex < _sortTitleList.Count)
            {
                item.SetTitle(_sortTitleList[item.OptionIndex]);
            }
        }
    }

    #endregion

    #region Dropdown Management

    private void ShowDropdown()
    {
        // Tracked so the CloseCharacterListDropDown back event and ShowCanvas's block check see
        // that the dropdown is open.
        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.CharacterListDropDown);
        _dropdownButton.SetActive(true);
        _dropdownTemplate.SetActive(true);
    }

    private void CloseDropdown()
    {
        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.CharacterList);
        _dropdownButton.SetActive(false);
        _dropdownTemplate.SetActive(false);
    }

    private async UniTaskVoid ToggleSortOrder()
    {
        // The arrow is disabled, the order flipped and persisted, the grid redrawn, then the arrow
        // re-enabled after ArrowDelayMs.
        _arrowBtn.interactable = false;

        _isAscendingOrder = !_isAscendingOrder;
        LocalConfig.Inst.SetGameplaySettings(isAscendOrder: _isAscendingOrder);
        
        SortAndDisplayCharacters();
        await UniTask.Delay(ArrowDelayMs);

        _arrowBtn.interactable = true;
    }

    private void UpdateArrowVisual()
    {
        // Y scale 1 shows the arrow for ascending order; -1 mirrors it vertically for descending.
        _arrowButton.Find("Arrow").localScale = new Vector3(1f, _isAscendingOrder ? 1 : -1, 1);
    }

    private void OnDropdownItemSelected(int index)
    {
        // The dropdown closes first, then every item updates its selection, the title changes, the
        // index is persisted, and the grid is re-sorted.
        CloseDropdown();
        
        foreach (var item in _dropdownItems)
        {
            item.OnSelect(index);
        }
        
        _dropdownTitle.text = _sortTitleList[index];

        LocalConfig.Inst.SetGameplaySettings(characterOrder: index);

        _currentSortIndex = index;
        SortAndDisplayCharacters();
    }

    #endregion

    #region Sorting and Display

    /// <summary>
    /// Rereads the persisted values so event-driven refreshes use the latest stored choice.
    /// </summary>
    private void LoadSortSettings()
    {
        _isAscendingOrder = LocalConfig.Inst.GetAccountData().isAscendOrder;
        _currentSortIndex = LocalConfig.Inst.GetAccountData().CharacterCurrentOrder;
    }

    private void SortAndDisplayCharacters()
    {
        // Without character data, nothing changes and the current cells stay.
        if (Singleton<CacheData>.Inst.CharacterListInfo?.Characters == null)
            return;

        var (ownedCharacters, lockedCharacters, unenabledCharacters) = CategorizeCharacters();
        // The icons depend only on group counts, so they are set before sorting.
        UpdateLockIcons(lockedCharacters.Count > 0, unenabledCharacters.Count > 0);
        UpdateArrowVisual();

        SortCharacterLists(ref ownedCharacters, ref lockedCharacters, ref unenabledCharacters);
        DisplayCharacters(ownedCharacters, lockedCharacters, unenabledCharacters);
    }

    /// <summary>
    /// Categorizes characters into owned, locked, and unenabled lists
    /// </summary>
    private (List<CharacterClass> owned, List<CharacterClass> locked, List<CharacterClass> unenabled) 
        CategorizeCharacters()
    {
        var ownedCharacters = new List<CharacterClass>();
        var lockedCharacters = new List<CharacterClass>();
        var unenabledCharacters = new List<CharacterClass>();
        var favorList = Singleton<UserEditorHandler>.Inst.CharacterFavoritesList;

        foreach (var character in Singleton<CharacterTable>.Inst.GetAllCharacters())
        {
            // Each table character is matched by ID with a linear Find over the owned list.
            var characterData = Singleton<CacheData>.Inst.CharacterListInfo.Characters
                .Find(x => x.CharacterID == character.CHARACTERS_ID);

            if (characterData != null)
            {
                // Level, score and ownership are written onto the table's own CharacterClass
                // objects.
                character.Level = characterData.Level;
                character.Score = characterData.Score;
                character.Have = true;
                // Find returns default 0 when the ID is absent, so any non-zero ID found counts as
                // a favorite.
                character.IsFavorites = favorList.Find(x => x == character.CHARACTERS_ID) != default;
                ownedCharacters.Add(character);
            }
            else
            {
                // Non-owned characters are grouped by their ENABLED text. The first value and any
                // value not listed add nothing, the second goes to locked and the third to
                // unenabled.
                switch (character.ENABLED)
                {
                    case "隱藏":
                        break;
                    case "啟用":
                        lockedCharacters.Add(character);
                        break;
                    case "未啟用":
                        unenabledCharacters.Add(character);
                        break;
                }
            }
        }

        // Locked and unenabled groups are ordered by ascending ID before CharacterSorter runs.
        lockedCharacters.Sort((a, b) => a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID));
        unenabledCharacters.Sort((a, b) => a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID));

        return (ownedCharacters, lockedCharacters, unenabledCharacters);
    }

    private void UpdateLockIcons(bool hasLocked, bool hasUnenabled)
    {
        _lockIcon.SetActive(hasLocked);
        _stayTunedIcon.SetActive(hasUnenabled);
    }

    /// <summary>
    /// Sorts each character list by the current sort criteria
    /// </summary>
    private void SortCharacterLists(
        ref List<CharacterClass> owned, 
        ref List<CharacterClass> locked, 
        ref List<CharacterClass> unenabled)
    {
        var (o, l, u) = CharacterSorter.Sort(
            owned, locked, unenabled,
            (CharacterSortType)_currentSortIndex,
            _isAscendingOrder);
        // The sorter's returned lists replace the caller's through the ref parameters.
        owned = o; locked = l; unenabled = u;
    }

    /// <summary>
    /// Displays characters in their respective areas with pooling
    /// </summary>
    private void DisplayCharacters(
        List<CharacterClass> owned, 
        List<CharacterClass> locked, 
        List<CharacterClass> unenabled)
    {
        // Returning every cell and clearing the lookup ensures no ID from a previous display
        // remains.
        _characterPool.ResetPoolAll();
        _itemByCharacterId.Clear();

        // The index runs across all groups. For example, with 3 owned and 2 locked, owned cells
        // get 0 to 2, locked cells 3 to 4, and unenabled cells start at 5.
        int spawnIndex = 0;
        SpawnCharacterItems(owned, _havingArea.transform, ref spawnIndex);
        SpawnCharacterItems(locked, _lockArea.transform, ref spawnIndex);
        SpawnCharacterItems(unenabled, _stayTunedArea.transform, ref spawnIndex);

        RebuildLayouts();
    }

    private void SpawnCharacterItems(List<CharacterClass> characters, Transform parent, ref int spawnIndex)
    {
        foreach (var character in characters)
        {
            var item = _characterPool.Spawn();
            item.transform.SetParent(parent);
            item.ConfigureCell(character, _isFirstOpen, spawnIndex++);
            // A duplicate ID keeps only the last spawned cell.
            _itemByCharacterId[character.CHARACTERS_ID] = item;
        }
    }

    /// <summary>查詢某角色頭像的 RectTransform；未生成或未啟用時回傳 null。</summary>
    public RectTransform GetCharacterItemRect(int characterId)
    {
        // Returns null for an unknown ID, a destroyed cell, or a cell inactive in the hierarchy,
        // for example while the canvas is hidden.
        if (!_itemByCharacterId.TryGetValue(characterId, out var item) || item == null)
            return null;
        if (!item.gameObject.activeInHierarchy)
            return null;
        return item.transform as RectTransform;
    }

    /// <summary>
    /// 精確捲動到指定角色頭像，對齊 Viewport 頂端。
    /// </summary>
    private void ScrollToCharacter(int characterId)
    {
        if (_scrollView == null) return;
        // An unknown ID leaves the content position as it was, because ShowCanvas took this branch
        // instead of ResetScrollToTop.
        if (!_itemByCharacterId.TryGetValue(characterId, out var item) || item == null) return;

        var itemRect = item.transform as RectTransform;
        var content  = _scrollView.content;
        var viewport = _scrollView.viewport != null
            ? _scrollView.viewport
            : (RectTransform)_scrollView.transform;
        if (content == null || viewport == null) return;

        // 強制重建 Layout，確保此時方格已帶回正確位置後再讀座標
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        // The canvases are updated so the item's world position reflects the rebuilt layout before
        // it is read.
        Canvas.ForceUpdateCanvases();

        // 計算目標 item 在 Content 座標系的 Y 距離（對齊 item 頂端至 Viewport 頂端）
        float localYTop = -content.InverseTransformPoint(itemRect.position).y;
        // This is the part of the item above its pivot. For example, an item pivot at depth 450
        // with height 200 and pivot.y 0.5 gives 100, so targetY becomes 350 and puts the item's
        // top edge at the viewport top.
        float itemHeight = itemRect.rect.height * (1f - itemRect.pivot.y);
        float targetY   = localYTop - itemHeight;

        // Content 2000 tall in an 800 viewport allows 0 to 1200; shorter content clamps to 0.
        float scrollable = Mathf.Max(0f, content.rect.height - viewport.rect.height);
        targetY = Mathf.Clamp(targetY, 0f, scrollable);
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, targetY);
    }

    /// <summary>
    /// 強制重建各分組的 Layout，讓 ContentSizeFitter 立即更新高度，
    /// 確保 Content 有足夠高度供 ScrollToCharacter 精確計算目標位置。
    /// </summary>
    private void RebuildLayouts()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(
            _havingArea.GetComponent<RectTransform>());
        LayoutRebuilder.ForceRebuildLayoutImmediate(
            _lockArea.GetComponent<RectTransform>());
        LayoutRebuilder.ForceRebuildLayoutImmediate(
            _stayTunedArea.GetComponent<RectTransform>());

        // Clearing the flag here limits it to the display that set it.
        _isFirstOpen = false;
    }


    private void OnCreateCharacterItem(CharacterItemActor item)
    {
        item.Initialize();
        // New pool items start inactive until spawned.
        item.gameObject.SetActive(false);
    }


    #endregion
}
