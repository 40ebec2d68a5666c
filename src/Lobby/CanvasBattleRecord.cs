/*
 * Shows the player's battle history on two tabs: a 1V1 list picked from the records that a
 * BattleRecordEvent delivers, and a 3V3 qualifying list that is requested from the server the
 * first time that tab is chosen after the screen opens. Incoming lists are sorted newest first and
 * capped at MaxRecordCount before they are handed to their loop scroll initializers. The flag
 * _showThreeVsThree decides which scroll, tab marker, theme nodes and empty text are visible.
 * HideCanvas clears both lists and resets the tab state, so each visit starts on 1V1 and fetches
 * the 3V3 data again. A record detail event starts replay parsing inside a cloned round setup.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 對戰紀錄
    /// </summary>
    public class CanvasBattleRecord : BaseUIController, IEventListener<BattleRecordEvent>, IEventListener<LobbyEvent>, IEventListener<BackEvent>
    {
        private const string LoopScrollNodeName = "LoopVerticalScroll";
        private const string QualifyingLoopScrollNodeName = "QualifyingLoopVerticalScroll";
        private const string Btn1V1NodeName = "Btn1V1";
        private const string Btn3V3NodeName = "Btn3V3";
        private const string BtnCloseNodeName = "btn_CloseView";
        /// <summary>
        /// These groups are toggled as opposite sets by UpdateTabOpenState: the 1V1 nodes are
        /// active exactly when the 3V3 nodes are not.
        /// </summary>
        private static readonly string[] ThemeNodes1V1 = { "img_Wallpaper1V1", "grp_Theme1V1" };
        private static readonly string[] ThemeNodes3V3 = { "img_Wallpaper3V3", "grp_Theme3V3" };
        private const string Open1V1Path = "Btn1V1/Img_open";
        private const string Open3V3Path = "Btn3V3/Img_open";
        private const string TxtNoDataNodeName = "txt_NoData";
        /// <summary>
        /// Upper bound on rows in either list. ApplyFilter stops collecting at this count and
        /// SetGroupRecordList trims with GetRange, so 45 records give 30 rows.
        /// </summary>
        private const int MaxRecordCount = 30;

        /// <summary>
        /// Evaluated on each access rather than cached, and ShowCanvas reassigns it every time the
        /// canvas opens.
        /// </summary>
        private static string TxtNoData => FallbackText.Get("8452", "目前沒有對戰紀錄", "目前没有对战纪录", "No battle records yet");

        /// <summary>
        /// Holds every record from the last SetRecord event, both 1V1 and 3V3, newest first.
        /// ApplyFilter picks the rows to show from here.
        /// </summary>
        private readonly List<UserRecordList> _records = new List<UserRecordList>();
        /// <summary>
        /// Holds 3V3 qualifying records, newest first and at most MaxRecordCount. This list itself
        /// is passed to the qualifying initializer.
        /// </summary>
        private readonly List<QualifyingRecordList> _groupRecords = new List<QualifyingRecordList>();
        private LoopScrollRect _scrollViewTerms;
        private RoundRecordLoopVerticalScrollInitialize _scrollInitializer;
        private GameObject _qualifyingScrollObject;
        private QualifyingLoopVerticalScrollInitialize _qualifyingInitializer;
        private GameObject _open1V1;
        private GameObject _open3V3;
        private Image _tab1V1Image;
        private Image _tab3V3Image;
        private Text _txtNoData;
        /// <summary>
        /// Becomes true once the qualifying list has arrived. HideCanvas clears it, so the next
        /// visit requests the list again.
        /// </summary>
        private bool _groupLoaded;
        /// <summary>
        /// False means the 1V1 tab and true means the 3V3 tab. It turns true only when the group
        /// data arrives, not when the 3V3 tab is first clicked.
        /// </summary>
        private bool _showThreeVsThree;

        /// <summary>
        /// Routes server-driven data to the matching handler: the full record list, the qualifying
        /// list, or one record's replay payload.
        /// </summary>
        public void OnEventTrigger(BattleRecordEvent events)
        {
            switch (events.Type)
            {
                case BattleRecordEventType.SetRecord:
                    SetRecordList(events.RecordList);
                    break;
                case BattleRecordEventType.SetGroupRecord:
                    SetGroupRecordList(events.GroupRecordList);
                    break;
                case BattleRecordEventType.SetRecordDetail:
                    PlayRecordDetail(events.RecordDetailZip);
                    break;
            }
        }

        /// <summary>
        /// Hides the screen on a lobby update, or when navigation goes to any other target.
        /// ShowCanvas raises GoTo with BattleRecord as the target, and the target check stops that
        /// event from closing the canvas that has just opened.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.OnUpdate:
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    if (events.LobbyTarget != LobbyTarget.BattleRecord)
                        HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseBattleRecord)
            {
                OnClose();
            }
        }

        /// <summary>
        /// Leaves replay mode, drops buffered record packets and navigates back to the lobby before
        /// hiding.
        /// </summary>
        public void OnClose()
        {
            CacheData.Inst.EnterRecord = false;
            RecordEvent.Trigger(RecordEventType.ClearAllPackets);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null, 0, 0f, null, true);
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        /// <summary>
        /// Raises GoTo for this screen and records the position before the base show. The theme
        /// bleed is reapplied only after base.ShowCanvas because ReapplyThemeBleed finds only
        /// active children.
        /// </summary>
        public override void ShowCanvas()
        {
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.BattleRecord, StoreTarget.None, null, null, null, 0, 0f, null, true);

            CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);

            if (_txtNoData != null)
            {
                _txtNoData.text = TxtNoData;
            }

            base.ShowCanvas();
            ReapplyThemeBleed();
        }

        /// <summary>
        /// Clears both data sets and pushes empty lists to the scrolls so no stale rows remain. It
        /// then returns the UI to the 1V1 tab with the empty text hidden, and InitializeData uses
        /// this as the starting state.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            _records.Clear();
            if (_scrollInitializer != null)
                _scrollInitializer.SetListBank(new List<UserRecordList>());
            _groupRecords.Clear();
            _groupLoaded = false;
            _showThreeVsThree = false;
            if (_qualifyingInitializer != null)
                _qualifyingInitializer.SetListBank(new List<QualifyingRecordList>());
            SetScrollVisible(showOneVsOne: true);
            UpdateTabOpenState();
            SetNoDataVisible(false);
        }

        /// <summary>
        /// Caches nodes and components once. The qualifying scroll, tab images and empty text are
        /// optional and are null-checked wherever they are used later. The qualifying scroll starts
        /// inactive because the default tab is 1V1.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _scrollViewTerms = Utilities.Select(RootTransformCache, transform, LoopScrollNodeName).GetOrAddComponent<LoopScrollRect>();
            _scrollInitializer = _scrollViewTerms.GetComponent<RoundRecordLoopVerticalScrollInitialize>();
            _scrollInitializer.Initialize();
            var qualifyingNode = Utilities.Select(RootTransformCache, transform, QualifyingLoopScrollNodeName);
            if (qualifyingNode != null)
            {
                _qualifyingScrollObject = qualifyingNode;
                _qualifyingInitializer = qualifyingNode.GetComponent<QualifyingLoopVerticalScrollInitialize>();
                if (_qualifyingInitializer != null)
                    _qualifyingInitializer.Initialize();
                qualifyingNode.SetActive(false);
            }
            _open1V1 = Utilities.Select(RootTransformCache, transform, Open1V1Path);
            _open3V3 = Utilities.Select(RootTransformCache, transform, Open3V3Path);
            var tab1V1 = Utilities.Select(RootTransformCache, transform, Btn1V1NodeName);
            var tab3V3 = Utilities.Select(RootTransformCache, transform, Btn3V3NodeName);
            if (tab1V1 != null)
                _tab1V1Image = tab1V1.GetComponent<Image>();
            if (tab3V3 != null)
                _tab3V3Image = tab3V3.GetComponent<Image>();
            var txtNoData = Utilities.Select(RootTransformCache, transform, TxtNoDataNodeName);
            if (txtNoData != null)
                _txtNoData = txtNoData.GetComponent<Text>();
            UpdateTabOpenState();
        }

        /// <summary>
        /// Both tab clicks go through SetFilter, which ignores a click on the tab already shown.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, Btn1V1NodeName)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickFilter1V1;
            Utilities.Select(RootTransformCache, transform, Btn3V3NodeName)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickFilter3V3;
            var close = Utilities.Select(RootTransformCache, transform, BtnCloseNodeName);
            if (close != null)
            {
                var buttonClick = close.AddComponent<ClickEventWithSound>();
                buttonClick.OnClickCall = OnClose;
                buttonClick.SoundType = SoundType.Cancel;
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<BattleRecordEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BattleRecordEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        /// <summary>
        /// Sorts the caller's list in place by CreateTime, newest first (times 9 and 5 come out as
        /// 9 then 5), and keeps all of it; ApplyFilter chooses and caps the shown rows. Receiving
        /// records is what opens this screen: the handler shows the canvas and ends the waiting
        /// indicator.
        /// </summary>
        private void SetRecordList(List<UserRecordList> list)
        {
            _records.Clear();
            if (list != null && list.Count > 0)
            {
                list.Sort((a, b) => b.CreateTime.CompareTo(a.CreateTime));
                _records.AddRange(list);
            }

            ApplyFilter();

            CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);
            ShowCanvas();
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        }

        /// <summary>
        /// Handles the reply to RequestGroupRecord. It stores up to MaxRecordCount newest entries,
        /// marks the data loaded, and only now switches the tab to 3V3, so the screen stays on 1V1
        /// until the reply arrives.
        /// </summary>
        private void SetGroupRecordList(List<QualifyingRecordList> list)
        {
            _groupRecords.Clear();
            if (list != null && list.Count > 0)
            {
                list.Sort((a, b) => b.CreateTime.CompareTo(a.CreateTime));
                // With 45 sorted entries, GetRange keeps indices 0 to 29, which are the 30 newest;
                // a list of 12 entries is added whole.
                _groupRecords.AddRange(list.Count > MaxRecordCount ? list.GetRange(0, MaxRecordCount) : list);
            }

            _groupLoaded = true;
            if (_qualifyingInitializer != null)
                _qualifyingInitializer.SetListBank(_groupRecords);

            _showThreeVsThree = true;
            UpdateTabOpenState();
            SetScrollVisible(showOneVsOne: false);
            SetNoDataVisible(_groupRecords.Count == 0);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        }

        private void OnClickFilter1V1()
        {
            SetFilter(showThreeVsThree: false);
        }

        private void OnClickFilter3V3()
        {
            SetFilter(showThreeVsThree: true);
        }

        /// <summary>
        /// Does nothing when the requested tab is already shown. The first switch to 3V3 only sends
        /// the request and returns, and SetGroupRecordList completes the switch later. Later
        /// switches to 3V3 reuse the cached group list, and switching to 1V1 filters the stored
        /// records again.
        /// </summary>
        private void SetFilter(bool showThreeVsThree)
        {
            if (_showThreeVsThree == showThreeVsThree) return;
            // 僅首次切到 3V3 時向 Server 取成績群組資料
            if (showThreeVsThree && !_groupLoaded)
            {
                RequestGroupRecord();
                return;
            }
            _showThreeVsThree = showThreeVsThree;
            UpdateTabOpenState();
            if (showThreeVsThree)
            {
                SetScrollVisible(showOneVsOne: false);
                SetNoDataVisible(_groupRecords.Count == 0);
                return;
            }
            ShowOneVsOne();
        }

        private void ShowOneVsOne()
        {
            SetScrollVisible(showOneVsOne: true);
            ApplyFilter();
        }

        /// <summary>
        /// Shows the waiting indicator; SetRecordList and SetGroupRecordList are the handlers that
        /// end it.
        /// </summary>
        private void RequestGroupRecord()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
            ClientSend.Inst.BattleReviewScoreGroup();
        }

        /// <summary>
        /// Exactly one of the two scrolls is active at a time.
        /// </summary>
        private void SetScrollVisible(bool showOneVsOne)
        {
            if (_scrollViewTerms != null)
                _scrollViewTerms.gameObject.SetActive(showOneVsOne);
            if (_qualifyingScrollObject != null)
                _qualifyingScrollObject.SetActive(!showOneVsOne);
        }

        /// <summary>
        /// Looks the node up on each call, so a theme node missing from the hierarchy is skipped
        /// silently.
        /// </summary>
        private void SetNodeActive(string node, bool active)
        {
            var go = Utilities.Select(RootTransformCache, transform, node);
            if (go != null)
                go.SetActive(active);
        }

        /// <summary>
        /// GetComponentsInChildren skips inactive objects by default, so only bleed components on
        /// children that are active at call time are reapplied.
        /// </summary>
        private void ReapplyThemeBleed()
        {
            foreach (var bleed in GetComponentsInChildren<SafeAreaBleed>())
                bleed.Reapply();
        }

        /// <summary>
        /// Sets every tab visual from _showThreeVsThree. The open marker and the theme nodes follow
        /// the shown tab, while the tab base image is opaque only on the tab that is not shown.
        /// </summary>
        private void UpdateTabOpenState()
        {
            if (_open1V1 != null)
                _open1V1.SetActive(!_showThreeVsThree);
            if (_open3V3 != null)
                _open3V3.SetActive(_showThreeVsThree);
            SetTabBaseVisible(_tab1V1Image, _showThreeVsThree);
            SetTabBaseVisible(_tab3V3Image, !_showThreeVsThree);

            foreach (var node in ThemeNodes1V1)
                SetNodeActive(node, !_showThreeVsThree);
            foreach (var node in ThemeNodes3V3)
                SetNodeActive(node, _showThreeVsThree);
        }

        /// <summary>
        /// Changes only the alpha, so the GameObject and the click handler on it stay active even
        /// while the base is hidden.
        /// </summary>
        private static void SetTabBaseVisible(Image image, bool visible)
        {
            if (image == null) return;
            var color = image.color;
            color.a = visible ? 1f : 0f;
            image.color = color;
        }

        /// <summary>
        /// Walks the newest-first records, skips nulls, keeps those whose IsThreeVsThree matches
        /// the current tab, and stops at MaxRecordCount. With 50 records of which 35 match, the 30
        /// newest matching records are shown.
        /// </summary>
        private void ApplyFilter()
        {
            if (_scrollInitializer == null) return;
            var filtered = new List<UserRecordList>();
            foreach (var record in _records)
            {
                if (record != null && record.IsThreeVsThree == _showThreeVsThree)
                    filtered.Add(record);
                if (filtered.Count >= MaxRecordCount) break;
            }
            _scrollInitializer.SetListBank(filtered);
            SetNoDataVisible(filtered.Count == 0);
        }

        private void SetNoDataVisible(bool visible)
        {
            if (_txtNoData != null)
                _txtNoData.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Ignores an empty payload. Inside the CloneRoundRecordSetting callback, the packet sender
        /// is reset and replay mode is entered before parsing. If parsing throws, those flags are
        /// undone, buffered packets are cleared, the position is restored to BattleRecord, and a
        /// localized error box is shown.
        /// </summary>
        private void PlayRecordDetail(string recordJson)
        {
            if (string.IsNullOrEmpty(recordJson)) return;

            GameCreate.Inst.CloneRoundRecordSetting(() => {
                RecordSendPacket.Inst.Reset();
                CacheData.Inst.SetNowPosition(NowPosition.None);
                CacheData.Inst.EnterRecord = true;

                try
                {
                    var recordParse = BaseServiceLocator.Inst.GetService<RecordParse>();
                    recordParse.Parse(recordJson);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[CanvasBattleRecord] 回放解析失敗\n{ex}");
                    CacheData.Inst.EnterRecord = false;
                    RecordEvent.Trigger(RecordEventType.ClearAllPackets);
                    CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);
                    BaseServiceLocator.Inst.GetService<CanvasMessageBox>()
                        .ShowOKWindowResult("", LocalizationMGR.Inst.GetLocalizedString("684"), false).Forget();
                }
            });
        }
    }
}
