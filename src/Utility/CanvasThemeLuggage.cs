/*
 * Runs a luggage-stacking mini-game: a crane swings a piece above a base, and each tap drops it
 * onto the piece below. Begin loads a level from LuggageLevelTable, sizes the world and enters
 * Swing. Update then runs a small state machine (Swing, Fall, Crash, Over) along with scrolling,
 * sway and an optional countdown, all in unscaled time. Land decides between a miss, a topple, a
 * clear or the next turn. Every ending goes through ShowResult, whose finish timer later calls
 * Finish to report to the session. StopGame only halts Update, and ClearBoard separately destroys
 * spawned pieces, so restarts call both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Utility.Other;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class CanvasThemeLuggage : BaseUIController, IThemeMiniGame
    {
        #region setting parameters
        /// <summary>
        /// Gameplay uses a fixed 390-unit-wide logical space; ResolveWorldSize scales the world
        /// rect so that this width fills the play area.
        /// </summary>
        private const float LOGIC_WIDTH = 390f;
        /// <summary>
        /// Half of LOGIC_WIDTH: the center of the base and the crane's swing center.
        /// </summary>
        private const float CENTER_X = 195f;
        private const float PLATFORM_BOTTOM = 40f;
        /// <summary>
        /// Y of the base top, where the first piece lands; each stacked layer raises the landing Y
        /// by LuggageLevelTable.LUGGAGE_HEIGHT.
        /// </summary>
        private const float BASE_TOP = 56f;
        /// <summary>
        /// Distance from the world top down to the crane; the drop start height also derives from
        /// it.
        /// </summary>
        private const float CRANE_TOP_OFFSET = 64f;
        /// <summary>
        /// Stack height allowed on screen before Land starts scrolling the stack down.
        /// </summary>
        private const float SCROLL_START_HEIGHT = 230f;

        private const float FALL_TIME = 0.24f;
        private const float SCROLL_TIME = 0.35f;
        /// <summary>
        /// Crash animation length, shorter than the 1.3 s failure delay in ShowResult, so the
        /// tumble finishes before Finish runs.
        /// </summary>
        private const float CRASH_TIME = 0.7f;

        private const float SWAY_DEGREE = 2f;
        private const float SWAY_HALF_PERIOD = 1.1f;
        /// <summary>
        /// Caps one frame's step, so a frame hitch cannot skip most of a fall or jump the swing
        /// phase.
        /// </summary>
        private const float MAX_DELTA_TIME = 0.05f;
        #endregion -------------------------------------------------------------------------
        #region Constant
        private const string RAW_LAYERS = "layers";
        private const string RAW_GOAL = "goal";
        private const string RAW_WOBBLE = "wobble";
        #endregion -------------------------------------------------------------------------
        #region UI define
        private RectTransform _playArea;
        private RectTransform _world;
        private RectTransform _stackScroll;
        private RectTransform _stackSway;
        private RectTransform _stackOrigin;
        private RectTransform _crane;
        private RectTransform _craneLuggage;
        private Image _craneLuggageImage;
        private GameObject _luggageTemplate;
        private GameObject _windBox;
        private Text _txtWind;
        private RectTransform _wobbleFill;
        private Image _wobbleFillImage;
        private Text _txtTitle;
        private Text _txtSubTitle;
        private Text _txtHud;
        private GameObject _hint;
        private GameObject _resultDim;
        private Text _txtResult;
        #endregion -------------------------------------------------------------------------
        #region var
        private ThemeMiniGameSession _session;
        private LuggageLevelData _level;
        private PlayState _state;
        /// <summary>
        /// Landed pieces, bottom to top. A missed or toppling piece is still added, so the crash
        /// animation moves it along with the rest.
        /// </summary>
        private readonly List<Block> _blocks = new List<Block>();
        /// <summary>
        /// Logical world height, derived from the play area's aspect ratio in ResolveWorldSize.
        /// </summary>
        private float _worldHeight;
        /// <summary>
        /// Crane swing phase in radians, randomized in Begin so each run starts at a different
        /// point.
        /// </summary>
        private float _phase;
        private float _craneX;
        private float _width;
        private int _colorIndex;
        /// <summary>
        /// Either -1 or 1; it multiplies the level's Wind to shift each landing left or right.
        /// </summary>
        private int _windDir;
        private float _timeLeft;
        /// <summary>
        /// Current balance score; below 1 the stack stands, and Land crashes on any value above 1.
        /// </summary>
        private float _wobble;
        private int _layers;
        /// <summary>
        /// Starts at -1 so that the first RefreshHud always writes its text.
        /// </summary>
        private int _hudSec = -1;
        private int _hudLayers = -1;
        private float _swayTime;
        private string _failReason = string.Empty;
        private bool _cleared;
        private int _stars;
        /// <summary>
        /// Negative means no result is pending; otherwise it holds the seconds left before Finish
        /// is called.
        /// </summary>
        private float _finishTimer = -1f;

        private Block _falling;
        private float _fallTime;
        private float _fallStartY;
        private float _fallLandX;
        private float _scrollFrom;
        private float _scrollTo;
        /// <summary>
        /// -1 marks no scroll in progress; ScrollTo sets it to 0.
        /// </summary>
        private float _scrollTime = -1f;
        private float _crashTime;

        private static readonly Color[] _luggageColors =
        {
            new Color32(232, 100, 60, 255),
            new Color32(61, 155, 224, 255),
            new Color32(242, 182, 50, 255),
            new Color32(88, 185, 106, 255),
            new Color32(201, 162, 116, 255),
            new Color32(176, 111, 216, 255)
        };
        /// <summary>
        /// Wobble bar colors for the three-, two- and one-star bands used by RefreshWobbleBar.
        /// </summary>
        private static readonly Color _wobbleGreen = new Color32(63, 181, 58, 255);
        private static readonly Color _wobbleOrange = new Color32(242, 164, 49, 255);
        private static readonly Color _wobbleRed = new Color32(224, 72, 60, 255);
        #endregion -------------------------------------------------------------------------


        private static string TXT_HINT => ThemeSeasonEvents.Msg(40201, "點畫面放下行李");
        private static string TXT_MISS => ThemeSeasonEvents.Msg(40202, "沒對準，行李倒了");
        private static string TXT_TOPPLE => ThemeSeasonEvents.Msg(40203, "疊太歪，行李倒了");
        private static string TXT_TIME_UP => ThemeSeasonEvents.Msg(40016, "時間到了");
        private static string TXT_WOBBLE => ThemeSeasonEvents.Msg(40204, "搖晃度");
        private static string TXT_RESULT_STAT => ThemeSeasonEvents.Msg(40205, "{0} 層・搖晃度 {1}");
        private static string TXT_HUD_TIMED => ThemeSeasonEvents.Msg(40206, "{0} / {1} 層\n剩 {2} 秒");
        private static string TXT_HUD => ThemeSeasonEvents.Msg(40207, "{0} / {1} 層");
        private static string TXT_WIND => ThemeSeasonEvents.Msg(40208, "風 {0} {1}");
        private static string TXT_WIND_CHANGES => ThemeSeasonEvents.Msg(40239, "風向會變");
        /// <summary>
        /// Update does nothing in None. In Crash and Over it still advances the finish timer.
        /// </summary>
        private enum PlayState
        {
            None,
            Swing,
            Fall,
            Crash,
            Over
        }

        /// <summary>
        /// X is the logical landing center used for every balance check, kept apart from Rect's
        /// position, which the crash animation moves. From, Offset and Spin are filled only by
        /// StartCrash.
        /// </summary>
        private class Block
        {
            public float X;
            public float Width;
            public RectTransform Rect;
            public Vector2 From;
            public Vector2 Offset;
            public float Spin;
        }

        public ThemeMiniGameType Type => ThemeMiniGameType.Luggage;

        public void Begin(ThemeMiniGameSession session)
        {
            // Both calls are needed: StopGame halts Update, and ClearBoard removes pieces left
            // over from a previous run.
            StopGame();
            ClearBoard();
            _session = session;
            _level = LuggageLevelTable.Get(session.Level);
            // An out-of-range level yields null from LuggageLevelTable.Get, so the session is quit
            // instead of played.
            if (_level == null)
            {
                Debug.LogError($"[Luggage] 無此關卡 {session.Level}", this);
                session.Quit();
                return;
            }

            // Must run before the crane is placed, because the crane's Y depends on _worldHeight.
            ResolveWorldSize();
            _phase = UnityEngine.Random.value * Mathf.PI * 2f;
            _windDir = UnityEngine.Random.value < 0.5f ? -1 : 1;
            _timeLeft = _level.TimeLimit;
            _wobble = 0f;
            _layers = 0;
            _swayTime = 0f;
            _colorIndex = 0;
            _cleared = false;
            _stars = 0;
            _failReason = string.Empty;
            _finishTimer = -1f;
            _scrollTime = -1f;
            // Width is picked before ApplyCraneLuggage so that the crane preview shows the next
            // piece's size.
            _width = PickWidth();
            _stackScroll.anchoredPosition = Vector2.zero;
            _stackSway.localEulerAngles = Vector3.zero;
            _crane.anchoredPosition = new Vector2(CENTER_X, _worldHeight - CRANE_TOP_OFFSET);
            _crane.gameObject.SetActive(true);
            ApplyCraneLuggage();
            _txtTitle.text = ThemeMiniGameDefine.TitleText(session.Level, _level.Title);
            _txtSubTitle.text = BuildSubTitle(session);
            _hint.SetActive(true);
            _resultDim.SetActive(false);
            // Resets the HUD cache so RefreshHud rewrites the text even when the values match the
            // last run.
            _hudSec = _hudLayers = -1;
            RefreshWind();
            RefreshHud();
            RefreshWobbleBar();
            _state = PlayState.Swing;
            ShowCanvas();
        }

        /// <summary>
        /// Tears the game down without reporting a result to the session.
        /// </summary>
        public void Abort()
        {
            StopGame();
            ClearBoard();
            _session = null;
            HideCanvas();
        }

        #region Initial
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _playArea = Select("PlayArea").GetComponent<RectTransform>();
            _world = Select("LuggageWorld").GetComponent<RectTransform>();
            _stackScroll = Select("StackScroll").GetComponent<RectTransform>();
            _stackSway = Select("StackSway").GetComponent<RectTransform>();
            _stackOrigin = Select("StackOrigin").GetComponent<RectTransform>();
            _crane = Select("Crane").GetComponent<RectTransform>();
            _craneLuggage = Select("img_CraneLuggage").GetComponent<RectTransform>();
            _craneLuggageImage = _craneLuggage.GetComponent<Image>();
            _luggageTemplate = Select("item_Luggage");
            _windBox = Select("img_WindBox");
            _txtWind = Select("txt_Wind").GetComponent<Text>();
            _wobbleFill = Select("img_WobbleFill").GetComponent<RectTransform>();
            _wobbleFillImage = _wobbleFill.GetComponent<Image>();
            _txtTitle = Select("txt_Title").GetComponent<Text>();
            _txtSubTitle = Select("txt_SubTitle").GetComponent<Text>();
            _txtHud = Select("txt_Hud").GetComponent<Text>();
            _hint = Select("txt_Hint");
            _resultDim = Select("img_ResultDim");
            _txtResult = Select("txt_Result").GetComponent<Text>();
            _hint.GetComponent<Text>().text = TXT_HINT;
            Select("txt_WobbleLabel").GetComponent<Text>().text = TXT_WOBBLE;
            ThemeMiniGameDefine.ApplySkeletonButtonText(Select("btn_Retry"), Select("btn_Quit"), Select("btn_Back"));
            // The template stays hidden; CreateLuggage activates each clone.
            _luggageTemplate.SetActive(false);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Select("btn_Retry").GetComponent<Utility.UI.ClickEvent>().OnClickCall = OnRetryClick;
            Select("btn_Quit").GetComponent<Utility.UI.ClickEvent>().OnClickCall = OnQuitClick;
            Select("btn_Back").GetComponent<Utility.UI.ClickEvent>().OnClickCall = OnQuitClick;
            // A PointerDown trigger on the tap area makes a drop fire on press rather than on
            // release.
            var trigger = Select("img_TapArea").AddComponent<UnityEngine.EventSystems.EventTrigger>();
            var entry = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = UnityEngine.EventSystems.EventTriggerType.PointerDown };
            entry.callback.AddListener(_ => OnTap());
            trigger.triggers.Add(entry);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            StopGame();
            base.OnDestroy();
        }
        #endregion -------------------------------------------------------------------------


        private void Update()
        {
            if (_state == PlayState.None) return;
            // Game steps use this capped delta, but the finish countdown below uses the raw delta.
            float deltaTime = Mathf.Min(MAX_DELTA_TIME, Time.unscaledDeltaTime);
            switch (_state)
            {
                case PlayState.Swing:
                    // Advances by one full cycle per swing period; for example, with a 2.7 s
                    // period the phase gains 2π every 2.7 s.
                    _phase += deltaTime * 2f * Mathf.PI / LuggageLevelTable.SwingPeriod(_layers, _level.Speed);
                    // With an amplitude of 110, the crane ranges from X 85 to 305.
                    _craneX = CENTER_X + LuggageLevelTable.SWING_AMPLITUDE * Mathf.Sin(_phase);
                    _crane.anchoredPosition = new Vector2(_craneX, _crane.anchoredPosition.y);
                    break;
                case PlayState.Fall:
                    UpdateFall(deltaTime);
                    break;
                case PlayState.Crash:
                    UpdateCrash(deltaTime);
                    break;
            }
            // These run in every state except None; each checks its own idle condition.
            UpdateScroll(deltaTime);
            UpdateSway(deltaTime);
            UpdateTimer(deltaTime);
            if (_finishTimer < 0f) return;
            _finishTimer -= Time.unscaledDeltaTime;
            if (_finishTimer <= 0f) Finish();
        }

        #region Event bind CallBack
        private void OnTap()
        {
            // Taps are ignored while a piece falls or after the game ends.
            if (_state != PlayState.Swing) return;
            _hint.SetActive(false);
            RectTransform rect = CreateLuggage(_width, _luggageColors[_colorIndex]);
            // The landing X is the crane X shifted by the wind. For example, with wind 8 and
            // direction -1, a drop at 200 lands at 192.
            _falling = new Block { X = _craneX + _level.Wind * _windDir, Width = _width, Rect = rect };
            _fallLandX = _falling.X;
            // 34 is the piece height. Subtracting the scroll offset, which is zero or negative,
            // keeps the drop start level with the crane on screen after the stack has scrolled
            // down.
            _fallStartY = _worldHeight - CRANE_TOP_OFFSET - 34f - _stackScroll.anchoredPosition.y;
            _fallTime = 0f;
            rect.anchoredPosition = new Vector2(_craneX, _fallStartY);
            // The crane hides while its piece falls, so only one piece is visible.
            _crane.gameObject.SetActive(false);
            _state = PlayState.Fall;
        }
        #endregion-------------------------------------------------------------------------

        #region game core function
        private void UpdateFall(float deltaTime)
        {
            _fallTime += deltaTime;
            // Progress from 0 to 1 over FALL_TIME; at 1, Land runs.
            float t = Mathf.Clamp01(_fallTime / FALL_TIME);
            float topY = BASE_TOP + _layers * LuggageLevelTable.LUGGAGE_HEIGHT;
            // Recovers the crane X at drop time by undoing the wind shift, so the piece drifts
            // sideways as it falls.
            float startX = _fallLandX - _level.Wind * _windDir;
            _falling.Rect.anchoredPosition = new Vector2(
                Mathf.Lerp(startX, _fallLandX, t),
                Mathf.Lerp(_fallStartY, topY, t * t));
            if (t >= 1f) Land();
        }

        private void Land()
        {
            Block landed = _falling;
            _falling = null;
            int count = _blocks.Count;
            // The first piece is judged against the base, centered at 195 with width 130.
            float prevX = count == 0 ? CENTER_X : _blocks[count - 1].X;
            float prevWidth = count == 0 ? LuggageLevelTable.BASE_WIDTH : _blocks[count - 1].Width;
            // For example, on the base a piece misses when it lands more than 65 + 8 = 73 units
            // from 195, so landing at 270 (75 off) misses.
            bool missed = Mathf.Abs(landed.X - prevX) > prevWidth / 2f + LuggageLevelTable.MISS_TOLERANCE;
            _blocks.Add(landed);
            // A miss is forced above 1 so that it takes the crash path; otherwise the whole stack
            // is rescored.
            float newWobble = missed ? float.MaxValue : CalcWobble();
            if (newWobble > 1f)
            {
                // Returns before _layers is updated, so the crash reports the count before this
                // piece.
                StartCrash(missed ? TXT_MISS : TXT_TOPPLE);
                return;
            }
            _wobble = newWobble;
            _layers = _blocks.Count;
            RefreshHud();
            RefreshWobbleBar();
            // Scrolls once the stack passes 230 units: with 8 layers, 8 × 34 = 272, so the stack
            // moves down by 42.
            ScrollTo(-Mathf.Max(0f, _layers * 34f - SCROLL_START_HEIGHT));
            if (_layers >= _level.Goal)
            {
                _cleared = true;
                _stars = LuggageLevelTable.Stars(_wobble);
                ShowResult();
                return;
            }
            if (_level.WindChanges)
            {
                _windDir = UnityEngine.Random.value < 0.5f ? -1 : 1;
                RefreshWind();
            }
            // The step of 1 to 3 modulo 6 never returns the same index, so two consecutive pieces
            // never share a color.
            _colorIndex = (_colorIndex + 1 + UnityEngine.Random.Range(0, 3)) % _luggageColors.Length;
            _width = PickWidth();
            ApplyCraneLuggage();
            _crane.gameObject.SetActive(true);
            _state = PlayState.Swing;
        }

        /// <summary>
        /// For each piece i, the center of gravity of pieces i and above is compared with the
        /// support below it (the base for i = 0). The offset is divided by half the support's
        /// width, and the worst ratio is scaled by 1/1.3. For example, a single piece at 235 on the
        /// base gives 40 / 65 ≈ 0.615, and 0.615 / 1.3 ≈ 0.47.
        /// </summary>
        private float CalcWobble()
        {
            float maxWobble = 0f;
            for (int i = 0; i < _blocks.Count; i++)
            {
                float under = i == 0 ? CENTER_X : _blocks[i - 1].X;
                float width = i == 0 ? LuggageLevelTable.BASE_WIDTH : _blocks[i - 1].Width;
                float sum = 0f;
                for (int j = i; j < _blocks.Count; j++) sum += _blocks[j].X;
                float cog = sum / (_blocks.Count - i);
                maxWobble = Mathf.Max(maxWobble, Mathf.Abs(cog - under) / (width / 2f));
            }
            return maxWobble / 1.3f;
        }

        private void StartCrash(string reason)
        {
            _failReason = reason;
            // Zeroing the wobble also makes Finish report 0 for a crashed run.
            _wobble = 0f;
            _stackSway.localEulerAngles = Vector3.zero;
            for (int i = 0; i < _blocks.Count; i++)
            {
                Block b = _blocks[i];
                // Pieces fall toward the side of center they sit on, with a 25% chance of flipping
                // to the other side.
                float side = (b.X >= CENTER_X ? 1f : -1f) * (UnityEngine.Random.value < 0.25f ? -1f : 1f);
                b.From = b.Rect.anchoredPosition;
                // Each piece drops 260 units plus 34 per layer index plus up to 80 at random, so
                // higher pieces fall farther, and moves sideways by 60 to 190.
                b.Offset = new Vector2(side * (60f + UnityEngine.Random.value * 130f), -(260f + i * 34f + UnityEngine.Random.value * 80f));
                b.Spin = -side * (50f + UnityEngine.Random.value * 120f);
            }
            _crashTime = 0f;
            // ShowResult runs while the state is still Fall, so it sets Over; the next line then
            // switches to Crash so the animation plays.
            ShowResult();
            _state = PlayState.Crash;
        }

        private void UpdateCrash(float deltaTime)
        {
            _crashTime += deltaTime;
            float t = Mathf.Clamp01(_crashTime / CRASH_TIME);
            // Quadratic ease-out: fast at first, slowing toward the end, shared with UpdateScroll.
            float e = 1f - (1f - t) * (1f - t);
            for (int i = 0; i < _blocks.Count; i++)
            {
                Block b = _blocks[i];
                b.Rect.anchoredPosition = b.From + b.Offset * e;
                b.Rect.localEulerAngles = new Vector3(0f, 0f, b.Spin * e);
            }
            // Over stops the animation, while the finish timer started by ShowResult keeps
            // counting.
            if (t >= 1f) _state = PlayState.Over;
        }

        /// <summary>
        /// Starts from the current offset, so a new scroll that begins mid-scroll continues
        /// smoothly.
        /// </summary>
        private void ScrollTo(float y)
        {
            _scrollFrom = _stackScroll.anchoredPosition.y;
            _scrollTo = y;
            _scrollTime = 0f;
        }

        private void UpdateScroll(float deltaTime)
        {
            // -1 means idle; this line also leaves the stack in place after StopGame.
            if (_scrollTime < 0f) return;
            _scrollTime += deltaTime;
            float t = Mathf.Clamp01(_scrollTime / SCROLL_TIME);
            float e = 1f - (1f - t) * (1f - t);
            _stackScroll.anchoredPosition = new Vector2(0f, Mathf.Lerp(_scrollFrom, _scrollTo, e));
            if (t >= 1f) _scrollTime = -1f;
        }

        private void UpdateSway(float deltaTime)
        {
            // StartCrash has already reset the rotation, so crash offsets are not applied to a
            // tilted stack.
            if (_state == PlayState.Crash || _state == PlayState.Over) return;
            _swayTime += deltaTime;
            // A sine with a full period of 2.2 s, peaking at ±2 degrees when the wobble is 1 and
            // staying still at wobble 0.
            float angle = Mathf.Sin(_swayTime * Mathf.PI / SWAY_HALF_PERIOD) * _wobble * SWAY_DEGREE;
            _stackSway.localEulerAngles = new Vector3(0f, 0f, angle);
        }

        private void UpdateTimer(float deltaTime)
        {
            // Untimed levels skip the timer, and it also freezes once a result is pending, so a
            // cleared or crashed run cannot also time out.
            if (_level.TimeLimit <= 0 || _finishTimer >= 0f) return;
            _timeLeft -= deltaTime;
            RefreshHud();
            if (_timeLeft > 0f) return;
            if (_falling != null)
            {
                // A piece still in the air when time runs out is discarded rather than landed.
                Destroy(_falling.Rect.gameObject);
                _falling = null;
            }
            _failReason = TXT_TIME_UP;
            _crane.gameObject.SetActive(false);
            ShowResult();
        }

        private void ShowResult()
        {
            // Keeps Crash so the crash animation is not cut short; any other state becomes Over,
            // which blocks taps.
            _state = _state == PlayState.Crash ? PlayState.Crash : PlayState.Over;
            _crane.gameObject.SetActive(false);
            _resultDim.SetActive(true);
            _txtResult.text = _cleared
                ? ThemeMiniGameDefine.ClearText + ThemeMiniGameDefine.StarText(_stars) + "\n<size=28>" + string.Format(TXT_RESULT_STAT, _layers, _wobble.ToString("0.00", CultureInfo.InvariantCulture)) + "</size>"
                : ThemeMiniGameDefine.FailText + "\n<size=28>" + _failReason + "</size>";
            // A clear reports after 0.9 s and a failure after 1.3 s, which leaves time for the 0.7
            // s crash.
            _finishTimer = _cleared ? 0.9f : 1.3f;
        }

        private void Finish()
        {
            ThemeMiniGameSession session = _session;
            LuggageLevelData level = _level;
            // The session and level are read into locals before StopGame, and the null check below
            // covers a game already torn down.
            StopGame();
            if (session == null || level == null) return;
            ThemeMiniGameResult result = _cleared
                ? ThemeMiniGameResult.Clear(session.Level, _stars)
                : ThemeMiniGameResult.Fail(session.Level, _failReason);
            // Raw stats go with the result; wobble is formatted with the invariant culture, so the
            // decimal separator is always a dot.
            result.SetRaw(RAW_LAYERS, _layers)
                  .SetRaw(RAW_GOAL, level.Goal)
                  .SetRaw(RAW_WOBBLE, _wobble.ToString("0.000", CultureInfo.InvariantCulture));
            session.Finish(result);
        }
        #endregion -------------------------------------------------------------------------

        #region UI
        private void OnRetryClick()
        {
            if (_session == null) return;
            // Stopping first prevents a pending finish timer from reporting a result after the
            // retry or quit.
            StopGame();
            _session.Retry();
        }

        private void OnQuitClick()
        {
            if (_session == null) return;
            StopGame();
            _session.Quit();
        }

        /// <summary>
        /// Only stops updates and timers; spawned pieces stay until ClearBoard runs.
        /// </summary>
        private void StopGame()
        {
            _state = PlayState.None;
            _finishTimer = -1f;
            _scrollTime = -1f;
        }

        private void ClearBoard()
        {
            for (int i = 0; i < _blocks.Count; i++)
                if (_blocks[i].Rect != null) Destroy(_blocks[i].Rect.gameObject);
            _blocks.Clear();
            // A piece still falling is not yet in _blocks, so it is destroyed separately.
            if (_falling != null && _falling.Rect != null) Destroy(_falling.Rect.gameObject);
            _falling = null;
        }

        private RectTransform CreateLuggage(float width, Color color)
        {
            // Clones the hidden template under the stack origin, so pieces move with the scroll
            // and sway parents.
            GameObject go = Instantiate(_luggageTemplate, _stackOrigin);
            go.SetActive(true);
            RectTransform rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(width, 34f);
            // Resets rotation on the new clone so it starts upright.
            rect.localEulerAngles = Vector3.zero;
            go.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Makes the crane preview match the size and color of the next piece to be created.
        /// </summary>
        private void ApplyCraneLuggage()
        {
            _craneLuggage.sizeDelta = new Vector2(_width, 34f);
            _craneLuggageImage.color = _luggageColors[_colorIndex];
        }

        private float PickWidth()
        {
            // Fixed width unless the level mixes sizes, in which case a width is drawn uniformly
            // from MIXED_WIDTHS.
            if (!_level.MixedSizes) return LuggageLevelTable.LUGGAGE_WIDTH;
            return LuggageLevelTable.MIXED_WIDTHS[UnityEngine.Random.Range(0, LuggageLevelTable.MIXED_WIDTHS.Length)];
        }

        private void RefreshHud()
        {
            // Rounds up and clamps at 0, so 12.3 s left shows as 13 and an overrun shows 0;
            // untimed levels use 0.
            int sec = _level.TimeLimit > 0 ? Mathf.Max(0, Mathf.CeilToInt(_timeLeft)) : 0;
            // Skips the text rebuild when neither value has changed, since the timer calls this
            // every frame.
            if (sec == _hudSec && _layers == _hudLayers) return;
            _hudSec = sec;
            _hudLayers = _layers;
            _txtHud.text = _level.TimeLimit > 0
                ? string.Format(TXT_HUD_TIMED, _layers, _level.Goal, sec)
                : string.Format(TXT_HUD, _layers, _level.Goal);
        }

        private void RefreshWind()
        {
            bool hasWind = _level.Wind > 0f;
            _windBox.SetActive(hasWind);
            // The wind box is hidden when the level has no wind.
            if (!hasWind) return;
            string arrow = _windDir > 0 ? "→" : "←";
            _txtWind.text = string.Format(TXT_WIND, arrow, _level.Wind.ToString("0"))
                + (_level.WindChanges ? "\n<size=24>" + TXT_WIND_CHANGES + "</size>" : string.Empty);
        }

        private void RefreshWobbleBar()
        {
            // The fill width tracks the wobble, clamped to at most full.
            _wobbleFill.anchorMax = new Vector2(Mathf.Clamp01(_wobble), 1f);
            // The colors follow the star thresholds: green for three stars, orange for two and red
            // for one.
            _wobbleFillImage.color = _wobble < LuggageLevelTable.THREE_STAR_WOBBLE ? _wobbleGreen :
                _wobble < LuggageLevelTable.TWO_STAR_WOBBLE ? _wobbleOrange : _wobbleRed;
        }

        #endregion -------------------------------------------------------------------------

        GameObject Select(string name) => Utilities.Select(RootTransformCache, transform, name);

        private static string BuildSubTitle(ThemeMiniGameSession session)
        {
            return ThemeMiniGameDefine.SubTitleText(session);
        }

        private void ResolveWorldSize()
        {
            // Forces a layout pass so that the play area's rect is current before it is measured.
            Canvas.ForceUpdateCanvases();
            Rect rect = _playArea.rect;
            // For example, a 780 × 1400 play area gives a scale of 2 and a logical height of 700,
            // which puts the crane at Y 636.
            float scale = rect.width / LOGIC_WIDTH;
            _worldHeight = rect.height / scale;
            _world.localScale = new Vector3(scale, scale, 1f);
            _world.sizeDelta = new Vector2(LOGIC_WIDTH, _worldHeight);
        }
    }
}
