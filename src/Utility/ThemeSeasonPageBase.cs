/*
 * Shared base for the season entry pages. OpenPage clones a page and initializes it once, then
 * Show stores the event id and close callback, hides the dialogs and calls Reload. Reload fetches
 * the event from ThemeSeasonEvents.Service into Reply and calls RenderAll, which destroys old
 * rows, lets the subclass's Render add new ones through the Add helpers, and rebuilds the DEV bar.
 * Claims reload after the server answers, and while shown, Update checks the season-time date once
 * a second and calls OnDayChanged when it changes. Toast, club and hint overlays are shared by
 * every page.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 季節入口各介面的共用底座：讀季節事件 → 渲染清單。
    /// 各介面都只繼承這裡。
    ///
    /// 掛在 LobbyCreate.CloneThemeMiniGame 載入出來的根節點上。
    /// </summary>
    public abstract class ThemeSeasonPageBase : BaseUIController
    {
        /// <summary>
        /// Seconds a toast stays up, counted down by Update in unscaled time.
        /// </summary>
        private const float TOAST_TIME = 1.8f;
        /// <summary>
        /// Seconds between date checks in CheckDayChanged.
        /// </summary>
        private const float DAY_CHECK_INTERVAL = 1f;

        /// <summary>
        /// DEV bar labels, used only while the fake service is active; TXT_NEXT_DAY takes the
        /// injected demo day.
        /// </summary>
        private const string TXT_CLUB_MEMBER = "DEV 社員：是";
        private const string TXT_CLUB_GUEST = "DEV 社員：否";
        private const string TXT_NEXT_DAY = "DEV +1 天（D{0}）";
        private const string TXT_CLEAR = "DEV 清本頁紀錄";

        private UnityEngine.UI.Text _txtTitle;
        private UnityEngine.UI.Text _txtSubTitle;
        private UnityEngine.UI.Text _txtHud;
        private UnityEngine.UI.Text _txtInfo;
        private RectTransform _content;
        private GameObject _missionTemplate;
        private GameObject _headerTemplate;
        private GameObject _barTemplate;
        private GameObject _entryTemplate;

        private GameObject _toast;
        private UnityEngine.UI.Text _txtToast;

        private GameObject _clubDim;
        private UnityEngine.UI.Text _txtClubBody;

        private GameObject _hintDim;
        private UnityEngine.UI.Text _txtHintTitle;
        private UnityEngine.UI.Text _txtHintBody;

        private RectTransform _devBar;
        private GameObject _devTemplate;

        /// <summary>
        /// Set by InitializeData, so OpenPage calls Initialize only while this is still false.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Remaining toast seconds; zero or less means no toast is counting down.
        /// </summary>
        private float _toastTimer;
        private float _dayCheckTimer;
        /// <summary>
        /// Season-time date at Show or at the last day change, compared with Today in
        /// CheckDayChanged.
        /// </summary>
        private DateTime _shownDate;
        /// <summary>
        /// Cleared before it is invoked in CloseSelf, so the callback runs at most once per Show.
        /// </summary>
        private Action _onClose;

        /// <summary>本頁複製出來的列，重畫時清掉。</summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();

        /// <summary>
        /// DEV buttons sit under the DEV bar, not the content list, so they are tracked apart from
        /// _spawned.
        /// </summary>
        private readonly List<GameObject> _devButtons = new List<GameObject>();

        /// <summary>
        /// Called by RenderAll after old rows are destroyed; it must rebuild the whole list from
        /// Reply and EventId.
        /// </summary>
        protected abstract void Render();

        #region 字串

        /// <summary>
        /// These strings go through ThemeSeasonEvents.Msg on every access, with the Chinese text as
        /// the fallback.
        /// </summary>
        protected static string TXT_LOAD_FAIL
        {
            get => ThemeSeasonEvents.Msg(41152, "讀取失敗，請稍後再試");
        }

        private static string TXT_CLAIM_OK
        {
            get => ThemeSeasonEvents.Msg(41151, "領取成功：{0}");
        }

        private static string TXT_CLAIM
        {
            get => ThemeSeasonEvents.Msg(81, "領取");
        }

        private static string TXT_JOIN
        {
            get => ThemeSeasonEvents.Msg(858, "加入社團");
        }

        private static string TXT_GO
        {
            get => ThemeSeasonEvents.Msg(80, "前往");
        }

        private static string TXT_OK
        {
            get => ThemeSeasonEvents.Msg(71, "確定");
        }

        private static string TXT_BACK
        {
            get => ThemeSeasonEvents.Msg(40047, "返回");
        }

        #endregion

        #region 顏色

        /// <summary>
        /// Row backgrounds chosen by mission state in AddMission; _lockColor and _dimTextColor also
        /// gray rows in SetLastEntryGray.
        /// </summary>
        private static readonly Color _rowColor = new Color32(44, 54, 85, 255);
        private static readonly Color _routeColor = new Color32(36, 44, 69, 255);
        private static readonly Color _claimableColor = new Color32(107, 79, 29, 255);
        private static readonly Color _doneColor = new Color32(36, 79, 58, 255);
        private static readonly Color _lockColor = new Color32(38, 40, 48, 255);
        private static readonly Color _nameColor = Color.white;
        private static readonly Color _dimTextColor = new Color32(138, 143, 156, 255);

        #endregion

        #region 狀態

        /// <summary>
        /// Zero or less means no event: Reload then skips the service and renders an empty
        /// successful reply.
        /// </summary>
        protected int EventId { get; private set; }

        /// <summary>
        /// Starts non-null, and Reload never sets it to null, so Render can read it before the
        /// first reply.
        /// </summary>
        protected ThemeSeasonEventReply Reply { get; private set; } = new ThemeSeasonEventReply();

        /// <summary>只有假服務時才有 DEV 按鈕列。</summary>
        protected ThemeSeasonFakeService FakeService => ThemeSeasonEvents.Service as ThemeSeasonFakeService;

        #endregion

        #region 開啟與關閉

        /// <summary>
        /// 從季節入口進來。
        /// </summary>
        protected static void OpenPage<T>(string address, int eventId, Action onClose) where T : ThemeSeasonPageBase
        {
            // The page arrives through a callback; a null instance or one without T logs an error
            // and stops, and onClose is never called.
            Singleton<LobbyCreate>.Inst.CloneThemeMiniGame(address, instance =>
            {
                ThemeSeasonPageBase page = instance != null ? instance.GetComponent<T>() : null;
                if (page == null)
                {
                    Debug.LogError($"[ThemeSeason] {address} 載入失敗或根節點沒有 {typeof(T).Name}");
                    return;
                }

                // Initialize runs only if InitializeData has not yet set the flag on this
                // instance.
                if (!page._isInitialized)
                    page.Initialize(null);

                page.Show(eventId, onClose);
            });
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtTitle = Select("txt_Title").GetComponent<UnityEngine.UI.Text>();
            _txtSubTitle = Select("txt_SubTitle").GetComponent<UnityEngine.UI.Text>();
            _txtHud = Select("txt_Hud").GetComponent<UnityEngine.UI.Text>();
            _txtInfo = Select("txt_Info").GetComponent<UnityEngine.UI.Text>();
            _content = Select("Content").GetComponent<RectTransform>();
            _missionTemplate = Select("item_Mission");
            _headerTemplate = Select("item_Header");
            _barTemplate = Select("item_Bar");
            _entryTemplate = Select("item_Entry");

            _toast = Select("img_Toast");
            _txtToast = Select("txt_Toast").GetComponent<UnityEngine.UI.Text>();

            _clubDim = Select("img_ClubDim");
            _txtClubBody = Select("txt_ClubBody").GetComponent<UnityEngine.UI.Text>();

            _hintDim = Select("img_HintDim");
            _txtHintTitle = Select("txt_HintTitle").GetComponent<UnityEngine.UI.Text>();
            _txtHintBody = Select("txt_HintBody").GetComponent<UnityEngine.UI.Text>();

            _devBar = Select("DevBar").GetComponent<RectTransform>();
            _devTemplate = Select("btn_Dev");

            // 模板永遠不顯示，只在複製時打開
            foreach (var template in new[] { _missionTemplate, _headerTemplate, _barTemplate, _entryTemplate, _devTemplate })
                template.SetActive(false);

            // Overlays start hidden; Show hides the club and hint overlays again on every open.
            _toast.SetActive(false);
            _clubDim.SetActive(false);
            _hintDim.SetActive(false);

            ThemeMiniGameDefine.SetButtonLabel(Select("btn_Back"), TXT_BACK);
            ThemeMiniGameDefine.SetButtonLabel(Select("btn_ClubJoin"), TXT_JOIN);
            ThemeMiniGameDefine.SetButtonLabel(Select("btn_ClubBack"), TXT_BACK);
            ThemeMiniGameDefine.SetButtonLabel(Select("btn_HintOk"), TXT_OK);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Select("btn_Back").GetComponent<ClickEvent>().OnClickCall = OnBackClick;
            Select("btn_ClubJoin").GetComponent<ClickEvent>().OnClickCall = OnJoinClubClick;
            Select("btn_ClubBack").GetComponent<ClickEvent>().OnClickCall = OnBackClick;
            Select("btn_HintOk").GetComponent<ClickEvent>().OnClickCall = () => _hintDim.SetActive(false);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            _isInitialized = true;
            // The page stays hidden until Show is called from OpenPage.
            HideCanvas();
        }

        #endregion

        #region 讀取與渲染

        private void Show(int eventId, Action onClose)
        {
            EventId = eventId;
            _onClose = onClose;

            _hintDim.SetActive(false);
            _clubDim.SetActive(false);
            ShowCanvas();

            // The date is taken at open, so CheckDayChanged reloads only for a change after this
            // point.
            _shownDate = Today();
            // OnPageShow runs before Reload so a subclass can reset its own state before the first
            // render.
            OnPageShow();
            Reload();
        }

        /// <summary>切到同一頁裡的另一場季節。</summary>
        protected void SwitchEvent(int eventId)
        {
            // Keeps _onClose and the shown date; only the event and its data change.
            EventId = eventId;
            Reload();
        }

        protected void Reload()
        {
            if (EventId <= 0)
            {
                Reply = new ThemeSeasonEventReply { Ok = true };
                RenderAll();
                return;
            }

            // Captured so the callback can tell whether EventId has changed since this request.
            int eventId = EventId;
            ThemeSeasonEvents.Service.Load(eventId, reply =>
            {
                // 舊連線晚回來要丟掉，不能蓋掉切換後的畫面
                if (this == null || eventId != EventId)
                    return;

                // A null reply is replaced by a default reply. On failure the reply's error, or
                // the load-fail text, is toasted and the page still renders.
                Reply = reply ?? new ThemeSeasonEventReply();
                if (!Reply.Ok)
                    ShowToast(string.IsNullOrEmpty(Reply.Error) ? TXT_LOAD_FAIL : Reply.Error);

                RenderAll();
            });
        }

        private void RenderAll()
        {
            // Unity's Destroy takes effect at the end of the frame. The list is cleared now so
            // that only the new rows are tracked.
            foreach (var go in _spawned)
                Destroy(go);
            _spawned.Clear();

            // The subtitle shows the event period at the current season time, or nothing without
            // an event. The HUD text and club overlay are reset for Render to set again.
            _txtSubTitle.text = EventId > 0 ? ThemeSeasonEvents.PeriodText(EventId, SeasonTime.NowMs()) : string.Empty;
            _txtHud.text = string.Empty;
            _clubDim.SetActive(false);

            Render();
            // Rebuilt on every render, so labels such as the member toggle follow the current fake
            // state.
            RebuildDevBar();
        }

        #endregion

        #region 進入動作

        private void Claim(SeasonMissionClass row)
        {
            // Success and failure both reload so the row shows the new state; a null reply counts
            // as failure.
            ThemeSeasonEvents.Service.Claim(row.EVENT_ID, row.EVENT_MISSION_ID, reply =>
            {
                if (this == null)
                    return;

                if (reply == null || !reply.Ok)
                    ShowToast(reply != null && !string.IsNullOrEmpty(reply.Error) ? reply.Error : TXT_LOAD_FAIL);
                else
                    ShowToast(string.Format(TXT_CLAIM_OK, reply.RewardText));

                Reload();
            });
        }

        private void OnJoinClubClick()
        {
            // CloseSelf is passed as the callback to the club navigation.
            ThemeSeasonNavigation.GoJoinClub(CloseSelf);
        }

        private void GoMission(SeasonMissionClass row)
        {
            // ShowToast is passed as well, so navigation can show a message on this page.
            ThemeSeasonNavigation.Go(row.NAVIGATION_INTERFACE, CloseSelf, ShowToast);
        }

        protected virtual void OnBackClick()
        {
            CloseSelf();
        }

        protected void CloseSelf()
        {
            _hintDim.SetActive(false);
            HideCanvas();

            var onClose = _onClose;
            _onClose = null;
            onClose?.Invoke();
        }

        /// <summary>開頁時的狀態復位（如迷你遊戲回到關卡頁）。</summary>
        protected virtual void OnPageShow()
        {
        }

        #endregion

        #region 動態清單

        /// <summary>
        /// 子頁可加自己的 DEV 按鈕；只有假服務時才會呼叫。
        /// </summary>
        protected virtual void AddDevButtons(Action<string, Action> add)
        {
        }

        /// <summary>
        /// Default reaction to a season-time date change is a full reload; pages can override it.
        /// </summary>
        protected virtual void OnDayChanged() => Reload();

        /// <summary>
        /// The HUD text defaults to empty when no hud argument is given.
        /// </summary>
        protected void SetHeader(string title, string info, string hud = "")
        {
            _txtTitle.text = title;
            _txtInfo.text = info;
            _txtHud.text = hud;
        }

        protected void ShowClubRedirect(string body)
        {
            _txtClubBody.text = body;
            _clubDim.SetActive(true);
        }

        protected void ShowHint(string title, string body)
        {
            _txtHintTitle.text = title;
            _txtHintBody.text = body;
            _hintDim.SetActive(true);
        }

        protected void ShowToast(string text)
        {
            _txtToast.text = text;
            _toast.SetActive(true);
            _toastTimer = TOAST_TIME;
        }

        protected void AddHeader(string text, int fontSize = 0)
        {
            SpawnHeader(text, fontSize);
        }

        /// <summary>
        /// Overflow lets the text grow downward. The layout height is set to the larger of the
        /// template's height and the text's preferred height. Example: a template height of 40 and
        /// text needing 120 give 120 for both preferred and min height.
        /// </summary>
        protected void AddParagraph(string text, int fontSize = 0)
        {
            var label = SpawnHeader(text, fontSize);
            label.verticalOverflow = VerticalWrapMode.Overflow;

            var layout = label.GetComponent<UnityEngine.UI.LayoutElement>();
            if (layout == null)
                return;

            float height = Mathf.Max(layout.preferredHeight, label.preferredHeight);
            layout.preferredHeight = height;
            layout.minHeight = height;
        }

        /// <summary>
        /// Headers and paragraphs share the header template; a font size of zero or less keeps the
        /// template's size.
        /// </summary>
        private UnityEngine.UI.Text SpawnHeader(string text, int fontSize)
        {
            var label = Spawn(_headerTemplate).GetComponent<UnityEngine.UI.Text>();
            label.text = text;
            if (fontSize > 0)
                label.fontSize = fontSize;
            return label;
        }

        /// <summary>
        /// The ratio is clamped to 0..1 and sets the fill's right anchor, so 0.25 fills a quarter
        /// of the track and 1.5 fills all of it.
        /// </summary>
        protected GameObject AddBar(string label, float ratio, string ticks = "")
        {
            var go = Spawn(_barTemplate);
            go.transform.Find("txt_BarLabel").GetComponent<UnityEngine.UI.Text>().text = label;
            go.transform.Find("txt_BarTicks").GetComponent<UnityEngine.UI.Text>().text = ticks;
            ((RectTransform)go.transform.Find("img_Track/img_Fill")).anchorMax = new Vector2(Mathf.Clamp01(ratio), 1f);
            return go;
        }

        /// <summary>
        /// Evaluates the mission state from its progress in Reply, club membership and the current
        /// season time. It then colors the row, fills the texts and wires the buttons, and returns
        /// the state to the caller.
        /// </summary>
        protected SeasonMissionState AddMission(SeasonMissionClass row)
        {
            long now = SeasonTime.NowMs();
            var progress = ThemeSeasonEvents.GetProgress(Reply, row.EVENT_MISSION_ID);
            var state = ThemeSeasonEvents.Evaluate(row, progress, Reply.IsClubMember, now);
            bool isRoute = row.PARENT_MISSION_ID > 0;

            var go = Spawn(_missionTemplate);
            var root = go.transform;

            // ClubLocked, NotYet and Missed share the gray background and the dimmed name.
            bool locked = state == SeasonMissionState.ClubLocked
                || state == SeasonMissionState.NotYet
                || state == SeasonMissionState.Missed;

            Color rowColor;
            if (locked)
                rowColor = _lockColor;
            else if (state == SeasonMissionState.Claimable)
                rowColor = _claimableColor;
            else if (state == SeasonMissionState.Claimed || state == SeasonMissionState.Done)
                rowColor = _doneColor;
            else
                rowColor = isRoute ? _routeColor : _rowColor;
            go.GetComponent<UnityEngine.UI.Image>().color = rowColor;

            var txtName = root.Find("txt_Name").GetComponent<UnityEngine.UI.Text>();
            txtName.text = (isRoute ? "\u3000└ " : string.Empty) + ThemeSeasonEvents.MissionName(row);
            txtName.color = locked ? _dimTextColor : _nameColor;

            root.Find("txt_Progress").GetComponent<UnityEngine.UI.Text>().text = ThemeSeasonEvents.ProgressText(row, progress, state);
            root.Find("txt_Daily").GetComponent<UnityEngine.UI.Text>().text = ThemeSeasonEvents.DailyText(row, progress, state);
            // Route rows show no reward text.
            root.Find("txt_Reward").GetComponent<UnityEngine.UI.Text>().text = isRoute ? string.Empty : ThemeSeasonEvents.RewardText(row);

            bool isClaimable = state == SeasonMissionState.Claimable;
            // One button covers both actions. It shows when the mission is claimable, or when it
            // is in progress and its navigation target can be reached. Claiming takes priority for
            // both the label and the click.
            bool canGo = state == SeasonMissionState.InProgress && ThemeSeasonNavigation.CanGo(row.NAVIGATION_INTERFACE);

            var btnClaim = root.Find("btn_Claim").gameObject;
            btnClaim.SetActive(isClaimable || canGo);
            // Missions with this condition use the relay claim label instead of the general one.
            string claimLabel = row.CONDITION == "接力圈數" ? RelayText.Claim : TXT_CLAIM;
            btnClaim.GetComponentInChildren<UnityEngine.UI.Text>(true).text = isClaimable ? claimLabel : TXT_GO;
            btnClaim.GetComponent<ClickEvent>().OnClickCall = () =>
            {
                if (isClaimable)
                    Claim(row);
                else
                    GoMission(row);
            };

            root.Find("img_RedDot").gameObject.SetActive(state == SeasonMissionState.Claimable);

            var btnJoin = root.Find("btn_Join").gameObject;
            // The join button appears only for club-locked missions.
            btnJoin.SetActive(state == SeasonMissionState.ClubLocked);
            btnJoin.GetComponentInChildren<UnityEngine.UI.Text>(true).text = TXT_JOIN;
            btnJoin.GetComponent<ClickEvent>().OnClickCall = OnJoinClubClick;

            return state;
        }

        protected GameObject AddEntry(string name, string tag, bool redDot, Action onClick)
        {
            var go = Spawn(_entryTemplate);
            go.transform.Find("txt_Name").GetComponent<UnityEngine.UI.Text>().text = name;
            go.transform.Find("txt_Tag").GetComponent<UnityEngine.UI.Text>().text = tag;
            go.transform.Find("img_RedDot").gameObject.SetActive(redDot);
            // The wrapper turns a null onClick into a no-op.
            go.GetComponent<ClickEvent>().OnClickCall = () => onClick?.Invoke();
            return go;
        }

        /// <summary>
        /// Acts on the most recently spawned row of any kind, so call it right after the AddEntry
        /// it should gray. Passing false, or having no rows, does nothing.
        /// </summary>
        protected void SetLastEntryGray(bool gray)
        {
            if (!gray || _spawned.Count == 0)
                return;

            var last = _spawned[_spawned.Count - 1];
            last.GetComponent<UnityEngine.UI.Image>().color = _lockColor;

            var txtName = last.transform.Find("txt_Name");
            if (txtName != null)
                txtName.GetComponent<UnityEngine.UI.Text>().color = _dimTextColor;
        }

        protected GameObject Spawn(GameObject template)
        {
            // Every row is parented to the content list and recorded so RenderAll can destroy it.
            var go = Instantiate(template, _content);
            go.SetActive(true);
            _spawned.Add(go);
            return go;
        }

        private void RebuildDevBar()
        {
            foreach (var go in _devButtons)
                Destroy(go);
            _devButtons.Clear();

            var fake = FakeService;
            // The bar shows only when the service is the fake one; with the real service no DEV
            // buttons are made.
            _devBar.gameObject.SetActive(fake != null);
            if (fake == null)
                return;

            // Subclass buttons come first, then the shared member toggle, demo-day step and record
            // clear.
            AddDevButtons(AddDevButton);

            AddDevButton(fake.IsClubMember ? TXT_CLUB_MEMBER : TXT_CLUB_GUEST, () =>
            {
                fake.IsClubMember = !fake.IsClubMember;
                Reload();
            });

            // 每次都以目前進度再往前一天。
            if (QA_ThemeSeasonDemoTable.IsInjected)
            {
                // The label shows the current injected day. A click injects the next day, keeps
                // the Ended flag and reloads.
                AddDevButton(string.Format(TXT_NEXT_DAY, QA_ThemeSeasonDemoTable.Day), () =>
                {
                    QA_ThemeSeasonDemoTable.Inject(QA_ThemeSeasonDemoTable.Day + 1, QA_ThemeSeasonDemoTable.Ended);
                    Reload();
                });
            }

            // Clearing records needs an event, so the button is offered only when one is shown.
            if (EventId > 0)
                AddDevButton(TXT_CLEAR, () => { fake.ClearRecords(EventId); Reload(); });
        }

        private void AddDevButton(string label, Action onClick)
        {
            var go = Instantiate(_devTemplate, _devBar);
            go.SetActive(true);
            go.GetComponentInChildren<UnityEngine.UI.Text>(true).text = label;
            go.GetComponent<ClickEvent>().OnClickCall = () => onClick?.Invoke();
            _devButtons.Add(go);
        }

        #endregion

        private void Update()
        {
            // The day check runs every frame. The toast timer uses unscaled time, so it still
            // counts down when the time scale is zero.
            CheckDayChanged();

            if (_toastTimer <= 0f)
                return;

            _toastTimer -= Time.unscaledDeltaTime;
            if (_toastTimer <= 0f)
                _toast.SetActive(false);
        }

        /// <summary>
        /// 跨日時呼叫 OnDayChanged（預設重新讀取）。
        /// </summary>
        private void CheckDayChanged()
        {
            // Hidden pages do not check. The timer starts at zero, so the first visible frame
            // checks at once, then once per DAY_CHECK_INTERVAL.
            if (!IsShow)
                return;

            _dayCheckTimer -= Time.unscaledDeltaTime;
            if (_dayCheckTimer > 0f)
                return;

            _dayCheckTimer = DAY_CHECK_INTERVAL;

            var today = Today();
            if (today == _shownDate)
                return;

            _shownDate = today;
            OnDayChanged();
        }

        #region 工具

        /// <summary>以季節時間取今天的日期。</summary>
        private static DateTime Today()
        {
            // Uses season time, not the device clock, so the day boundary follows
            // SeasonTime.DateOf.
            return SeasonTime.DateOf(SeasonTime.NowMs()).Date;
        }

        /// <summary>依名稱找子物件，走 RootTransformCache</summary>
        protected GameObject Select(string name)
        {
            return Utilities.Select(RootTransformCache, transform, name);
        }
        #endregion
    }
}
