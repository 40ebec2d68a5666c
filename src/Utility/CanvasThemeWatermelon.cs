/*
 * Runs the melon-whacking mini game screen. Begin looks up the level, creates a
 * WatermelonSimulator and subscribes to its spawn and whack events. Update then steps the
 * simulator each frame with a capped delta and animates the nine holes and floating score texts
 * from its state. A tap on a hole goes through OnWhack to the simulator, which raises its OnWhack
 * event back here for the flash and score popup. When the simulator reports it is over, a result
 * panel appears and a short timer runs before Finish hands a clear or fail result to the session.
 * StopGame detaches the simulator, and a null simulator is what stops Update and taps; Begin,
 * Abort, Finish, the retry and quit clicks and OnDestroy all go through it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasThemeWatermelon : BaseUIController, IThemeMiniGame
    {
        private const float MAX_DELTA_TIME = 0.05f;     //卡頓時的遊戲時間
        private const float POP_IN_TIME = 0.12f;        //西瓜彈出/回收的動畫時間
        private const float FLASH_TIME = 0.26f;         //打中當下的閃爍（紅/灰）
        private const float SHAKE_AMPLITUDE = 14f;      //炸彈被打爆時的震動幅度
        private const float SHAKE_CYCLES = 2f;          //震動次數
        private const float FX_LIFE = 0.7f;             //分數飄字的存活時間
        private const float FX_RISE = 80f;              //分數飄字往上漂多遠
        private const float FX_OFFSET_Y = 110f;         //飄字由洞口頂端往上多少
        private const string HOLE_PREFIX = "hole_";     //洞的物件名 = 前綴 + 編號
        private const string RAW_SCORE = "score";
        private const string RAW_TARGET = "target";
        private const string RAW_MAX_COMBO = "maxCombo";
        private const string RAW_BOMBS = "bombs";
        private const int STR_LEVEL_TITLE = 40002;      //{0}關 {1}
        private const int STR_LEVEL = 40005;
        private const int STR_SCORE_TIME_VALUE = 40007; //{0}/{1}分 · {2}秒
        private const int STR_TIME_UP = 40016;
        private const int STR_RULE_TARGET = 40102;
        private const int STR_TAG_BOMB = 40103;         //炸彈約{0}%
        private const int STR_TAG_SPEED = 40104;        //難度×{0}
        private const int STR_SCORE_TIME = 40105;       //得分·時間
        private const int STR_MULTIPLIER = 40106;       //連擊加成
        private const int STR_RULE_STARS = 40107;       //★★{0}分、★★★{1}分
        private const int STR_RULE_BOMB = 40108;        //踩到炸彈-{0}分
        private const int STR_CLEAR = 40109;            //過關
        private const int STR_SCORE = 40110;            //得分{0}
        private const int STR_FAIL_REASON = 40111;      //得分{0}（目標{1}）

        private static string TXT_MELON => ThemeSeasonEvents.Msg(40117, "西瓜");
        private static string TXT_GOLD => ThemeSeasonEvents.Msg(40118, "金西瓜");
        private static string TXT_BOMB => ThemeSeasonEvents.Msg(40119, "炸彈");
        private static string TXT_HINT => ThemeSeasonEvents.Msg(40120, "點冒出來的西瓜！別點炸彈");

        private static readonly Color _melonColor = new Color32(0x3f, 0xb3, 0x4f, 0xff);
        private static readonly Color _goldColor = new Color32(0xff, 0xd4, 0x1f, 0xff);
        private static readonly Color _bombColor = new Color32(0x2b, 0x2b, 0x33, 0xff);
        private static readonly Color _holeColor = new Color32(0x0a, 0x6f, 0x9a, 0xff);
        private static readonly Color _smashColor = new Color32(0xff, 0x6a, 0x6a, 0xff);
        private static readonly Color _boomColor = new Color32(0x55, 0x55, 0x60, 0xff);
        private static readonly Color _scoreColor = Color.white;
        private static readonly Color _penaltyColor = new Color32(0xff, 0x5a, 0x5a, 0xff);

        public ThemeMiniGameType Type => ThemeMiniGameType.Watermelon;

        /// <summary>
        /// Filled in InitializeUI in the same index order as the simulator's holes, so index i
        /// means the same hole on both sides.
        /// </summary>
        private readonly HoleView[] _holes = new HoleView[WatermelonSimulator.HOLE_COUNT];      //9個洞
        private readonly List<FloatText> _floatTexts = new List<FloatText>();                   //正在飄的得分字樣
        private readonly Stack<FloatText> _floatTextPool = new Stack<FloatText>();              //飄字沒在用的物件
        private RectTransform _fxLayer;
        private GameObject _fxTemplate;     //飄字範本
        private Text _txtTitle;
        private Text _txtSubTitle;
        private Text _txtHud;
        private Text _txtRule;
        private GameObject _hint;           //操作提示
        private GameObject _resultDim;      //結算遮罩
        private Text _txtResult;
        private ThemeMiniGameSession _session;  //這次遊戲的綜合
        private WatermelonSimulator _simulator; //西瓜邏輯
        /// <summary>
        /// -1 means no countdown is running; ShowResult sets it positive, and Update calls Finish
        /// once it reaches zero.
        /// </summary>
        private float _finishTimer = -1f;       //遊戲結束後等幾秒再離開
        /// <summary>
        /// These hold the last values RefreshHud drew. -1 never matches a real reading, so
        /// resetting them forces the next redraw.
        /// </summary>
        private int _hudSec = -1;
        private int _hudScore = -1;
        private int _hudCombo = -1;

        /// <summary>
        /// Starts or restarts a level for the session. StopGame runs first so that a simulator left
        /// from an earlier call stops raising events into this view before a new one is created.
        /// </summary>
        public void Begin(ThemeMiniGameSession session)
        {
            StopGame();
            _session = session;
            // Levels are numbered from 1. An unknown number gives null, and the session is quit
            // instead of started.
            WatermelonLevelData level = WatermelonLevelTable.Get(session.Level);
            if (level == null)
            {
                Debug.LogError($"[Watermelon] 無此關卡 {session.Level}", this);
                session.Quit();
                return;
            }

            // Hides items, flashes and popups left over from the previous round.
            ClearBoard();
            // Seeded from the tick count, so each play gets a different spawn sequence.
            _simulator = new WatermelonSimulator(level, System.Environment.TickCount);
            _simulator.OnSpawn += OnItemSpawn;
            _simulator.OnWhack += OnItemWhack;

            _finishTimer = -1f;
            _txtTitle.text = string.Format(Loc(STR_LEVEL_TITLE), session.Level, Loc(level.NameId));
            _txtSubTitle.text = BuildSubTitle(session);
            // Example for a level with target 500: the star part of the rule shows 700 and 900,
            // taken from Star2Score and Star3Score.
            _txtRule.text = $"{string.Format(Loc(STR_RULE_TARGET), WatermelonSimulator.DURATION.ToString("0"), level.Target)}（{BuildTags(level)}）\n" +
                            $"{string.Format(Loc(STR_RULE_STARS), _simulator.Star2Score, _simulator.Star3Score)}｜{string.Format(Loc(STR_RULE_BOMB), WatermelonSimulator.BOMB_PENALTY)}";
            _hint.SetActive(true);
            _resultDim.SetActive(false);
            // Forces RefreshHud to redraw even if the new round happens to match the last numbers
            // drawn.
            _hudSec = _hudScore = _hudCombo = -1;
            RefreshHud();
            ShowCanvas();
        }

        /// <summary>
        /// Stops the round without reporting a result and hides the canvas. The session is dropped,
        /// so retry and quit clicks do nothing afterwards.
        /// </summary>
        public void Abort()
        {
            StopGame();
            ClearBoard();
            _session = null;
            HideCanvas();
        }

        #region 生命週期
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Children are looked up by name, so the prefab must provide each of these names.
            _fxLayer = Select("FxLayer").GetComponent<RectTransform>();
            _fxTemplate = Select("txt_Fx");
            _txtTitle = Select("txt_Title").GetComponent<Text>();
            _txtSubTitle = Select("txt_SubTitle").GetComponent<Text>();
            _txtHud = Select("txt_Hud").GetComponent<Text>();
            _txtRule = Select("txt_Rule").GetComponent<Text>();
            _hint = Select("txt_Hint");
            _resultDim = Select("img_ResultDim");
            _txtResult = Select("txt_Result").GetComponent<Text>();

            _hint.GetComponent<Text>().text = TXT_HINT;
            ThemeMiniGameDefine.ApplySkeletonButtonText(Select("btn_Retry"), Select("btn_Quit"), Select("btn_Back"));

            // The template stays hidden; CreateFloatText clones it for each popup.
            _fxTemplate.SetActive(false);
            for (int i = 0; i < _holes.Length; i++)
            {
                // Holes must be named hole_0 up to hole_8, and each needs an img_Item child that
                // holds a txt_Item text.
                Transform holeTransform = Select(HOLE_PREFIX + i).transform;
                Transform itemTransform = holeTransform.Find("img_Item");

                RectTransform hole = holeTransform as RectTransform;
                // BasePosition records the layout position so the bomb shake can be undone and
                // popups can be placed above the hole.
                _holes[i] = new HoleView
                {
                    Rect = hole,
                    BasePosition = hole.anchoredPosition,
                    Hole = holeTransform.GetComponent<Image>(),
                    Item = itemTransform as RectTransform,
                    ItemImage = itemTransform.GetComponent<Image>(),
                    ItemText = itemTransform.Find("txt_Item").GetComponent<Text>()
                };
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Select("btn_Retry").GetComponent<ClickEvent>().OnClickCall = OnRetryClick;
            Select("btn_Quit").GetComponent<ClickEvent>().OnClickCall = OnQuitClick;
            Select("btn_Back").GetComponent<ClickEvent>().OnClickCall = OnQuitClick;

            for (int i = 0; i < _holes.Length; i++)
            {
                // Copied on each iteration because the lambda would otherwise capture the shared
                // loop variable, and every hole would report the last index.
                int index = i;
                EventTrigger eventTrigger = _holes[i].Hole.gameObject.AddComponent<EventTrigger>();
                // PointerDown fires when the finger touches, without waiting for release, so quick
                // taps on short-lived items count.
                EventTrigger.Entry point = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                point.callback.AddListener(_ => OnWhack(index));
                eventTrigger.triggers.Add(point);
            }
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas stays hidden until Begin is called.
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            // Detaches from the simulator's events before the object goes away.
            StopGame();
            base.OnDestroy();
        }
        #endregion

        #region Update
        /// <summary>
        /// Each frame runs in this order: step the game, show the result on the frame the round
        /// ends, animate, refresh the HUD, then run the exit countdown.
        /// </summary>
        private void Update()
        {
            if (_simulator == null)
            {
                return;
            }

            // Game time is capped at 0.05 s per frame, so a hitch slows the round instead of
            // letting items expire or the clock jump. A 0.2 s frame advances the game only 0.05 s.
            float deltaTime = Mathf.Min(MAX_DELTA_TIME, Time.unscaledDeltaTime);
            // Comparing the state before and after Step catches the single frame on which the
            // round ends, so ShowResult runs once.
            bool wasOver = _simulator.IsOver;
            _simulator.Step(deltaTime);
            if (!wasOver && _simulator.IsOver)
            {
                ShowResult();
            }

            // Animations keep running after the round ends, so flashes and popups finish under the
            // result panel.
            UpdateHoles(deltaTime);
            UpdateFloatTexts(deltaTime);
            RefreshHud();

            if (_finishTimer < 0f)
            {
                return;
            }
            // The exit delay counts real frame time, not the capped value.
            _finishTimer -= Time.unscaledDeltaTime;
            if (_finishTimer <= 0f)
            {
                // Finish calls StopGame, so this is the last frame that does any work.
                Finish();
            }
        }
        #endregion

        /// <summary>
        /// 點了某個洞口。玩家的操作只有這一件事。
        /// </summary>
        private void OnWhack(int index)
        {
            if (_simulator == null || _simulator.IsOver)
            {
                return;
            }
            // Whack returns true only when the hole held something, so the hint hides on the first
            // hit, even if that hit is a bomb.
            if (_simulator.Whack(index))
            {
                _hint.SetActive(false);
            }
        }

        private void ShowResult()
        {
            // Example: a clear with 2 stars shows the clear text followed by ★★, with the score on
            // a smaller line below.
            bool cleared = _simulator.Cleared;
            _resultDim.SetActive(true);

            string score = string.Format(Loc(STR_SCORE), _simulator.Score);
            _txtResult.text = cleared
                ? Loc(STR_CLEAR) + new string('★', _simulator.Stars) + $"\n<size=28>{score}</size>"
                : Loc(STR_TIME_UP) + $"\n<size=28>{score}</size>";
            // A cleared round leaves after 0.9 s and a failed one after 1.3 s.
            _finishTimer = cleared ? 0.9f : 1.3f;
        }

        private void Finish()
        {
            // Both are copied before StopGame nulls the fields, so the result is built from the
            // finished simulator.
            ThemeMiniGameSession session = _session;
            WatermelonSimulator simulator = _simulator;
            StopGame();

            // Nothing is reported when there is no session or simulator to report on.
            if (session == null || simulator == null)
            {
                return;
            }

            ThemeMiniGameResult result = simulator.Cleared
                ? ThemeMiniGameResult.Clear(session.Level, simulator.Stars)
                : ThemeMiniGameResult.Fail(session.Level, string.Format(Loc(STR_FAIL_REASON), simulator.Score, simulator.Level.Target));
            // The raw numbers are attached under the RAW_ keys alongside the pass or fail outcome.
            result.SetRaw(RAW_SCORE, simulator.Score)
                .SetRaw(RAW_TARGET, simulator.Level.Target)
                .SetRaw(RAW_MAX_COMBO, simulator.MaxCombo)
                .SetRaw(RAW_BOMBS, simulator.Bombs);
            session.Finish(result);
        }

        private void OnRetryClick()
        {
            if (_session == null)
            {
                return;
            }
            // Stopping first keeps the old simulator from raising events while the session sets up
            // the retry.
            StopGame();
            _session.Retry();
        }

        private void OnQuitClick()
        {
            if (_session == null)
            {
                return;
            }
            StopGame();
            _session.Quit();
        }

        #region 輔助
        private static string BuildSubTitle(ThemeMiniGameSession session)
        {
            return ThemeMiniGameDefine.SubTitleText(session);
        }

        /// <summary>
        /// Example: BombRate 0.22 with Speed 1.1 gives the bomb tag with 22 and the speed tag with
        /// 1.1. At Speed 1 only the bomb tag is shown.
        /// </summary>
        private static string BuildTags(WatermelonLevelData level)
        {
            string tag = string.Format(Loc(STR_TAG_BOMB), Mathf.RoundToInt(level.BombRate * 100f));
            return level.Speed > 1f ? $"{tag}・{string.Format(Loc(STR_TAG_SPEED), level.Speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))}" : tag;
        }

        /// <summary>
        /// Ids are turned into strings because the localization manager is looked up by string.
        /// </summary>
        private static string Loc(int id) => LocalizationMGR.Inst.GetLocalizedString(id.ToString());

        /// <summary>
        /// Unsubscribes and drops the simulator, which halts Update, taps and HUD refresh. Clearing
        /// the exit timer cancels a pending Finish. When there is no simulator, only the timer is
        /// reset.
        /// </summary>
        private void StopGame()
        {
            _finishTimer = -1f;
            if (_simulator == null)
            {
                return;
            }
            _simulator.OnSpawn -= OnItemSpawn;
            _simulator.OnWhack -= OnItemWhack;
            _simulator = null;
        }
        #endregion

        private void RefreshHud()
        {
            if (_simulator == null)
            {
                return;
            }

            // Seconds are rounded up, so 29.3 s left shows 30, and 0 appears only once time is up.
            int sec = Mathf.CeilToInt(_simulator.RemainTime);
            // The multiplier follows from Combo, so these three values are enough to tell whether
            // the text changed.
            if (sec == _hudSec && _simulator.Score == _hudScore && _simulator.Combo == _hudCombo)
            {
                return;
            }
            _hudSec = sec;
            _hudScore = _simulator.Score;
            _hudCombo = _simulator.Combo;

            // _session?.Level leaves the level number blank if the session has been dropped.
            _txtHud.text = $"{Loc(STR_LEVEL)} {_session?.Level}｜{Loc(STR_SCORE_TIME)} {string.Format(Loc(STR_SCORE_TIME_VALUE), _simulator.Score, _simulator.Level.Target, sec)}\n" +
                           $"{Loc(STR_MULTIPLIER)} ×{_simulator.Multiplier.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}";
        }

        #region 檯面動畫
        /// <summary>
        /// Colors and labels the item by its type; any type other than Gold or Bomb is shown as a
        /// plain melon.
        /// </summary>
        private void OnItemSpawn(int index, WatermelonItem item)
        {
            HoleView view = _holes[index];
            switch (item.Type)
            {
                case WatermelonItemType.Gold:
                    view.ItemImage.color = _goldColor;
                    view.ItemText.text = TXT_GOLD;
                    break;
                case WatermelonItemType.Bomb:
                    view.ItemImage.color = _bombColor;
                    view.ItemText.text = TXT_BOMB;
                    break;
                default:
                    view.ItemImage.color = _melonColor;
                    view.ItemText.text = TXT_MELON;
                    break;
            }
            view.Item.localScale = Vector3.zero;    //等 Update 把它彈出來
            view.Item.gameObject.SetActive(true);
        }

        private void OnItemWhack(int index, WatermelonItem item, int delta)
        {
            HoleView view = _holes[index];
            // For bombs, delta is zero or negative, so the popup shows its size after a minus
            // sign: a delta of -20 shows −20.
            bool isBomb = item.Type == WatermelonItemType.Bomb;
            view.FlashTime = FLASH_TIME;
            view.FlashIsBomb = isBomb;
            AddFloatText(view, isBomb ? $"−{-delta}" : $"+{delta}", isBomb ? _penaltyColor : _scoreColor);
        }

        /// <summary>
        /// Mirrors the simulator each frame. An empty hole hides its item, whether it was hit or
        /// timed out, and a live item grows with its age. Then any hit flash counts down and is
        /// undone when it expires.
        /// </summary>
        private void UpdateHoles(float deltaTime)
        {
            for (int i = 0; i < _holes.Length; i++)
            {
                HoleView view = _holes[i];
                WatermelonItem item = _simulator != null ? _simulator.GetHole(i) : null;
                if (item == null)
                {
                    if (view.Item.gameObject.activeSelf)
                    {
                        view.Item.gameObject.SetActive(false);
                    }
                }
                else
                {
                    // Example: at Age 0.06 the item is at half size; from 0.12 s on it stays at
                    // full size.
                    view.Item.localScale = Vector3.one * Mathf.Clamp01(item.Age / POP_IN_TIME);
                }

                if (view.FlashTime <= 0f)
                {
                    continue;
                }
                view.FlashTime -= deltaTime;
                if (view.FlashTime <= 0f)
                {
                    ResetHoleFlash(view);
                    continue;
                }
                // The hole flashes red for a melon and grey for a bomb.
                view.Hole.color = view.FlashIsBomb ? _boomColor : _smashColor;
                if (view.FlashIsBomb)
                {
                    // The phase runs from 0 to 1 over the flash, giving two full sideways swings
                    // of up to 14 px. At one eighth of the way, with FlashTime about 0.2275, the
                    // offset is the full 14 px.
                    float shake = Mathf.Sin((1f - view.FlashTime / FLASH_TIME) * Mathf.PI * 2f * SHAKE_CYCLES) * SHAKE_AMPLITUDE;
                    view.Rect.anchoredPosition = view.BasePosition + new Vector2(shake, 0f);
                }
            }
        }
        #endregion

        #region 飄分
        /// <summary>
        /// Reuses a pooled popup when one is free and otherwise clones the template.
        /// </summary>
        private void AddFloatText(HoleView hole, string text, Color color)
        {
            FloatText floatText = _floatTextPool.Count > 0 ? _floatTextPool.Pop() : CreateFloatText();
            floatText.Position = hole.BasePosition + new Vector2(0f, FX_OFFSET_Y);
            floatText.Time = 0f;
            floatText.Text.text = text;
            // Setting the color also restores full alpha on a reused popup that had faded out.
            floatText.Text.color = color;
            floatText.Rect.anchoredPosition = floatText.Position;
            floatText.Rect.gameObject.SetActive(true);
            _floatTexts.Add(floatText);
        }

        private void UpdateFloatTexts(float deltaTime)
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = _floatTexts.Count - 1; i >= 0; i--)
            {
                FloatText floatText = _floatTexts[i];
                floatText.Time += deltaTime;
                if (floatText.Time >= FX_LIFE)
                {
                    floatText.Rect.gameObject.SetActive(false);
                    _floatTexts.RemoveAt(i);
                    _floatTextPool.Push(floatText);
                    continue;
                }
                // Example: at 0.35 s a popup is 40 px above its start at half opacity.
                float progress = floatText.Time / FX_LIFE;
                floatText.Rect.anchoredPosition = floatText.Position + new Vector2(0f, progress * FX_RISE);
                Color faded = floatText.Text.color;
                faded.a = 1f - progress;
                floatText.Text.color = faded;
            }
        }
        #endregion

        /// <summary>
        /// 收掉所有西瓜與飄字。Abort 時要清掉，否則下一關背景還看得到。
        /// </summary>
        private void ClearBoard()
        {
            // Views are still null before InitializeUI has built them, so those are skipped.
            foreach (HoleView view in _holes)
            {
                if (view == null)
                {
                    continue;
                }
                view.Item.gameObject.SetActive(false);
                ResetHoleFlash(view);
            }
            // Active popups go back to the pool instead of being destroyed.
            foreach (FloatText floatText in _floatTexts)
            {
                floatText.Rect.gameObject.SetActive(false);
                _floatTextPool.Push(floatText);
            }
            _floatTexts.Clear();
            if (_resultDim != null)
            {
                _resultDim.SetActive(false);
            }
        }

        /// <summary>
        /// Restores the hole's color and layout position after a flash or a bomb shake.
        /// </summary>
        private static void ResetHoleFlash(HoleView view)
        {
            view.FlashTime = 0f;
            view.Hole.color = _holeColor;
            view.Rect.anchoredPosition = view.BasePosition;
        }

        /// <summary>
        /// Clones are parented under the effects layer and kept for reuse through the pool.
        /// </summary>
        private FloatText CreateFloatText()
        {
            GameObject go = Instantiate(_fxTemplate, _fxLayer);
            return new FloatText { Rect = go.GetComponent<RectTransform>(), Text = go.GetComponent<Text>() };
        }

        private GameObject Select(string name) => Utilities.Select(RootTransformCache, transform, name);

        private class HoleView
        {
            public RectTransform Rect;
            public Vector2 BasePosition;
            public Image Hole;
            public RectTransform Item;
            public Image ItemImage;
            public Text ItemText;
            public float FlashTime;
            public bool FlashIsBomb;
        }

        private class FloatText
        {
            public RectTransform Rect;
            public Text Text;
            public Vector2 Position;
            public float Time;
        }
    }
}
