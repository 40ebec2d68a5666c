/*
 * Runs the display side of a tap-the-firework minigame. Begin looks up the session's level in
 * FireworksLevelTable, builds a FireworksSimulator and subscribes to its spawn, judge and
 * group-bonus events. Each Update steps the simulator with a capped delta time, then syncs pooled
 * rocket views, sparks and floating texts to the simulator's state. Taps are turned from screen
 * points into a logic x and passed to Tap. When the game ends, a result overlay shows, and after a
 * short delay Finish hands a result with raw counts to the session. InitializeUI must have cached
 * the nodes before Begin runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility.UI;

namespace Utility
{
	/// <summary>
	/// 煙火小遊戲 View：純表現層，所有規則交給 FireworksSimulator。
	/// PlayArea 的 x 範圍固定對應遊戲邏輯寬，邏輯尺寸一律 × _scale 換成顯示像素。
	/// 表現層全部物件池化：火箭、爆炸火花、完美／Miss 文字各自一個池。
	/// </summary>
	public class CanvasThemeFireworks : BaseUIController, IThemeMiniGame
	{
		/// <summary>
		/// Sets the display scale. A PlayArea 780 px wide gives _scale = 780 / 390 = 2, so one
		/// logic unit draws as 2 px.
		/// </summary>
		const float LOGIC_WIDTH   = 390f;    // 規則空間寬度，火箭與火花都吃這個座標系
		/// <summary>
		/// Caps the step size, not the clock. A 0.5 s hitch still advances the game by only 0.05 s,
		/// so the game briefly slows instead of jumping ahead.
		/// </summary>
		const float MAX_DELTA_TIME = 0.05f;  // 單幀上限，避免前景回來時火箭整批穿頂爆掉

		/// <summary>
		/// The sparks of one burst are spaced evenly around a circle, 360 / 26 ≈ 13.8° apart. Each
		/// gets a speed of 90 + 0–60, so from 90 to 150 logic units per second.
		/// </summary>
		const int   SPARK_COUNT       = 26;     // 每枚爆炸火花數
		const float SPARK_SPEED_MIN   = 90f;
		const float SPARK_SPEED_RANGE = 60f;
		/// <summary>
		/// Added to the logic y velocity each second. Logic y grows downward, so sparks arc down as
		/// they fade.
		/// </summary>
		const float SPARK_GRAVITY     = 120f;
		const float SPARK_LIFE        = 1.1f;   // 火花淡出秒數
		const float FX_LIFE           = 0.8f;   // 完美／Miss 文字淡出秒數
		const float FX_RISE_SPEED     = 30f;    // 文字上飄速度（邏輯像素／秒）
		const float FX_OFFSET_Y       = 20f;    // 文字出現在火箭上方一點
		const float FX_BONUS_OFFSET_Y = 26f;    // 雙發／一排 +1 額外往上，避開完美／好
		/// <summary>
		/// Applied to the dot together with a white colour when IsNearApex turns true, and undone
		/// when it turns false.
		/// </summary>
		const float NEAR_SCALE        = 1.4f;   // 進入巔峰區時亮點放大倍數

		// 結果原始數據 key
		const string RAW_PERFECT = "perfect";
		/// <summary>
		/// Keys under which Finish stores perfect count, miss count and the level's Need on the
		/// result.
		/// </summary>
		const string RAW_MISS    = "miss";
		const string RAW_NEED    = "need";

		/// <summary>
		/// Indexed by rocket.ColorIndex modulo the array length of 6 in RocketColor.
		/// </summary>
		static readonly Color[] _rocketColors = new Color[]
		{
			new Color32(255,  90, 122, 255),
			new Color32(255, 212,  31, 255),
			new Color32( 90, 209, 255, 255),
			new Color32(154, 255, 106, 255),
			new Color32(199, 139, 255, 255),
			new Color32(255, 154,  60, 255),
		};
		/// <summary>
		/// Used for dud rockets in place of the palette, including their bonus text colour.
		/// </summary>
		static readonly Color _dudColor  = new Color32(122, 116, 136, 255);
		static readonly Color _missColor = new Color32(170, 170, 170, 255);

		// 文字（訊息編號 + 繁中預設）
		static string TXT_PERFECT { get { return ThemeSeasonEvents.Msg(40010, "完美！"); } }
		static string TXT_GOOD    { get { return ThemeSeasonEvents.Msg(40011, "不錯"); } }
		static string TXT_EARLY   { get { return ThemeSeasonEvents.Msg(40012, "太早了"); } }
		static string TXT_DROPPED { get { return ThemeSeasonEvents.Msg(40013, "掉下去了"); } }
		static string TXT_DUD     { get { return ThemeSeasonEvents.Msg(40014, "是啞彈！"); } }
		static string TXT_CLEAR   { get { return ThemeSeasonEvents.Msg(40015, "達成！"); } }
		static string TXT_TIME_UP { get { return ThemeSeasonEvents.Msg(40016, "時間到"); } }
		static string TXT_HINT    { get { return ThemeSeasonEvents.Msg(40009, "煙火飛到最高點時點它！"); } }
		/// <summary>
		/// {0} is filled with a fixed "40" and {1} with the level's Need. The dud variant is picked
		/// when DudRate is above zero.
		/// </summary>
		static string TXT_RULE_GOAL                   { get { return ThemeSeasonEvents.Msg(40003, "{0} 秒內 {1} 發完美"); } }
		static string TXT_RULE_GOAL_DUD               { get { return ThemeSeasonEvents.Msg(40048, "{0} 秒內 {1} 發完美（有啞彈）"); } }
		static string TXT_RULE_STARS                  { get { return ThemeSeasonEvents.Msg(40019, "失誤 {0} 次內 ★★★、{1} 次內 ★★"); } }
		static string TXT_RULE_TIP_DUD                { get { return ThemeSeasonEvents.Msg(40020, "灰色✕是啞彈，別點"); } }
		static string TXT_RULE_TIP_MISS               { get { return ThemeSeasonEvents.Msg(40021, "太早點或掉下去算失誤"); } }
		static string TXT_HUD_PERFECT                 { get { return ThemeSeasonEvents.Msg(40006, "完美／時間"); } }
		/// <summary>
		/// {0} is the perfect count, {1} is Need and {2} is the whole seconds left, rounded up.
		/// </summary>
		static string TXT_HUD_VALUE                   { get { return ThemeSeasonEvents.Msg(40007, "{0} / {1}｜{2}s"); } }
		static string TXT_HUD_MISS                    { get { return ThemeSeasonEvents.Msg(40008, "失誤"); } }
		static string TXT_RESULT_STAT                 { get { return ThemeSeasonEvents.Msg(40017, "完美 {0}・失誤 {1}"); } }
		static string TXT_RETRY                       { get { return ThemeSeasonEvents.Msg(40022, "重來"); } }
		static string TXT_QUIT                        { get { return ThemeSeasonEvents.Msg(40023, "放棄"); } }
		static string TXT_BACK                        { get { return ThemeSeasonEvents.Msg(40047, "返回"); } }
		/// <summary>
		/// Shown as the fail reason, with the perfect count and the level's Need.
		/// </summary>
		static string TXT_FAIL_REASON                 { get { return ThemeSeasonEvents.Msg(40018, "時間到，完美 {0} / {1}"); } }
		static string TXT_DOUBLE_BONUS                { get { return ThemeSeasonEvents.Msg(40028, "雙發全中 +1"); } }
		static string TXT_SALVO_BONUS                 { get { return ThemeSeasonEvents.Msg(40029, "一排全中 +1"); } }

		// ────────── 節點快取（InitializeUI 尋址一次）──────────
		RectTransform _playArea;
		RectTransform _layer;
		GameObject _rocketTemplate;
		GameObject _apexTemplate;
		GameObject _sparkTemplate;
		GameObject _fxTemplate;

		Text _txtTitle;
		Text _txtSubTitle;
		Text _txtHud;
		Text _txtRule;
		GameObject _hint;
		GameObject _resultDim;
		Text _txtResult;
		Text _txtRetry;
		Text _txtQuit;
		Text _txtBack;

		// ────────── 執行狀態 ──────────
		ThemeMiniGameSession _session;
		FireworksSimulator _simulator;
		/// <summary>
		/// Maps simulator rocket Id to its on-screen view. Entries are added by OnRocketSpawn and
		/// removed by the sweep in UpdateRockets once the rocket drops out of the simulator's
		/// Rockets list.
		/// </summary>
		readonly Dictionary<int, RocketView> _rocketViews = new Dictionary<int, RocketView>();
		readonly Stack<RocketView> _rocketPool = new Stack<RocketView>();
		readonly List<Spark> _sparks = new List<Spark>();
		readonly Stack<Spark> _sparkPool = new Stack<Spark>();
		readonly List<FloatText> _floatTexts = new List<FloatText>();
		readonly Stack<FloatText> _floatTextPool = new Stack<FloatText>();
		/// <summary>
		/// Holds ids to recycle, because RecycleRocket removes dictionary entries, which cannot
		/// happen while that dictionary is being enumerated.
		/// </summary>
		readonly List<int> _removeBuffer = new List<int>();
		float _scale = 1f;
		/// <summary>
		/// A value of -1 means no finish is pending. ShowResult sets it to a positive delay, and
		/// Update counts it down to Finish.
		/// </summary>
		float _finishTimer = -1f;
		/// <summary>
		/// Increases once per UpdateRockets. Views stamped with the current value are live, and any
		/// view left unstamped is recycled.
		/// </summary>
		int _rocketFrame;

		// HUD 快取：秒數／次數沒變就不動 Text
		int _hudSec = -1;
		int _hudPerfect = -1;
		int _hudMiss = -1;

		public ThemeMiniGameType Type
		{
			get { return ThemeMiniGameType.Fireworks; }
		}

		public void Begin(ThemeMiniGameSession session)
		{
			// Detaches any earlier simulator first, so a restart never leaves old event handlers
			// firing into this view.
			StopGame();

			_session = session;
			FireworksLevelData data = FireworksLevelTable.Get(session.Level);
			if (data == null)
			{
				Debug.LogError(string.Format("[Fireworks] 無此關卡 {0}", session.Level), this);
				// An unknown level ends the session at once, and no simulator is created.
				session.Quit();
				return;
			}

			// Returns every rocket, spark and text from a previous run to the pools before the new
			// simulator starts emitting events.
			ClearBoard();

			// 以 PlayArea 實際尺寸決定縮放
			Canvas.ForceUpdateCanvases();
			Rect rect = _playArea.rect;
			_scale = rect.width / LOGIC_WIDTH;

			// Logic height is the pixel height over the scale. A 780×1200 area gives scale 2 and a
			// logic height of 600. The tick count seeds the simulator's randomness.
			_simulator = new FireworksSimulator(data,
				LOGIC_WIDTH,
				rect.height / _scale,
				System.Environment.TickCount);
			_simulator.OnSpawn += OnRocketSpawn;
			_simulator.OnJudge += OnRocketJudge;
			_simulator.OnGroupBonus += OnRocketGroupBonus;
			_finishTimer = -1f;

			_txtTitle.text = ThemeMiniGameDefine.TitleText(session.Level, data.Title);
			_txtSubTitle.text = ThemeMiniGameDefine.SubTitleText(session);
			bool hasDud = data.DudRate > 0f;
			// The seconds value and the star thresholds 2 and 5 are literals here, not read from
			// the level data or the simulator.
			_txtRule.text = string.Format(hasDud ? TXT_RULE_GOAL_DUD : TXT_RULE_GOAL,
					40f.ToString("0"), data.Need) + "\n"
				+ string.Format(TXT_RULE_STARS, 2, 5)
				+ "｜" + (hasDud ? TXT_RULE_TIP_DUD : TXT_RULE_TIP_MISS);
			_txtRetry.text = TXT_RETRY;
			_txtQuit.text = TXT_QUIT;
			_txtBack.text = TXT_BACK;

			_hint.GetComponent<Text>().text = TXT_HINT;
			_hint.SetActive(true);
			_resultDim.SetActive(false);

			// Setting the HUD cache to -1 makes RefreshHud see a change and rewrite the text
			// immediately.
			_hudSec = _hudPerfect = _hudMiss = -1;
			RefreshHud();
			ShowCanvas();
		}

		/// <summary>Session Abort 時呼叫：停遊戲、清畫面、不發結果。</summary>
		public void Abort()
		{
			// Unlike Finish, this clears the board and hides the canvas without building a result,
			// and it drops the session so later button clicks do nothing.
			StopGame();
			ClearBoard();
			_session = null;
			HideCanvas();
		}

		// ────────── BaseUIController 覆寫 ──────────

		protected override void InitializeUI()
		{
			base.InitializeUI();

			_playArea = this.GetCachedComponent<RectTransform>("PlayArea");
			_layer = this.GetCachedComponent<RectTransform>("FireworksLayer");
			_rocketTemplate = GetCachedGameObject("item_Rocket");
			_apexTemplate = GetCachedGameObject("item_Apex");
			_sparkTemplate = GetCachedGameObject("item_Spark");
			_fxTemplate = GetCachedGameObject("txt_Fx");

			_txtTitle = this.GetCachedComponent<Text>("txt_Title");
			_txtSubTitle = this.GetCachedComponent<Text>("txt_SubTitle");
			_txtHud = this.GetCachedComponent<Text>("txt_Hud");
			_txtRule = this.GetCachedComponent<Text>("txt_Rule");
			_hint = GetCachedGameObject("txt_Hint");
			_resultDim = GetCachedGameObject("img_ResultDim");
			_txtResult = this.GetCachedComponent<Text>("txt_Result");
			// Button captions live on a child named txt_Label under each button.
			_txtRetry = GetCachedGameObject("btn_Retry").transform.Find("txt_Label").GetComponent<Text>();
			_txtQuit = GetCachedGameObject("btn_Quit").transform.Find("txt_Label").GetComponent<Text>();
			_txtBack = GetCachedGameObject("btn_Back").transform.Find("txt_Label").GetComponent<Text>();

			// 模板之後都靠複製；模板本身不顯示
			_rocketTemplate.SetActive(false);
			_apexTemplate.SetActive(false);
			_sparkTemplate.SetActive(false);
			_fxTemplate.SetActive(false);
		}

		protected override void InitializeUIClickEvent()
		{
			base.InitializeUIClickEvent();

			this.GetCachedComponent<ClickEvent>("btn_Retry").OnClickCall = OnRetryClick;
			this.GetCachedComponent<ClickEvent>("btn_Quit").OnClickCall = OnQuitClick;
			this.GetCachedComponent<ClickEvent>("btn_Back").OnClickCall = OnQuitClick;

			// Listens for PointerDown so a tap counts on press, which keeps timing at the apex
			// tight.
			EventTrigger trigger = GetCachedGameObject("img_TapArea").AddComponent<EventTrigger>();
			EventTrigger.Entry entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
			entry.callback.AddListener(data => OnTap((PointerEventData)data));
			trigger.triggers.Add(entry);
		}

		protected override void InitializeData()
		{
			base.InitializeData();
			// The canvas stays hidden until Begin calls ShowCanvas.
			HideCanvas();
		}

		protected override void OnDestroy()
		{
			// Unsubscribes from the simulator so its events cannot reach a destroyed view.
			StopGame();
			base.OnDestroy();
		}

		void Update()
		{
			if (_simulator == null)
			{
				return;
			}

			// 單幀 delta time 設上限
			float deltaTime = Mathf.Min(MAX_DELTA_TIME, Time.unscaledDeltaTime);

			// Remembering the state before Step makes ShowResult run only on the frame the game
			// ends. A game ended by OnTap is already over here, so its result is not shown twice.
			bool wasOver = _simulator.IsOver;
			_simulator.Step(deltaTime);
			if (!wasOver && _simulator.IsOver)
			{
				ShowResult();
			}

			// Visuals keep updating after the game ends, so bursts and texts finish animating
			// during the result delay.
			UpdateRockets();
			UpdateSparks(deltaTime);
			UpdateFloatTexts(deltaTime);
			RefreshHud();

			if (_finishTimer >= 0f)
			{
				// The finish delay uses the raw frame time, not the capped one, so it lasts real
				// seconds even during hitches.
				_finishTimer -= Time.unscaledDeltaTime;
				if (_finishTimer <= 0f)
				{
					Finish();
				}
			}
		}

		// ────────── 點擊 ──────────

		void OnTap(PointerEventData data)
		{
			// Taps after the game ends are ignored, though the overlay stays until Finish.
			if (_simulator == null || _simulator.IsOver)
			{
				return;
			}

			// Taps whose point cannot be mapped into the play area's plane are dropped, and the
			// hint stays visible.
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_playArea, data.position, data.pressEventCamera, out Vector2 localPoint))
			{
				return;
			}

			_hint.SetActive(false);
			// localPoint is measured from the pivot, so subtracting xMin measures from the left
			// edge. With a centred pivot, a width of 780 and a scale of 2, a tap at local x 0
			// gives (0 + 390) / 2 = 195, the logic centre.
			float logicX = (localPoint.x - _playArea.rect.xMin) / _scale;
			_simulator.Tap(logicX);

			// A tap can end the game, for example by reaching Need, so the result is checked here
			// as well as in Update.
			if (_simulator.IsOver)
			{
				ShowResult();
			}
		}

		// ────────── 結算 ──────────

		void ShowResult()
		{
			bool cleared = _simulator.Cleared;
			_resultDim.SetActive(true);
			string stat = string.Format(TXT_RESULT_STAT, _simulator.Perfect, _simulator.Miss);
			// Shows one ★ per star on a clear. The stat line is set smaller with rich-text size
			// tags.
			_txtResult.text = cleared
				? TXT_CLEAR + new string('★', _simulator.Stars) + "\n<size=28>" + stat + "</size>"
				: TXT_TIME_UP + "\n<size=28>" + stat + "</size>";

			// A clear waits 0.9 s before Finish, and a time-up waits 1.3 s.
			_finishTimer = cleared ? 0.9f : 1.3f;
		}

		void Finish()
		{
			// Copies the session and simulator first, because StopGame nulls _simulator before the
			// result is built from it.
			ThemeMiniGameSession session = _session;
			FireworksSimulator sim = _simulator;
			StopGame();

			if (session == null || sim == null)
			{
				return;
			}

			ThemeMiniGameResult result = sim.Cleared
				? ThemeMiniGameResult.Clear(session.Level, sim.Stars)
				: ThemeMiniGameResult.Fail(session.Level, string.Format(TXT_FAIL_REASON, sim.Perfect, sim.Level.Need));
			// SetRaw calls chain, so all three counts go onto the same result object.
			result.SetRaw(RAW_PERFECT, sim.Perfect).SetRaw(RAW_MISS, sim.Miss).SetRaw(RAW_NEED, sim.Level.Need);
			session.Finish(result);
		}

		void OnRetryClick()
		{
			if (_session == null) return;
			// Stops first so no pending finish timer can fire after the session has moved on.
			StopGame();
			_session.Retry();
		}

		void OnQuitClick()
		{
			if (_session == null) return;
			StopGame();
			_session.Quit();
		}

		void StopGame()
		{
			_finishTimer = -1f;
			// Nulling the simulator also halts Update and RefreshHud. The board is left as is
			// until ClearBoard runs.
			if (_simulator != null)
			{
				_simulator.OnSpawn -= OnRocketSpawn;
				_simulator.OnJudge -= OnRocketJudge;
				_simulator.OnGroupBonus -= OnRocketGroupBonus;
				_simulator = null;
			}
		}

		// ────────── HUD ──────────

		void RefreshHud()
		{
			if (_simulator == null)
			{
				return;
			}

			// Rounds up, so 0.2 s left shows as 1 and 0 appears only when time is fully gone.
			int sec = Mathf.CeilToInt(_simulator.RemainTime);
			// Skips the string formatting and the Text write unless the seconds, perfect count or
			// miss count changed.
			if (sec == _hudSec && _simulator.Perfect == _hudPerfect && _simulator.Miss == _hudMiss)
			{
				return;
			}

			_hudSec = sec;
			_hudPerfect = _simulator.Perfect;
			_hudMiss = _simulator.Miss;
			string perfect = string.Format(TXT_HUD_VALUE, _simulator.Perfect, _simulator.Level.Need, sec);
			_txtHud.text = string.Format("{0} {1}\n{2} {3}", TXT_HUD_PERFECT, perfect, TXT_HUD_MISS, _simulator.Miss);
		}

		// ────────── 火箭表現層 ──────────

		void OnRocketSpawn(FireworksRocket rocket)
		{
			// Reused views may hold an enlarged white dot from their last rocket, so scale and
			// Near are reset here.
			RocketView view = _rocketPool.Count > 0 ? _rocketPool.Pop() : CreateRocketView();
			Color color = RocketColor(rocket);
			view.Dot.color = color;
			view.Dot.rectTransform.localScale = Vector3.one;
			view.Near = false;
			// The trail keeps the base colour, which UpdateRockets restores to the dot when the
			// rocket leaves the apex zone.
			view.Trail.color = color;
			view.DudMark.SetActive(rocket.IsDud);
			// The apex marker is placed once, at the rocket's x and ApexY, and does not move with
			// it.
			view.Apex.anchoredPosition = ToUI(rocket.X, rocket.ApexY);
			view.Apex.gameObject.SetActive(true);
			view.Root.SetActive(true);
			_rocketViews[rocket.Id] = view;
		}

		void OnRocketJudge(FireworksRocket rocket, FireworksJudge judge)
		{
			Color color = RocketColor(rocket);
			switch (judge)
			{
				// Only Perfect and Good bursts produce sparks. Early, dud and dropped rockets show
				// only a grey text. The rocket view itself is removed later by the sweep once the
				// simulator drops the rocket.
				case FireworksJudge.Perfect:
					Burst(rocket, color);
					AddFloatText(rocket, TXT_PERFECT, color);
					break;
				case FireworksJudge.Good:
					Burst(rocket, color);
					AddFloatText(rocket, TXT_GOOD, color);
					break;
				case FireworksJudge.Early:
					AddFloatText(rocket, TXT_EARLY, _missColor);
					break;
				case FireworksJudge.Dud:
					AddFloatText(rocket, TXT_DUD, _missColor);
					break;
				case FireworksJudge.Dropped:
					AddFloatText(rocket, TXT_DROPPED, _missColor);
					break;
			}
		}

		void OnRocketGroupBonus(FireworksRocket rocket, bool isSalvo)
		{
			// Bonus text sits higher than the judge text so the two do not overlap on the same
			// rocket.
			AddFloatText(rocket, isSalvo ? TXT_SALVO_BONUS : TXT_DOUBLE_BONUS, RocketColor(rocket), FX_BONUS_OFFSET_Y);
		}

		void UpdateRockets()
		{
			_rocketFrame++;

			IReadOnlyList<FireworksRocket> rockets = _simulator != null ? _simulator.Rockets : null;
			if (rockets != null)
			{
				for (int i = 0; i < rockets.Count; i++)
				{
					FireworksRocket rocket = rockets[i];
					// Rockets with no view are skipped. Views exist only for rockets announced
					// through OnSpawn.
					if (!_rocketViews.TryGetValue(rocket.Id, out RocketView view))
					{
						continue;
					}

					view.Seen = _rocketFrame;
					view.Rect.anchoredPosition = ToUI(rocket.X, rocket.Y);
					bool near = rocket.IsNearApex;
					// Colour and scale are touched only when the near state flips, not every
					// frame.
					if (near != view.Near)
					{
						view.Near = near;
						view.Dot.color = near ? Color.white : view.Trail.color;
						view.Dot.rectTransform.localScale = Vector3.one * (near ? NEAR_SCALE : 1f);
					}
				}
			}

			_removeBuffer.Clear();
			// Any view not stamped this frame belongs to a rocket that left the simulator's list,
			// and is recycled.
			foreach (KeyValuePair<int, RocketView> pair in _rocketViews)
			{
				if (pair.Value.Seen != _rocketFrame)
				{
					_removeBuffer.Add(pair.Key);
				}
			}
			foreach (int id in _removeBuffer)
			{
				RecycleRocket(id);
			}
		}

		// ────────── 爆炸火花 ──────────

		void Burst(FireworksRocket rocket, Color color)
		{
			// Sparks start from the rocket's position at the moment it was judged.
			Vector2 origin = new Vector2(rocket.X, rocket.Y);

			for (int i = 0; i < SPARK_COUNT; i++)
			{
				float angle = i / (float)SPARK_COUNT * Mathf.PI * 2f;
				float speed = SPARK_SPEED_MIN + Random.value * SPARK_SPEED_RANGE;
				Spark spark = _sparkPool.Count > 0 ? _sparkPool.Pop() : CreateSpark();
				spark.Position = origin;
				spark.Velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed;
				spark.Time = 0f;
				spark.Image.color = color;
				spark.Rect.gameObject.SetActive(true);
				_sparks.Add(spark);
			}
		}

		void UpdateSparks(float deltaTime)
		{
			// Walks backwards so RemoveAt does not skip the element that shifts into the freed
			// slot.
			for (int i = _sparks.Count - 1; i >= 0; i--)
			{
				Spark spark = _sparks[i];
				spark.Velocity.y += SPARK_GRAVITY * deltaTime;
				// Semi-implicit Euler: velocity is updated first, then position moves by the new
				// velocity.
				spark.Position += spark.Velocity * deltaTime;
				spark.Time += deltaTime;

				if (spark.Time >= SPARK_LIFE)
				{
					spark.Rect.gameObject.SetActive(false);
					_sparks.RemoveAt(i);
					_sparkPool.Push(spark);
					continue;
				}

				spark.Rect.anchoredPosition = ToUI(spark.Position.x, spark.Position.y);
				Color color = spark.Image.color;
				// Alpha falls linearly. At 0.55 s of a 1.1 s life it is 0.5, and the spark is
				// pooled once it reaches 1.1 s.
				color.a = 1f - spark.Time / SPARK_LIFE;
				spark.Image.color = color;
			}
		}

		// ────────── 完美／Miss 文字 ──────────

		void AddFloatText(FireworksRocket rocket, string text, Color color, float extraOffsetY = 0f)
		{
			FloatText floatText = _floatTextPool.Count > 0 ? _floatTextPool.Pop() : CreateFloatText();
			// Subtracting from logic y places the text above the rocket. A bonus text starts 20 +
			// 26 = 46 units up.
			floatText.Position = new Vector2(rocket.X, rocket.Y - FX_OFFSET_Y - extraOffsetY);
			floatText.Time = 0f;
			floatText.Text.text = text;
			floatText.Text.color = color;
			floatText.Rect.gameObject.SetActive(true);
			_floatTexts.Add(floatText);
		}

		void UpdateFloatTexts(float deltaTime)
		{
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

				// The text rises 30 units per second, so it climbs 24 units over its 0.8 s life.
				floatText.Rect.anchoredPosition = ToUI(floatText.Position.x, floatText.Position.y - floatText.Time * FX_RISE_SPEED);
				Color color = floatText.Text.color;
				color.a = 1f - floatText.Time / FX_LIFE;
				floatText.Text.color = color;
			}
		}

		// ────────── 池管理 ──────────

		void ClearBoard()
		{
			// Copies the keys first, because RecycleRocket removes them from the dictionary being
			// read.
			_removeBuffer.Clear();
			_removeBuffer.AddRange(_rocketViews.Keys);
			foreach (int id in _removeBuffer)
			{
				RecycleRocket(id);
			}

			foreach (Spark spark in _sparks)
			{
				spark.Rect.gameObject.SetActive(false);
				_sparkPool.Push(spark);
			}
			_sparks.Clear();

			foreach (FloatText floatText in _floatTexts)
			{
				floatText.Rect.gameObject.SetActive(false);
				_floatTextPool.Push(floatText);
			}
			_floatTexts.Clear();

			// Guards against _resultDim not having been cached yet.
			if (_resultDim != null)
			{
				_resultDim.SetActive(false);
			}
		}

		void RecycleRocket(int id)
		{
			// Unknown ids are ignored, so recycling the same id twice is harmless.
			if (!_rocketViews.TryGetValue(id, out RocketView view))
			{
				return;
			}

			_rocketViews.Remove(id);
			view.Root.SetActive(false);
			view.Apex.gameObject.SetActive(false);
			_rocketPool.Push(view);
		}

		RocketView CreateRocketView()
		{
			GameObject root = GameObject.Instantiate(_rocketTemplate, _layer);
			GameObject apex = GameObject.Instantiate(_apexTemplate, _layer);
			// 最高點標記放在最底層，不蓋住火箭
			apex.transform.SetAsFirstSibling();

			return new RocketView
			{
				Root = root,
				Rect = root.GetComponent<RectTransform>(),
				Dot = root.transform.Find("img_Dot").GetComponent<Image>(),
				Trail = root.transform.Find("img_Trail").GetComponent<Image>(),
				DudMark = root.transform.Find("txt_Dud").gameObject,
				Apex = apex.GetComponent<RectTransform>(),
			};
		}

		Spark CreateSpark()
		{
			GameObject go = GameObject.Instantiate(_sparkTemplate, _layer);
			return new Spark
			{
				Rect = go.GetComponent<RectTransform>(),
				Image = go.GetComponent<Image>(),
			};
		}

		FloatText CreateFloatText()
		{
			GameObject go = GameObject.Instantiate(_fxTemplate, _layer);
			return new FloatText
			{
				Rect = go.GetComponent<RectTransform>(),
				Text = go.GetComponent<Text>(),
			};
		}

		static Color RocketColor(FireworksRocket rocket)
		{
			// The index wraps, so ColorIndex 7 picks palette entry 1.
			return rocket.IsDud ? _dudColor : _rocketColors[rocket.ColorIndex % _rocketColors.Length];
		}

		/// <summary>邏輯座標 → Layer 本地座標（邏輯 y 向下為正）。</summary>
		Vector2 ToUI(float x, float y)
		{
			// Negates y because logic y grows downward while UI y grows upward. With scale 2,
			// logic (100, 50) maps to (200, -100).
			return new Vector2(x * _scale, -y * _scale);
		}

		class RocketView
		{
			public GameObject Root;
			public RectTransform Rect;
			public Image Dot;
			public Image Trail;
			public GameObject DudMark;
			public RectTransform Apex;
			/// <summary>
			/// Frame stamp compared with _rocketFrame by the sweep.
			/// </summary>
			public int Seen;
			/// <summary>
			/// Last applied near-apex state, so visual changes happen only on transitions.
			/// </summary>
			public bool Near;
		}

		class Spark
		{
			public RectTransform Rect;
			public Image Image;
			public Vector2 Position;
			public Vector2 Velocity;
			public float Time;
		}

		class FloatText
		{
			public RectTransform Rect;
			public Text Text;
			public Vector2 Position;
			public float Time;
		}
	}

	#region 關卡資料與火箭

	/// <summary>單關固定參數。</summary>
	public class FireworksLevelData
	{
		/// <summary>
		/// Together with TitleFallback, resolved through ThemeSeasonEvents.Msg by the Title
		/// property.
		/// </summary>
		public int TitleMsgId;
		public string TitleFallback;

		/// <summary>需達成的完美數</summary>
		public int Need;
		/// <summary>發射間隔（秒）</summary>
		public float Rate;
		/// <summary>巔峰 y（邏輯像素）</summary>
		public float Win;
		/// <summary>啞彈比例</summary>
		public float DudRate;
		/// <summary>雙發比例</summary>
		public float DoubleRate;
		/// <summary>一排比例</summary>
		public float SalvoRate;

		public string Title
		{
			get { return ThemeSeasonEvents.Msg(TitleMsgId, TitleFallback); }
		}
	}

	public static class FireworksLevelTable
	{
		// 每關參數：
		// Col 1    2    3    4    5    6    7    8    9    10   11   12   13   14   15
		// Need   8    8    9    9   10   10   11   11   10   11   11   12   12   13   13
		// Rate 1.05 1.08 1.10 1.12 1.15 1.18 1.20 1.22 1.18 1.20 1.22 1.25 1.28 1.30 1.32
		// Win   68   68   68   67   67   66   66   65   66   66   65   65   64   64   64
		// Dud    0    0    0    0    0    0    0    0  .08  .10  .10  .12  .12  .14  .15
		// Dbl    0    0    0  .30  .20  .20  .20  .20  .15  .15  .15  .20  .15  .20  .20
		// Salvo  0    0    0    0    0    0  .12  .12  .10  .10  .12  .12  .22  .15  .15
		static readonly FireworksLevelData[] _levels = new FireworksLevelData[]
		{
			Create(40031, "第一發", 8, 1.05f, 68f, 0f, 0f, 0f),
			Create(40032, "夜空", 8, 1.08f, 68f, 0f, 0f, 0f),
			Create(40033, "連發", 9, 1.10f, 68f, 0f, 0f, 0f),
			Create(40034, "雙響", 9, 1.12f, 67f, 0f, 0.30f, 0f),
			Create(40035, "花火大會", 10, 1.15f, 67f, 0f, 0.20f, 0f),
			Create(40036, "滿天星", 10, 1.18f, 66f, 0f, 0.20f, 0f),
			Create(40037, "壓軸", 11, 1.20f, 66f, 0f, 0.20f, 0.12f),
			Create(40038, "終章", 11, 1.22f, 65f, 0f, 0.20f, 0.12f),
			Create(40039, "啞彈出現", 10, 1.18f, 66f, 0.08f, 0.15f, 0.10f),
			Create(40040, "小心啞彈", 11, 1.20f, 66f, 0.10f, 0.15f, 0.10f),
			Create(40041, "煙火師", 11, 1.22f, 65f, 0.10f, 0.15f, 0.12f),
			Create(40042, "夏夜祭典", 12, 1.25f, 65f, 0.12f, 0.20f, 0.12f),
			Create(40043, "萬發齊放", 12, 1.28f, 64f, 0.12f, 0.15f, 0.22f),
			Create(40044, "火樹銀花", 13, 1.30f, 64f, 0.14f, 0.20f, 0.15f),
			Create(40045, "終極煙火秀", 13, 1.32f, 64f, 0.15f, 0.20f, 0.15f),
		};

		public const float DEFAULT_WIN = 75f;

		public static int Count
		{
			get { return _levels.Length; }
		}

		public static FireworksLevelData Get(int level)
		{
			// Levels are 1-based. Level 0, a negative level or any level above 15 returns null,
			// which Begin treats as missing.
			return (level >= 1 && level <= _levels.Length) ? _levels[level - 1] : null;
		}

		static FireworksLevelData Create(int titleMsgId, string titleFallback, int need, float rate,
			float win, float dudRate, float doubleRate, float salvoRate)
		{
			return new FireworksLevelData
			{
				TitleMsgId = titleMsgId,
				TitleFallback = titleFallback,
				Need = need,
				Rate = rate,
				Win = win,
				DudRate = dudRate,
				DoubleRate = doubleRate,
				SalvoRate = salvoRate,
			};
		}
	}

	public class FireworksRocket
	{
		public int Id;
		public float X;
		public float Y;
		public float Vy;
		public float ApexY;
		public float Fall;
		public bool IsDud;
		public int ColorIndex;
		/// <summary>連發群組序號（-1 = 獨立火箭）</summary>
		public int GroupId = -1;

		public bool IsNearApex
		{
			// Duds never count as near. Otherwise a rocket is near while its vertical speed is
			// under 180 either way, so both Vy -150 and Vy 150 qualify.
			get { return !IsDud && System.Math.Abs(Vy) < 180f; }
		}
	}
	#endregion
}
