/*
 * Shows a scrolling list of exchange entries for one activity, driven by SP1Event and LobbyEvent
 * messages from EventMGR. A ShowCanvas event stores the exchange list info and its ActivityID.
 * ShowCanvas then rebuilds _exchangeList from GachaExchangeTable rows of category SP1, pairing
 * each row with an ItemTable or PrizeTable record, an atlas sprite and the matching
 * ActivityExchangeData, and RefreshCells recreates one prefab cell per entry. A Refresh event
 * repeats the rebuild only while the canvas is shown, and every hide destroys the cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// SP1 限時兌換畫面，資料由 GachaExchangeTable(category SP1) 提供。
    /// </summary>
    public class CanvasSP1 : global::BaseUIController, IEventListener<SP1Event>, IEventListener<LobbyEvent>
    {
        // 子節點路徑
        private const string BTN_CLOSE = "btn_CloseView";
        private const string TXT_TITLE = "img_bar/txt_Title";

        // 標題本地化 key
        // 取不到本地化字串時退回的標題
        private const string LOC_KEY_TITLE = "8421";
        private const string FALLBACK_TITLE = "限時活動";

        /// <summary>
        /// Without the scroll rect or the prefab no cells are built, and without the atlas every
        /// entry's sprite is null.
        /// </summary>
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private GameObject _cellPrefab;
        [SerializeField] private SpriteAtlas _spriteAtlas;

        private readonly List<SP1ExchangeClass> _exchangeList = new List<SP1ExchangeClass>();
        /// <summary>
        /// Tracks the instantiated cells so that ClearCells can destroy them.
        /// </summary>
        private readonly List<ItemSP1Cell> _cells = new List<ItemSP1Cell>();

        /// <summary>
        /// Set only by a ShowCanvas event, so a Refresh event keeps the previous ActivityID for the
        /// entries it rebuilds.
        /// </summary>
        private int ActivityID;
        private ActivityExchangelistInfo _exchangelistInfo;
            
        
        //接收事件
        public void OnEventTrigger(SP1Event events)
        {
            switch (events.Type)
            {
                case SP1EventType.ShowCanvas:
                    // Both fields are set before ShowCanvas because it reads them while building
                    // entries.
                    _exchangelistInfo = events.ActivityExchangelistInfo;
                    ActivityID = events.ActivityExchangelistInfo.ActivityID;
                    ShowCanvas();
                    break;
                //隱藏畫面
                case SP1EventType.HideCanvas:
                    HideCanvas();
                    break;
                    
                case SP1EventType.Refresh:
                    // Refresh events that arrive while the canvas is hidden are dropped.
                    if (IsShow)
                    {
                        _exchangelistInfo = events.ActivityExchangelistInfo;
                        BuildExchangeList();
                        RefreshCells();
                    }
                    break;
                //兌換
                case SP1EventType.Exchange:
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.TriggerResetPage:
                    HideCanvas();
                    break;
            }
        }
        
        
        //顯示畫面
        public override void ShowCanvas()
        {
            CacheData.Inst.SetNowPosition(NowPosition.SP1);
            ApplyTitle();
            BuildExchangeList();
            RefreshCells();
            // The data and cells are prepared before the base ShowCanvas call.
            base.ShowCanvas();
        }

        //隱藏畫面
        public override void HideCanvas()
        {
            base.HideCanvas();
            // A hidden canvas holds no cell objects until it is shown again.
            ClearCells();
        }
        
        protected override void InitializeUI()
        {
            base.InitializeUI();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            var closeButton = Utilities.Select(RootTransformCache, transform, BTN_CLOSE);
            closeButton.AddComponent<ClickEventWithSound>().OnClickCall = OnCloseCanvas;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SP1Event>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SP1Event>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Each instance starts hidden, with no cells.
            HideCanvas();
        }

        private void ApplyTitle()
        {
            var titleNode = Utilities.Select(RootTransformCache, transform, TXT_TITLE);
            var titleText = titleNode?.GetComponent<Text>();
            // If the title node or its Text component is missing, the title stays unchanged.
            if (titleText == null) return;

            var localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_TITLE);
            titleText.text = string.IsNullOrEmpty(localized) ? FALLBACK_TITLE : localized;
        }

        private void OnCloseCanvas()
        {
            // Only the close button restores the lobby position; hides triggered by events leave
            // the position unchanged.
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        // 依 GachaExchangeTable 的 category 過濾出 SP1 兌換項目，並依 EXCHANGE_SORT 排序。
        private void BuildExchangeList()
        {
            _exchangeList.Clear();

            var allExchange = Singleton<GachaExchangeTable>.Inst.GetAllData();
            foreach (var item in allExchange)
            {
                if (item.CATEGORY != "SP1") continue;

                // A non-empty ITEM_NAME makes a single-item entry. Otherwise a nonzero PRIZE_ID
                // makes a prize-pool entry, and a row with neither adds nothing.
                if (item.ITEM_NAME != "")
                {
                    var itemClass = Singleton<ItemTable>.Inst.FindDataByName(item.ITEM_NAME);
                    AddList(item, itemClass, false);
                }
                else if (item.PRIZE_ID != 0)
                {
                    var prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(item.PRIZE_ID);
                    if (prizeInfo == null) continue;
                    AddPrizeList(item, prizeInfo);
                }
            }

            // List.Sort is unstable, so rows that share an EXCHANGE_SORT value may come in any
            // order. For example, sort values 3, 1, 2 end up as 1, 2, 3.
            _exchangeList.Sort((a, b) => a.GachaExchangeClass.EXCHANGE_SORT.CompareTo(b.GachaExchangeClass.EXCHANGE_SORT));
        }

        private void AddList(GachaExchangeClass item, ItemClass itemClass, bool isPrize)
        {
            // Items missing from ItemTable add no entry, so the list can be shorter than the
            // number of SP1 rows.
            if (itemClass == null) return;
            var data = new SP1ExchangeClass
            {
                ActivityID = ActivityID,
                isPrize = isPrize,
                GachaExchangeClass = item,
                ItemClass = itemClass,
                Sprite = _spriteAtlas != null ? _spriteAtlas.GetSprite(itemClass.ICON) : null,
                ActivityExchangeData = FindExchangeData(item.EXCHANGE_ID)
            };
            _exchangeList.Add(data);
        }

        private void AddPrizeList(GachaExchangeClass item, PrizeInfo prizeInfo)
        {
            // 獎池兌換取最高稀有度的道具，圖示使用 PrizeInfo 的 ICON_ID。
            var topItem = FindTopRarityItem(prizeInfo.PRIZE_SETTING);
            // The icon comes from the prize record. The entry is added even when no setting
            // resolves to an item, which leaves ItemClass null.
            var sprite = _spriteAtlas != null ? _spriteAtlas.GetSprite(prizeInfo.ICON_ID) : null;
            var data = new SP1ExchangeClass
            {
                ActivityID = ActivityID,
                isPrize = true,
                GachaExchangeClass = item,
                PrizeInfo = prizeInfo,
                ItemClass = topItem,
                Sprite = sprite,
                ActivityExchangeData = FindExchangeData(item.EXCHANGE_ID)
            };
            _exchangeList.Add(data);
        }

        /// <summary>
        /// Returns the first item of the highest rarity. The strict greater-than keeps the earlier
        /// item on ties, and bestRank starting at -1 lets even an unranked item win. Example: R,
        /// SSR, SSR gives the first SSR, while empty or unresolvable settings give null.
        /// </summary>
        private static ItemClass FindTopRarityItem(List<PrizeSetting> settings)
        {
            if (settings == null) return null;
            ItemClass best = null;
            var bestRank = -1;
            foreach (var setting in settings)
            {
                var itemClass = Singleton<ItemTable>.Inst.FindDataByName(setting.ITEM_NAME);
                if (itemClass == null) continue;
                var rank = RarityRank(itemClass.RARITY);
                if (rank > bestRank)
                {
                    bestRank = rank;
                    best = itemClass;
                }
            }
            return best;
        }

        /// <summary>
        /// Unknown or null rarity strings rank 0, below R.
        /// </summary>
        private static int RarityRank(string rarity)
        {
            switch (rarity)
            {
                case "SSR": return 3;
                case "SR": return 2;
                case "R": return 1;
                default: return 0;
            }
        }

        private ActivityExchangeData FindExchangeData(int exchangeID)
        {
            // Missing info, or no entry with a matching ExchangeID, yields null; otherwise the
            // first match is returned.
            if (_exchangelistInfo?.List == null) return null;
            return _exchangelistInfo.List.Find(x => x.ExchangeID == exchangeID);
        }

        // 清除舊 cell，於 content 下 Instantiate prefab 並注入資料。
        private void RefreshCells()
        {
            // Old cells are removed first so that repeated refreshes never accumulate duplicates.
            ClearCells();
            if (_scrollRect == null || _cellPrefab == null) return;

            foreach (var data in _exchangeList)
            {
                var go = Instantiate(_cellPrefab, _scrollRect.content);
                var cell = go.GetComponent<ItemSP1Cell>();
                // Instances without an ItemSP1Cell get no data and are not tracked.
                if (cell == null) continue;
                cell.SetData(data);
                _cells.Add(cell);
            }
        }

        private void ClearCells()
        {
            foreach (var cell in _cells)
            {
                // Skips cells whose objects were already destroyed elsewhere, which Unity reports
                // as null.
                if (cell != null)
                    Destroy(cell.gameObject);
            }
            _cells.Clear();
        }
    }
}
