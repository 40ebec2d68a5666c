/*
 * Drives a character's emoji configuration screen. On a ShowCanvas event it reads the store
 * purchase list and builds filtered, sorted tables of character and shared emojis. It then reads
 * owned emojis from the cache and loads the eight slot assignments for the character. If every
 * slot is empty and ownership is known, it fills a default layout. Last, it builds the left scroll
 * list: slotted emojis first, then owned character emojis, then owned shared emojis. Clicking a
 * right slot makes it the target, and clicking an owned left emoji writes it there, rejects
 * duplicates, moves to the next empty slot and saves all eight names. HideCanvas clears all of
 * this state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 角色表情設定頁。
    /// 左側顯示玩家可用的表情，右側顯示當前角色的表情配置格。
    /// </summary>
    public class CanvasEmojiSetting : BaseUIController,
        IEventListener<EmojiSettingEvent>,
        IEventListener<Lobby.StoreEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// 當前角色的表情配置格總數。
        /// </summary>
        private const int TOTAL_SLOT_COUNT = 8;

        /// <summary>
        /// 未設定過表情時自動填入的通用表情數量。
        /// </summary>
        private const int DEFAULT_SHARED_COUNT = 4;

        /// <summary>
        /// 未設定過表情時自動填入的角色表情數量。
        /// </summary>
        private const int DEFAULT_CHARACTER_COUNT = 4;

        /// <summary>
        /// 重複表情時顯示的提示文字。
        /// </summary>
        private static string MSG_DUPLICATE_EMOJI => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7157");

        /// <summary>
        /// 商店購買流程尚未開放時顯示的提示文字。
        /// </summary>
        private static string MSG_NOT_YET_OPEN => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("54");
        
        /// <summary>
        /// 表情設定共有列表。
        /// </summary>
        private readonly List<EmojiSettingClass> _selectedEmojis = CreateEmptySlotList<EmojiSettingClass>(TOTAL_SLOT_COUNT);
        
        /// <summary>
        /// 當前角色的表情配置格元件。
        /// </summary>
        private readonly List<AlreadySelectedEmojiActor> _selectedSlots = new List<AlreadySelectedEmojiActor>(TOTAL_SLOT_COUNT);
        
        /// <summary>
        /// 左側表情列表目前顯示的資料。
        /// </summary>
        private readonly List<EmojiSettingClass> _emojiCellDatas = new List<EmojiSettingClass>();
        
        /// <summary>
        /// 已被配置到選取格中的表情名稱。
        /// </summary>
        private readonly HashSet<string> _configuredNames = new HashSet<string>();
        
        /// <summary>
        /// 左側顯示的角色表情與通用表情清單。
        /// </summary>
        private readonly List<ItemClass> _displayList = new List<ItemClass>();
        
        /// <summary>
        /// 當前角色專用且可游玩的表情清單。
        /// </summary>
        private readonly List<ItemClass> _characterTable = new List<ItemClass>();
        
        /// <summary>
        /// 背景判定為可游玩的通用表情清單。
        /// </summary>
        private readonly List<ItemClass> _sharedTable = new List<ItemClass>();
        
        /// <summary>
        /// 從 Server 取得且已擁有的表情清單。
        /// </summary>
        private readonly List<EmojiInfo> _ownedEmojiIDs = new List<EmojiInfo>();
        
        // =====================================
        // 狀態
        // =====================================
        
        /// <summary>目前選中的表情格索引</summary>
        private int _currentSelectedIndex = -1;

        /// <summary>玩家已購買過的表情清單</summary>
        private List<ItemClass> _alreadyBuyEmojiList=new List<ItemClass>();

        /// <summary>玩家尚未購買的表情清單</summary>
        private List<ItemClass> _unBuyEmojiList=new List<ItemClass>();

        /// <summary>玩家尚未購買的表情產品資訊清單</summary>
        private List<ProductsInfo> _unBuyProductsInfoList=new List<ProductsInfo>();

        /// <summary>目前左側表情列表</summary>
        private ScrollListController<EmojiSettingClass, EmojiSettingActor> _emojiList;
        
        /// <summary>目前 Server 已擁有表情資料是否已經讀入</summary>
        private bool _isOwnedListReady;
        
        /// <summary>目前點選的表情類別</summary>
        private EmojiSettingClass _currentSelectedEmojiClass;

        /// <summary>目前點選的表情的價格</summary>
        private int _currentEmojiCost = 0;

        /// <summary>關閉表情設定頁按鈕</summary>
        private Button _btnCloseView;
        
        /// <summary>表情ScrollView</summary>
        private GameObject _scrollViewRoot;
        
        /// <summary>左側表情格模板</summary>
        private GameObject _emojiItemTemplate;
        
        /// <summary>角色的 ID</summary>
        private int _characterID;

        /// <summary>
        /// 收到 LobbyEvent 時的回呼方法
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(LobbyEvent events)
        {
            // A LobbyEventType.HideOther event closes the screen through HideCanvas, which also
            // clears all loaded tables and slot data; other lobby event types are ignored.
            switch (events.Type)
            {
                case LobbyEventType.HideOther:
                    HideCanvas();
                    break;
            }
        }
        
        /// <summary>
        /// 收到 EmojiSettingEvent 時的回呼方法
        /// </summary>
        /// <param name="events">表情設定事件</param>
        public void OnEventTrigger(EmojiSettingEvent events)
        {
            switch (events.Type)
            {
                case EmojiSettingEventType.ShowCanvas:
                    // The cached purchase list is read first, so that RefreshEmojiList, reached
                    // through UpdateEmojiData below, can look up prices for unowned entries.
                    UpdateStorePurchaseList(CacheData.Inst.Character_StorePurchaseListInfo);
                    // Must be set before LoadSelectedEmojisFromRemark and
                    // EnsureDefaultLayoutIfEmpty run; they use it as the fallback character and as
                    // the key that puts this character's own emojis first.
                    _characterID = events.CharacterID;
                    _characterTable.Clear();
                    // Sorted by owning character ID, then by rarity, then by the number before the
                    // first '-' in TARGET_ID. For example, "3-1" comes before "12-3" when
                    // character and rarity match, and IDs without a numeric prefix sort last.
                    _characterTable.AddRange(ItemTable.Inst.GetCharacterEmojis()
                        .Where(IsBattleSettableEmoji)
                        .OrderBy(x => ItemTable.GetEmojiCharacterID(x.TARGET_ID))
                        .ThenBy(x => x.RARITY)
                        .ThenBy(x => GetEmojiIndex(x.TARGET_ID)));
                    _sharedTable.Clear();
                    // Shared emojis are kept only when ItemTable reports their target as playable
                    // and they pass the battle-slot filter; they are ordered by rarity alone.
                    _sharedTable.AddRange(ItemTable.Inst.GetSharedEmojis()
                        .Where(x => ItemTable.IsPlayableEmojiTarget(x.TARGET_ID))
                        .Where(IsBattleSettableEmoji)
                        .OrderBy(x => x.RARITY));
                    // Ownership is loaded before the slots, because slot loading and the default
                    // layout both consult IsEmojiUsable, which accepts every name while the owned
                    // list is not ready.
                    RefreshOwnedEmojis();
                    LoadSelectedEmojisFromRemark();
                    // Can return early without selecting a slot, so the DefaultSelectedSlot call
                    // below makes sure some slot is active.
                    EnsureDefaultLayoutIfEmpty();
                    UpdateEmojiData();
                    DefaultSelectedSlot();
                    ShowCanvas();
                    break;

                case EmojiSettingEventType.UpdateEmojiData:
                    // 擁有資料回來後，左側列表需要重新判定鎖定狀態
                    RefreshOwnedEmojis();
                    // _characterID is 0 after HideCanvas, so ownership data that arrives while the
                    // screen is closed does not fill or save a default layout; only the list data
                    // is rebuilt.
                    if (_characterID != 0)
                    {
                        EnsureDefaultLayoutIfEmpty();
                    }
                    UpdateEmojiData();
                    break;
            }
        }

        /// <summary>
        /// 收到 Lobby.StoreEvent 時的回呼方法
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(Lobby.StoreEvent events)
        {
            switch (events.Type)
            {
                case Lobby.StoreType.StorePurchaseList:
                    // Only purchase lists whose PurchaseLocation equals this literal replace the
                    // buy lists; lists from other locations leave them as they are.
                    if (events.StorePurchaseListInfo.PurchaseLocation == "角色介面")
                    {
                        UpdateStorePurchaseList(events.StorePurchaseListInfo);
                    }
                    break;
            }
        }
        
        /// <summary>
        /// 更新商店購買清單
        /// </summary>
        /// <param name="listInfo"></param>
        private void UpdateStorePurchaseList(StorePurchaseListInfo listInfo)
        {
            // New lists replace the old ones even when listInfo or its Products is null, so a
            // missing list clears all price information instead of keeping old entries.
            _alreadyBuyEmojiList = new List<ItemClass>();
            _unBuyEmojiList = new List<ItemClass>();
            _unBuyProductsInfoList = new List<ProductsInfo>();

            if (listInfo?.Products == null) return;

            foreach (var product in listInfo.Products)
            {
                var itemClass = ItemTable.Inst.FindDataByName(product.ItemName);
                // Products whose name is not in ItemTable, or whose ITEM_TYPE differs from this
                // literal, are skipped. A StoreState of "ItemIsHave" marks a product as bought,
                // and any other state goes to the unbought lists.
                if (itemClass != null && itemClass.ITEM_TYPE=="消耗品")
                {
                    if (product.StoreState== "ItemIsHave")
                    {
                        _alreadyBuyEmojiList.Add(itemClass);
                    }
                    else
                    {
                        // The two unbought lists are filled side by side, but only the emoji list
                        // is re-sorted below, so they do not stay index-aligned; GetEmojiProducts
                        // matches them by name instead.
                        _unBuyEmojiList.Add(itemClass);
                        _unBuyProductsInfoList.Add(product);
                    }
                }
            }

           // OrderBy is a stable sort, so items of equal rarity keep their order from the store
           // list.
           _alreadyBuyEmojiList = _alreadyBuyEmojiList.OrderBy(x => x.RARITY).ToList();
           _unBuyEmojiList= _unBuyEmojiList.OrderBy(x => x.RARITY).ToList();
        }

        /// <summary>
        /// 確認指定表情是否存在於已擁有表情清單中。
        /// </summary>
        /// <param name="itemName">表情名稱</param>
        /// <returns>若已擁有則回傳 true</returns>
        public bool IsEmojiOwned(string itemName)
        {
            // Linear scan by ItemName. It returns false for every name while _ownedEmojiIDs is
            // empty, for example before cache data has been read or after HideCanvas.
            foreach (var emojiInfo in _ownedEmojiIDs)
            {
                if (emojiInfo.ItemName == itemName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 隱藏畫布
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            // Resetting this to 0 is what makes the UpdateEmojiData event skip the default layout
            // while the screen is closed.
            _characterID = 0;
            _ownedEmojiIDs.Clear();
            _isOwnedListReady = false;
            _characterTable.Clear();
            _sharedTable.Clear();
            _displayList.Clear();
            _configuredNames.Clear();
            _emojiCellDatas.Clear();
            // Refilling from the now-empty _emojiCellDatas clears the visible cells; the
            // controller itself is kept and reused the next time the screen is shown.
            _emojiList?.RefillData();

            for (int i = 0; i < _selectedEmojis.Count; i++)
            {
                // Slots get empty instances rather than null, and the count stays at eight, so
                // index-based access elsewhere stays valid.
                _selectedEmojis[i] = new EmojiSettingClass();
            }

            foreach (var slot in _selectedSlots)
            {
                slot?.Reset();
            }
        }

        /// <summary>
        /// 初始化UI引用。
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _scrollViewRoot = Utilities.Select(RootTransformCache, transform, "CharacterScrollView");
            _emojiItemTemplate = Utilities.Select(RootTransformCache, transform, "btn_Emoji_1");

            // Slots are found by the names btn_select_1 to btn_select_8. A missing object or
            // component leaves a null at that index, so slot indices still line up with
            // _selectedEmojis.
            _selectedSlots.Clear();
            for (int i = 0; i < TOTAL_SLOT_COUNT; i++)
            {
                string slotName = $"btn_select_{i + 1}";
                GameObject slotRoot = Utilities.Select(RootTransformCache, transform, slotName);
                _selectedSlots.Add(slotRoot != null ? slotRoot.GetComponent<AlreadySelectedEmojiActor>() : null);
            }

            if (_emojiItemTemplate != null)
            {
                _emojiItemTemplate.SetActive(false);
            }

            // Without both the LoopScrollRect and the template, _emojiList stays null, and
            // RefreshEmojiList and HideCanvas skip the list updates.
            LoopScrollRect emojiScroll = _scrollViewRoot != null ? _scrollViewRoot.GetComponent<LoopScrollRect>() : null;
            if (emojiScroll != null && _emojiItemTemplate != null)
            {
                _emojiList = new ScrollListController<EmojiSettingClass, EmojiSettingActor>(
                    emojiScroll,
                    _emojiItemTemplate,
                    BindEmojiCell,
                    _emojiItemTemplate.transform.parent);
                // _emojiCellDatas is readonly, so RefreshEmojiList refills this same list in place
                // and then tells the controller to refresh or refill.
                _emojiList.SetData(_emojiCellDatas);
            }

            // Must run after _selectedSlots has been filled above, because it attaches click
            // handlers by slot index.
            InitializeSlots();

            // If the button is not found, the field stays null, and InitializeUIClickEvent skips
            // attaching the close handler.
            _btnCloseView = Utilities.Select(RootTransformCache, transform, "btn_CloseView")?.GetComponent<Button>();

            var txtTitle = Utilities.Select(RootTransformCache, transform, "Top/txt_Title")?.GetComponent<Text>();
            if (txtTitle != null)
            {
                // The title texts come from localization keys and are set once, when the UI is
                // initialized.
                txtTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8162");
            }

            var txtCharacterTitle = Utilities.Select(RootTransformCache, transform, "characterLine/txt_CharacterTitle")?.GetComponent<Text>();
            if (txtCharacterTitle != null)
            {
                txtCharacterTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7159");
            }
        }

        /// <summary>
        /// 初始化UI按鈕的點擊事件。
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            if (_btnCloseView != null)
            {
                _btnCloseView.onClick.RemoveAllListeners();
                _btnCloseView.onClick.AddListener(OnClickCloseView);
            }
        }

        /// <summary>
        /// 註冊事件監聽。
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Each subscription here has a matching UnSubscribe in UnregisterEvent.
            EventMGR.Subscribe<EmojiSettingEvent>(this);
            EventMGR.Subscribe<Lobby.StoreEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 取消事件監聽。
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<EmojiSettingEvent>(this);
            EventMGR.UnSubscribe<Lobby.StoreEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 初始化資料
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // Calling HideCanvas at startup means the screen starts hidden, with all tables
            // cleared and all slot actors reset.
            HideCanvas();
        }

        /// <summary>
        /// 建立固定大小的空表情陣列。
        /// </summary>
        /// <typeparam name="T">元素型別</typeparam>
        /// <param name="count">長度</param>
        /// <returns>初始化後的陣列</returns>
        private static List<T> CreateEmptySlotList<T>(int count) where T : new()
        {
            // Builds count separate default instances, for example eight empty EmojiSettingClass
            // objects, so every slot index exists from construction and no two slots share an
            // object.
            List<T> list = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(new T());
            }
            return list;
        }
        
        /// <summary>
        /// 讀取當前角色的代表符號配置，並轉成表情配置格的資料。
        /// </summary>
        private void LoadSelectedEmojisFromRemark()
        {
            // 清空所有配置格
            for (int i = 0; i < _selectedEmojis.Count; i++)
            {
                // Clearing first means any slot that the account data leaves unfilled, or fills
                // with an unknown or unusable name, ends up empty.
                _selectedEmojis[i] = new EmojiSettingClass();
            }
            // 取得當前角色的 ID --- 先取出戰鬥中的 ID，如果為 0 就取出介面上的 ID
            int useCharacterID = UserEditorHandler.Inst.FightCharacterID;
            // A nonzero FightCharacterID takes priority over the character the screen was opened
            // for.
            if (useCharacterID == 0)
            {
                useCharacterID = _characterID;
            }
            // 解析當前角色選取的表情
            List<EmojiData> emojiDataList =CharacterRemarkTool.Inst.GetAccountEmojiSlots(useCharacterID, TOTAL_SLOT_COUNT);
            // Stops at eight entries or at the end of the returned list, whichever comes first;
            // slots past the end of the list stay empty.
            for (int i = 0; i < TOTAL_SLOT_COUNT && i < emojiDataList.Count; i++)
            {
                EmojiData itemDataClass = emojiDataList[i];
                if (itemDataClass != null && !string.IsNullOrEmpty(itemDataClass.ItemName))
                {
                    ItemClass item = FindItem(itemDataClass.ItemName);
                    // The name must appear in the filtered character or shared tables and pass
                    // IsEmojiUsable. For example, once the owned list is ready, a saved name
                    // missing from _ownedEmojiIDs loads as an empty slot.
                    if (item != null && IsEmojiUsable(itemDataClass.ItemName))
                    {
                        _selectedEmojis[i] = ToEmojiClass(item);
                    }
                }
            }

            // Pushes the slot data into the slot actors; the selection marks in the left list are
            // rebuilt later by RefreshEmojiList.
            RefreshSelectedSlots();
        }

        /// <summary>
        /// Rejects null items, items whose PRIZE_TYPE is "Emoji", and items whose TARGET_ID is six
        /// digits. For example, "123456" is rejected, while "12345" and "12-345" pass.
        /// </summary>
        private static bool IsBattleSettableEmoji(ItemClass item)
        {
            if (item == null)
            {
                return false;
            }

            // PRIZE_TYPE 為 "Emoji" 的表情不可設定於戰鬥表情格
            if (item.PRIZE_TYPE == "Emoji")
            {
                return false;
            }

            // 6 位純數字 TARGET_ID 的表情不應出現在表情設定格
            return !IsSixDigitTargetID(item.TARGET_ID);
        }

        /// <summary>
        /// Sort key taken from the text before the first '-'. For example, "7-2" gives 7, while
        /// null, empty or "abc" gives int.MaxValue, so those IDs sort after every numeric one.
        /// </summary>
        private static int GetEmojiIndex(string targetID)
        {
            if (string.IsNullOrEmpty(targetID))
            {
                return int.MaxValue;
            }

            if (!int.TryParse(targetID.Split('-')[0], out int index))
            {
                return int.MaxValue;
            }

            return index;
        }

        /// <summary>
        /// True only for exactly six characters that each pass char.IsDigit, which accepts any
        /// Unicode decimal digit, not just ASCII digits.
        /// </summary>
        private static bool IsSixDigitTargetID(string targetID)
        {
            if (string.IsNullOrEmpty(targetID) || targetID.Length != 6)
            {
                return false;
            }

            for (int i = 0; i < targetID.Length; i++)
            {
                if (!char.IsDigit(targetID[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 依照表情名稱尋找完整表情資料。
        /// </summary>
        private ItemClass FindItem(string itemName)
        {
            // The character table is searched before the shared table, so a name found in both
            // resolves to the character entry; a name found in neither returns null.
            foreach (var emoji in _characterTable)
            {
                if (emoji.ITEM_NAME == itemName)
                {
                    return emoji;
                }
            }

            foreach (var emoji in _sharedTable)
            {
                if (emoji.ITEM_NAME == itemName)
                {
                    return emoji;
                }
            }

            return null;
        }

        /// <summary>
        /// 當當前角色尚未解析配置時，依規格填入預設表情。
        /// </summary>
        private void EnsureDefaultLayoutIfEmpty()
        {
            // No defaults are written until ownership is known, because IsEmojiUsable would accept
            // every emoji and the result would then be saved.
            if (!_isOwnedListReady)
            {
                return;
            }

            // A single filled slot is enough to block the defaults, so a partly configured layout
            // is kept as it is.
            bool isEmpty = _selectedEmojis.All(e => e == null || string.IsNullOrEmpty(e.ItemName));
            if (!isEmpty)
            {
                return;
            }

            int filledCount = 0;
            // The first four usable shared emojis, in rarity order, fill slots from index 0; the
            // capacity check only matters if the count constants add up to more than eight.
            foreach (var emoji in _sharedTable.Where(x => IsEmojiUsable(x.ITEM_NAME)).Take(DEFAULT_SHARED_COUNT))
            {
                if (filledCount >= TOTAL_SLOT_COUNT)
                {
                    break;
                }

                _selectedEmojis[filledCount++] = ToEmojiClass(emoji);
            }

            // Then up to four usable character emojis, with this character's own emojis first; the
            // stable OrderBy keeps table order inside each group. For example, with two own and
            // five other emojis usable, the slots get the two own emojis and then the first two
            // others.
            foreach (var emoji in _characterTable
                .Where(x => IsEmojiUsable(x.ITEM_NAME))
                .OrderBy(x => ItemTable.GetEmojiCharacterID(x.TARGET_ID) == _characterID ? 0 : 1)
                .Take(DEFAULT_CHARACTER_COUNT))
            {
                if (filledCount >= TOTAL_SLOT_COUNT)
                {
                    break;
                }

                _selectedEmojis[filledCount++] = ToEmojiClass(emoji);
            }

            // The slots and the active slot are refreshed here because this method also runs from
            // the UpdateEmojiData event, where no later step refreshes them.
            RefreshSelectedSlots();
            DefaultSelectedSlot();

            if (filledCount > 0)
            {
                // Saves only when something was placed, so a character with no usable emojis does
                // not write eight empty names.
                SaveEmojiSlots();
            }
        }

        /// <summary>
        /// IsUnlock is set to true no matter what is owned, and Price and PriceUnit keep their
        /// default values.
        /// </summary>
        private static EmojiSettingClass ToEmojiClass(ItemClass item)
        {
            return new EmojiSettingClass
            {
                ItemName = item.ITEM_NAME,
                PrizeType = item.PRIZE_TYPE,
                TargetID = item.TARGET_ID,
                Icon = item.ICON,
                IsUnlock = true
            };
        }

        /// <summary>
        /// 更新整個表情設定畫面。
        /// </summary>
        private void UpdateEmojiData()
        {
            // Reads ownership again, then builds the display list from the current
            // _selectedEmojis, then turns it into cell data; the order matters because each step
            // uses the one before.
            RefreshOwnedEmojis();
            BuildDisplayList();
            RefreshEmojiList();
        }
        
        /// <summary>
        /// 從快取資料讀取角色與通用表情擁有資料。
        /// </summary>
        private void RefreshOwnedEmojis()
        {
            _ownedEmojiIDs.Clear();

            EmojiListInfo list = CacheData.Inst.EmojiListInfo?.List;
            // "Ready" only means the cache holds a list object. If both its Character and General
            // arrays are null or empty, nothing counts as owned and IsEmojiUsable rejects every
            // name.
            _isOwnedListReady = list != null;
            if (list != null)
            {
                if (list.Character != null)
                {
                    _ownedEmojiIDs.AddRange(list.Character);
                }
                if (list.General != null)
                {
                    _ownedEmojiIDs.AddRange(list.General);
                }
            }
        }

        private bool IsEmojiUsable(string itemName)
        {
            // Before ownership data arrives every name counts as usable, so saved slots are not
            // emptied while waiting; after that, only owned names pass.
            return !_isOwnedListReady || IsEmojiOwned(itemName);
        }
        
        /// <summary>
        /// 依照已選格、角色表情、通用表情的順序建立畫面清單。
        /// </summary>
        private void BuildDisplayList()
        {
            _displayList.Clear();
            // Slotted names come first, in slot order, and are skipped in the later passes. For
            // example, slots holding B and A, with owned character emojis A and C, give the order
            // B, A, C.
            HashSet<string> added = new HashSet<string>();

            foreach (var emoji in _selectedEmojis)
            {
                // HashSet.Add returns false for a repeated name, so two slots holding the same
                // emoji add only one entry.
                if (emoji != null && !string.IsNullOrEmpty(emoji.ItemName) && added.Add(emoji.ItemName))
                {
                    ItemClass item = FindItem(emoji.ItemName);
                    if (item != null)
                    {
                        _displayList.Add(item);
                    }
                }
            }

            foreach (var emoji in _characterTable)
            {
                // Only owned emojis are added from the tables, so an unowned entry can reach the
                // list only through a slot, such as one loaded before the owned list was ready.
                if (!added.Contains(emoji.ITEM_NAME) && IsEmojiOwned(emoji.ITEM_NAME))
                {
                    _displayList.Add(emoji);
                }
            }

            foreach (var emoji in _sharedTable)
            {
                if (!added.Contains(emoji.ITEM_NAME) && IsEmojiOwned(emoji.ITEM_NAME))
                {
                    _displayList.Add(emoji);
                }
            }
        }

        /// <summary>
        /// 初始化已選表情格
        /// </summary>
        private void InitializeSlots()
        {
            for (int i = 0; i < _selectedSlots.Count; i++)
            {
                if (_selectedSlots[i] == null)
                {
                    continue;
                }

                // Each closure captures its own copy of the index, so every slot reports its own
                // position rather than the final loop value.
                int slotIndex = i;
                _selectedSlots[i].Initialize();
                // Assigning the handler, rather than adding to it, replaces any earlier one, so
                // calling this again does not stack callbacks.
                _selectedSlots[i].OnSlotClicked = (v) =>
                {
                    OnSelectedSlotClicked(slotIndex, v);
                };
            }
        }
        
        /// <summary>
        /// 刷新所有表情格
        /// </summary>
        private void RefreshSelectedSlots()
        {
            for (int i = 0; i < _selectedSlots.Count; i++)
            {
                if (_selectedSlots[i] != null)
                {
                    // Relies on _selectedSlots and _selectedEmojis both having eight entries, so
                    // that index i in one matches index i in the other.
                    _selectedSlots[i].SetEmojiID(_selectedEmojis[i]);
                }
            }
        }

        /// <summary>
        /// 當表情格內容改變時，同步更新左側列表的選取標記。
        /// </summary>
        private void RefreshSelectingFromSlots()
        {
            RebuildConfiguredNames();
            // Names are rebuilt before the list redraws, so BindEmojiCell highlights match the
            // current slots.
            _emojiList?.RefreshData();
        }

        /// <summary>
        /// 重建已配置表情名稱快取。
        /// </summary>
        private void RebuildConfiguredNames()
        {
            // This set backs the highlight check in BindEmojiCell and must be rebuilt after any
            // change to _selectedEmojis, before the list redraws.
            _configuredNames.Clear();
            foreach (var emoji in _selectedEmojis)
            {
                if (emoji != null && !string.IsNullOrEmpty(emoji.ItemName))
                {
                    _configuredNames.Add(emoji.ItemName);
                }
            }
        }

        /// <summary>
        /// 綁定左側表情格與資料。
        /// </summary>
        private void BindEmojiCell(EmojiSettingActor cell, EmojiSettingClass data, int index)
        {
            if (cell == null)
            {
                return;
            }

            // InitializeUI runs on every bind, before any data is applied; with null data the cell
            // is left initialized but empty.
            cell.InitializeUI();

            if (data == null)
            {
                return;
            }

            cell.SetEmojiData(data);
            // Assigning the handler means binding the same cell many times still leaves one
            // handler.
            cell.OnEmojiClicked = OnEmojiItemClicked;
            // The highlight marks any emoji placed in any slot, not only the slot being edited.
            cell.SetSelected(_configuredNames.Contains(data.ItemName));
        }
        
        /// <summary>
        /// 儲存表情選擇到 Server
        /// </summary>
        private void SaveEmojiSlots()
        {
            List<string> emojis = new List<string>(TOTAL_SLOT_COUNT);
            foreach (EmojiSettingClass emoji in _selectedEmojis)
            {
                // Always eight entries in slot order, with an empty string for an empty slot, so
                // position i in the saved list maps to slot i.
                emojis.Add(emoji == null || string.IsNullOrEmpty(emoji.ItemName) ? string.Empty : emoji.ItemName);
            }

            UserEditorHandler.Inst.SetEmojiSlots(emojis);
        }
        
        /// <summary>
        /// 刷新左側表情列表
        /// </summary>
        private void RefreshEmojiList()
        {
            if (_emojiList == null)
            {
                return;
            }

            // If the number of cells is unchanged, the list is refreshed (RefreshData); if it
            // changed, the list is refilled (RefillData).
            int originalCount = _emojiCellDatas.Count;
            _emojiCellDatas.Clear();
            for (int i = 0; i < _displayList.Count; i++)
            {
                ItemClass data = _displayList[i];
                int price = 0;
                string priceUnit = "";
                // Unlock reflects real ownership here, unlike ToEmojiClass, which always sets it
                // to true.
                bool isUnlock = IsEmojiOwned(data.ITEM_NAME);
                
                // 取出表情的價格
                ProductsInfo product = GetEmojiProducts(data.PRIZE_TYPE,data.TARGET_ID);
                // Price comes only from unbought store products, so owned or unlisted emojis keep
                // a price of 0 and an empty unit.
                if (product != null)
                {
                    price=product.ItemPrice;
                    priceUnit = product.PriceUnit;
                }
                
                // 未擁有：鎖定；已擁有：解鎖
                EmojiSettingClass cellData = new EmojiSettingClass
                {
                    ItemName = data.ITEM_NAME,
                    PrizeType = data.PRIZE_TYPE,
                    TargetID = data.TARGET_ID,
                    Icon = data.ICON,
                    IsUnlock = isUnlock,
                    Price=price,
                    PriceUnit=priceUnit
                };
                _emojiCellDatas.Add(cellData);
            }

            RebuildConfiguredNames();
            if (originalCount == _emojiCellDatas.Count)
            {
                _emojiList.RefreshData();
            }
            else
            {
                _emojiList.RefillData();
            }
        }
        
        /// <summary>
        /// 左側表情格被點擊。
        /// </summary>
        /// <param name="selectClass">表情資料</param>
        private void OnEmojiItemClicked(EmojiSettingClass selectClass, EmojiSettingActor clickedActor)
        {
            _currentSelectedEmojiClass = selectClass;
            // A click on an unowned emoji stops here. No slot changes; the clicked class stays in
            // _currentSelectedEmojiClass for OnClickBuy.
            if (!IsEmojiOwned(selectClass.ItemName))
            {
                ShowBuyButton(selectClass.PrizeType,selectClass.TargetID);
                return;
            }

            HideBuyButton();

            // 已擁有表情點擊後直接更新配置格。
            if (_currentSelectedIndex < 0 || _currentSelectedIndex >= _selectedSlots.Count)
            {
                // With no valid target slot, for example an index of -1 before the screen is first
                // shown, the click does nothing more.
                return;
            }

            // The duplicate check reads the slot actors rather than _selectedEmojis. It also
            // rejects clicking the emoji that is already in the target slot, and shows the
            // localized duplicate tip.
            if (CheckRemark(selectClass))
            {
                TipEvent.Trigger(TipEventType.Fade, MSG_DUPLICATE_EMOJI);
                _currentSelectedEmojiClass = null;
                RefreshSelectingFromSlots();
                return;
            }

            // Emptiness is checked before writing, so moving to the next slot only happens when an
            // empty slot was just filled; replacing an emoji keeps the same slot active.
            bool fillingEmptySlot = IsSlotEmpty(_currentSelectedIndex);

            _selectedEmojis[_currentSelectedIndex] = selectClass;
            _selectedSlots[_currentSelectedIndex].SetEmojiID(selectClass);

            if (fillingEmptySlot)
            {
                // For example, with slots 0 to 2 filled and slot 3 active and empty, filling slot
                // 3 makes slot 4 active. When no empty slot remains, the active slot stays where
                // it is.
                int nextEmptySlot = FindFirstEmptySlot();
                if (nextEmptySlot >= 0)
                {
                    SetActiveSlot(nextEmptySlot);
                }
            }
            RefreshSelectingFromSlots();
            // Every successful placement saves all eight slots straight away.
            SaveEmojiSlots();
        }
        
        /// <summary>
        /// 預設選中第一個空格，無空格時選中第一格
        /// </summary>
        private void DefaultSelectedSlot()
        {
            int emptySlot = FindFirstEmptySlot();
            // Falls back to slot 0 when all eight slots are filled.
            SetActiveSlot(emptySlot >= 0 ? emptySlot : 0);
        }
        
        /// <summary>
        /// 判斷指定表情格是否為空格。
        /// </summary>
        private bool IsSlotEmpty(int slotIndex)
        {
            // Null, or an empty ItemName, counts as empty, so the default instances from
            // CreateEmptySlotList count as empty slots.
            EmojiSettingClass slotData = _selectedEmojis[slotIndex];
            return slotData == null || string.IsNullOrEmpty(slotData.ItemName);
        }

        /// <summary>
        /// 取得第一個空格索引，若無空格則回傳 -1。
        /// </summary>
        private int FindFirstEmptySlot()
        {
            for (int i = 0; i < _selectedEmojis.Count; i++)
            {
                if (IsSlotEmpty(i))
                {
                    return i;
                }
            }

            // -1 means every slot is filled.
            return -1;
        }

        /// <summary>
        /// 檢查表情是否已設定於任一表情格（避免重複設定）
        /// </summary>
        /// <param name="emojiClass">表情</param>
        /// <returns>
        /// true : 已有表情格設定相同表情
        /// false : 沒有表情格設定相同表情
        /// </returns>
        private bool CheckRemark(EmojiSettingClass emojiClass)
        {
            // A slot with a null actor is skipped, so an emoji stored at that index is not seen as
            // a duplicate.
            for (int i = 0; i < _selectedSlots.Count; i++)
            {
                if (_selectedSlots[i] != null)
                {
                    EmojiSettingClass existingData = _selectedSlots[i].GetData();
                    if (existingData != null && existingData.ItemName == emojiClass.ItemName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// 右側已選表情格被點擊時，切換目標格
        /// </summary>
        private void OnSelectedSlotClicked(int slotIndex, EmojiSettingClass emojiClass)
        {
            // Only the target slot and its highlight change; the contents of the slots stay the
            // same.
            SetActiveSlot(slotIndex);
            RefreshSelectingFromSlots();
        }

        /// <summary>
        /// 設定當前操作中的表情格。
        /// </summary>
        /// <param name="slotIndex">目標格索引</param>
        private void SetActiveSlot(int slotIndex)
        {
            _currentSelectedIndex = slotIndex;
            // Clears the pending clicked emoji, so OnClickBuy does nothing until another unowned
            // emoji is clicked.
            _currentSelectedEmojiClass = null;
            for (int i = 0; i < _selectedSlots.Count; i++)
            {
                if (_selectedSlots[i] != null)
                {
                    _selectedSlots[i].SetSelected(i == slotIndex);
                }
            }
        }

        /// <summary>
        /// 顯示購買按鈕
        /// </summary>
        private void ShowBuyButton(string prizeType,string targetID)
        {
        }

        /// <summary>
        /// 隱藏購買按鈕
        /// </summary>
        private void HideBuyButton()
        {
        }

        /// <summary>
        /// 取得表情的產品資訊
        /// </summary>
        private ProductsInfo GetEmojiProducts(string prizeType,string targetID)
        {
            // Finds the unbought item by PRIZE_TYPE and TARGET_ID, then its product by ITEM_NAME.
            // Returns null when the emoji is not in the unbought list, for example when it has
            // already been bought.
            ItemClass item = null;
            foreach (var itemClass in _unBuyEmojiList)
            {
                if (itemClass.PRIZE_TYPE == prizeType && itemClass.TARGET_ID == targetID)
                {
                    item=itemClass;
                    break;
                }
            }
            if (item==null) return null;
            
            foreach (var productInfo in _unBuyProductsInfoList)
            {
                if (item.ITEM_NAME == productInfo.ItemName)
                {
                    return productInfo;
                }
            }
                
            return null;
        }

        #region 按鈕點擊事件

        /// <summary>
        /// 關閉表情設定頁按鈕點擊
        /// </summary>
        private void OnClickCloseView()
        {
            // Closing with the button goes through the same full reset as the HideOther lobby
            // event.
            HideCanvas();
        }

        /// <summary>
        /// Runs only if an emoji has been clicked since the last slot change; it then shows the
        /// localized not-yet-open tip.
        /// </summary>
        private void OnClickBuy()
        {
            if (_currentSelectedEmojiClass == null) return;

            TipEvent.Trigger(TipEventType.Fade, MSG_NOT_YET_OPEN);
        }
        #endregion
    }
}
