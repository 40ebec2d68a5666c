/*
 * Runs the screen for a ball-throwing mini game. Begin loads the level, creates a BallSimulator
 * for it and subscribes to its spawn, break, power-up and miss events. Update then steps the
 * simulator each frame with a clamped unscaled delta and copies its elements, shots, player
 * position and counters onto pooled UI objects. Pointer presses and drags on the tap area send a
 * horizontal target back to the simulator, converted into the fixed 390x560 simulation space. When
 * the simulator reports it is over, ShowResult shows the outcome and starts a short timer, and
 * Finish then passes a result with raw counts to the session.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 主題小遊戲「球」。
    /// </summary>
    public class CanvasThemeBall : BaseUIController, IThemeMiniGame
    {
        // 卡頓時一幀的 deltaTime 會很長；夾住避免一次推進太多。
        const float MAX_DELTA_TIME = 0.05f;
        /// <summary>
        /// Side of the square player marker in simulation units; LayoutField multiplies it by
        /// _scale.
        /// </summary>
        const float PLAYER_SIZE = 40f;
        const float SHOT_BASE_RADIUS = 6f; // 視覺直徑 2*(半徑+重量)*比例
        /// <summary>
        /// Lifetime of a floating text in seconds; its alpha falls linearly from 1 to 0 over this
        /// span.
        /// </summary>
        const float FX_LIFE = 0.8f;
        /// <summary>
        /// Upward drift of floating text in simulation units per second. Simulation Y shrinks as
        /// the text rises, and ToUI flips Y, so it moves up on screen. After 0.4 s a text has risen
        /// 16 units.
        /// </summary>
        const float FX_RISE_SPEED = 40f;
        const float FX_MISS_OFFSET_Y = 10f;
        /// <summary>
        /// Means no pointer is being tracked. It is also stored in ElementView.ShownHp on spawn; hp
        /// is clamped to 0 or more, so it never matches this value and the first refresh always
        /// writes.
        /// </summary>
        const int NO_POINTER = int.MinValue;

        /// <summary>
        /// Keys under which Finish attaches the broken, total and missed counts to the result.
        /// </summary>
        const string RAW_BROKEN = "broken";
        const string RAW_TOTAL = "n";
        const string RAW_MISSED = "missed";

        #region UI 元件參照

        /// <summary>
        /// Area available to the field. LayoutField measures it to pick _scale.
        /// </summary>
        RectTransform _fieldArea;
        /// <summary>
        /// Scaled play field. OnPointer uses its rect to turn pointer positions into simulation X.
        /// </summary>
        RectTransform _field;
        RectTransform _elementLayer;
        RectTransform _shotLayer;
        RectTransform _fxLayer;
        RectTransform _player;
        GameObject _elementTemplate;
        GameObject _shotTemplate;
        GameObject _fxTemplate;
        Text _txtTitle;
        Text _txtSubTitle;
        Text _txtHud;
        Text _txtRate;
        Text _txtPower;
        Text _txtRule;
        Image _rateFill;
        GameObject _hint;
        GameObject _resultDim;
        Text _txtResult;
        /// <summary>
        /// Null when no run is attached. The retry and quit handlers and Finish do nothing without
        /// it.
        /// </summary>
        ThemeMiniGameSession _session;
        /// <summary>
        /// Set only while a run is live. Update, RefreshHud and UpdatePlayer return early when it
        /// is null, so StopGame freezes the screen.
        /// </summary>
        BallSimulator _simulator;

        #endregion

        #region 視圖暫存資料

        /// <summary>
        /// Views of elements currently shown, keyed by element Id. Views are moved to _elementPool
        /// instead of being destroyed.
        /// </summary>
        readonly Dictionary<int, ElementView> _elementViews = new Dictionary<int, ElementView>();
        readonly Stack<ElementView> _elementPool = new Stack<ElementView>();
        /// <summary>
        /// Indexed by shot position in the simulator's list, not by shot identity. The list grows
        /// to the largest shot count seen and surplus views are only hidden.
        /// </summary>
        readonly List<ShotView> _shotViews = new List<ShotView>();
        readonly List<FloatText> _floatTexts = new List<FloatText>();
        readonly Stack<FloatText> _floatTextPool = new Stack<FloatText>();
        /// <summary>
        /// Scratch list of ids. UpdateElements and ClearBoard copy the dictionary keys here first,
        /// so RecycleElement can remove entries without changing the dictionary while it is being
        /// enumerated.
        /// </summary>
        readonly List<int> _removeBuffer = new List<int>();

        static readonly Color _targetColor = new Color32(0xFF, 0xF8, 0xE8, 0xFF); // 訓練靶
        static readonly Color _crateColor = new Color32(0xA8, 0x74, 0x3F, 0xFF); // 木箱本體
        static readonly Color _crateRetryColor = new Color32(0xC9, 0xA2, 0x74, 0xFF); // 補給再投（淡化）
        static readonly Color _barColor = new Color32(0x9A, 0xA3, 0xAD, 0xFF); // 鐵欄
        static readonly Color _bossColor = new Color32(0x3A, 0x2F, 0x55, 0xFF);
        static readonly Color _darkTextColor = new Color32(0x2A, 0x25, 0x30, 0xFF);
        static readonly Color _multiColor = new Color32(0xFF, 0xD4, 0x1F, 0xFF); // 多顆
        static readonly Color _powerColor = new Color32(0xFF, 0x9A, 0xD0, 0xFF); // 變重
        static readonly Color _rateColor = new Color32(0x8F, 0xE3, 0xFF, 0xFF); // 投更快
        static readonly Color _shotHeavyColor = new Color32(0xFF, 0x8A, 0x3D, 0xFF); // 變重後的球
        static readonly Color _missTextColor = new Color32(0xFF, 0xD0, 0xD0, 0xFF); // 漏了
        /// <summary>
        /// The fill colours below are chosen by RateFillColor from the current break rate and star
        /// count.
        /// </summary>
        static readonly Color _rateLowColor = new Color32(0xE0, 0x48, 0x3C, 0xFF); // 擊破率未達 50% 的進度條
        static readonly Color _ratePassColor = new Color32(0x0A, 0x93, 0xE6, 0xFF); // 50%
        static readonly Color _rateTwoStarColor = new Color32(0x3F, 0xB5, 0x3A, 0xFF); // 70%
        static readonly Color _rateThreeStarColor = new Color32(0xD9, 0x9A, 0x00, 0xFF); // 85%

        #endregion

        #region 視圖狀態參數

        /// <summary>
        /// UI units per simulation unit, set by LayoutField. Every simulation-to-UI conversion
        /// multiplies by it.
        /// </summary>
        float _scale = 1f;
        /// <summary>
        /// A negative value means no countdown is running. ShowResult sets it to a positive number
        /// of seconds.
        /// </summary>
        float _finishTimer = -1f;
        /// <summary>
        /// pointerId of the finger driving the player. Other pointers are ignored until PointerUp
        /// or StopGame clears it.
        /// </summary>
        int _dragPointerId = NO_POINTER;
        /// <summary>
        /// Last values written to the HUD. RefreshHud rewrites text only when the simulator's value
        /// differs. Begin resets them to -1 so the new run is compared against that value, not the
        /// previous run's.
        /// </summary>
        int _hudBroken = -1;
        int _hudMissed = -1;
        int _hudMulti = -1;
        int _hudDamage = -1;
        double _hudInterval = -1;
        #endregion

        #region 語系字串（ID 40301–40328）

        /// <summary>
        /// Each property calls ThemeSeasonEvents.Msg with an id and a literal text every time it is
        /// read. Nothing is cached here.
        /// </summary>
        static string TXT_HINT => ThemeSeasonEvents.Msg(40301, "按住左右拖，自動投球");
        static string TXT_BREAK => ThemeSeasonEvents.Msg(40302, "破！");
        static string TXT_BOSS_DOWN => ThemeSeasonEvents.Msg(40303, "隊長倒了！");
        static string TXT_MISS => ThemeSeasonEvents.Msg(40304, "漏了");
        static string TXT_CRATE_RETRY => ThemeSeasonEvents.Msg(40305, "補給再投");
        static string TXT_POWER_MULTI => ThemeSeasonEvents.Msg(40306, "一次多一顆！");
        static string TXT_POWER_DAMAGE => ThemeSeasonEvents.Msg(40307, "球變重了！");
        static string TXT_POWER_RATE => ThemeSeasonEvents.Msg(40308, "投更快！");
        static string TXT_CRATE_MULTI => ThemeSeasonEvents.Msg(40309, "多一顆");
        static string TXT_CRATE_POWER => ThemeSeasonEvents.Msg(40310, "球變重");
        static string TXT_CRATE_RATE => ThemeSeasonEvents.Msg(40311, "投更快");
        static string TXT_CRATE_RETRY_PREFIX => ThemeSeasonEvents.Msg(40312, "補給・"); // 補給再投的木箱標籤前綴

        static string TXT_BAR => ThemeSeasonEvents.Msg(40313, "鐵欄（打不壞）");
        static string TXT_BOSS => ThemeSeasonEvents.Msg(40314, "隊長靶");
        static string TXT_BASE_LINE => ThemeSeasonEvents.Msg(40315, "底線");

        static string TXT_FAIL_BOSS_CROSSED => ThemeSeasonEvents.Msg(40316, "隊長衝過底線了");
        static string TXT_FAIL_TOO_MANY_MISSED => ThemeSeasonEvents.Msg(40317, "漏太多靶，擊破率不可能到 50%");
        static string TXT_FAIL_BOSS_ALIVE => ThemeSeasonEvents.Msg(40318, "隊長沒有擊倒");
        static string TXT_FAIL_RATE_TOO_LOW => ThemeSeasonEvents.Msg(40319, "擊破率未達 50%");

        /// <summary>
        /// {0} is the integer percent from RatePercent.
        /// </summary>
        static string TXT_RESULT_RATE => ThemeSeasonEvents.Msg(40320, "擊破率 {0}%");

        static string TXT_RULE_COUNT => ThemeSeasonEvents.Msg(40321, "訓練靶 {0} 個");
        static string TXT_RULE_BOSS => ThemeSeasonEvents.Msg(40322, "＋隊長靶");
        static string TXT_RULE_CHOICE => ThemeSeasonEvents.Msg(40323, "｜要選邊");
        static string TXT_RULE_BAR => ThemeSeasonEvents.Msg(40324, "｜有鐵欄");
        static string TXT_RULE_STARS => ThemeSeasonEvents.Msg(40325, "擊破率 50% 過關、70% ★★、85% ★★★\n器材箱漏掉會補投一次（數字打 6 折）");

        /// <summary>
        /// Filled by RefreshHud: {0} broken, {1} total, {2} missed.
        /// </summary>
        static string TXT_HUD_BROKEN => ThemeSeasonEvents.Msg(40326, "擊破 {0}/{1}\n漏 {2}");
        static string TXT_HUD_RATE => ThemeSeasonEvents.Msg(40327, "擊破率 {0}%｜最高可達 {1}%");
        /// <summary>
        /// {0} throws at once, {1} damage, {2} throws per second already formatted as text with one
        /// decimal.
        /// </summary>
        static string TXT_HUD_POWER => ThemeSeasonEvents.Msg(40328, "火力 {0} 顆・重 {1}・{2}/s");

        #endregion

        /// <summary>
        /// Fixed game type reported through the IThemeMiniGame interface.
        /// </summary>
        public ThemeMiniGameType Type { get { return ThemeMiniGameType.Ball; } }

        #region 主題小遊戲介面

        public void Begin(ThemeMiniGameSession session)
        {
            // Stops any earlier run first, so its simulator no longer raises events into this
            // view.
            StopGame();
            _session = session;
            BallLevelData data = BallLevelTable.Get(session.Level);
            // An unknown level logs an error and quits the session before the canvas is shown.
            if (data == null)
            {
                UnityEngine.Debug.LogError(string.Format("[Ball] 無此關卡 {0}", session.Level), this);
                session.Quit();
                return;
            }

            // LayoutField must run before the simulator can spawn anything, because OnElementSpawn
            // and ToUI multiply by _scale.
            ClearBoard();
            LayoutField();
            // Handlers are attached after construction, so this view sees only events raised from
            // Step onward.
            _simulator = new BallSimulator(session.Level);
            _simulator.OnSpawn += OnElementSpawn;
            _simulator.OnBreak += OnElementBreak;
            _simulator.OnPowerUp += OnElementPowerUp;
            _simulator.OnMiss += OnElementMiss;
            _finishTimer = -1f;
            _txtTitle.text = ThemeMiniGameDefine.TitleText(session.Level, data.Title);
            _txtSubTitle.text = BuildSubTitle(session);
            _txtRule.text = BuildRule(data);
            _hint.SetActive(true);
            _resultDim.SetActive(false);
            // Forces the HUD to be compared against fresh values, so RefreshHud below writes the
            // new run's numbers.
            _hudBroken = _hudMissed = _hudMulti = _hudDamage = -1;
            _hudInterval = -1;
            RefreshHud();
            UpdatePlayer();
            ShowCanvas();
        }

        /// <summary>
        /// Drops the run without reporting a result to the session, then empties the board and
        /// hides the screen.
        /// </summary>
        public void Abort()
        {
            StopGame();
            ClearBoard();
            _session = null;
            HideCanvas();
        }

        #endregion

        #region UI 事件註冊

        /// <summary>
        /// Caches child references by object name. The three templates are deactivated so they stay
        /// as prototypes: each clone starts inactive and is switched on only when used.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _fieldArea = Select("FieldArea").GetComponent<RectTransform>();
            _field = Select("BallField").GetComponent<RectTransform>();
            _elementLayer = Select("ElementLayer").GetComponent<RectTransform>();
            _shotLayer = Select("ShotLayer").GetComponent<RectTransform>();
            _fxLayer = Select("FxLayer").GetComponent<RectTransform>();
            _player = Select("img_Player").GetComponent<RectTransform>();
            _elementTemplate = Select("item_Element");
            _shotTemplate = Select("item_Shot");
            _fxTemplate = Select("txt_Fx");
            _txtTitle = Select("txt_Title").GetComponent<Text>();
            _txtSubTitle = Select("txt_SubTitle").GetComponent<Text>();
            _txtHud = Select("txt_Hud").GetComponent<Text>();
            _txtRate = Select("txt_Rate").GetComponent<Text>();
            _txtPower = Select("txt_Power").GetComponent<Text>();
            _txtRule = Select("txt_Rule").GetComponent<Text>();
            _rateFill = Select("img_RateFill").GetComponent<Image>();
            _hint = Select("txt_Hint");
            _resultDim = Select("img_ResultDim");
            _txtResult = Select("txt_Result").GetComponent<Text>();
            _hint.GetComponent<Text>().text = TXT_HINT;
            Select("txt_BaseLineL").GetComponent<Text>().text = TXT_BASE_LINE;
            Select("txt_BaseLineR").GetComponent<Text>().text = TXT_BASE_LINE;
            // Sets the text of the retry, quit and back buttons through a shared helper.
            ThemeMiniGameDefine.ApplySkeletonButtonText(Select("btn_Retry"), Select("btn_Quit"), Select("btn_Back"));
            _elementTemplate.SetActive(false);
            _shotTemplate.SetActive(false);
            _fxTemplate.SetActive(false);
        }

        /// <summary>
        /// Back shares the quit handler. Both stop the game before calling the session.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Select("btn_Retry").GetComponent<ClickEvent>().OnClickCall = OnRetryClick;
            Select("btn_Quit").GetComponent<ClickEvent>().OnClickCall = OnQuitClick;
            Select("btn_Back").GetComponent<ClickEvent>().OnClickCall = OnQuitClick;

            // 整個球場當輸入區：按下與拖曳時追蹤，放開結束追蹤。
            EventTrigger trigger = Select("img_TapArea").AddComponent<EventTrigger>();
            // PointerDown and Drag both go to OnPointer; PointerUp only releases the tracked
            // finger.
            AddTrigger(trigger, EventTriggerType.PointerDown);
            AddTrigger(trigger, EventTriggerType.Drag);
            EventTrigger.Entry up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
            up.callback.AddListener((BaseEventData data) => OnPointerUp((PointerEventData)data));
            trigger.triggers.Add(up);
        }

        /// <summary>
        /// Keeps the canvas hidden until Begin shows it.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        /// <summary>
        /// Unsubscribes from the simulator before the object is destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            StopGame();
            base.OnDestroy();
        }

        /// <summary>
        /// Registers OnPointer for the given event type on the trigger.
        /// </summary>
        void AddTrigger(EventTrigger trigger, EventTriggerType type)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener((BaseEventData data) => OnPointer((PointerEventData)data));
            trigger.triggers.Add(entry);
        }

        #endregion

        #region 遊戲流程與輸入

        void Update()
        {
            if (_simulator == null)
            {
                return;
            }
            // Unscaled time keeps the game running whatever Time.timeScale is. The clamp means a
            // 0.2 s hitch advances the simulation by only 0.05 s.
            float dt = Mathf.Min(MAX_DELTA_TIME, Time.unscaledDeltaTime);
            // The earlier state is captured so ShowResult runs only on the frame IsOver first
            // turns true.
            bool wasOver = _simulator.IsOver;
            _simulator.Step(dt);
            if (!wasOver && _simulator.IsOver)
            {
                ShowResult();
            }
            // Views keep updating after the game is over, so the final state stays visible under
            // the result.
            UpdatePlayer();
            UpdateElements();
            UpdateShots();
            UpdateFloatTexts(dt);
            RefreshHud();
            // 結果播 0.9/1.3 秒再結束，讓玩家看清擊破數與 ★；直接呼叫會順便蓋掉結果畫面。
            if (_finishTimer >= 0f)
            {
                // The countdown uses the raw unscaled delta, not the clamped dt, so 0.9 s is real
                // time. Finish clears _simulator, so later frames return at the top.
                _finishTimer -= Time.unscaledDeltaTime;
                if (_finishTimer <= 0f)
                {
                    Finish();
                }
            }
        }

        void OnPointer(PointerEventData data)
        {
            if (_dragPointerId != NO_POINTER && data.pointerId != _dragPointerId)
            {
                return; // 已在追蹤另一根手指
            }
            if (_simulator == null || _simulator.IsOver)
            {
                return;
            }
            // The pointer is claimed before the conversion below, so a press outside the field
            // still becomes the tracked finger.
            _dragPointerId = data.pointerId;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_field, data.position, data.pressEventCamera, out local))
            {
                return;
            }
            _hint.SetActive(false);
            // Subtracting xMin makes the left edge 0, and dividing by _scale gives simulation
            // units. Example: a field 780 wide with a centred pivot has xMin -390; with _scale 2,
            // a local x of 0 gives 195, the middle of the 390-wide field.
            _simulator.SetTarget((local.x - _field.rect.xMin) / _scale);
        }

        /// <summary>
        /// Only the tracked finger releases tracking; other fingers lifting are ignored.
        /// </summary>
        void OnPointerUp(PointerEventData data)
        {
            if (data.pointerId == _dragPointerId)
            {
                _dragPointerId = NO_POINTER;
            }
        }

        /// <summary>
        /// Integer division truncates: 7 of 9 gives 77, not 78. A total of 0 gives 0 instead of
        /// dividing by zero.
        /// </summary>
        static int RatePercent(int count, int total)
        {
            return total > 0 ? count * 100 / total : 0;
        }

        /// <summary>
        /// Below 0.5 the fill is always the low colour. Otherwise BallLevelTable.Stars decides: 3
        /// and 2 have their own colours and any other count uses the pass colour.
        /// </summary>
        static Color RateFillColor(double rate)
        {
            if (rate < 0.5)
            {
                return _rateLowColor;
            }
            switch (BallLevelTable.Stars(rate))
            {
                case 3:
                    return _rateThreeStarColor;
                case 2:
                    return _rateTwoStarColor;
                default:
                    return _ratePassColor;
            }
        }

        /// <summary>
        /// Starts with the target count, appends optional segments for boss, choice and bars (a
        /// BarStart above 0 counts as having bars), then puts the star rules on a new line.
        /// </summary>
        static string BuildRule(BallLevelData level)
        {
            string rule = string.Format(TXT_RULE_COUNT, level.Count);
            if (level.Boss > 0)
            {
                rule = JoinText(rule, TXT_RULE_BOSS);
            }
            if (level.Choice)
            {
                rule = JoinText(rule, TXT_RULE_CHOICE);
            }
            if (level.BarStart > 0)
            {
                rule = JoinText(rule, TXT_RULE_BAR);
            }
            return rule + "\n" + TXT_RULE_STARS;
        }

        // 接字串：先去掉接縫兩側空白；兩側都是全形字時直接相連，否則補一個半形空白。
        static string JoinText(string head, string tail)
        {
            // Trimming first means a space already present at the seam is not doubled.
            head = head.TrimEnd();
            tail = tail.TrimStart();
            if (head.Length == 0 || tail.Length == 0)
            {
                return head + tail;
            }
            // Example: "補給・" followed by a crate name joins with no gap because both sides are
            // wide characters. "Ammo" followed by "x2" becomes "Ammo x2".
            if (IsWideChar(head[head.Length - 1]) && IsWideChar(tail[0]))
            {
                return head + tail;
            }
            return head + " " + tail;
        }

        /// <summary>
        /// Characters from U+2E80 up, where the CJK blocks and full-width forms lie, count as wide.
        /// ASCII letters and digits are far below that point.
        /// </summary>
        static bool IsWideChar(char c)
        {
            return c >= '\u2E80';
        }

        /// <summary>
        /// A reason not listed maps to an empty string, so the failure line shows no detail.
        /// </summary>
        static string FailText(BallFailReason reason)
        {
            switch (reason)
            {
                case BallFailReason.BossCrossed:
                    return TXT_FAIL_BOSS_CROSSED;
                case BallFailReason.TooManyMissed:
                    return TXT_FAIL_TOO_MANY_MISSED;
                case BallFailReason.BossAlive:
                    return TXT_FAIL_BOSS_ALIVE;
                case BallFailReason.RateTooLow:
                    return TXT_FAIL_RATE_TOO_LOW;
                default:
                    return string.Empty;
            }
        }

        void ShowResult()
        {
            // Integer percent for display. The star count comes from the simulator, not from this
            // value.
            int percent = RatePercent(_simulator.Broken, _simulator.Total);
            _resultDim.SetActive(true);
            // Cleared: clear text, one ★ per star, then the rate on a smaller line. Failed: fail
            // text, then the reason. Both use rich-text size tags.
            _txtResult.text = _simulator.Cleared
                ? ThemeMiniGameDefine.ClearText + new string('★', _simulator.Stars)
                    + "\n<size=28>" + string.Format(TXT_RESULT_RATE, percent) + "</size>"
                : ThemeMiniGameDefine.FailText + "\n<size=28>" + FailText(_simulator.FailReason) + "</size>";
            // A failure stays on screen longer than a clear before Finish runs.
            _finishTimer = _simulator.Cleared ? 0.9f : 1.3f;
        }

        void Finish()
        {
            // Session and simulator are copied before StopGame, because StopGame clears _simulator
            // while the result still needs its counts.
            ThemeMiniGameSession session = _session;
            BallSimulator simulator = _simulator;
            StopGame();
            if (session == null || simulator == null)
            {
                return;
            }
            ThemeMiniGameResult result = simulator.Cleared
                ? ThemeMiniGameResult.Clear(session.Level, simulator.Stars)
                : ThemeMiniGameResult.Fail(session.Level, FailText(simulator.FailReason));
            // SetRaw is chained on the same result, so all three counts go to the session with it.
            result.SetRaw(RAW_BROKEN, simulator.Broken).SetRaw(RAW_TOTAL, simulator.Total).SetRaw(RAW_MISSED, simulator.Missed);
            session.Finish(result);
        }

        void OnRetryClick()
        {
            if (_session == null)
            {
                return;
            }
            // Unsubscribes before the session restarts, so the old simulator cannot fire into the
            // new run.
            StopGame();
            _session.Retry();
        }

        void OnQuitClick()
        {
            if (_session == null)
            {
                return;
            }
            StopGame();
            _session.Quit();
        }

        /// <summary>
        /// Subtitle text comes entirely from the shared helper for this session.
        /// </summary>
        static string BuildSubTitle(ThemeMiniGameSession session)
        {
            return ThemeMiniGameDefine.SubTitleText(session);
        }

        /// <summary>
        /// Removes exactly the four handlers Begin added and drops the simulator. It does not clear
        /// views or _session, so the last frame stays visible and the buttons still reach the
        /// session.
        /// </summary>
        void StopGame()
        {
            _finishTimer = -1f;
            _dragPointerId = NO_POINTER;
            if (_simulator != null)
            {
                _simulator.OnSpawn -= OnElementSpawn;
                _simulator.OnBreak -= OnElementBreak;
                _simulator.OnPowerUp -= OnElementPowerUp;
                _simulator.OnMiss -= OnElementMiss;
                _simulator = null;
            }
        }

        #endregion

        #region 畫面更新

        // txt_Hud / txt_Rate / txt_Power / img_RateFill 是「擊破數 / 上限 / 漏數」的投影，
        // 只在數值跳動時再排版。
        void RefreshHud()
        {
            if (_simulator == null)
            {
                return;
            }
            // Counts and the rate bar change only when broken or missed changes.
            if (_simulator.Broken != _hudBroken || _simulator.Missed != _hudMissed)
            {
                _hudBroken = _simulator.Broken;
                _hudMissed = _simulator.Missed;
                int total = _simulator.Total;
                double rate = _simulator.Rate;
                _txtHud.text = string.Format(TXT_HUD_BROKEN, _hudBroken, total, _hudMissed);
                // The second percent is the best still possible if every remaining target breaks.
                // Example: 20 targets with 3 missed gives (20 - 3) * 100 / 20 = 85.
                _txtRate.text = string.Format(TXT_HUD_RATE, RatePercent(_hudBroken, total), RatePercent(total - _hudMissed, total));
                RectTransform bar = _rateFill.rectTransform;
                // The fill's right anchor follows the rate, so the bar stretches across its parent
                // in proportion to it.
                bar.anchorMax = new Vector2((float)rate, bar.anchorMax.y);
                _rateFill.color = RateFillColor(rate);
            }
            // Firepower text changes only when multi, damage or fire interval changes.
            if (_simulator.Multi != _hudMulti || _simulator.Damage != _hudDamage || _simulator.FireInterval != _hudInterval)
            {
                _hudMulti = _simulator.Multi;
                _hudDamage = _simulator.Damage;
                _hudInterval = _simulator.FireInterval;
                // Throws per second is 1 / interval: an interval of 0.25 shows "4.0". Invariant
                // culture keeps a period as the decimal mark on every device locale.
                _txtPower.text = string.Format(TXT_HUD_POWER, _hudMulti, _hudDamage, (1.0 / _hudInterval).ToString("0.0", CultureInfo.InvariantCulture));
            }
        }

        // 球場固定 390x560 的模擬座標，依可用區域等比縮放。
        void LayoutField()
        {
            // Forces layout to update first, so the measured rect reflects the current screen
            // size.
            Canvas.ForceUpdateCanvases();
            Rect full = _fieldArea.rect;
            // The smaller ratio keeps the aspect ratio and fits the field inside the area.
            // Example: an area of 780x1400 gives min(2, 2.5) = 2, so the field is 780x1120.
            _scale = Mathf.Min(full.width / 390f, full.height / 560f);
            _field.sizeDelta = new Vector2(390f * _scale, 560f * _scale);
            _player.sizeDelta = new Vector2(PLAYER_SIZE * _scale, PLAYER_SIZE * _scale);
        }

        void UpdatePlayer()
        {
            if (_simulator == null)
            {
                return;
            }
            // The player's simulation Y is fixed at 496; only X comes from the simulator.
            _player.anchoredPosition = ToUI(_simulator.PlayerX, 496d);
        }

        /// <summary>
        /// Reuses a pooled view if one exists. Number text is shown only for targets and crates,
        /// the label for everything except targets, and the health track only for the boss. The
        /// boss label is written by RefreshElementHp, not here.
        /// </summary>
        void OnElementSpawn(BallElement element)
        {
            ElementView view = _elementPool.Count > 0 ? _elementPool.Pop() : CreateElementView();
            view.Rect.sizeDelta = new Vector2((float)element.Width * _scale, (float)element.Height * _scale);
            view.ShownHp = NO_POINTER;
            view.Hp.gameObject.SetActive(element.Type == BallElementType.Target || element.Type == BallElementType.Crate);
            view.Label.gameObject.SetActive(element.Type != BallElementType.Target);
            view.HpTrack.SetActive(element.Type == BallElementType.Boss);

            switch (element.Type)
            {
                case BallElementType.Target:
                    view.Body.color = _targetColor;
                    view.Hp.color = _darkTextColor;
                    break;
                case BallElementType.Crate:
                    view.Body.color = element.IsRetry ? _crateRetryColor : _crateColor;
                    view.Hp.color = Color.white;
                    // A re-thrown crate's label gets the prefix, joined by JoinText's spacing
                    // rule.
                    view.Label.text = element.IsRetry ? JoinText(TXT_CRATE_RETRY_PREFIX, CrateText(element.Kind)) : CrateText(element.Kind);
                    view.Label.color = CrateColor(element.Kind);
                    break;
                case BallElementType.Bar:
                    view.Body.color = _barColor;
                    view.Label.text = TXT_BAR;
                    view.Label.color = Color.white;
                    break;
                case BallElementType.Boss:
                    view.Body.color = _bossColor;
                    view.Label.color = Color.white;
                    break;
            }
            view.Rect.anchoredPosition = ToUI(element.X, element.Y);
            view.Root.SetActive(true);
            // Registered by Id so UpdateElements can match the view to the simulator's element
            // each frame.
            _elementViews[element.Id] = view;
            RefreshElementHp(element, view);
        }

        void OnElementBreak(BallElement element)
        {
            // The text appears at the element's position when it breaks; the boss gets its own
            // wording.
            AddFloatText(element.X, element.Y, element.Type == BallElementType.Boss ? TXT_BOSS_DOWN : TXT_BREAK, Color.white);
        }

        // 器材箱生效時飄字，顏色跟著箱子種類走。
        void OnElementPowerUp(BallElement element, BallPowerUp powerUp)
        {
            // Any power-up other than Damage or Multi uses the faster-throw text.
            string text;
            switch (powerUp)
            {
                case BallPowerUp.Damage:
                    text = TXT_POWER_DAMAGE;
                    break;
                case BallPowerUp.Multi:
                    text = TXT_POWER_MULTI;
                    break;
                default:
                    text = TXT_POWER_RATE;
                    break;
            }
            AddFloatText(element.X, element.Y, text, CrateColor(element.Kind));
        }

        // 漏掉的浮字固定錨在底線附近；木箱漏掉則提示補投。
        void OnElementMiss(BallElement element)
        {
            bool retry = element.Type == BallElementType.Crate;
            // Y is fixed at 504, near the base line, whatever the element's own Y. A missed crate
            // gets white re-throw text; other misses get the miss colour.
            AddFloatText(element.X, 504d, retry ? TXT_CRATE_RETRY : TXT_MISS, retry ? Color.white : _missTextColor);
        }

        /// <summary>
        /// Every displayed id starts as a removal candidate. Each live element that has a view is
        /// struck off and moved. The ids left over, for dead elements or ones no longer in the
        /// list, are recycled. No view is created here; views come only from OnElementSpawn.
        /// </summary>
        void UpdateElements()
        {
            _removeBuffer.Clear();
            _removeBuffer.AddRange(_elementViews.Keys);
            IReadOnlyList<BallElement> elements = _simulator != null ? _simulator.Elements : null;
            if (elements != null)
            {
                for (int i = 0; i < elements.Count; i++)
                {
                    BallElement element = elements[i];
                    ElementView view;
                    if (!element.IsDead && _elementViews.TryGetValue(element.Id, out view))
                    {
                        _removeBuffer.Remove(element.Id);
                        view.Rect.anchoredPosition = ToUI(element.X, element.Y);
                        RefreshElementHp(element, view);
                    }
                }
            }
            foreach (int id in _removeBuffer)
            {
                RecycleElement(id);
            }
        }

        // 只在 Hp 變動時更新文字與血條。
        void RefreshElementHp(BallElement element, ElementView view)
        {
            // Negative hp shows as 0. Bars never get numbers, and an unchanged value skips all
            // text work.
            int hp = Mathf.Max(0, element.Hp);
            if (element.Type == BallElementType.Bar || hp == view.ShownHp)
            {
                return;
            }
            view.ShownHp = hp;
            if (element.Type == BallElementType.Boss)
            {
                view.Label.text = string.Format("{0} {1}", TXT_BOSS, hp);
                // The boss fill width is hp over max: 12 of 40 gives 0.3. A MaxHp of 0 gives an
                // empty bar instead of dividing by zero.
                view.HpFill.anchorMax = new Vector2(element.MaxHp > 0 ? (float)hp / element.MaxHp : 0f, 1f);
            }
            else
            {
                view.Hp.text = hp.ToString();
            }
        }

        /// <summary>
        /// Shot views match shots by index, so any shot can be drawn by any view. All shots share
        /// one size and colour taken from the current Damage.
        /// </summary>
        void UpdateShots()
        {
            IReadOnlyList<BallShot> shots = _simulator != null ? _simulator.Shots : null;
            int count = shots != null ? shots.Count : 0;
            while (_shotViews.Count < count)
            {
                _shotViews.Add(CreateShotView());
            }
            // Without a simulator, damage 1 is used only to size views that are about to be
            // hidden.
            int damage = _simulator != null ? _simulator.Damage : 1;
            // Example: damage 2 at scale 1.5 gives (6 + 2) * 2 * 1.5 = 24 UI units across.
            float diameter = (SHOT_BASE_RADIUS + damage) * 2f * _scale;
            // Damage 3 or more reuses the multi-crate colour; damage 2 uses the heavy-ball colour.
            Color color = damage >= 3 ? _multiColor : damage >= 2 ? _shotHeavyColor : Color.white;
            for (int i = 0; i < _shotViews.Count; i++)
            {
                ShotView view = _shotViews[i];
                bool active = i < count;
                // Active state is changed only when it differs, so Unity is not asked to do
                // redundant toggles each frame.
                if (view.Rect.gameObject.activeSelf != active)
                {
                    view.Rect.gameObject.SetActive(active);
                }
                if (active)
                {
                    view.Rect.anchoredPosition = ToUI(shots[i].X, shots[i].Y);
                    view.Rect.sizeDelta = new Vector2(diameter, diameter);
                    view.Image.color = color;
                }
            }
        }

        /// <summary>
        /// The start position is kept in simulation units so UpdateFloatTexts can recompute the
        /// drift from it. Resetting Time restarts the fade for a pooled text.
        /// </summary>
        void AddFloatText(double x, double y, string text, Color color)
        {
            FloatText fx = _floatTextPool.Count > 0 ? _floatTextPool.Pop() : CreateFloatText();
            fx.Position = new Vector2((float)x, (float)y);
            fx.Time = 0f;
            fx.Text.text = text;
            fx.Text.color = color;
            fx.Rect.anchoredPosition = ToUI(x, y);
            fx.Rect.gameObject.SetActive(true);
            _floatTexts.Add(fx);
        }

        void UpdateFloatTexts(float deltaTime)
        {
            // Iterating backwards lets RemoveAt drop expired texts without skipping the next one.
            for (int i = _floatTexts.Count - 1; i >= 0; i--)
            {
                FloatText fx = _floatTexts[i];
                fx.Time += deltaTime;
                if (fx.Time >= FX_LIFE)
                {
                    fx.Rect.gameObject.SetActive(false);
                    _floatTexts.RemoveAt(i);
                    _floatTextPool.Push(fx);
                    continue;
                }
                // Example: at Time 0.5 the text sits 20 units above its start and its alpha is 1 -
                // 0.5 / 0.8 = 0.375.
                fx.Rect.anchoredPosition = ToUI(fx.Position.x, fx.Position.y - fx.Time * FX_RISE_SPEED);
                // Only alpha is replaced; the colour set in AddFloatText keeps its RGB.
                Color color = fx.Text.color;
                color.a = 1f - fx.Time / FX_LIFE;
                fx.Text.color = color;
            }
        }

        #endregion

        #region 物件池

        /// <summary>
        /// Recycles every element view, hides every shot view while keeping it in _shotViews for
        /// reuse, and returns all floating texts to their pool.
        /// </summary>
        void ClearBoard()
        {
            _removeBuffer.Clear();
            _removeBuffer.AddRange(_elementViews.Keys);
            foreach (int id in _removeBuffer)
            {
                RecycleElement(id);
            }
            foreach (ShotView view in _shotViews)
            {
                view.Rect.gameObject.SetActive(false);
            }
            foreach (FloatText fx in _floatTexts)
            {
                fx.Rect.gameObject.SetActive(false);
                _floatTextPool.Push(fx);
            }
            _floatTexts.Clear();
            if (_resultDim != null)
            {
                _resultDim.SetActive(false);
            }
        }

        /// <summary>
        /// An id without a view is ignored, so recycling twice does nothing.
        /// </summary>
        void RecycleElement(int id)
        {
            ElementView view;
            if (!_elementViews.TryGetValue(id, out view))
            {
                return;
            }
            _elementViews.Remove(id);
            view.Root.SetActive(false);
            _elementPool.Push(view);
        }

        /// <summary>
        /// The clone starts inactive like its template; OnElementSpawn turns it on. The children
        /// are found by name.
        /// </summary>
        ElementView CreateElementView()
        {
            GameObject go = Object.Instantiate(_elementTemplate, _elementLayer);
            Transform track = go.transform.Find("img_HpTrack");
            return new ElementView
            {
                Root = go,
                Rect = go.GetComponent<RectTransform>(),
                Body = go.transform.Find("img_Body").GetComponent<Image>(),
                Hp = go.transform.Find("txt_Hp").GetComponent<Text>(),
                Label = go.transform.Find("txt_Label").GetComponent<Text>(),
                HpTrack = track.gameObject,
                HpFill = track.Find("img_HpFill").GetComponent<RectTransform>(),
            };
        }

        ShotView CreateShotView()
        {
            // Created inactive under the shot layer; UpdateShots activates it when a shot needs
            // it.
            GameObject go = Object.Instantiate(_shotTemplate, _shotLayer);
            return new ShotView
            {
                Rect = go.GetComponent<RectTransform>(),
                Image = go.GetComponent<Image>(),
            };
        }

        FloatText CreateFloatText()
        {
            // Created inactive under the effect layer; AddFloatText activates it.
            GameObject go = Object.Instantiate(_fxTemplate, _fxLayer);
            return new FloatText
            {
                Rect = go.GetComponent<RectTransform>(),
                Text = go.GetComponent<Text>(),
            };
        }

        /// <summary>
        /// Any kind other than Power and Multi is labelled as the faster-throw crate.
        /// </summary>
        static string CrateText(BallCrateKind kind)
        {
            switch (kind)
            {
                case BallCrateKind.Power:
                    return TXT_CRATE_POWER;
                case BallCrateKind.Multi:
                    return TXT_CRATE_MULTI;
                default:
                    return TXT_CRATE_RATE;
            }
        }

        /// <summary>
        /// The same mapping colours crate labels and the floating text shown when a crate takes
        /// effect.
        /// </summary>
        static Color CrateColor(BallCrateKind kind)
        {
            switch (kind)
            {
                case BallCrateKind.Power:
                    return _powerColor;
                case BallCrateKind.Multi:
                    return _multiColor;
                default:
                    return _rateColor;
            }
        }

        #endregion

        #region 工具

        // 模擬座標以左上為原點、Y 向下；換成 UI 座標時乘比例並翻轉 Y。
        Vector2 ToUI(double x, double y)
        {
            // Example: simulation (100, 496) at scale 2 becomes UI (200, -992).
            return new Vector2((float)x * _scale, -(float)y * _scale);
        }

        GameObject Select(string name)
        {
            // Looks up a child by name through the shared utility, using this controller's root
            // cache.
            return Utility.Other.Utilities.Select(RootTransformCache, this.transform, name);
        }

        /// <summary>
        /// Pooled visuals of one element: body, number text, label, and the boss health track with
        /// its fill.
        /// </summary>
        class ElementView
        {
            public GameObject Root;
            public RectTransform Rect;
            public Image Body;
            public Text Hp;
            public Text Label;
            public GameObject HpTrack;
            public RectTransform HpFill;
            /// <summary>
            /// Last hp written to the view, or NO_POINTER right after spawn.
            /// </summary>
            public int ShownHp;
        }

        /// <summary>
        /// One pooled shot: its rect for position and size, and its image for colour.
        /// </summary>
        class ShotView
        {
            public RectTransform Rect;
            public Image Image;
        }

        class FloatText
        {
            public RectTransform Rect;
            public Text Text;
            public Vector2 Position; // 模擬座標
            /// <summary>
            /// Seconds since the text appeared, compared against FX_LIFE.
            /// </summary>
            public float Time;
        }

        #endregion
    }
}
