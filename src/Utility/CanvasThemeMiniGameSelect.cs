/*
 * Shows a full-screen level select for one themed season mini game and runs each round from first
 * click to result. Open loads the prefab through LobbyCreate, initializes the panel the first
 * time, then Show resolves the game type and title and calls Reload. Reload fetches level records
 * from the service, and Refresh turns them into slots and redraws the cells, star HUD, info text
 * and subtitle. A cell click checks whether the level is open, whether the previous level blocks
 * it, and whether a one-time tip should show first. It then calls Play, which asks the service to
 * Start, builds a session for ThemeMiniGameHost and, when the round finishes, settles it and fills
 * the result dialog. _startSerial and _isStarting keep starts from overlapping and drop late
 * replies after Back, and Update calls Refresh again when the season date changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 主題季的小遊戲選關面板。
    /// 全螢幕面板：右上顯示本檔小遊戲拿到的總星數；副標顯示檔期與活動第幾天。
    /// 面板在首次 Open 時才實例化並初始化。
    /// 關卡格由模板節點實例化，依關卡資料刷新文字與底色；點開放的關卡會先顯示新玩法提示（只顯示一次），
    /// 再向服務端開局、開啟遊戲，結束後結算並顯示結果（再玩一次／下一關／選關）。
    /// </summary>
    public class CanvasThemeMiniGameSelect : BaseUIController
    {
        /// <summary>
        /// Prefab address passed to CloneThemeMiniGame in Open.
        /// </summary>
        public const string ADDRESS = "Cav_ThemeMiniGameSelect.prefab";

        /// <summary>
        /// Prefix of the PlayerPrefs key built in TipKey, followed by the account ID and the tip
        /// ID.
        /// </summary>
        const string TIP_PREFS_PREFIX = "ThemeMiniGameTip";
        /// <summary>
        /// Seconds a toast stays visible. Update counts it down with unscaled delta time, so the
        /// toast still expires while Time.timeScale is zero.
        /// </summary>
        const float TOAST_TIME = 1.6f;
        /// <summary>
        /// Star cap per level. BuildInfo uses it for the star total (15 slots give 45), and
        /// BuildResultBody uses it to pick the "already got the maximum" message.
        /// </summary>
        const int MAX_STARS = 3;
        // 遊戲標題與玩法說明的語系 id（西瓜／煙火）
        const int STR_WATERMELON_TITLE = 40101;      // 西瓜：標題
        /// <summary>
        /// These ids are read through Loc, not ThemeSeasonEvents.Msg, so they carry no built-in
        /// fallback text. HOWTO_2 and HOWTO_3 are format strings whose placeholders
        /// AppendWatermelonHowTo fills.
        /// </summary>
        const int STR_WATERMELON_HOWTO_1 = 40112;    // 物品說明：過程總述
        const int STR_WATERMELON_HOWTO_2 = 40113;    // 物品說明：困難度走向
        const int STR_WATERMELON_HOWTO_3 = 40114;    // 物品說明：遊戲規則
        const int STR_FIREWORKS_TITLE = 40001;       // 煙火：標題
        /// <summary>
        /// Of the fireworks how-to strings, only HOWTO_3 is used as a format string, and
        /// AppendFireworksHowTo passes it three arguments.
        /// </summary>
        const int STR_FIREWORKS_HOWTO_1 = 40025;
        const int STR_FIREWORKS_HOWTO_2 = 40026;
        const int STR_FIREWORKS_HOWTO_3 = 40027;

        // 關卡格的底色
        static readonly Color _openColor = new Color32(60, 74, 110, 255);    // 開著但還沒過
        /// <summary>
        /// RefreshCell checks the colors in this order: not open gives lock, any stars gives done,
        /// the next-to-play level gives next, and anything else gives open.
        /// </summary>
        static readonly Color _doneColor = new Color32(47, 107, 74, 255);    // 有拿星
        static readonly Color _nextColor = new Color32(29, 122, 154, 255);   // 下一關（今天最值得玩的）
        static readonly Color _lockColor = new Color32(42, 45, 56, 255);     // 未開

        // ===== Prefab 內節點 =====
        Text _txtTitle, _txtSubTitle, _txtHud, _txtInfo, _txtFooter;
        /// <summary>
        /// Toast root. Update hides it when _toastTimer runs out.
        /// </summary>
        GameObject _toast;
        /// <summary>
        /// _txtBlocked replaces the grid when the game type is unrecognized or there are no slots.
        /// </summary>
        Text _txtToast, _txtBlocked;
        RectTransform _grid;
        GameObject _cellTemplate;
        /// <summary>
        /// _tipDim is the new-gameplay tip overlay and _resultDim is the result dialog. Show hides
        /// both, so a reopened panel always starts on the grid.
        /// </summary>
        GameObject _tipDim, _resultDim;
        Text _txtTipTitle, _txtTipBody, _txtResultTitle, _txtResultBody;
        /// <summary>
        /// Shown only after a cleared settlement whose following level is open.
        /// </summary>
        GameObject _btnNext;

        // ===== 關卡格（初始化時由模板節點實例化）=====
        readonly List<LevelCell> _cells = new List<LevelCell>();

        /// <summary>
        /// Set in InitializeData. Open checks it so Initialize runs only on the first open of this
        /// instance.
        /// </summary>
        bool _isInitialized;
        /// <summary>
        /// Stays true from the Start request until the host reports open or failure. Play returns
        /// early while it is set, so repeated taps cannot start two rounds.
        /// </summary>
        bool _isStarting;
        int _startSerial;          // 開局序號：關掉面板後遲到的 Start 回應看它是否已過期（見 Play）
        int _eventId;
        ThemeMiniGameType _type;
        /// <summary>
        /// Level records keyed by level number, replaced on every Reload. A null result from the
        /// service becomes an empty dictionary.
        /// </summary>
        Dictionary<int, ThemeMiniGameLevelRecord> _records = new Dictionary<int, ThemeMiniGameLevelRecord>();
        /// <summary>
        /// Slots built by the last Refresh. FindSlot searches only this list, so clicks and Play
        /// act on the state drawn at that time.
        /// </summary>
        List<ThemeMiniGameSlot> _slots = new List<ThemeMiniGameSlot>();
        /// <summary>
        /// Level waiting behind the tip overlay, read back in OnTipOkClick.
        /// </summary>
        int _pendingLevel;
        /// <summary>
        /// Level of the last settled round. Again replays it and Next plays the level after it.
        /// </summary>
        int _resultLevel;
        float _toastTimer;
        /// <summary>
        /// Season date at the last Refresh. It stays default until the first Refresh, and Update
        /// uses that to skip the day-change check.
        /// </summary>
        DateTime _shownDate;
        Action _onClose;                                   // 關閉後要做的事

        // ===== 文字 =====
        static string TXT_TITLE { get { return ThemeSeasonEvents.Msg(41102, "主題季小遊戲"); } }
        /// <summary>
        /// Each text property calls Msg on every read and does not cache the string.
        /// </summary>
        static string TXT_LOCKED { get { return ThemeSeasonEvents.Msg(41103, "未開"); } }
        static string TXT_DAYS_LATER { get { return ThemeSeasonEvents.Msg(41104, "{0} 天後"); } }
        /// <summary>
        /// Filled with the slot's DaysUntilOpen for the toast shown when a locked cell is clicked.
        /// </summary>
        static string TXT_OPEN_IN { get { return ThemeSeasonEvents.Msg(41105, "{0} 天後開放（每天多開 1 關）"); } }
        // 遊戲類型無法辨識：不給玩，提示更新版本
        static string TXT_NEED_UPDATE { get { return ThemeSeasonEvents.Msg(7051, "請更新版本"); } }
        static string TXT_NEED_UPDATE_BODY { get { return ThemeSeasonEvents.Msg(41106, "這個小遊戲需要新版本才能遊玩，請更新後再進入。"); } }
        static string TXT_NO_LEVEL { get { return ThemeSeasonEvents.Msg(41107, "這檔活動沒有關卡資料"); } }
        static string TXT_OPEN_FAIL { get { return ThemeSeasonEvents.Msg(41108, "小遊戲開啟失敗，請稍後再試"); } }
        static string TXT_FOOTER { get { return ThemeSeasonEvents.Msg(41109, "紅點＝今天新開、還沒玩過的關（開局就算玩過）"); } }
        static string TXT_FOOTER_ENDED { get { return ThemeSeasonEvents.Msg(41110, "活動已結束：仍可遊玩、刷星，但不發季幣"); } }
        static string TXT_EVENT_ENDED { get { return ThemeSeasonEvents.Msg(41111, "活動已結束，不發季幣"); } }
        static string TXT_TOO_SHORT { get { return ThemeSeasonEvents.Msg(41112, "遊玩時間過短，本次不列入紀錄"); } }
        static string TXT_TIP_TITLE { get { return ThemeSeasonEvents.Msg(41113, "新玩法"); } }
        /// <summary>
        /// Format that takes the tip id, used by TipText when the tip's localized string is empty.
        /// </summary>
        static string TXT_TIP_FALLBACK { get { return ThemeSeasonEvents.Msg(41114, "這關有新變化，注意看看！（提示訊息 {0}）"); } }
        static string TXT_CLEAR { get { return ThemeSeasonEvents.Msg(40109, "過關！"); } }
        static string TXT_FAIL { get { return ThemeSeasonEvents.Msg(41115, "沒過…"); } }
        static string TXT_COIN_CLEAR { get { return ThemeSeasonEvents.Msg(41116, "首通"); } }
        static string TXT_COIN_TWO { get { return ThemeSeasonEvents.Msg(41117, "第一次 ★★"); } }
        static string TXT_RESULT_COIN { get { return ThemeSeasonEvents.Msg(41119, "本次獲得季幣 {0}"); } }
        static string TXT_TAG_ATTEMPTS { get { return ThemeSeasonEvents.Msg(41123, "{0} 次"); } }
        static string TXT_INFO_OPENED { get { return ThemeSeasonEvents.Msg(41124, "已開放 {0} / {1} 關"); } }
        static string TXT_INFO_CLEARED { get { return ThemeSeasonEvents.Msg(41125, "首通 {0} 關"); } }
        static string TXT_INFO_EARNED { get { return ThemeSeasonEvents.Msg(41126, "本檔已得季幣 {0} / {1}"); } }
        /// <summary>
        /// BuildInfo fills this from the first slot's level coin values.
        /// </summary>
        static string TXT_INFO_RULE { get { return ThemeSeasonEvents.Msg(41127, "每關：首通 +{0}、第一次 ★★ +{1}、第一次 ★★★ +{2}（只發差額，重玩不重複）"); } }
        /// <summary>
        /// TXT_GOT_MAX and TXT_GOT_MORE are used only when a settlement grants no coins. They are
        /// given the stars the level already had.
        /// </summary>
        static string TXT_GOT_MAX { get { return ThemeSeasonEvents.Msg(41128, "這關已拿過 {0}，沒有更多獎勵"); } }
        static string TXT_GOT_MORE { get { return ThemeSeasonEvents.Msg(41129, "這關已拿過 {0}，再多一顆星才有額外獎勵"); } }
        static string TXT_COIN_THREE { get { return ThemeSeasonEvents.Msg(41118, "第一次 ★★★"); } }
        static string TXT_BTN_NEXT { get { return ThemeSeasonEvents.Msg(41134, "下一關"); } }
        static string TXT_BTN_AGAIN { get { return ThemeSeasonEvents.Msg(41135, "再玩一次"); } }
        static string TXT_BTN_SELECT { get { return ThemeSeasonEvents.Msg(41136, "選關"); } }
        static string TXT_BTN_START { get { return ThemeSeasonEvents.Msg(41137, "開始"); } }
        static string TXT_BTN_BACK { get { return ThemeSeasonEvents.Msg(40047, "返回"); } }
        // 季幣領取失敗的提示
        static string TXT_CLAIM_FAIL
        {
            get
            {
                // Used in BuildResultBody when the reply reports ClaimFailed and carries no error
                // text of its own.
                return FallbackText.Get("", "季幣領取失敗，下次登入會再補領", "季币领取失败，下次登入会再补领",
                    "Failed to claim Season Coins. They will be granted on your next login.");
            }
        }
        // 結算失敗的提示
        static string TXT_SETTLE_FAIL_TITLE
        {
            // Title shown when IsSettleLost holds, that is, there is no reply or a failed reply
            // without an error message.
            get { return FallbackText.Get("", "結算失敗", "结算失败", "Settlement Failed"); }
        }
        static string TXT_SETTLE_FAIL
        {
            get { return FallbackText.Get("", "結算未完成，請稍後再試", "结算未完成，请稍后再试", "Settlement was not completed. Please try again later."); }
        }
        /// <summary>開面板。onClose＝關閉面板後要做的事。</summary>
        public static void Open(int eventId, Action onClose = null)
        {
            // The callback may receive null or an object without this component. In that case it
            // logs and returns without calling Show, and onClose is never invoked.
            Singleton<LobbyCreate>.Inst.CloneThemeMiniGame(ADDRESS, instance =>
            {
                var panel = instance != null ? instance.GetComponent<CanvasThemeMiniGameSelect>() : null;
                if (panel == null)
                {
                    Debug.LogError("[ThemeMiniGame] Cav_ThemeMiniGameSelect.prefab 載入失敗或根節點沒有 CanvasThemeMiniGameSelect");
                    return;
                }
                // Initialize runs only on the first open. Show runs on every open and replaces the
                // event id and close callback.
                if (!panel._isInitialized) panel.Initialize(null);
                panel.Show(eventId, onClose);
            });
        }

        // ===== UI 初始化 =====
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Node names must match the prefab hierarchy exactly.
            _txtTitle = Select("txt_Title").GetComponent<Text>();
            _txtSubTitle = Select("txt_SubTitle").GetComponent<Text>();
            _txtHud = Select("txt_Hud").GetComponent<Text>();
            _txtInfo = Select("txt_Info").GetComponent<Text>();
            _txtFooter = Select("txt_Footer").GetComponent<Text>();
            _toast = Select("img_Toast");
            _txtToast = Select("txt_Toast").GetComponent<Text>();
            _txtBlocked = Select("txt_Blocked").GetComponent<Text>();
            _grid = Select("LevelGrid").GetComponent<RectTransform>();
            _cellTemplate = Select("item_Level");
            _tipDim = Select("img_TipDim");
            _txtTipTitle = Select("txt_TipTitle").GetComponent<Text>();
            _txtTipBody = Select("txt_TipBody").GetComponent<Text>();
            _resultDim = Select("img_ResultDim");
            _txtResultTitle = Select("txt_ResultTitle").GetComponent<Text>();
            _txtResultBody = Select("txt_ResultBody").GetComponent<Text>();
            _btnNext = Select("btn_Next");

            _cellTemplate.SetActive(false); // 模板節點不顯示，網格上的格子一律 Instantiate 出來
            _tipDim.SetActive(false);
            _resultDim.SetActive(false);
            _toast.SetActive(false);
            _txtTipTitle.text = TXT_TIP_TITLE;
            // Button labels are set once here and are not re-applied on later opens.
            ThemeMiniGameDefine.SetButtonLabel(Select("btn_TipOk"), TXT_BTN_START);
            ThemeMiniGameDefine.SetButtonLabel(Select("btn_Select"), TXT_BTN_SELECT);
            ThemeMiniGameDefine.SetButtonLabel(Select("btn_Again"), TXT_BTN_AGAIN);
            ThemeMiniGameDefine.SetButtonLabel(_btnNext, TXT_BTN_NEXT);
            ThemeMiniGameDefine.SetButtonLabel(Select("btn_Back"), TXT_BTN_BACK);
            // Fifteen cells are created up front. Refresh hides cells beyond the slot count, and
            // slots past the fifteenth get no cell.
            for (int i = 1; i <= 15; i++) _cells.Add(CreateCell(i));
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Select("btn_Back").GetComponent<ClickEvent>().OnClickCall = OnBackClick;
            Select("btn_TipOk").GetComponent<ClickEvent>().OnClickCall = OnTipOkClick;
            Select("btn_Select").GetComponent<ClickEvent>().OnClickCall = OnResultSelectClick;
            // Again and Next read _resultLevel when clicked. Play aborts the host session if the
            // target slot is missing, locked or blocked by the previous level.
            Select("btn_Again").GetComponent<ClickEvent>().OnClickCall = () => Play(_resultLevel);
            _btnNext.GetComponent<ClickEvent>().OnClickCall = () => Play(_resultLevel + 1);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Marks the panel initialized and leaves it hidden until Show calls ShowCanvas.
            _isInitialized = true;
            HideCanvas();
        }

        // ===== 狀態機 =====
        void Show(int eventId, Action onClose)
        {
            // Show resets both overlays before resolving the type. A type of None makes Refresh
            // switch to the blocked message.
            _eventId = eventId;
            _onClose = onClose;
            _tipDim.SetActive(false);
            _resultDim.SetActive(false);
            var evt = Singleton<SeasonEventTable>.Inst.FindByID(eventId);
            _type = ThemeMiniGameFrame.ResolveType(evt);
            if (_type == ThemeMiniGameType.Watermelon) _txtTitle.text = Loc(STR_WATERMELON_TITLE);
            else if (_type == ThemeMiniGameType.Fireworks) _txtTitle.text = Loc(STR_FIREWORKS_TITLE);
            else { var name = ThemeSeasonEvents.EventName(evt); _txtTitle.text = !string.IsNullOrEmpty(name) ? name : TXT_TITLE; }
            ShowCanvas();
            // The grid keeps whatever the previous Refresh drew until the LoadRecords callback
            // runs Refresh.
            Reload();
        }

        void Reload()
        {
            // Each call issues a new load. The callback runs Refresh without checking whether the
            // panel is still shown.
            ThemeMiniGameFrame.Service.LoadRecords(_eventId, records =>
            {
                _records = records ?? new Dictionary<int, ThemeMiniGameLevelRecord>();
                Refresh();
            });
        }

        void Refresh()
        {
            // A single timestamp is shared by BuildSlots, IsEnded, BuildPeriod and _shownDate, so
            // every part of the redraw agrees on the same instant and day.
            var now = SeasonTime.NowMs();
            _shownDate = SeasonTime.DateOf(now);
            // When blocked, no slots are built, so FindSlot finds nothing and cell clicks do
            // nothing.
            var blocked = _type == ThemeMiniGameType.None;
            _slots = blocked ? new List<ThemeMiniGameSlot>()
                : ThemeMiniGameFrame.BuildSlots(_eventId, _records, now);
            var ended = ThemeMiniGameFrame.IsEnded(_eventId, now);
            _txtBlocked.gameObject.SetActive(blocked || _slots.Count == 0);
            // The update text gets a smaller rich-text size line. The text is always set but only
            // visible while _txtBlocked is active.
            _txtBlocked.text = blocked ? TXT_NEED_UPDATE + "\n<size=32>" + TXT_NEED_UPDATE_BODY + "</size>" : TXT_NO_LEVEL;
            _grid.gameObject.SetActive(!blocked && _slots.Count > 0);
            _txtInfo.gameObject.SetActive(!blocked);
            _txtFooter.text = ended ? TXT_FOOTER_ENDED : TXT_FOOTER;
            // 副標＝檔期（活動起～迄前一天，例：10/3～10/10 寫成 10/3～10/9）＋ D*（今天是活動第幾天）
            _txtSubTitle.text = BuildPeriod(now);
            // The blocked case returns before counting, so the HUD is cleared and the cells keep
            // old content under the hidden grid.
            if (blocked) { _txtHud.text = string.Empty; return; }
            // Worked example: open slots with 3, 2 and 0 stars give openedN 3, cleared 2 and stars
            // 5. A locked slot still adds to the star sum if it has stars.
            int openedN = 0; int cleared = 0; int stars = 0;
            foreach (var slot in _slots)
            {
                if (slot.IsOpen) openedN++;
                if (slot.Stars > 0) cleared++;
                stars += slot.Stars;
            }
            _txtHud.text = string.Format("{0} ★", stars);
            _txtInfo.text = BuildInfo(openedN, cleared, stars);
            // cleared is passed through so RefreshCell can mark level cleared + 1 as the next
            // level.
            for (int i = 0; i < _cells.Count; i++)
                RefreshCell(_cells[i], i < _slots.Count ? _slots[i] : null, cleared);
        }

        // ===== 關卡格 =====
        void OnCellClick(int levelNo)
        {
            // Checks run in order: slot exists, slot is open (else toast), previous level passes,
            // tip is unseen, then play.
            var slot = FindSlot(levelNo);
            if (slot == null) return;
            if (!slot.IsOpen)
            {
                ShowToast(string.Format(TXT_OPEN_IN, slot.DaysUntilOpen));
                return;
            }
            if (ShowIfBlockedByPrev(levelNo)) return;
            var tip = slot.Level.TIP_ID;
            // A tip id of zero or less means the level has no tip. The level is held in
            // _pendingLevel and starts only after OK is pressed.
            if (tip > 0 && !HasSeenTip(tip))
            {
                _pendingLevel = levelNo;
                _txtTipBody.text = TipText(tip);
                _tipDim.SetActive(true);
                return;
            }
            Play(levelNo);
        }

        void OnTipOkClick()
        {
            // Looks the slot up again because a Refresh may have run while the tip was showing. If
            // the slot is gone, the overlay closes without marking the tip or playing.
            var slot = FindSlot(_pendingLevel);
            _tipDim.SetActive(false);
            if (slot == null) return;
            // The tip is marked seen before Play, so it is not shown again even if the start
            // fails.
            MarkTipSeen(slot.Level.TIP_ID);
            Play(_pendingLevel);
        }

        void Play(int levelNo)
        {
            var slot = FindSlot(levelNo);
            if (_isStarting) return;
            // 這關已不存在、未開或前一關未過：清掉舊 session，讓遊戲內的動作鈕不會走到舊關卡
            if (slot == null || !slot.IsOpen)
            {
                ThemeMiniGameHost.AbortCurrent();
                return;
            }
            if (ShowIfBlockedByPrev(levelNo))
            {
                ThemeMiniGameHost.AbortCurrent();
                return;
            }
            // Every callback path clears _isStarting except the stale-serial return, and
            // OnBackClick has already cleared it in that case.
            _isStarting = true;
            // 每次關掉面板會遞增開局序號，遲到的回應看到過期序號就不再開局
            var serial = ++_startSerial;
            // Hides the result dialog, so Again or Next from the dialog starts from a clean
            // screen.
            _resultDim.SetActive(false);
            ThemeMiniGameFrame.Service.Start(_eventId, levelNo, reply =>
            {
                if (serial != _startSerial) return; // 發出請求後已關掉面板 → 放棄這次開局
                if (!IsShow) { _isStarting = false; return; } // 面板已關
                // A failed start uses the server's error text when present, otherwise the generic
                // failure text, then reloads records.
                if (reply == null || !reply.Ok)
                {
                    _isStarting = false;
                    ThemeMiniGameHost.AbortCurrent(); // 開局失敗後仍可能存在舊 session，避免動作鈕誤走到舊關卡
                    ShowToast(reply != null && !string.IsNullOrEmpty(reply.Error) ? reply.Error : TXT_OPEN_FAIL);
                    Reload();
                    return;
                }
                // FirstClearCoin is the level's CLEAR_COIN only if the level has no stars yet and
                // the event has not ended. For example, BestStars 0 with CLEAR_COIN 50 gives 50,
                // and any earlier star gives 0.
                var record = ThemeMiniGameFrame.GetRecord(_records, levelNo);
                // session is declared before the initializer so the OnFinish lambda can capture
                // it. The lambda reads it only after assignment.
                ThemeMiniGameSession session = null;
                var ended = ThemeMiniGameFrame.IsEnded(_eventId, SeasonTime.NowMs());
                session = new ThemeMiniGameSession
                {
                    Type = _type,
                    Level = levelNo,
                    StartId = reply.StartId,
                    Attempt = reply.Attempt,
                    BestStars = record.BestStars,
                    FirstClearCoin = record.BestStars > 0 || ended ? 0 : slot.Level.CLEAR_COIN,
                    OnFinish = result => OnFinish(session, result),
                    OnRetry = () => Play(levelNo),             // 遊戲內再玩一次＝再開一局
                    OnQuit = () =>
                    {
                        ThemeMiniGameHost.AbortCurrent();
                        Reload();
                    }
                };
                // When opened is true, only _isStarting is cleared. When the panel was closed
                // meanwhile, no toast or reload happens.
                ThemeMiniGameHost.Open(session, opened =>
                {
                    if (serial != _startSerial) return; // 開啟期間已關掉面板
                    _isStarting = false;
                    if (opened || !IsShow) return;
                    ThemeMiniGameHost.AbortCurrent(); // 開啟失敗後清除 session，避免動作鈕走到舊 session
                    ShowToast(TXT_OPEN_FAIL);
                    Reload();
                });
            });
        }

        /// <summary>前一關未過而不能開這關時，顯示提示並回傳 true。</summary>
        bool ShowIfBlockedByPrev(int levelNo)
        {
            // The service decides the previous-level block, and the shared NeedPrevText is shown
            // as a toast.
            if (!ThemeMiniGameFrame.Service.IsBlockedByPrev(_eventId, levelNo)) return false;
            ShowToast(ThemeMiniGameFrame.NeedPrevText);
            return true;
        }

        /// <summary>
        /// Sends the round result to Settle. The reply clears the host session, fills the result
        /// dialog and reloads records.
        /// </summary>
        void OnFinish(ThemeMiniGameSession session, ThemeMiniGameResult result)
        {
            // 結算回來後關掉遊戲畫面並顯示結果
            ThemeMiniGameFrame.Service.Settle(_eventId, session, result, reply =>
            {
                ThemeMiniGameHost.AbortCurrent(); // 清 session，避免下一次開啟前動作鈕仍是舊關卡
                _resultLevel = session.Level;
                // Counts as cleared only if the game reported a clear and the settlement was Ok
                // and not TooShort. A cleared round judged too short therefore gets the fail title
                // unless the settlement counts as lost.
                var cleared = result.Cleared && reply != null && reply.Ok && !reply.TooShort;
                _txtResultTitle.text = cleared ? TXT_CLEAR + " " + ThemeMiniGameDefine.StarText(result.Stars) : IsSettleLost(reply) ? TXT_SETTLE_FAIL_TITLE : TXT_FAIL;
                _txtResultBody.text = BuildResultBody(session, result, reply);
                var next = FindSlot(session.Level + 1);
                // Next uses the slots from before this Reload, because the reload's Refresh runs
                // later in its own callback.
                _btnNext.SetActive(cleared && next != null && next.IsOpen);
                _resultDim.SetActive(true);
                // Records reload under the dialog so the grid already shows new stars when the
                // player picks Select.
                Reload();
            });
        }

        /// <summary>
        /// Only closes the dialog, since the grid was reloaded when the result arrived.
        /// </summary>
        void OnResultSelectClick()
        {
            _resultDim.SetActive(false);
        }

        void OnBackClick()
        {
            _startSerial++; // 已發出的開局請求見了過期序號就丟棄，不會再把選關開回來
            _isStarting = false;
            ThemeMiniGameHost.AbortCurrent();
            HideCanvas();
            // The callback is cleared before it is invoked, so a second Back does not run it
            // again.
            var onClose = _onClose;
            _onClose = null;
            onClose?.Invoke();
        }

        /// <summary>面板開著時跨天就重新刷新；倒數提示訊息的顯示時間。</summary>
        void Update()
        {
            // On a day change, Refresh rebuilds slots from the records already held, without a
            // reload, so levels that open that day appear while the panel is open.
            if (IsShow && _shownDate != default && SeasonTime.DateOf(SeasonTime.NowMs()) != _shownDate) Refresh();
            if (_toastTimer > 0f)
            {
                _toastTimer -= Time.unscaledDeltaTime;
                if (_toastTimer <= 0f) _toast.SetActive(false);
            }
        }

        // ===== 表現層 =====
        void RefreshCell(LevelCell cell, ThemeMiniGameSlot slot, int cleared)
        {
            // Cells with no matching slot are hidden and left unchanged.
            cell.Root.SetActive(slot != null);
            if (slot == null) return;
            // For example, with cleared 2, level 3 gets the next color if it is open and has no
            // stars.
            var isNext = slot.IsOpen && slot.Stars == 0 && slot.LevelNo == cleared + 1;
            cell.Background.color = !slot.IsOpen ? _lockColor : (slot.Stars > 0 ? _doneColor : (isNext ? _nextColor : _openColor));
            cell.No.text = slot.IsOpen ? slot.LevelNo.ToString() : TXT_LOCKED;
            cell.Stars.text = slot.IsOpen ? ThemeMiniGameDefine.StarText(slot.Stars) : string.Empty;
            // An open level shows its attempt count, or nothing when it has none. A locked level
            // shows the days until it opens.
            cell.Tag.text = slot.IsOpen ? (slot.Attempts > 0 ? string.Format(TXT_TAG_ATTEMPTS, slot.Attempts) : string.Empty)
                : string.Format(TXT_DAYS_LATER, slot.DaysUntilOpen);
            cell.RedDot.SetActive(slot.HasRedDot);
        }

        string BuildInfo(int opened, int cleared, int stars)
        {
            // The coin rule line uses the first slot's level values for the whole event and is
            // left out when there are no slots.
            var levelClass = _slots.Count > 0 ? _slots[0].Level : null;
            var info = new StringBuilder();
            if (_type == ThemeMiniGameType.Watermelon) AppendWatermelonHowTo(info);
            else if (_type == ThemeMiniGameType.Fireworks) AppendFireworksHowTo(info);
            // For example, 15 slots with 5 open, 3 cleared and 7 stars gives the opened text, then
            // the cleared text, then "7 / 45 ★", joined by full-width bars.
            info.Append(string.Format("{0}｜{1}｜{2} / {3} ★",
                string.Format(TXT_INFO_OPENED, opened, _slots.Count), string.Format(TXT_INFO_CLEARED, cleared), stars, _slots.Count * MAX_STARS));
            // Coins earned so far come from the service, and the event's total coin comes from
            // ThemeMiniGameFrame.
            info.Append("\n").Append(string.Format(TXT_INFO_EARNED, ThemeMiniGameFrame.Service.GetEarnedCoin(_eventId), ThemeMiniGameFrame.TotalCoin(_eventId)));
            if (levelClass != null) info.Append("\n").Append(string.Format(TXT_INFO_RULE, levelClass.CLEAR_COIN, levelClass.STAR2_COIN, levelClass.STAR3_COIN));
            return info.ToString();
        }

        /// <summary>遊戲說明：玩法走向。</summary>
        static void AppendWatermelonHowTo(StringBuilder info)
        {
            // The numbers are fixed here. The "0.#" values use invariant culture, so they always
            // print as "1.4" and "1.8" regardless of locale.
            info.Append(Loc(STR_WATERMELON_HOWTO_1)).Append('\n');
            info.Append(string.Format(Loc(STR_WATERMELON_HOWTO_2),
                3f.ToString("0"), 30f.ToString("0"))).Append('\n');
            info.Append(string.Format(Loc(STR_WATERMELON_HOWTO_3),
                1.4f.ToString("0.#", CultureInfo.InvariantCulture),
                1.8f.ToString("0.#", CultureInfo.InvariantCulture))).Append('\n');
        }

        static void AppendFireworksHowTo(StringBuilder info)
        {
            info.Append(Loc(STR_FIREWORKS_HOWTO_1)).Append('\n');
            info.Append(Loc(STR_FIREWORKS_HOWTO_2)).Append('\n');
            // 40f prints as "40", and 2 and 5 are passed as integers.
            info.Append(string.Format(Loc(STR_FIREWORKS_HOWTO_3), 40f.ToString("0"), 2, 5)).Append('\n');
        }

        /// <summary>
        /// A plain lookup by id string, with no fallback text argument.
        /// </summary>
        static string Loc(int id) { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(id.ToString()); }

        /// <summary>
        /// Returns empty when the event is missing or has no positive open time. Without an
        /// END_TIME, only the start date is shown.
        /// </summary>
        string BuildPeriod(long now)
        {
            var evt = Singleton<SeasonEventTable>.Inst.FindByID(_eventId);
            if (evt == null || evt.OPEN_TIME <= 0L) return string.Empty;
            var day = MiniGameLevelTable.GetEventDay(_eventId, now);
            // In a custom format string, "/" prints the current culture's date separator.
            var span = string.Format("{0:M/d}", SeasonTime.DateOf(evt.OPEN_TIME));
            if (evt.END_TIME > 0L) span += string.Format("～{0:M/d}", SeasonTime.DateOf(evt.END_TIME).AddDays(-1));
            // With a positive event day the result has a D prefix, for example "D3｜10/3～10/9".
            // Otherwise only the date span is returned.
            return day > 0 ? string.Format("D{0}｜{1}", day, span) : span;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this means no reply, or a failed reply with empty
        /// error text. A failed reply with an error message is not treated as lost.
        /// </summary>
        static bool IsSettleLost(ThemeMiniGameSettleReply reply) { return reply == null || !reply.Ok && string.IsNullOrEmpty(reply.Error); }

        /// <summary>
        /// The first line is always the attempt text. After that, the first matching case wins and
        /// returns: failed settlement, too short, not cleared (with a fail reason if given), claim
        /// failed, coin grants, or a no-reward message.
        /// </summary>
        static string BuildResultBody(ThemeMiniGameSession session, ThemeMiniGameResult result, ThemeMiniGameSettleReply reply)
        {
            var body = new StringBuilder();
            body.Append(ThemeMiniGameDefine.AttemptText(session.Attempt));
            if (reply == null || !reply.Ok) { body.Append("\n" + (IsSettleLost(reply) ? TXT_SETTLE_FAIL : reply.Error)); return body.ToString(); }
            if (reply.TooShort) { body.Append("\n" + TXT_TOO_SHORT); return body.ToString(); }
            if (!result.Cleared) { if (!string.IsNullOrEmpty(result.FailReason)) body.Append("\n" + result.FailReason); return body.ToString(); }
            if (reply.ClaimFailed) { body.Append("\n" + (string.IsNullOrEmpty(reply.Error) ? TXT_CLAIM_FAIL : reply.Error)); return body.ToString(); }
            // Each grant adds one line such as "first clear +50", followed by the total coin line.
            if (reply.Grants.Count > 0)
            {
                foreach (var grant in reply.Grants) body.Append(string.Format("\n{0} +{1}", CoinStepText(grant.Step), grant.Coin));
                body.Append("\n").Append(string.Format(TXT_RESULT_COIN, reply.TotalCoin));
            }
            else if (reply.EventEnded && result.Stars > reply.PrevStars) body.Append("\n" + TXT_EVENT_ENDED);
            else if (reply.PrevStars >= MAX_STARS) body.Append("\n").Append(string.Format(TXT_GOT_MAX, ThemeMiniGameDefine.StarText(reply.PrevStars)));
            else body.Append("\n").Append(string.Format(TXT_GOT_MORE, ThemeMiniGameDefine.StarText(reply.PrevStars)));
            return body.ToString();
        }

        /// <summary>
        /// Any step other than Clear and TwoStars gets the three-star label.
        /// </summary>
        static string CoinStepText(ThemeMiniGameCoinStep step)
        {
            switch (step)
            {
                case ThemeMiniGameCoinStep.Clear: return TXT_COIN_CLEAR;
                case ThemeMiniGameCoinStep.TwoStars: return TXT_COIN_TWO;
                default: return TXT_COIN_THREE;
            }
        }

        // ===== 工具 =====
        void ShowToast(string text) { _txtToast.text = text; _toast.SetActive(true); _toastTimer = TOAST_TIME; }

        /// <summary>
        /// Returns null when no slot has that level number.
        /// </summary>
        ThemeMiniGameSlot FindSlot(int levelNo) { return _slots.Find(slot => slot.LevelNo == levelNo); }

        /// <summary>
        /// Each cell captures a fixed levelNo. Refresh draws _slots[i] into the cell that clicks as
        /// level i + 1, so the two agree only when slots are ordered by level starting at 1.
        /// </summary>
        LevelCell CreateCell(int levelNo)
        {
            var go = Instantiate(_cellTemplate, _grid);
            go.name = "item_Level" + levelNo;
            go.GetComponent<ClickEvent>().OnClickCall = () => OnCellClick(levelNo);
            return new LevelCell
            {
                Root = go,
                Background = go.GetComponent<Image>(),
                No = go.transform.Find("txt_No").GetComponent<Text>(),
                Stars = go.transform.Find("txt_Stars").GetComponent<Text>(),
                Tag = go.transform.Find("txt_Tag").GetComponent<Text>(),
                RedDot = go.transform.Find("img_RedDot").gameObject,
            };
        }

        static string TipText(int tipId)
        {
            // 提示訊息沒有內容時顯示預設文案
            var text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(tipId.ToString());
            // A null or empty localized string falls back to the generic text carrying the tip id.
            return !string.IsNullOrEmpty(text) ? text : string.Format(TXT_TIP_FALLBACK, tipId);
        }

        // 提示是否看過只記在本機（依帳號區分）
        static bool HasSeenTip(int tipId) { return PlayerPrefs.GetInt(TipKey(tipId), 0) == 1; }

        /// <summary>
        /// Non-positive ids are ignored. Save writes the flag right away, so it survives the app
        /// being killed.
        /// </summary>
        static void MarkTipSeen(int tipId)
        {
            if (tipId <= 0) return;
            PlayerPrefs.SetInt(TipKey(tipId), 1);
            PlayerPrefs.Save();
        }

        static string TipKey(int tipId)
        {
            // For example, account 123 and tip 7 give "ThemeMiniGameTip_123_7". Without SelfInfo,
            // the account part is 0 and the flag is shared by all such sessions.
            return string.Format("{0}_{1}_{2}", TIP_PREFS_PREFIX, Singleton<CacheData>.Inst.SelfInfo?.ID ?? 0, tipId);
        }

        /// <summary>
        /// Looks up a node by name through Utilities.Select, passing the cached root and this
        /// transform.
        /// </summary>
        GameObject Select(string name) { return Utilities.Select(RootTransformCache, transform, name); }

        /// <summary>
        /// Holds the parts of one cloned cell that RefreshCell updates.
        /// </summary>
        class LevelCell
        {
            public GameObject Root;
            public Image Background;
            public Text No;
            public Text Stars;
            public Text Tag;
            public GameObject RedDot;
        }
    }
}
