/*
 * Runs the announcement screen. On an open event it parses the account's stored announcement
 * string, splits the items into normal and esports lists by Type, sorts each list, and shows the
 * announcement tab. Switching tabs clears expansion state, feeds the chosen list to
 * AnnouncementLoopScrollInitialize, and refreshes the empty state, the read counter and the footer
 * hint. Rows call back into ToggleExpand, MarkRead and IsExpanded, which share _expandedIds and
 * the items' read flags; marking an item read also updates the tab red dots and reports the ID to
 * AnnouncementTool. Closing plays a character scale-out, then hides after a short delay that can
 * be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using ExtensionMethods = Utility.Extensions.ExtensionMethods;
using Other = Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 公告頁面 Canvas：分「公告」與「電競賽事」兩個分頁，
    /// 列表為「大標題卡 + 日期 + 內文」區塊，底部顯示已讀進度。
    /// 展開/收合由項目控制；footer 提示依捲動狀態顯示。
    /// </summary>
    public class CanvasAnnouncement : BaseUIController,
        IEventListener<AnnouncementEvent>,
        IEventListener<BackEvent>,
        IEventListener<LobbyEvent>
    {
        #region Constants

        private const string ContentListNodeName = "ContentList";
        private const string EmptyStateNodeName = "EmptyState";
        private const string LoopScrollNodeName = "LoopVerticalScroll";
        private const string BtnAnnouncementNodeName = "btn_Announcement";
        private const string BtnESportsNodeName = "btn_eSports";
        private const string BackgroundCloseNodeName = "BackgroundCloseFullScreenScaler";
        private const string BtnMoreNodeName = "btn_More";
        private const string ImgAnnouncementNoticePath = "img_Announcement/img_Notice";
        private const string ImgESportsNoticePath = "img_eSports/img_Notice";
        private const string ImgAnnouncementBtnOnPath = "img_Announcement/img_BtnOn";
        private const string ImgESportsBtnOnPath = "img_eSports/img_BtnOn";
        private const string ViewportContentPath = "Viewport/Content";
        private const string TxtReadCountNodeName = "txt_ReadCount";
        private const string ImgTitleCardNodeName = "img_TitleCard";
        private const string TxtTabLabelAnnouncementNodeName = "txt_TabLabelAnnouncement";
        private const string TxtTabLabelESportsNodeName = "txt_TabLabelESports";
        private const string ImgFooterHintNodeName = "img_FooterHint";
        private const string ImgEmptyTitleNodeName = "img_EmptyTitle";
        private const string ImgEmptySubNodeName = "img_EmptySub";

        // 牌面 key（依語系切換牌面）
        private const string CardKeyTitle = "03_ui_home_txt_notice_004";
        private const string CardKeyHintScroll = "03_ui_home_txt_notice_056";
        private const string CardKeyHintEnd = "03_ui_home_txt_notice_063";
        private const string CardKeyHintTap = "03_ui_home_txt_notice_083";
        private const string CardKeyHintEmpty = "03_ui_home_txt_notice_154";

        // 空態牌面
        private const string CardKeyEmptyNotice = "03_ui_home_txt_notice_152";
        private const string CardKeyEmptyESports = "03_ui_home_txt_notice_155";
        private const string CardKeyEmptySub = "03_ui_home_txt_notice_153";
        private const string MsgIdReadCount = "8481";
        // 底欄已讀數字級：CJK / 拉丁
        private const int ReadCountFontSizeCjk = 20;
        private const int ReadCountFontSizeEn = 18;

        private const float ScrollEndThreshold = 0.005f; // verticalNormalizedPosition >= 1 - 此值視為已捲到端點
        private const string AnnouncementTypeName = "Announcement";
        private const string EsportsTypeName = "Esports";
        /// <summary>
        /// Milliseconds between starting the character scale-out and actually hiding the canvas.
        /// </summary>
        private const int QuitAnimationDelayMs = 200;

        #endregion

        #region Inspector

        [SerializeField] private Character _character;

        #endregion

        #region Fields

        private List<AnnouncementInfo> _normalList = new List<AnnouncementInfo>();
        private List<AnnouncementInfo> _esportsList = new List<AnnouncementInfo>();
        /// <summary>
        /// Holds whichever list the active tab shows, the same reference as _normalList or
        /// _esportsList. The read counter and the footer hint are both computed from it.
        /// </summary>
        private List<AnnouncementInfo> _currentList = new List<AnnouncementInfo>();

        private GameObject _contentList;
        private GameObject _emptyState;
        private LoopScrollRect _scrollViewTerms;
        private RectTransform _rectScrollContent;
        private AnnouncementLoopScrollInitialize _scrollInitializer;
        private GameObject _btnAnnouncement;
        private GameObject _btnESports;
        private GameObject _announcementNotice;
        private GameObject _eSportsNotice;
        private Image _imgFooterHint;
        private Text _txtReadCount;
        private Text _txtTabLabelAnnouncement;
        private Text _txtTabLabelESports;
        /// <summary>
        /// Last footer hint key applied. Setting it to null makes the next UpdateFooterHint apply a
        /// sprite even if the key is unchanged.
        /// </summary>
        private string _currentHintKey;
        /// <summary>
        /// IDs of the expanded rows. It is cleared on every tab switch and on hide, so expansion
        /// never carries across tabs or openings.
        /// </summary>
        private readonly HashSet<int> _expandedIds = new HashSet<int>();
        /// <summary>
        /// Footer hint sprites keyed by card key, filled by ApplyCards' load callbacks. While a key
        /// is missing, the footer image keeps its previous sprite.
        /// </summary>
        private readonly Dictionary<string, Sprite> _hintSprites = new Dictionary<string, Sprite>();

        private BackgroundCloseActor _backgroundCloseActor;
        private bool _isNormalRedPoint;
        private bool _isEsportsRedPoint;
        private bool _isESportsTab;
        /// <summary>
        /// Created by OnQuitCanvas for its delayed hide and cancelled and cleared by CancelQuit.
        /// </summary>
        private CancellationTokenSource _quitCts;

        #endregion

        #region Text

        /// <summary>
        /// Format arguments: {0} is the number read and {1} is the total in the current tab.
        /// </summary>
        private static string TxtReadCount => FallbackText.Get(MsgIdReadCount, "已讀 {0} / {1}", "已读 {0} / {1}", "{0} / {1} read");
        private static string TxtTabAnnouncement => FallbackText.Get("462", "公告", "公告", "Announcements");
        private static string TxtTabESports => FallbackText.Get("463", "電競賽事", "电竞赛事", "Esports Events");

        #endregion

        #region Events

        public void OnEventTrigger(LobbyEvent events)
        {
            // Hides at once, skipping the scale-out delay that OnClose uses.
            if (events.Type == LobbyEventType.HideCanvasAndMenu)
                HideCanvas();
        }

        public void OnEventTrigger(BackEvent events)
        {
            // Goes through OnClose, the same path as a background tap, so the lobby position is
            // set and the quit animation plays.
            if (events.Type == BackEventType.CloseAnnouncement)
                OnClose();
        }

        public void OnEventTrigger(AnnouncementEvent events)
        {
            switch (events.Type)
            {
                case AnnouncementEventType.OpenAnnouncement:
                    OpenAnnouncement();
                    break;
                case AnnouncementEventType.CloseCheckCount:
                    // Hides at once, like HideCanvasAndMenu, without the quit delay.
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region Show / Hide / Quit

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _backgroundCloseActor.OpenBackgroundClose();
            // Scales the character modules in; HideCanvas resets them again.
            foreach (var c in _character.FindModules<CharacterScale>())
                c.DoScale(null);
            // Cards are reapplied on every show, including the text and sprites chosen by the
            // current locale.
            ApplyCards();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var c in _character.FindModules<CharacterScale>())
                c.ResetModule();
            _expandedIds.Clear();
            // Passing an empty list leaves the scroll with zero rows while the canvas is hidden.
            _scrollInitializer.SetListBank(new List<AnnouncementInfo>());
            AnnouncementItem.ClearBannerCache();
        }

        /// <summary>Back / 背景點 關閉：播放退場的角色動畫，等 <see cref="QuitAnimationDelayMs"/> 再真正隱藏。</summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            foreach (var f in _character.FindModules<CharacterScale>())
                f.DoScaleOut(null);
            // Cancels any earlier pending quit, so only the newest delay can end in a hide.
            CancelQuit();
            // Linking to the destroy token means destroying this object also cancels the wait.
            _quitCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            // SuppressCancellationThrow yields true on cancellation, and the method then returns
            // without hiding. This is what lets OpenAnnouncement, which calls CancelQuit, reopen
            // the screen inside the 200 ms window.
            if (await UniTask.Delay(QuitAnimationDelayMs, cancellationToken: _quitCts.Token).SuppressCancellationThrow()) return;
            HideCanvas();
        }

        #endregion

        #region Initialize

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            _contentList = Other.Utilities.Select(RootTransformCache, transform, ContentListNodeName);
            _emptyState = Other.Utilities.Select(RootTransformCache, transform, EmptyStateNodeName);
            _scrollViewTerms = Other.Utilities.Select(RootTransformCache, transform, LoopScrollNodeName).GetComponent<LoopScrollRect>();
            // The null-conditional leaves this null when the Viewport/Content path is not found.
            _rectScrollContent = _scrollViewTerms.transform.Find(ViewportContentPath)?.GetComponent<RectTransform>();

            _scrollInitializer = _scrollViewTerms.GetComponent<AnnouncementLoopScrollInitialize>();
            _btnAnnouncement = Other.Utilities.Select(RootTransformCache, transform, BtnAnnouncementNodeName);
            _btnESports = Other.Utilities.Select(RootTransformCache, transform, BtnESportsNodeName);
            _announcementNotice = _btnAnnouncement.transform.Find(ImgAnnouncementNoticePath).gameObject;
            _eSportsNotice = _btnESports.transform.Find(ImgESportsNoticePath).gameObject;
            _imgFooterHint = Other.Utilities.Select(RootTransformCache, transform, ImgFooterHintNodeName).GetComponent<Image>();
            _txtReadCount = Other.Utilities.Select(RootTransformCache, transform, TxtReadCountNodeName).GetComponent<Text>();
            _txtTabLabelAnnouncement = Other.Utilities.Select(RootTransformCache, transform, TxtTabLabelAnnouncementNodeName).GetComponent<Text>();
            _txtTabLabelESports = Other.Utilities.Select(RootTransformCache, transform, TxtTabLabelESportsNodeName).GetComponent<Text>();

            // Initialize has to run before any SetListBank call, because it creates the list bank
            // and binds the scroll's sources.
            _scrollInitializer.Initialize();
            _scrollInitializer.RegisterEvent(ToggleExpand, MarkRead, IsExpanded);
            // Each scroll movement re-evaluates the footer hint, so it can switch between the
            // scroll and end cards.
            _scrollViewTerms.onValueChanged.AddListener(_ => UpdateFooterHint());

            _backgroundCloseActor = ExtensionMethods.GetOrAddComponent<BackgroundCloseActor>(Other.Utilities.Select(RootTransformCache, transform, BackgroundCloseNodeName));
            _backgroundCloseActor.InitializeUI();
            // A background tap closes through OnClose, the same as the back event.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Other.Utilities.Select(RootTransformCache, transform, BtnMoreNodeName).AddComponent<ClickEventWithSound>().OnClickCall = OnClickMore;
            _btnAnnouncement.AddComponent<ClickEventWithSound>().OnClickCall = OnClickAnnouncement;
            _btnESports.AddComponent<ClickEventWithSound>().OnClickCall = OnClickESport;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<AnnouncementEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<AnnouncementEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden. HideCanvas dereferences _character and _scrollInitializer, so
            // InitializeUI must already have run.
            HideCanvas();
        }

        #endregion

        #region Open

        private void OpenAnnouncement()
        {
            // Stops a pending delayed hide, so opening again during the quit animation is not
            // undone 200 ms later.
            CancelQuit();
            // Fresh lists on each open discard the previous parse, including its read flags.
            _normalList = new List<AnnouncementInfo>();
            _esportsList = new List<AnnouncementInfo>();
            var announcementData = Singleton<LocalConfig>.Inst.GetAccountData().AnnouncementInfo;
            // A null or empty stored string leaves both lists empty, and both tabs then show the
            // empty state.
            if (!string.IsNullOrEmpty(announcementData))
            {
                var data = AnnouncementListInfo.Parse(announcementData);
                // A null parse result is treated the same as a list with no announcements.
                var announcements = data?.Announcements ?? new List<AnnouncementInfo>();
                foreach (var item in announcements)
                {
                    // Types are matched exactly; an item whose Type is neither name ends up in no
                    // list.
                    if (item.Type == AnnouncementTypeName)
                        _normalList.Add(item);
                    if (item.Type == EsportsTypeName)
                        _esportsList.Add(item);
                }
                // 依 SortID 排序，相同時依 ID
                _normalList.Sort((a, b) =>
                {
                    // Ascending SortID, with ties broken by ID. Example: (SortID 2, ID 5), (1, 9),
                    // (2, 3) sort to (1, 9), (2, 3), (2, 5).
                    var c = a.SortID.CompareTo(b.SortID);
                    return c != 0 ? c : a.ID.CompareTo(b.ID);
                });
                _esportsList.Sort((a, b) =>
                {
                    var c = a.SortID.CompareTo(b.SortID);
                    return c != 0 ? c : a.ID.CompareTo(b.ID);
                });
            }
            // Red dots are computed before the tab is shown, because OnClickAnnouncement reads
            // _isNormalRedPoint.
            CheckRedPoint();
            // Every open lands on the announcement tab, whatever tab was last active.
            OnClickAnnouncement();
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Announcement);
            ShowCanvas();
            // Content is moved back to y = 0 after ShowCanvas, so the list opens at its start.
            _rectScrollContent.localPosition = new Vector3(_rectScrollContent.localPosition.x, 0, 0);
            UpdateFooterHint();
        }

        private void SetAchievementList(List<AnnouncementInfo> lists)
        {
            _scrollInitializer.SetListBank(lists);
            // Forces the content rect to resize now, so UpdateFooterHint compares its height
            // against the viewport using the new rows.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectScrollContent);
        }

        #endregion

        #region Expand / Read

        private bool IsExpanded(AnnouncementInfo data) => _expandedIds.Contains(data.ID);

        private void ToggleExpand(AnnouncementInfo data)
        {
            // Remove returns true when the ID was already expanded, so that path only collapses.
            // Otherwise the row is expanded and marked read; collapsing never changes read state.
            if (!_expandedIds.Remove(data.ID))
            {
                _expandedIds.Add(data.ID);
                MarkRead(data);
            }
            // RefreshData reapplies the rows, so each visible cell picks up its new expanded flag
            // from IsExpanded.
            _scrollInitializer.RefreshData();
            UpdateFooterHint();
        }

        private void MarkRead(AnnouncementInfo data)
        {
            // Any Type other than the announcement name resolves to the esports list.
            var list = data.Type == AnnouncementTypeName ? _normalList : _esportsList;
            foreach (var item in list)
            {
                // Only the first item with a matching ID is flagged. If no item matches, no flag
                // changes, but the ID is still reported to AnnouncementTool below.
                if (item.ID == data.ID)
                {
                    item.isRead = true;
                    break;
                }
            }
            CheckRedPoint();
            UpdateReadCount();
            Singleton<AnnouncementTool>.Inst.ReadAnnouncement(data.ID);
        }

        private void CheckRedPoint()
        {
            _isNormalRedPoint = false;
            _isEsportsRedPoint = false;
            foreach (var item in _normalList)
            {
                if (!item.isRead)
                {
                    _isNormalRedPoint = true;
                    break;
                }
            }
            foreach (var item in _esportsList)
            {
                if (!item.isRead)
                {
                    _isEsportsRedPoint = true;
                    break;
                }
            }
            // The red point event is sent only with false, once both lists are fully read; nothing
            // here sends true.
            if (!_isNormalRedPoint && !_isEsportsRedPoint)
                RedPointEvent.Trigger(RedPointEventType.Announcement_RedPoint, false);
            _announcementNotice.SetActive(_isNormalRedPoint);
            _eSportsNotice.SetActive(_isEsportsRedPoint);
        }

        #endregion

        #region Display

        private void SetContent(List<AnnouncementInfo> list)
        {
            _currentList = list;
            var hasData = list.Count > 0;
            _emptyState.SetActive(!hasData);
            _contentList.SetActive(hasData);
            if (!hasData)
                ApplyLocalizedSpriteNativeSize(ImgEmptyTitleNodeName, _isESportsTab ? CardKeyEmptyESports : CardKeyEmptyNotice);
            UpdateReadCount();
        }

        private void UpdateReadCount()
        {
            var total = _currentList.Count;
            _txtReadCount.gameObject.SetActive(total > 0);
            // With an empty list the counter is hidden. Example: 5 items with 2 read give "2 / 5
            // read" from the English fallback.
            if (total == 0) return;
            var read = 0;
            foreach (var item in _currentList)
                if (item.isRead) read++;
            // Font size is 20 for CJK locales and 18 otherwise.
            _txtReadCount.fontSize = LocalizationMGR.IsCjkLocale ? ReadCountFontSizeCjk : ReadCountFontSizeEn;
            _txtReadCount.text = string.Format(TxtReadCount, read, total);
        }

        private void UpdateFooterHint()
        {
            string key;
            if (_currentList.Count == 0)
                key = CardKeyHintEmpty;
            else
            {
                // 卡片群未超出視窗 → 不可捲動提示
                var viewport = _scrollViewTerms.viewport;
                // Content counts as scrollable only if it is more than 1 unit taller than the
                // viewport. Example: 801 against 800 is not scrollable, while 900 against 800 is.
                var scrollable = viewport != null && _rectScrollContent.rect.height > viewport.rect.height + 1f;
                // Non-scrollable content gets the tap hint. Scrollable content gets the end hint
                // at a normalized position of 0.995 or more, and the scroll hint below that.
                key = !scrollable ? CardKeyHintTap
                    : _scrollViewTerms.verticalNormalizedPosition >= 1f - ScrollEndThreshold ? CardKeyHintEnd
                    : CardKeyHintScroll;
            }
            // Skips reassignment while the key is unchanged, which keeps per-scroll calls cheap.
            if (key == _currentHintKey) return;
            _currentHintKey = key;
            // If the sprite has not loaded yet, the key is still recorded. The load callback in
            // ApplyCards then clears it, so the sprite gets applied once it arrives.
            if (_hintSprites.TryGetValue(key, out var sprite) && sprite != null)
            {
                _imgFooterHint.sprite = sprite;
                _imgFooterHint.SetNativeSize();
            }
        }

        /// <summary>依語系載入標題、分頁文字、空態與提示牌面。</summary>
        private void ApplyCards()
        {
            ApplyLocalizedSpriteNativeSize(ImgTitleCardNodeName, CardKeyTitle);
            _txtTabLabelAnnouncement.text = TxtTabAnnouncement;
            _txtTabLabelESports.text = TxtTabESports;
            ApplyLocalizedSpriteNativeSize(ImgEmptySubNodeName, CardKeyEmptySub);
            _currentHintKey = null; // 強制重新套用提示牌面
            foreach (var hintKey in new[] { CardKeyHintScroll, CardKeyHintEnd, CardKeyHintTap, CardKeyHintEmpty })
            {
                var hk = hintKey;
                LoadLocalizedSprite(hk, sprite =>
                {
                    _hintSprites[hk] = sprite;
                    // When the loaded key is the one already recorded without a sprite, clearing
                    // it lets the UpdateFooterHint call just after apply the sprite now.
                    if (hk == _currentHintKey) _currentHintKey = null;
                    UpdateFooterHint();
                });
            }
        }

        #endregion

        #region Click

        private void OnClickMore() { }

        private void OnClickAnnouncement()
        {
            _isESportsTab = false;
            _btnAnnouncement.transform.Find(ImgAnnouncementBtnOnPath).gameObject.SetActive(true);
            _btnESports.transform.Find(ImgESportsBtnOnPath).gameObject.SetActive(false);
            // The tab's notice dot mirrors the red-point flag worked out by CheckRedPoint.
            _announcementNotice.SetActive(_isNormalRedPoint);
            ShowTab(_normalList);
        }

        private void OnClickESport()
        {
            _isESportsTab = true;
            _btnAnnouncement.transform.Find(ImgAnnouncementBtnOnPath).gameObject.SetActive(false);
            _btnESports.transform.Find(ImgESportsBtnOnPath).gameObject.SetActive(true);
            _eSportsNotice.SetActive(_isEsportsRedPoint);
            ShowTab(_esportsList);
        }

        private void ShowTab(List<AnnouncementInfo> list)
        {
            // Expansion is cleared and the content returned to y = 0, so a new tab opens collapsed
            // at its start.
            _expandedIds.Clear();
            _rectScrollContent.localPosition = new Vector3(_rectScrollContent.localPosition.x, 0, 0);
            // SetContent sets _currentList first, because the layout rebuild and UpdateFooterHint
            // that follow read it.
            SetContent(list);
            SetAchievementList(list);
            UpdateFooterHint();
        }

        #endregion

        #region Close / Quit

        private void CancelQuit()
        {
            // Does nothing when no quit is pending.
            if (_quitCts == null) return;
            _quitCts.Cancel();
            _quitCts.Dispose();
            _quitCts = null;
        }

        private void OnClose()
        {
            // The cached position switches to Lobby immediately, before the scale-out delay ends.
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            OnQuitCanvas().Forget();
        }

        #endregion
    }
}
