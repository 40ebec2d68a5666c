/*
 * Drives the gacha exchange screen. It listens for gacha, back and lobby events and fills the main
 * button scroll with one button per GachaExchangeTable key. It fills the rank scroll with the
 * selected character's exchange rows, grouped by skill rank. Server counts arrive through the
 * ExchangeList event and are stored in _listDatas. Each SetExchangeRank call merges them into the
 * table rows through CorrectionList, then passes the non-empty ranks to the scroll. ShowCanvas and
 * OnQuitCanvas share _showVersion, so a delayed hide is dropped if the screen is shown again.
 * Closing only sends a request, and the canvas is hidden when OnCloseExchange or HideAllPanel
 * arrives.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using static Utility.Other.Utilities;

namespace Utility
{
    /// <summary>
    /// Subscribes to all three event types in RegisterEvent, and each OnEventTrigger overload
    /// ignores the types it does not handle.
    /// </summary>
    public class CanvasGachaExchange : BaseUIController, IEventListener<GachaEvent>,
        IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        //交換代幣數View
        private Text _txtExchangeVoucherCount;
        //主選單Scroll
        private LoopScrollRect _mainButtonScrollView;
        //交換表View
        private LoopScrollRect _exchangeRankScrollView;
        //主選單的角色ID
        private int _characterId;
        //交換排行表
        private List<GachapooluserExchangelistData> _listDatas;
        //角色的圖片控制
        [SerializeField]
        private Character _character;
        //element需要來更新View高度
        private RectTransform _content;
        //角色動畫使用旗幟(避免角色反應被打斷錯亂)
        private int _showVersion;
        //各Rank的交換表
        private List<GachaExchangeClass> _rankList1 = new List<GachaExchangeClass>();
        private List<GachaExchangeClass> _rankList2 = new List<GachaExchangeClass>();
        private List<GachaExchangeClass> _rankList3 = new List<GachaExchangeClass>();
        private List<GachaExchangeClass> _rankList4 = new List<GachaExchangeClass>();
        public void OnEventTrigger(BackEvent events)
        {
            // Back navigation goes through OnClose, so it sends the same server close request as
            // the close button.
            if (events.Type == BackEventType.CloseGachaExchange)
            {
                OnClose();
            }
        }

        public void OnEventTrigger(GachaEvent events)
        {
            switch (events.Type)
            {
                case GachaEventType.OnOpenExchange:
                    SetMainButton();
                    // The first table row's CHARACTER_ID becomes the default selection, so
                    // GetAllData() must not be empty or First() throws. The rank scroll is not
                    // filled here; SetExchangeRank runs only on ExchangeList, OnExchangeSwitchMain
                    // or ExchangeUse.
                    _characterId = GachaExchangeTable.Inst.GetAllData().First().CHARACTER_ID;
                    CacheData.Inst.SetNowPosition(NowPosition.GachaExchange);
                    ShowCanvas();
                    break;
                case GachaEventType.OnPrizeUpdate:
                    UpdateExchangeVoucherCount();
                    break;
                case GachaEventType.OnExchangeSwitchMain:
                    // SetExchangeRank itself raises OnExchangeSwitchMain with the current
                    // _characterId, and this check turns that echo into a no-op instead of a
                    // rebuild loop. A switch needs ExchangeList to have arrived first, because
                    // CorrectionList iterates _listDatas.
                    if (events.ExchangeSwitchMainID != _characterId)
                    {
                        _characterId = events.ExchangeSwitchMainID;
                        SetExchangeRank();
                    }
                    break;
                case GachaEventType.OnCloseExchange:
                    OnQuitCanvas().Forget();
                    break;
                case GachaEventType.ExchangeList:
                    // Every later SetExchangeRank merges these server entries into the table rows.
                    _listDatas = events.GachapooluserExchangelistDatas;
                    SetExchangeRank();
                    break;
                case GachaEventType.ExchangeUse:
                    // Adds the used amount to the matching server entry so the rebuilt ranks show
                    // the new total. E.g. ExchangeGet 2 plus UseCount 3 gives 5, which
                    // CorrectionList then compares to EXCHANGE_COUNT.
                    foreach (var item in _listDatas.Where(item => item.ExchangeID == events.GachapooluserExchangeuseInfo.ExchangeID))
                    {
                        item.ExchangeGet += events.GachapooluserExchangeuseInfo.UseCount;
                    }
                    SetExchangeRank();
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("391"));
                    break;
                case GachaEventType.RebuildExchange:
                    // Raised by each ExchangeRankCell after it fills its rows, so the whole
                    // content is re-laid out with the new cell heights before the block is hidden.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
                    BlockEvent.Trigger(BlockEventType.HideBlock);
                    break;
            }
        }
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Bumping _showVersion cancels any OnQuitCanvas still waiting out its 300 ms, so a
            // quick reopen is not hidden by the earlier close.
            _showVersion++;
            UpdateExchangeVoucherCount();
            // Kill stops any running movement before replaying it, so the entry motion starts
            // cleanly even if the exit motion was still playing.
            foreach (var move in _character.FindModules<CharacterMovement>())
            {
                move.Kill();
                move.DoMovement();
            }
        }
        public override void HideCanvas()
        {
            base.HideCanvas();
            // Resetting the movement and scale modules returns the character to its start pose for
            // the next ShowCanvas.
            foreach (var move in _character.FindModules<CharacterMovement>()) { move.ResetModule(); }
            foreach (var scale in _character.FindModules<CharacterScale>()) { scale.ResetModule(); }
        }
        /// <summary>
        /// Plays the exit motion, then hides after 300 ms. The hide is skipped if the object was
        /// destroyed (Unity's overloaded null check on this) or a newer show or quit changed
        /// _showVersion.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            var moves = _character.FindModules<CharacterMovement>();
            foreach (var move in moves) { move.DoOutMovement(); }
            // E.g. quitting sets the version to 4 and a reopen makes it 5, so the pending hide
            // sees 4 != 5 and returns.
            var version = ++_showVersion;
            await UniTask.Delay(300, false, PlayerLoopTiming.Update);
            if (this == null || version != _showVersion) return;
            HideCanvas();
        }
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // Hides at once and skips the exit animation that OnQuitCanvas plays.
                case (LobbyEventType.HideAllPanel):
                    HideCanvas();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            // Controls are looked up by child name through Select; GetComponent gives null if a
            // named child lacks the component.
            _txtExchangeVoucherCount = Select(RootTransformCache, transform, "txt_ExchangeVoucherCount").GetOrAddComponent<Text>();
            _mainButtonScrollView = Select(RootTransformCache, transform, "MainButtonLoopVerticalScroll").GetComponent<LoopScrollRect>();
            _mainButtonScrollView.GetComponent<GachaExchangeMainButtonLoopScrollInitialize>().Initialize();
            // Both scrolls start at the top, where the normalized position is 1.
            _mainButtonScrollView.verticalNormalizedPosition = 1f;
            _exchangeRankScrollView = Select(RootTransformCache, transform, "ExchangeRankLoopVerticalScroll").GetComponent<LoopScrollRect>();
            _exchangeRankScrollView.GetComponent<ExchangeRankLoopScrollInitialize>().Initialize();
            _exchangeRankScrollView.verticalNormalizedPosition = 1f;
            // _content is the rank scroll's layout root, which the RebuildExchange case re-lays
            // out.
            _content = Select(RootTransformCache, transform, "ExchangeRankLoopVerticalScroll/Viewport/Content").GetComponent<RectTransform>();
        }
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Select(RootTransformCache, transform, "btn_Close").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClose;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GachaEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GachaEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }
        /// <summary>
        /// Starts hidden; the screen is shown only through OnOpenExchange.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        private void OnClose()
        {
            // Only asks the server to close; the canvas stays visible until OnCloseExchange or
            // HideAllPanel arrives.
            ClientSend.Inst.GachaPoolUserExchangeClose();
        }
        //更新交換代幣數
        private void UpdateExchangeVoucherCount()
        {
            // Shows the held amount of the SkillEther item, the same amount
            // CanvasGachaExchangeCount checks against the price.
            _txtExchangeVoucherCount.text = $"{ItemTool.Inst.GetItem("SkillEther", "0")}";
        }
        //設置主選單內容
        private void SetMainButton()
        {
            List<GachaExchangeMainButton> mainButtons = new List<GachaExchangeMainButton>();
            // Each table key becomes one main button's ID.
            foreach (var key in GachaExchangeTable.Inst.GetAllKey())
            {
                GachaExchangeMainButton mainButton = new GachaExchangeMainButton
                {
                    ID = key
                };
                mainButtons.Add(mainButton);
            }
            SetMainButtonList(mainButtons);
        }
        //設置主選單
        private void SetMainButtonList(List<GachaExchangeMainButton> lists)
        {
            _mainButtonScrollView.GetComponent<GachaExchangeMainButtonLoopScrollInitialize>().RefillData();
            _mainButtonScrollView.GetComponent<GachaExchangeMainButtonLoopScrollInitialize>().SetListBank(lists);
        }
        /// <summary>
        /// Copies server counts onto matching rows, then orders them with available rows first and
        /// capped rows last, each group by EXCHANGE_SORT ascending. Rows without a server entry
        /// keep whatever GetCount and IsUpperLimit they already had.
        /// </summary>
        private List<GachaExchangeClass> CorrectionList(List<GachaExchangeClass> list)
        {
            foreach (var listData in _listDatas)
            {
                foreach (var item in list)
                {
                    if (item.EXCHANGE_ID == listData.ExchangeID)
                    {
                        item.GetCount = listData.ExchangeGet;
                        item.ResetTime = listData.ResetTime;
                        // A row counts as capped only when it has a reset time; with ResetTime 0
                        // IsUpperLimit is false whatever ExchangeGet is.
                        if (listData.ResetTime != 0)
                        {
                            item.IsUpperLimit = listData.ExchangeGet >= item.EXCHANGE_COUNT;
                        }
                        else
                        {
                            item.IsUpperLimit = false;
                        }
                    }
                }
            }
            var listUpper = new List<GachaExchangeClass>();
            var listLow = new List<GachaExchangeClass>();
            var finalList = new List<GachaExchangeClass>();

            foreach (var item in list)
            {
                if (item.IsUpperLimit)
                {
                    listUpper.Add(item);
                }
                else
                {
                    listLow.Add(item);
                }
            }
            // List.Sort is unstable, so rows with equal EXCHANGE_SORT may swap. Example: sorts 3,
            // 1, 2 with sort 1 capped give [2, 3, 1].
            listUpper.Sort((a, b) => a.EXCHANGE_SORT.CompareTo(b.EXCHANGE_SORT));
            listLow.Sort((a, b) => a.EXCHANGE_SORT.CompareTo(b.EXCHANGE_SORT));
            finalList.AddRange(listLow);
            finalList.AddRange(listUpper);
            return finalList;
        }
        //設置可抽卡片和排序
        private void SetExchangeRank()
        {
            // All four rank lists are rebuilt from scratch for the current _characterId.
            var list = GachaExchangeTable.Inst.FindDataByID(_characterId);
            var lists = new List<List<GachaExchangeClass>>();
            _rankList1 = new List<GachaExchangeClass>();
            _rankList2 = new List<GachaExchangeClass>();
            _rankList3 = new List<GachaExchangeClass>();
            _rankList4 = new List<GachaExchangeClass>();
            foreach (var item in list)
            {
                // Rows with CHARACTER_ID 0, or whose ITEM_NAME is not in ItemTable, are left out.
                if (item.CHARACTER_ID != 0)
                {
                    if (ItemTable.Inst.FindDataByName(item.ITEM_NAME) != null)
                    {
                        // The skill ID is the first '-' segment of TARGET_ID, e.g. "105-2" gives
                        // 105. A non-numeric first segment makes int.Parse throw.
                        var targetID = ItemTable.Inst.FindDataByName(item.ITEM_NAME).TARGET_ID.Split('-');
                        var id = 0;
                        if (targetID.Length != 0)
                        {
                            id = int.Parse(targetID[0]);
                        }
                        if (SkillTable.Inst.FindDataByID(id) != null)
                        {
                            // SKILL_RANK 1 to 4 picks a bucket; any other rank, or a missing
                            // skill, drops the row.
                            switch (SkillTable.Inst.FindDataByID(id).SKILL_RANK)
                            {
                                case 1:
                                    _rankList1.Add(item);
                                    break;
                                case 2:
                                    _rankList2.Add(item);
                                    break;
                                case 3:
                                    _rankList3.Add(item);
                                    break;
                                case 4:
                                    _rankList4.Add(item);
                                    break;
                            }
                        }
                    }
                }
            }
            _rankList1 = CorrectionList(_rankList1);
            _rankList2 = CorrectionList(_rankList2);
            _rankList3 = CorrectionList(_rankList3);
            _rankList4 = CorrectionList(_rankList4);
            // Empty ranks are skipped, so the scroll gets one cell per non-empty rank, in rank
            // order.
            if (_rankList1.Count > 0)
            {
                lists.Add(_rankList1);
            }
            if (_rankList2.Count > 0)
            {
                lists.Add(_rankList2);
            }
            if (_rankList3.Count > 0)
            {
                lists.Add(_rankList3);
            }
            if (_rankList4.Count > 0)
            {
                lists.Add(_rankList4);
            }
            SetExchangeRankList(lists);
            // Tells other listeners the current selection; this class ignores the echo because the
            // ID matches.
            GachaEvent.Trigger(GachaEventType.OnExchangeSwitchMain, null, null, null, _characterId, null);


        }
        //設置可抽卡片換頁
        private void SetExchangeRankList(List<List<GachaExchangeClass>> lists)
        {
            // RefillData runs before SetListBank, the same order SetMainButtonList uses.
            _exchangeRankScrollView.GetComponent<ExchangeRankLoopScrollInitialize>().RefillData();
            _exchangeRankScrollView.GetComponent<ExchangeRankLoopScrollInitialize>().SetListBank(lists);
        }
    }
}
