/*
 * Runs the lobby mail panel, which has an inbox tab and a claim-history tab, each shown in a
 * looping scroll list driven by its own MailLoopVerticalScrollInitialize. Server replies arrive as
 * MailListEvent and fill or refresh the two lists. User actions go out through ClientSend: reading
 * a mail, claiming one or all prizes, and fetching the record list or a record's prize details.
 * Each list stores the id of its expanded mail, with 0 meaning none is expanded, and that id
 * decides the hint and, for the inbox, the footer layout. InitializeUI must have run before the
 * other methods, because it fills the fields they use without null checks.
 */
using Utility.UI;
using Public.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseService;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// Receives five event types, subscribed in RegisterEvent and unsubscribed in UnregisterEvent.
    /// </summary>
    public class CanvasMail : BaseUIController, IEventListener<MailListEvent>, IEventListener<MailStateEvent>, IEventListener<BackEvent>, IEventListener<LobbyEvent>, IEventListener<BaseServiceEvent>
    {
        private LoopScrollRect _scrollViewTerms;
        private LoopScrollRect _recordScrollViewTerms;
        private BackgroundCloseActor _backgroundCloseActor;
        private MailLoopVerticalScrollInitialize _mailInitializer;
        private MailLoopVerticalScrollInitialize _recordInitializer;
        /// <summary>
        /// The list bound to the inbox scroll. SetMail and Clear replace it with a new list rather
        /// than changing it, and OnAwardGetAll and UpdateFooter read it.
        /// </summary>
        private List<MailDataInfo> _mailListDatas = new List<MailDataInfo>();
        /// <summary>
        /// Cached claim history. It survives ClearRecord, so ShowMailRecord can show the old
        /// entries while a fresh list is being fetched.
        /// </summary>
        private List<MailDataInfo> _mailRecordDatas = new List<MailDataInfo>();

        private CanvasGroup _canvasGroupMailList;
        private CanvasGroup _canvasGroupMailRecord;
        private Image _imgTabMailList;
        private Image _imgTabMailRecord;
        [SerializeField] private Sprite _spriteTabOn;
        [SerializeField] private Sprite _spriteTabOff;
        private Text _txtMailNotice;

        private GameObject _btnGetAll;
        private Image _imgGetAll;
        [SerializeField] private Sprite _spriteGetAllOn;
        [SerializeField] private Sprite _spriteGetAllOff;
        /// <summary>
        /// Set only by CheckGetAll and read by OnAwardGetAll as an early exit.
        /// </summary>
        private bool _canGetAll;
        private RectTransform _mailListTip;
        private RectTransform _mailFooterLine;
        private GameObject _mailLongTip;

        /// <summary>
        /// Only selects the tab sprites in ApplyTabVisuals.
        /// </summary>
        private bool _isRecordTab;

        private GameObject _recordEmpty;
        private Text _txtRecordEmpty;
        /// <summary>
        /// True only once a record-list reply has arrived since the last reset. While false, the
        /// "no history" label stays hidden instead of flashing before the server answers.
        /// </summary>
        private bool _recordReceived;
        /// <summary>
        /// Localization key for the empty-history label; the two strings below are used when that
        /// lookup returns nothing.
        /// </summary>
        private const int MSG_RECORD_EMPTY = 8505;
        private const string RECORD_EMPTY_ZH = "目前沒有領取紀錄";
        private const string RECORD_EMPTY_EN = "No claim history yet.";

        private const string MAIL_RELOAD = "Reload";
        private const string CARD_KEY_TITLE = "03_ui_home_txt_mail_004";
        private const string CARD_KEY_HINT = "03_ui_home_txt_mail_031";
        private const string CARD_KEY_LONG_TIP = "03_ui_home_txt_mail_085";
        private const float SCROLL_HEIGHT = 1374f;
        private const float SCROLL_HEIGHT_GET_ALL = 1308f;
        private const float TIP_Y = -2016.5f;
        private const float TIP_Y_GET_ALL = -2041f;
        private const float FOOTER_LINE_Y = -1952f;
        private const float FOOTER_LINE_Y_GET_ALL = -1876f;
        /// <summary>
        /// Time the scale-out animation gets before the close callback and HideCanvas run.
        /// </summary>
        private const int QUIT_ANIMATION_DELAY_MS = 300;

        [SerializeField] private Character _character;

        /// <summary>
        /// Prizes of each record entry, keyed by mail id. OnRecordDetail fills it, the list reads
        /// it through GetRecordPrizes, and ClearRecord empties it.
        /// </summary>
        private readonly Dictionary<int, List<MailRecordDetailPrizesInfo>> _recordPrizes = new Dictionary<int, List<MailRecordDetailPrizesInfo>>();
        /// <summary>
        /// Ids with a detail request still waiting for a reply. The handler takes no mail id from
        /// the reply event, so each reply is matched to the oldest queued id, and replies must come
        /// back in request order.
        /// </summary>
        private readonly Queue<int> _recordDetailQueue = new Queue<int>();

        #region Utility.Event.EventMGR
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // Resetting the lobby hides the panel, which also clears both lists.
                case LobbyEventType.ResetUI:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                // Takes the same close path as a tap on the background.
                case BackEventType.CloseMail:
                    OnClose();
                    break;
            }
        }

        public void OnEventTrigger(MailListEvent events)
        {
            switch (events.Type)
            {
                case MailListEventType.SetMailListInfo:
                    {
                        // A reload that arrives after the panel closed is dropped, so a closed
                        // panel is not rebuilt.
                        if (events.IsReload && !IsShow)
                            return;
                        // A first load starts from an empty inbox, which also collapses any
                        // expanded mail.
                        if (!events.IsReload)
                            Clear();
                        // Sorts the event's own list in place, highest MailID first.
                        events.MailList.Sort((a, b) => b.MailID.CompareTo(a.MailID));
                        List<MailDataInfo> dataTemp = new List<MailDataInfo>();
                        List<MailDataInfo> acceptTemp = new List<MailDataInfo>();
                        // Claimed mails are skipped. Read mails with no prizes and no items go to
                        // the end; every other unclaimed mail keeps its sorted place. Example: 9
                        // (read, empty), 7 (unread), 5 (read, one item) gives [7, 5, 9].
                        foreach (var item in events.MailList)
                        {
                            if (!item.GetState)
                            {
                                // The message and attachment lists are assigned by reference, so
                                // the new entry shares them with the incoming MailData.
                                MailDataInfo data = new MailDataInfo();
                                data.MailType = item.MailType;
                                data.MailID = item.MailID;
                                data.ReadState = item.ReadState;
                                data.GetState = item.GetState;
                                data.IsTimeup = item.IsTimeup;
                                data.StartTime = item.StartTime;
                                data.EndTime = item.EndTime;
                                data.Message = item.Message;
                                data.PrizeIDs = item.PrizeIDs;
                                data.Items = item.Items;
                                if (item.ReadState && item.PrizeIDs.Count == 0 && item.Items.Count == 0)
                                {
                                    acceptTemp.Add(data);
                                }
                                else if ((item.ReadState && item.PrizeIDs.Count > 0) || item.Items.Count > 0)
                                {
                                    dataTemp.Add(data);
                                }
                                else if (!item.ReadState)
                                {
                                    dataTemp.Add(data);
                                }
                            }
                        }
                        if (acceptTemp.Count > 0)
                            dataTemp.AddRange(acceptTemp);
                        // Runs on the filtered list before any reordering; the order doesn't
                        // change the result.
                        CheckGetAll(dataTemp);
                        if (events.IsReload)
                        {
                            // A reload keeps rows where the player already sees them and updates
                            // the list without resetting it; only a first load shows the canvas.
                            dataTemp = KeepCurrentOrder(dataTemp);
                            SetMail(dataTemp, true);
                        }
                        else
                        {
                            SetMail(dataTemp);
                            ShowCanvas();
                        }
                        break;
                    }
                case MailListEventType.SetMailRecordList:
                    {
                        ClearRecord();
                        // Must be set before SetRecord, so RefreshRecordEmpty can show the empty
                        // label for an empty reply.
                        _recordReceived = true;
                        List<MailDataInfo> dataTemp = new List<MailDataInfo>();
                        foreach (var item in events.RecordList)
                        {
                            MailDataInfo data = new MailDataInfo();
                            data.IsRecord = true;
                            data.MailType = item.MailType;
                            data.MailID = item.MailID;
                            data.GetTime = item.GetTime;
                            data.Message = item.Message;
                            data.PrizeIDs = item.PrizeIDs;
                            data.Items = item.Items;
                            dataTemp.Add(data);
                        }
                        SetRecord(dataTemp);
                        break;
                    }
                case MailListEventType.SetMailRecordDetail:
                    // The prizes belong to whichever id is oldest in _recordDetailQueue.
                    OnRecordDetail(events.Prizes);
                    break;
                case MailListEventType.OpenMail:
                    break;
            }
        }

        /// <summary>
        /// Any state notice, whatever its Type, asks for a fresh inbox while the panel is visible;
        /// the reply comes back as a reload.
        /// </summary>
        public void OnEventTrigger(MailStateEvent events)
        {
            if (!IsShow) return;
            ClientSend.Inst.MailList(MAIL_RELOAD);
        }

        /// <summary>
        /// After a room reconnect, pending detail requests are dropped. If the expanded record has
        /// no cached prizes it is collapsed, so it is not left waiting for a reply matched to the
        /// dropped queue.
        /// </summary>
        public void OnEventTrigger(BaseServiceEvent e)
        {
            if (e.Type != BaseServiceEventType.RoomReconnect) return;
            if (IsShow)
                ClientSend.Inst.MailList(MAIL_RELOAD);
            if (_recordDetailQueue.Count == 0) return;
            _recordDetailQueue.Clear();
            if (!_recordPrizes.ContainsKey(_recordInitializer.ExpandedMailId))
            {
                _recordInitializer.SetExpanded(0);
                _recordInitializer.SetHint(true);
            }
            _recordInitializer.RefreshData();
            UpdateFooter();
        }
        #endregion
        #region Mail Base

        /// <summary>
        /// Localizes texts and sprites, resets the tab look and footer, enables background-close
        /// and scales in the character. base.ShowCanvas waits until AwaitTime has reset both scroll
        /// positions.
        /// </summary>
        public override void ShowCanvas()
        {
            var titleObject = Utilities.Select(RootTransformCache, transform, "txt_mailRecordNotice");
            var titleText = titleObject?.GetComponent<Text>();
            if (titleText != null)
                titleText.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8174");
            _txtMailNotice.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("461");

            ApplyLocalizedSpriteNativeSize("img_MailTitle", CARD_KEY_TITLE);
            ApplyLocalizedSpriteNativeSize("img_mailLongTip", CARD_KEY_LONG_TIP);

            // The hint sprite loads through a callback. Each list shows it only if nothing is
            // expanded in that list at the moment the sprite arrives.
            LoadLocalizedSprite(CARD_KEY_HINT, sprite =>
            {
                _mailInitializer.SetHint(_mailInitializer.ExpandedMailId == 0, sprite);
                _mailInitializer.RefreshData();
                _recordInitializer.SetHint(_recordInitializer.ExpandedMailId == 0, sprite);
                _recordInitializer.RefreshData();
            });

            ApplyTabVisuals();
            UpdateFooter();

            _backgroundCloseActor.OpenBackgroundClose();
            // Only modules with CharacterModuleID 0 scale in, while HideCanvas resets every
            // CharacterScale module.
            foreach (CharacterScale cs in _character.FindModules<CharacterScale>())
                if (cs.CharacterModuleID == 0)
                    cs.DoScale();
            AwaitTime(() =>
            {
                base.ShowCanvas();
            }).Forget();
        }

        // 等待資料初始化完成後重設捲動位置
        public async UniTaskVoid AwaitTime(Action cb)
        {
            // Two frames pass before both lists are scrolled to position 0 and the callback runs.
            await UniTask.DelayFrame(2);

            _scrollViewTerms.verticalNormalizedPosition = 0f;
            _recordScrollViewTerms.verticalNormalizedPosition = 0f;
            cb?.Invoke();
        }
        /// <summary>
        /// Clears the inbox and record views. _recordReceived is reset before ClearRecord, so its
        /// RefreshRecordEmpty hides the empty label.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            Clear();
            _recordReceived = false;
            ClearRecord();
            foreach (CharacterScale cs in _character.FindModules<CharacterScale>())
                cs.ResetModule();
        }

        // 關閉介面動畫
        public async UniTaskVoid OnQuitCanvas(Action cb)
        {
            // Plays the scale-out, waits QUIT_ANIMATION_DELAY_MS, runs the caller's reset, then
            // hides.
            foreach (CharacterScale cs in _character.FindModules<CharacterScale>())
                cs.DoScaleOut();
            await UniTask.Delay(QUIT_ANIMATION_DELAY_MS);
            cb.Invoke();

            HideCanvas();
        }

        // 取得伺服器時間（ms），優先使用伺服器校時
        public static long GetServerNowMs()
        {
            ServerTimeStamp serverTime = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();
            if (serverTime == null)
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return serverTime.GetTimeStamp();
        }

        #endregion
        #region Initialize

        /// <summary>
        /// Finds and caches the UI parts by name. Both scroll lists get the same three callbacks;
        /// ToggleMail tells them apart by MailDataInfo.IsRecord.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            //角色
            _character.Initialization();

            // ScrollView - 收件匣
            _scrollViewTerms = Utilities.Select(RootTransformCache, transform, "LoopVerticalScroll").GetOrAddComponent<LoopScrollRect>();
            _mailInitializer = _scrollViewTerms.GetComponent<MailLoopVerticalScrollInitialize>();
            _mailInitializer.Initialize();
            _mailInitializer.RegisterEvent(ToggleMail, DoAwardGet, GetRecordPrizes);
            _mailInitializer.SetHint(true);

            // ScrollView - 記錄
            _recordScrollViewTerms = Utilities.Select(RootTransformCache, transform, "RecordLoopVerticalScroll").GetOrAddComponent<LoopScrollRect>();
            _recordInitializer = _recordScrollViewTerms.GetComponent<MailLoopVerticalScrollInitialize>();
            _recordInitializer.Initialize();
            _recordInitializer.RegisterEvent(ToggleMail, DoAwardGet, GetRecordPrizes);
            _recordInitializer.SetHint(true);

            _imgTabMailList = Utilities.Select(RootTransformCache, transform, "img_MailList").GetComponent<Image>();
            _imgTabMailRecord = Utilities.Select(RootTransformCache, transform, "img_MailRecord").GetComponent<Image>();
            _canvasGroupMailList = Utilities.Select(RootTransformCache, transform, "MailList").GetComponent<CanvasGroup>();
            _canvasGroupMailRecord = Utilities.Select(RootTransformCache, transform, "MailRecord").GetComponent<CanvasGroup>();

            _btnGetAll = Utilities.Select(RootTransformCache, transform, "Button_getAll");
            _imgGetAll = Utilities.Select(RootTransformCache, transform, "img_getAll").GetComponent<Image>();
            _txtMailNotice = Utilities.Select(RootTransformCache, transform, "txt_mailnotice").GetComponent<Text>();
            _mailListTip = Utilities.Select(RootTransformCache, transform, "MailListTip").GetComponent<RectTransform>();
            _mailLongTip = Utilities.Select(RootTransformCache, transform, "MailLongTip");
            _mailFooterLine = Utilities.Select(RootTransformCache, transform, "img_mailFooterLine").GetComponent<RectTransform>();
            _recordEmpty = Utilities.Select(RootTransformCache, transform, "txt_mailRecordEmpty");
            // The empty-history label is optional: RefreshRecordEmpty returns early without it,
            // and its Text may be null.
            _txtRecordEmpty = _recordEmpty?.GetComponent<Text>();

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A background tap closes the panel through OnClose.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Tab buttons switch lists; the Get All button claims every eligible inbox mail.
            Utilities.Select(RootTransformCache, transform, "btn_MailList").AddComponent<ClickEventWithSound>().OnClickCall = ShowMailList;
            Utilities.Select(RootTransformCache, transform, "btn_MailRecord").AddComponent<ClickEventWithSound>().OnClickCall = ShowMailRecord;
            Utilities.Select(RootTransformCache, transform, "Button_getAll").AddComponent<ClickEventWithSound>().OnClickCall = OnAwardGetAll;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<MailListEvent>(this);
            EventMGR.Subscribe<MailStateEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<MailListEvent>(this);
            EventMGR.UnSubscribe<MailStateEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }

        /// <summary>
        /// Starts hidden with the inbox tab visible and the record tab invisible.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
            SetCanvasGroupVisible(_canvasGroupMailList, true);
            SetCanvasGroupVisible(_canvasGroupMailRecord, false);
        }

        #endregion
        #region 課題

        /// <summary>
        /// Rebinds the stored inbox with SetListBank, the same call a first load uses.
        /// </summary>
        private void ShowMailList()
        {
            _isRecordTab = false;
            ApplyTabVisuals();
            SetMail(_mailListDatas);
            SetCanvasGroupVisible(_canvasGroupMailList, true);
            SetCanvasGroupVisible(_canvasGroupMailRecord, false);
            UpdateFooter();
        }

        /// <summary>
        /// Shows cached records at once with the empty label held back, then requests a fresh list
        /// and starts the waiting indicator. The reply arrives as SetMailRecordList.
        /// </summary>
        private void ShowMailRecord()
        {
            _isRecordTab = true;
            ApplyTabVisuals();
            _recordReceived = false;
            SetRecord(_mailRecordDatas);
            SetCanvasGroupVisible(_canvasGroupMailList, false);
            SetCanvasGroupVisible(_canvasGroupMailRecord, true);
            UpdateFooter();

            ClientSend.Inst.MailRecord();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
        }

        private void ApplyTabVisuals()
        {
            // Tab sprites are left unchanged if either serialized sprite is unassigned.
            if (_spriteTabOn == null || _spriteTabOff == null) return;
            _imgTabMailList.sprite = _isRecordTab ? _spriteTabOff : _spriteTabOn;
            _imgTabMailRecord.sprite = _isRecordTab ? _spriteTabOn : _spriteTabOff;
        }

        // 點選郵件控制互動按鈕顯示
        private void ToggleMail(MailDataInfo data)
        {
            if (data == null) return;
            var initializer = data.IsRecord ? _recordInitializer : _mailInitializer;
            int expandedId = initializer.ExpandedMailId == data.MailID ? 0 : data.MailID;
            initializer.SetExpanded(expandedId);
            initializer.SetHint(expandedId == 0);
            if (expandedId != 0)
            {
                if (data.IsRecord)
                {
                    // Details are requested once per record: not when cached, not while already
                    // queued.
                    if (!_recordPrizes.ContainsKey(data.MailID) && !_recordDetailQueue.Contains(data.MailID))
                    {
                        _recordDetailQueue.Enqueue(data.MailID);
                        ClientSend.Inst.MailRecordDetail(data.MailID);
                    }
                }
                else if (!data.ReadState)
                {
                    // Marks the mail read locally before the request, so the row updates without
                    // waiting for the server.
                    data.ReadState = true;
                    ClientSend.Inst.MailRead(new List<int> { data.MailID });
                }
            }
            initializer.RefreshData();
            UpdateFooter();
        }

        /// <summary>
        /// Pairs the reply with the oldest queued id. A null reply collapses that record if it is
        /// still expanded. A reply that arrives after the queue was cleared by close, reconnect or
        /// ClearRecord is ignored.
        /// </summary>
        private void OnRecordDetail(List<MailRecordDetailPrizesInfo> prizes)
        {
            if (_recordDetailQueue.Count == 0) return;
            int id = _recordDetailQueue.Dequeue();
            if (prizes != null)
                _recordPrizes[id] = prizes;
            else if (_recordInitializer.ExpandedMailId == id)
            {
                _recordInitializer.SetExpanded(0);
                _recordInitializer.SetHint(true);
            }
            _recordInitializer.RefreshData();
            UpdateFooter();
        }

        /// <summary>
        /// Returns null for records whose details have not arrived.
        /// </summary>
        private List<MailRecordDetailPrizesInfo> GetRecordPrizes(int mailId)
        {
            return _recordPrizes.TryGetValue(mailId, out var prizes) ? prizes : null;
        }

        /// <summary>
        /// Lays out the inbox footer from the inbox's expanded id alone. With nothing expanded, Get
        /// All shows and the _GET_ALL positions and height apply. An expanded mail without
        /// attachments swaps the short tip for the long one. An expanded id missing from the list
        /// is treated as having attachments.
        /// </summary>
        private void UpdateFooter()
        {
            int expandedId = _mailInitializer.ExpandedMailId;
            bool reset = expandedId == 0;
            MailDataInfo target = reset ? null : _mailListDatas.Find((d) => d.MailID == expandedId);
            bool noAttachment = target != null && !HasAttachment(target);

            _btnGetAll.SetActive(reset);
            _mailListTip.gameObject.SetActive(!noAttachment);
            _mailListTip.anchoredPosition = new Vector2(_mailListTip.anchoredPosition.x, reset ? TIP_Y_GET_ALL : TIP_Y);
            _mailLongTip.SetActive(noAttachment);
            _mailFooterLine.anchoredPosition = new Vector2(_mailFooterLine.anchoredPosition.x, reset ? FOOTER_LINE_Y_GET_ALL : FOOTER_LINE_Y);
            SetScrollHeight(_scrollViewTerms, reset ? SCROLL_HEIGHT_GET_ALL : SCROLL_HEIGHT);
        }

        private static void SetScrollHeight(LoopScrollRect scroll, float height)
        {
            RectTransform rect = (RectTransform)scroll.transform;
            // Only writes sizeDelta when the height actually differs.
            if (Mathf.Approximately(rect.sizeDelta.y, height)) return;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        }

        private void SetMail(List<MailDataInfo> data, bool keepPosition = false)
        {
            _mailListDatas = data;

            // 展開中的郵件已不在列表時收起
            int expandedId = _mailInitializer.ExpandedMailId;
            // A mail that left the list, for example after being claimed, can't stay expanded.
            if (expandedId != 0 && data.Find((d) => d.MailID == expandedId) == null)
            {
                _mailInitializer.SetExpanded(0);
                _mailInitializer.SetHint(true);
            }

            if (keepPosition) _mailInitializer.UpdateListBank(data);
            else _mailInitializer.SetListBank(data);
            UpdateFooter();
        }

        // 設定紀錄
        private void SetRecord(List<MailDataInfo> data)
        {
            _mailRecordDatas = data;
            _mailRecordDatas.Sort((a, b) => b.GetTime.CompareTo(a.GetTime));
            _recordInitializer.SetExpanded(0);
            _recordInitializer.SetHint(true);
            _recordInitializer.SetListBank(data);
            RefreshRecordEmpty();
        }

        // 「目前沒有領取紀錄」：收到伺服器的紀錄回應後，若列表為空則顯示
        private void RefreshRecordEmpty()
        {
            if (_recordEmpty == null) return;
            // Counts a null list as empty too.
            bool empty = _recordReceived && (_mailRecordDatas == null || _mailRecordDatas.Count == 0);
            _recordEmpty.SetActive(empty);
            if (empty && _txtRecordEmpty != null)
                _txtRecordEmpty.text = RecordEmptyText();
        }

        /// <summary>
        /// Uses the localized string if it is non-empty, otherwise the built-in Chinese or English
        /// text picked by LocalizationMGR.IsCjkLocale.
        /// </summary>
        private static string RecordEmptyText()
        {
            string fallback = LocalizationMGR.IsCjkLocale ? RECORD_EMPTY_ZH : RECORD_EMPTY_EN;
            string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MSG_RECORD_EMPTY.ToString());
            return string.IsNullOrEmpty(localized) ? fallback : localized;
        }

        // 保留目前列表順序
        private List<MailDataInfo> KeepCurrentOrder(List<MailDataInfo> data)
        {
            if (_mailListDatas.Count == 0) return data;
            Dictionary<int, int> currentIndex = new Dictionary<int, int>();
            for (int i = 0; i < _mailListDatas.Count; i++)
                currentIndex[_mailListDatas[i].MailID] = i;
            return data.OrderBy((d) => currentIndex.TryGetValue(d.MailID, out int idx) ? idx : -1).ToList();
        }

        /// <summary>
        /// Get All is enabled if at least one mail can be claimed now. That decides the sprite (if
        /// assigned), a white or gray tint, and the ButtonScaleEffect interactability.
        /// </summary>
        private void CheckGetAll(List<MailDataInfo> data)
        {
            bool canGetAll = false;
            for (int i = 0; i < data.Count; i++)
                if (CanAwardGet(data[i]))
                    canGetAll = true;
            _canGetAll = canGetAll;

            ButtonScaleEffect button = _imgGetAll.GetComponent<ButtonScaleEffect>();
            Sprite sprite = canGetAll ? _spriteGetAllOn : _spriteGetAllOff;
            if (sprite != null) _imgGetAll.sprite = sprite;
            _imgGetAll.color = canGetAll ? Color.white : Color.gray;
            if (button != null) button.isInteractable = canGetAll;
        }

        /// <summary>
        /// Rechecks each mail at click time, so mails that expired since the last CheckGetAll are
        /// left out, and nothing is sent when none remain.
        /// </summary>
        private void OnAwardGetAll()
        {
            if (!_canGetAll) return;
            List<int> mailIds = new List<int>();
            for (int i = 0; i < _mailListDatas.Count; i++)
                if (CanAwardGet(_mailListDatas[i]))
                    mailIds.Add(_mailListDatas[i].MailID);
            if (mailIds.Count > 0)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                ClientSend.Inst.MailAwardGet(mailIds);
            }
        }

        /// <summary>
        /// Null lists count as having no attachment.
        /// </summary>
        private static bool HasAttachment(MailDataInfo data)
        {
            return (data.PrizeIDs != null && data.PrizeIDs.Count > 0) || (data.Items != null && data.Items.Count > 0);
        }

        /// <summary>
        /// Expired only if the mail is time-limited, has a positive EndTime, and that time in
        /// milliseconds is at or before server now. Example: EndTime 1000 and now 1000 counts as
        /// expired.
        /// </summary>
        private static bool IsExpired(MailDataInfo data)
        {
            return data.IsTimeup && data.EndTime > 0 && data.EndTime <= GetServerNowMs();
        }

        /// <summary>
        /// Claimable means unclaimed, carrying prizes or items, and not expired; null is never
        /// claimable.
        /// </summary>
        private static bool CanAwardGet(MailDataInfo data)
        {
            return data != null && !data.GetState && HasAttachment(data) && !IsExpired(data);
        }

        // 清空收件匣資料
        private void Clear()
        {
            _mailListDatas = new List<MailDataInfo>();
            _mailInitializer.SetExpanded(0);
            _mailInitializer.SetHint(true);
            _mailInitializer.SetListBank(_mailListDatas);
        }

        // 清空紀錄
        private void ClearRecord()
        {
            _recordInitializer.SetExpanded(0);
            _recordInitializer.SetHint(true);
            _recordInitializer.SetListBank(new List<MailDataInfo>());
            _recordPrizes.Clear();
            _recordDetailQueue.Clear();
            RefreshRecordEmpty();
        }

        // 領取獎勵
        private void DoAwardGet(MailDataInfo data)
        {
            if (data == null) return;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            ClientSend.Inst.MailAwardGet(new List<int> { data.MailID });
        }

        /// <summary>
        /// Moves the cached position back to the lobby and drops pending detail ids. After the
        /// animation, resets the panel to the inbox tab, and OnQuitCanvas then hides it.
        /// </summary>
        private void OnClose()
        {
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            _recordDetailQueue.Clear();
            OnQuitCanvas(() =>
            {
                _isRecordTab = false;
                SetCanvasGroupVisible(_canvasGroupMailList, true);
                SetCanvasGroupVisible(_canvasGroupMailRecord, false);
                ApplyTabVisuals();
            }).Forget();
        }

        /// <summary>
        /// Hides by transparency and turns off raycasts and interaction; the GameObject stays
        /// active.
        /// </summary>
        private void SetCanvasGroupVisible(CanvasGroup group, bool visible)
        {
            group.alpha = visible ? 1f : 0f;
            group.blocksRaycasts = visible;
            group.interactable = visible;
        }

        #endregion
    }

    // Mail 事件
    public struct MailListEvent
    {
        public MailListEventType Type;
        public List<MailData> MailList;
        public List<MailRecordList> RecordList;
        public List<MailRecordDetailPrizesInfo> Prizes;
        public MailDataInfo MailDataInfo;
        public Transform Transform;
        public bool IsReload;

        /// <summary>
        /// One static instance is reused for every send, and Trigger overwrites every field, so
        /// arguments left out go out as their defaults.
        /// </summary>
        private static MailListEvent _event;

        public static void Trigger(MailListEventType type, List<MailData> mailList = null, List<MailRecordList> recordList = null, List<MailRecordDetailPrizesInfo> prizes = null, MailDataInfo mailDataInfo = null, Transform transform = null, bool isReload = false)
        {
            _event.Type = type;
            _event.MailList = mailList;
            _event.RecordList = recordList;
            _event.Prizes = prizes;
            _event.MailDataInfo = mailDataInfo;
            _event.Transform = transform;
            _event.IsReload = isReload;
            EventMGR.SendNotify(_event);
        }
    }

    // Mail信
    [Serializable]
    public class MailDataInfo
    {
        /// <summary>
        /// True for claim-history entries, which fill GetTime. Inbox entries fill the read, claim
        /// and time fields.
        /// </summary>
        public bool IsRecord;
        public int MailType;
        public int MailID;
        /// <summary>
        /// Sort key for the record list, latest first.
        /// </summary>
        public long GetTime;
        public bool ReadState;
        public bool GetState;
        public bool IsTimeup;
        public long StartTime;
        /// <summary>
        /// Milliseconds, compared with GetServerNowMs in IsExpired.
        /// </summary>
        public long EndTime;
        public List<MailMessage> Message;
        public List<MailPrizeAward> PrizeIDs;
        public List<MailItemAward> Items;
    }

    // Mail通知
    public struct MailStateEvent
    {
        public MailStateType Type;

        private static MailStateEvent _event;

        /// <summary>
        /// CanvasMail reacts to every send the same way and never reads Type.
        /// </summary>
        public static void Trigger(MailStateType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
