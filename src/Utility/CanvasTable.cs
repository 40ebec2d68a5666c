/*
 * Drives the table overlay during a card battle: the 30-second, full-die and overtime Spine tips,
 * the per-second timeout text, the round ID label, scene buffs and the end-of-round result banner.
 * It reacts to five event channels once RegisterEvent has subscribed it, showing, hiding or
 * time-scaling these graphics. A round result moves from Result through an optional banner, whose
 * completion continues in OnResultBannerComplete, to ProceedResult. ProceedResult either raises a
 * per-mode result canvas through PlayResultAnimation or, in modes 5 and 8 outside record playback,
 * calls TableFinish. Async steps capture the battle token and RecordEvent.ResetVersion when they
 * start and stop if either has changed, while _finishFlowState and _finishFlowToken let a late
 * TableFinishArrived tell whether the ranked finish canvas is already under way.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
	/// <summary>
	/// Each IEventListener&lt;T&gt; interface is served by one OnEventTrigger overload below.
	/// </summary>
	public class CanvasTable : BaseUIController, IEventListener<TableEvent>, IEventListener<GameEvent>, IEventListener<TimeScaleEvent>, IEventListener<LobbyEvent>, IEventListener<RecordEvent>
	{
		/// <summary>
		/// Child object names that InitializeUI looks up through Utilities.Select.
		/// </summary>
		private const string SPINE_30S_KEY = "spine_30s";
		private const string SPINE_FULL_DIE_KEY = "spineFullDie";
		private const string TXT_TIMEOUT_KEY = "txt_Timeout";
		private const string TXT_ROUND_ID_KEY = "txt_RoundID";
		private const string SPINE_RESULT_KEY = "spineResult";
		private const string SPINE_TIME_OVER_KEY = "spine_TimeOver";
		private const string EndTutorialKey = "EndTutorial";
		private const string TABLE_BUFF_KEY = "TableBuff";
		/// <summary>
		/// Animation names inside the count-down and result skeleton data.
		/// </summary>
		private const string ANIM_30S_COUNT_DOWN = "30s_count_down";
		private const string ANIM_CLEAR = "clear";
		private const string ANIM_OVERTIME_1 = "overtime1";
		private const string ANIM_OVERTIME_2 = "overtime2";
		private const string ANIM_DEFEAT = "defeat";
		private const string ANIM_VICTORY = "victory";
		private const string ANIM_TIE = "tie";
		/// <summary>
		/// LoadCountDownData appends the current image suffix to this key and uses the fallback
		/// suffix when that asset is missing.
		/// </summary>
		private const string COUNT_DOWN_DATA_KEY = "count_down_01_SkeletonData";
		private const string COUNT_DOWN_FALLBACK_SUFFIX = "_tw";
		private const string LOC_KEY_ROUND_ID_PREFIX = "7236";
		private const string LOC_KEY_SECOND = "92";
		private const string TIMEOUT_CJK_SECOND_GLYPH = "!";
		/// <summary>
		/// Millisecond delays: the result ones go to PlaybackTimer.Delay, the tutorial one to
		/// UniTask.Delay.
		/// </summary>
		private const int RESULT_SHOW_DELAY_MS = 1000;
		private const int RESULT_TRANSITION_DELAY_MS = 1000;
		private const int TUTORIAL_NEXT_STEP_DELAY_MS = 1000;
		/// <summary>
		/// Matched against Player.ResultType and against TableFinishComment.GetSelfFinalResult.
		/// </summary>
		private const int RESULT_TYPE_DEFEAT = 0;
		private const int RESULT_TYPE_VICTORY = 1;
		private const int RESULT_TYPE_TIE = 2;
		private const int INVALID_ROUND_ID = -1;
		/// <summary>
		/// TableFinish shows no ranked canvas below this round count; for example, TableRoundCount
		/// 1 returns early.
		/// </summary>
		private const int MIN_TABLE_ROUND_COUNT = 2;
		/// <summary>
		/// Tracks the ranked finish flow. OnTableFinishArrived calls TableFinish only when the
		/// state is Idle or AwaitingFinish, so ResultRunning and Shown both block a duplicate
		/// canvas.
		/// </summary>
		private enum FinishFlowState
		{
			Idle,
			ResultRunning,
			AwaitingFinish,
			Shown
		}
		private SkeletonGraphic _spine30s;
		private SkeletonGraphic _spineFullDie;
		private Text _txtTimeout;
		private Text _txtRoundId;
		private SkeletonGraphic _spineResult;
		private SkeletonGraphic _spineTimeOver;
		private SkeletonDataAsset _countDownData;
		private GameObject _endTutorial;
		private TableBuffMGR _tableBuffMgr;
		/// <summary>
		/// Once overtime starts, the 30-second warning is suppressed; TableInit and TableResult
		/// clear this again.
		/// </summary>
		private bool _isOverTime;
		/// <summary>
		/// Local user's Player from the last Result call, reused by ProceedResult and
		/// PlotEndResult; cleared on TableInit.
		/// </summary>
		private Player _player;
		private FinishFlowState _finishFlowState = FinishFlowState.Idle;
		/// <summary>
		/// Battle token that was current when _finishFlowState was set; a state saved under another
		/// token is read as Idle.
		/// </summary>
		private CancellationToken _finishFlowToken;
		/// <summary>
		/// Starting a fight from the lobby clears the timeout text, the tutorial exit, the banner
		/// and every tip spine.
		/// </summary>
		public void OnEventTrigger(LobbyEvent events)
		{
			if (events.Type == LobbyEventType.ClickStartFightButton)
			{
				_txtTimeout.text = "";
				_endTutorial.SetActive(false);
				_spineResult.gameObject.SetActive(false);
				HideTipSpines();
			}
		}
		public void OnEventTrigger(RecordEvent events)
		{
			if (events.Type == RecordEventType.GameOver)
			{
				_spineResult.gameObject.SetActive(false);
				HideTipSpines();
			}
		}
		/// <summary>
		/// Only the BackLobby and EmbeddedFight types rescale the four spines; other types are
		/// ignored.
		/// </summary>
		public void OnEventTrigger(TimeScaleEvent events)
		{
			switch (events.Type)
			{
				case TimeScaleEventType.BackLobby:
				case TimeScaleEventType.EmbeddedFight:
				{
					_spine30s.timeScale = events.TimeScale;
					_spineFullDie.timeScale = events.TimeScale;
					_spineResult.timeScale = events.TimeScale;
					_spineTimeOver.timeScale = events.TimeScale;
					break;
				}
			}
		}
		public void OnEventTrigger(TableEvent events)
		{
			switch (events.Type)
			{
				case TableEventType.Time30s:
				{
					// After overtime has begun, the 30-second tip and its sound are skipped.
					if (_isOverTime) return;
					OnTime30();
					SoundEvent.Trigger(SoundEventType.PlayTableSFX, SceneType.Game, SoundStateType.TableSFX, "30s_countdown", false, false, 0f, 0f, false, null);
					break;
				}
				case TableEventType.TimeOutCount:
				{
					// Zero clears the label and plays the end sound; for example, Timeout 5 shows
					// "5" followed by the seconds suffix.
					if (events.Timeout == 0)
					{
						SoundEvent.Trigger(SoundEventType.PlayTableSFX, SceneType.Game, SoundStateType.TableSFX, "countdown_over", false, false, 0f, 0f, false, null);
						_txtTimeout.text = "";
					}
					else
					{
						SoundEvent.Trigger(SoundEventType.PlayTableSFX, SceneType.Game, SoundStateType.TableSFX, "countdown", false, false, 0f, 0f, false, null);
						_txtTimeout.text = $"{events.Timeout}{GetTimeoutSecondSuffix()}";
					}
					break;
				}
				case TableEventType.AddAndFullDie:
				{
					// Fire-and-forget; the tip appears only after a delay inside OnPlayFullDie.
					OnPlayFullDie().Forget();
					break;
				}
				case TableEventType.TableResult:
				{
					Result(events.Players).Forget();
					break;
				}
				case TableEventType.PlotEndResult:
				{
					// Only logs: PlayResultAnimation returns at once for a null player.
					if (_player == null)
					{
						Debug.LogWarning("[CanvasTable] PlotEndResult triggered with null _player; result animation skipped.");
					}
					PlayResultAnimation(_player);
					break;
				}
				case TableEventType.TableFinishArrived:
				{
					OnTableFinishArrived();
					break;
				}
			}
		}
		public void OnEventTrigger(GameEvent events)
		{
			switch (events.Type)
			{
				case GameEventType.TableInit:
				{
					// Reloaded at every table start so the asset matches the current image suffix.
					LoadCountDownData();
					_player = null;
					_isOverTime = false;
					_tableBuffMgr.Reset();
					_endTutorial.SetActive(false);
					_spineResult.gameObject.SetActive(false);
					HideTipSpines();
					_txtTimeout.text = "";
					// The round ID shows only during record playback and when RoundID is not -1;
					// otherwise the label is blank.
					_txtRoundId.text = CacheData.Inst.EnterRecord && events.TableInit.RoundID != -1 ? $"{LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_ROUND_ID_PREFIX)}{events.TableInit.RoundID}" : "";
					break;
				}
				case GameEventType.TableResult:
				{
					_isOverTime = false;
					_txtTimeout.text = "";
					_tableBuffMgr.Reset();
					// In ranked modes the flow is marked running here, so a TableFinishArrived
					// that comes in before ProceedResult does not show the finish canvas early.
					if (IsRankedFinishFlow())
					{
						SetFinishFlow(FinishFlowState.ResultRunning, BattleScope.Token);
					}
					break;
				}
				case GameEventType.QuitRoom:
				{
					_txtTimeout.text = "";
					HideTipSpines();
					break;
				}
				case GameEventType.UserReset:
				{
					// After a user reset, overtime and buffs are rebuilt from the reset snapshot.
					if (events.UserResetInfo.TableOverTime != null && events.UserResetInfo.TableOverTime.OverTimeCount > 0)
					{
						_isOverTime = true;
					}
					if (events.UserResetInfo.TableBuff != null)
					{
						// True marks a full snapshot, so existing buffs are cleared before the
						// snapshot is applied.
						ConvertTableBuff(events.UserResetInfo.TableBuff, true);
					}
					break;
				}
				case GameEventType.TableOverTime:
				{
					_txtTimeout.text = "";
					_isOverTime = true;
					string animName = "";
					// Count 1 plays overtime2, count 2 plays overtime1 with the 30-second sound,
					// and any other count logs and shows nothing.
					switch (events.TableOverTimeInfo.OverTimeCount)
					{
						case 1:
						{
							animName = ANIM_OVERTIME_2;
							break;
						}
						case 2:
						{
							animName = ANIM_OVERTIME_1;
							SoundEvent.Trigger(SoundEventType.PlayTableSFX, SceneType.Game, SoundStateType.TableSFX, "30s_countdown", false, false, 0f, 0f, false, null);
							break;
						}
					}
					if (string.IsNullOrEmpty(animName))
					{
						Debug.LogWarning($"[CanvasTable] 未知的 OverTimeCount={events.TableOverTimeInfo.OverTimeCount}，略過加時動畫");
						break;
					}
					// The localized skeleton is assigned before activation; Initialize(true) then
					// restarts it at the current playback scale.
					ApplyCountDownData(_spineTimeOver);
					_spineTimeOver.gameObject.SetActive(true);
					_spineTimeOver.Initialize(true);
					_spineTimeOver.timeScale = PlaybackTimer.Scale;
					// A handler is attached to each new TrackEntry and hides the graphic when the
					// one-shot animation ends.
					_spineTimeOver.AnimationState.SetAnimation(0, animName, false).Complete += (v) =>
					{
						_spineTimeOver.gameObject.SetActive(false);
					};
					break;
				}
				case GameEventType.TableBuff:
				{
					ConvertTableBuff(events.TableBuff);
					break;
				}
			}
		}
		/// <summary>
		/// Resolves every child widget by name; the handlers below assume this has run.
		/// </summary>
		protected override void InitializeUI()
		{
			base.InitializeUI();
			_spine30s = Utilities.Select(RootTransformCache, this.transform, SPINE_30S_KEY).GetComponent<SkeletonGraphic>();
			_spineFullDie = Utilities.Select(RootTransformCache, this.transform, SPINE_FULL_DIE_KEY).GetComponent<SkeletonGraphic>();
			_txtTimeout = Utilities.Select(RootTransformCache, this.transform, TXT_TIMEOUT_KEY).GetComponent<Text>();
			_txtRoundId = Utilities.Select(RootTransformCache, this.transform, TXT_ROUND_ID_KEY).GetComponent<Text>();
			_spineResult = Utilities.Select(RootTransformCache, this.transform, SPINE_RESULT_KEY).GetComponent<SkeletonGraphic>();
			_spineTimeOver = Utilities.Select(RootTransformCache, this.transform, SPINE_TIME_OVER_KEY).GetComponent<SkeletonGraphic>();
			LoadCountDownData();
			_endTutorial = Utilities.Select(RootTransformCache, this.transform, EndTutorialKey);
			// A click on the end-tutorial object runs DoBackLobby.
			_endTutorial.AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;
			_tableBuffMgr = Utilities.Select(RootTransformCache, this.transform, TABLE_BUFF_KEY).GetComponent<TableBuffMGR>();
			_tableBuffMgr.InitializeUI();
		}
		protected override void RegisterEvent()
		{
			base.RegisterEvent();
			EventMGR.Subscribe<TableEvent>(this);
			EventMGR.Subscribe<GameEvent>(this);
			EventMGR.Subscribe<TimeScaleEvent>(this);
			EventMGR.Subscribe<LobbyEvent>(this);
			EventMGR.Subscribe<RecordEvent>(this);
		}
		protected override void UnregisterEvent()
		{
			base.UnregisterEvent();
			EventMGR.UnSubscribe<TableEvent>(this);
			EventMGR.UnSubscribe<GameEvent>(this);
			EventMGR.UnSubscribe<TimeScaleEvent>(this);
			EventMGR.UnSubscribe<LobbyEvent>(this);
			EventMGR.UnSubscribe<RecordEvent>(this);
		}
		/// <summary>
		/// The asset arrives through a callback, so until it runs _countDownData keeps its earlier
		/// value and ApplyCountDownData may leave a graphic unchanged.
		/// </summary>
		private void LoadCountDownData()
		{
			string suffix = LocalizationMGR.Inst.CurrentImageSuffix;
			SpineCacheData.Inst.LoadDataWithFallback(COUNT_DOWN_DATA_KEY + suffix, COUNT_DOWN_DATA_KEY + COUNT_DOWN_FALLBACK_SUFFIX, (asset) =>
			{
				// Unity's equality treats a destroyed component as null, so a callback that
				// arrives after destruction is dropped.
				if (this == null || asset == null)
				{
					return;
				}
				_countDownData = asset;
			});
		}
		/// <summary>
		/// No asset loaded yet, or one already assigned, means no swap and no re-initialization.
		/// </summary>
		private void ApplyCountDownData(SkeletonGraphic graphic)
		{
			if (_countDownData == null || graphic.skeletonDataAsset == _countDownData)
			{
				return;
			}
			graphic.skeletonDataAsset = _countDownData;
			graphic.Initialize(true);
		}
		/// <summary>
		/// CJK locales use a fixed glyph; other locales use the localized string for "second".
		/// </summary>
		private static string GetTimeoutSecondSuffix()
		{
			return LocalizationMGR.IsCjkLocale
				? TIMEOUT_CJK_SECOND_GLYPH
				: LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_SECOND);
		}
		private void OnTime30()
		{
			ApplyCountDownData(_spine30s);
			_spine30s.gameObject.SetActive(true);
			_spine30s.AnimationState.SetAnimation(0, ANIM_30S_COUNT_DOWN, false).Complete += (TrackEntry v) =>
			{
				_spine30s.gameObject.SetActive(false);
			};
		}
		/// <summary>
		/// Hides the three tip spines but not the result banner.
		/// </summary>
		private void HideTipSpines()
		{
			HideTipSpine(_spine30s);
			HideTipSpine(_spineFullDie);
			HideTipSpine(_spineTimeOver);
		}
		private static void HideTipSpine(SkeletonGraphic graphic)
		{
			// AnimationState can be null before the graphic is initialized, hence the conditional
			// call.
			graphic.AnimationState?.ClearTracks();
			graphic.gameObject.SetActive(false);
		}
		/// <summary>
		/// Waits DieTipTime, then plays the clear tip. The linked source cancels on battle end or
		/// on destruction, and a ResetVersion change drops a tip that belonged to a reset playback.
		/// </summary>
		private async UniTaskVoid OnPlayFullDie()
		{
			CancellationToken battleToken = BattleScope.Token;
			int resetVersion = RecordEvent.ResetVersion;
			bool cancelled;
			using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(battleToken, this.destroyCancellationToken))
			{
				cancelled = await PlaybackTimer.Delay(GameData.Inst.DieTipTime, cts.Token).SuppressCancellationThrow();
			}
			if (cancelled || battleToken.IsCancellationRequested || resetVersion != RecordEvent.ResetVersion)
			{
				return;
			}
			ApplyCountDownData(_spineFullDie);
			_spineFullDie.gameObject.SetActive(true);
			_spineFullDie.AnimationState.SetAnimation(0, ANIM_CLEAR, false).Complete += (TrackEntry v) =>
			{
				_spineFullDie.gameObject.SetActive(false);
			};
		}
		private async UniTaskVoid Result(List<Player> players)
		{
			// Tutorial step 0 and game type 2 show no banner and leave the finish flow Idle.
			if ((TutorialData.Inst.IsTutorial && TutorialData.Inst.TutorialStep == 0) || CacheData.Inst.GetCardGameType() == 2)
			{
				SetFinishFlow(FinishFlowState.Idle, BattleScope.Token);
				return;
			}
			CancellationToken battleToken = BattleScope.Token;
			int resetVersion = RecordEvent.ResetVersion;
			SetFinishFlow(FinishFlowState.ResultRunning, battleToken);
			string title = "";
			// Only the local user's entry sets the title; if no entry matches or the type is
			// unknown, the title stays empty.
			foreach (Player player in players)
			{
				if (player.Account == GameData.Inst.UserPlayerData.Account)
				{
					_player = player;
					switch (player.ResultType)
					{
						case RESULT_TYPE_DEFEAT:
						{
							title = ANIM_DEFEAT;
							break;
						}
						case RESULT_TYPE_VICTORY:
						{
							title = ANIM_VICTORY;
							break;
						}
						case RESULT_TYPE_TIE:
						{
							// Game type 4 turns a tie into the defeat banner.
							if (CacheData.Inst.GetCardGameType() == 4)
							{
								title = ANIM_DEFEAT;
							}
							else
							{
								title = ANIM_TIE;
							}
							break;
						}
						default:
						{
							break;
						}
					}
				}
			}
			// Main modes wait a single frame before continuing; other modes wait
			// RESULT_SHOW_DELAY_MS.
			bool isMain = !TutorialData.Inst.IsTutorial && (CacheData.Inst.GetCardGameType() == 4 || CacheData.Inst.GetCardGameType() == 41);
			bool cancelled;
			using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(battleToken, this.destroyCancellationToken))
			{
				if (isMain)
				{
					cancelled = await UniTask.Yield(PlayerLoopTiming.Update, cts.Token, false).SuppressCancellationThrow();
				}
				else
				{
					cancelled = await PlaybackTimer.Delay(RESULT_SHOW_DELAY_MS, cts.Token).SuppressCancellationThrow();
				}
			}
			if (cancelled || battleToken.IsCancellationRequested || resetVersion != RecordEvent.ResetVersion)
			{
				return;
			}
			// Modes 4, 41 and 7 skip the banner outside the tutorial but still go on to
			// ProceedResult.
			bool skipResultBanner = (!TutorialData.Inst.IsTutorial && (CacheData.Inst.GetCardGameType() == 4 || CacheData.Inst.GetCardGameType() == 41 || CacheData.Inst.GetCardGameType() == 7));
			if (string.IsNullOrEmpty(title))
			{
				Debug.LogWarning($"[CanvasTable] 未知的 ResultType={_player?.ResultType}，略過勝負 banner");
			}
			// An empty title skips the banner as well; ProceedResult still runs and routes by
			// _player.
			if (skipResultBanner || string.IsNullOrEmpty(title))
			{
				_spineResult.gameObject.SetActive(false);
				ProceedResult(title, battleToken);
				return;
			}
			_spineResult.gameObject.SetActive(true);
			_spineResult.Initialize(true);
			_spineResult.timeScale = PlaybackTimer.Scale;
			SoundEvent.Trigger(SoundEventType.PlayTableSFX, SceneType.Game, SoundStateType.TableSFX, "banner", false, false, 0f, 0f, false, null);
			// The rest of the flow resumes in OnResultBannerComplete, carrying the captured token
			// and version.
			_spineResult.AnimationState.SetAnimation(0, title, false).Complete += (TrackEntry v) =>
			{
				OnResultBannerComplete(title, battleToken, resetVersion).Forget();
			};
		}
		/// <summary>
		/// In the tutorial the banner stays up with the end-tutorial button, and the flow ends here
		/// until DoBackLobby is clicked.
		/// </summary>
		private async UniTaskVoid OnResultBannerComplete(string title, CancellationToken battleToken, int resetVersion)
		{
			if (battleToken.IsCancellationRequested || resetVersion != RecordEvent.ResetVersion)
			{
				return;
			}
			if (TutorialData.Inst.IsTutorial)
			{
				_endTutorial.SetActive(true);
				return;
			}
			_endTutorial.SetActive(false);
			bool cancelled;
			using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(battleToken, this.destroyCancellationToken))
			{
				cancelled = await PlaybackTimer.Delay(RESULT_TRANSITION_DELAY_MS, cts.Token).SuppressCancellationThrow();
			}
			if (cancelled || battleToken.IsCancellationRequested || resetVersion != RecordEvent.ResetVersion)
			{
				return;
			}
			// The next canvas is raised first, then the banner is hidden.
			ProceedResult(title, battleToken);
			_spineResult.gameObject.SetActive(false);
		}
		/// <summary>
		/// In modes 5 and 8 outside record playback the ranked finish runs. In modes 4 and 41 a
		/// victory raises CheckEndCondition instead of a canvas, and a later PlotEndResult shows
		/// the canvas using the stored _player.
		/// </summary>
		private void ProceedResult(string title, CancellationToken battleToken)
		{
			if (CacheData.Inst.EnterRecord == false)
			{
				if (CacheData.Inst.GetCardGameType() == 5 || CacheData.Inst.GetCardGameType() == 8)
				{
					TableFinish(battleToken);
					return;
				}
			}
			int cardGameType = CacheData.Inst.GetCardGameType();
			if (cardGameType == 4 || cardGameType == 41)
			{
				if (title == ANIM_VICTORY)
				{
					BattlePlotEvent.Trigger(BattlePlotEventType.CheckEndCondition);
					return;
				}
				PlayResultAnimation(_player);
			}
			else
			{
				PlayResultAnimation(_player);
			}
		}
		/// <summary>
		/// Canvas choice tests societies (6, 7) first, then main (4, 41), then friend PK, then the
		/// default. A tie shows the defeat canvas in societies and main, and an unknown ResultType
		/// raises nothing.
		/// </summary>
		private void PlayResultAnimation(Player player)
		{
			if (player == null)
			{
				return;
			}
			bool isMain = CacheData.Inst.GetCardGameType() == 4 || CacheData.Inst.GetCardGameType() == 41;
			bool isSocieties = CacheData.Inst.GetCardGameType() == 6 || CacheData.Inst.GetCardGameType() == 7;
			bool isFriendPK = GameData.Inst.IsFriendPK;
			// The season settlement buffer is told before any main-mode canvas is raised, tutorial
			// excluded.
			if (isMain && !TutorialData.Inst.IsTutorial)
			{
				SeasonSettlementBuffer.OnResultShown();
			}
			switch (player.ResultType)
			{
				case RESULT_TYPE_DEFEAT:
				{
					if (isSocieties)
					{
						CanvasSocietiesDefeatEvent.Trigger(CanvasSocietiesDefeatEventType.ShowCanvas, player);
					}
					else if (isMain)
					{
						CanvasMainDefeatEvent.Trigger(CanvasMainDefeatEventType.ShowCanvas, player);
					}
					else if (isFriendPK)
					{
						CanvasFriendPKDefeatEvent.Trigger(CanvasFriendPKDefeatEventType.ShowCanvas, player);
					}
					else
					{
						CanvasDefeatEvent.Trigger(CanvasDefeatEventType.ShowCanvas, player);
					}
					break;
				}
				case RESULT_TYPE_VICTORY:
				{
					if (isSocieties)
					{
						CanvasSocietiesVictoryEvent.Trigger(CanvasSocietiesVictoryEventType.ShowCanvas, player, null);
					}
					else if (isMain)
					{
						CanvasMainVictoryEvent.Trigger(CanvasMainVictoryEventType.ShowCanvas, player, null);
					}
					else if (isFriendPK)
					{
						CanvasFriendPKVictoryEvent.Trigger(CanvasFriendPKVictoryEventType.ShowCanvas, player, null);
					}
					else
					{
						CanvasVictoryEvent.Trigger(CanvasVictoryEventType.ShowCanvas, player, null);
					}
					break;
				}
				case RESULT_TYPE_TIE:
				{
					if (isSocieties)
					{
						CanvasSocietiesDefeatEvent.Trigger(CanvasSocietiesDefeatEventType.ShowCanvas, player);
					}
					else if (isMain)
					{
						CanvasMainDefeatEvent.Trigger(CanvasMainDefeatEventType.ShowCanvas, player);
					}
					else if (isFriendPK)
					{
						CanvasFriendPKTieEvent.Trigger(CanvasFriendPKTieEventType.ShowCanvas, player);
					}
					else
					{
						CanvasTieEvent.Trigger(CanvasTieEventType.ShowCanvas, player);
					}
					break;
				}
			}
		}
		/// <summary>
		/// Active only in the tutorial: step 1 advances to step 2, step 2 starts the nickname step,
		/// and other steps do nothing.
		/// </summary>
		private void DoBackLobby()
		{
			if (!Utility.Singleton.Singleton<TutorialData>.Inst.IsTutorial) return;
			switch (Utility.Singleton.Singleton<TutorialData>.Inst.TutorialStep)
			{
				case 1:
				{
					GoTutorialStep2().Forget();
					break;
				}
				case 2:
				{
					TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname);
					break;
				}
			}
		}
		private async UniTaskVoid GoTutorialStep2()
		{
			// The step is set before loading, so a later click goes to the nickname branch of
			// DoBackLobby.
			Utility.Singleton.Singleton<TutorialData>.Inst.TutorialStep = 2;
			Utility.Singleton.Singleton<TutorialData>.Inst.IsShowTutorialLoading = true;
			Utility.Singleton.Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
			{
				FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect);
				FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.PlayTransition);
			});
			// Plain UniTask.Delay, so this wait ignores the PlaybackTimer scale and is cancelled
			// only by destruction.
			await UniTask.Delay(TUTORIAL_NEXT_STEP_DELAY_MS, false, PlayerLoopTiming.Update, this.destroyCancellationToken, false);
			TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialStep2);
		}
		/// <summary>
		/// Applies only the local user's entry. Removals run before additions, and only buffs whose
		/// BUFF_TYPE equals the scene-type string reach the table; unknown BuffIDs are skipped.
		/// </summary>
		private void ConvertTableBuff(QUAMEDOR.TableBuff data, bool isFullSnapshot = false)
		{
			if (data?.Players is null)
			{
				return;
			}
			if (isFullSnapshot)
			{
				_tableBuffMgr.Reset();
			}
			foreach (Player player in data.Players)
			{
				if (player.Account != GameData.Inst.UserPlayerData.Account)
				{
					continue;
				}
				foreach (int releaseID in player.RemoveBuffReleaseIDs)
				{
					_tableBuffMgr.RemoveReleaseID(releaseID);
				}
				foreach (TableBuffInfo buffInfo in player.BuffInfo)
				{
					BuffClass buffClass = BuffTable.Inst.FindDataByID(buffInfo.BuffID);
					if (buffClass is not null)
					{
						if (buffClass.BUFF_TYPE == "場景")
						{
							_tableBuffMgr.AddTableBuff(buffInfo);
						}
					}
				}
			}
		}
		/// <summary>
		/// Ranked means game type 5 or 8, and never during record playback.
		/// </summary>
		private static bool IsRankedFinishFlow()
		{
			if (CacheData.Inst.EnterRecord)
			{
				return false;
			}
			int gameType = CacheData.Inst.GetCardGameType();
			return gameType == 5 || gameType == 8;
		}
		/// <summary>
		/// Stores state and token together so OnTableFinishArrived can ignore state left by another
		/// battle.
		/// </summary>
		private void SetFinishFlow(FinishFlowState state, CancellationToken battleToken)
		{
			_finishFlowState = state;
			_finishFlowToken = battleToken;
		}
		private void OnTableFinishArrived()
		{
			CancellationToken token = BattleScope.Token;
			if (token.IsCancellationRequested || !IsRankedFinishFlow())
			{
				return;
			}
			// A token mismatch means the saved state belongs to an earlier battle, so it is read
			// as Idle.
			FinishFlowState currentState = _finishFlowToken == token ? _finishFlowState : FinishFlowState.Idle;
			if (currentState == FinishFlowState.ResultRunning || currentState == FinishFlowState.Shown)
			{
				return;
			}
			TableFinish(token);
		}
		private void TableFinish(CancellationToken battleToken)
		{
			if (GameData.Inst.TableFinishInfo == null)
			{
				Debug.LogWarning("[CanvasTable] TableFinish called but TableFinishInfo is null; ranked result canvas will not be shown.");
				// AwaitingFinish lets a later TableFinishArrived retry once TableFinishInfo
				// exists.
				SetFinishFlow(FinishFlowState.AwaitingFinish, battleToken);
				return;
			}
			// Shown is set before the round-count check, so a match too short for a canvas still
			// blocks a repeat.
			SetFinishFlow(FinishFlowState.Shown, battleToken);
			Player tableFinishPlayer = null;
			List<ResultAward> awards = new List<ResultAward>();
			// Scans every table result for the user. The break leaves only the inner loop, so
			// awards from several results add up and the last match becomes tableFinishPlayer.
			foreach (TableResultInfo tableResult in GameData.Inst.TableFinishInfo.TableResults)
			{
				foreach (Player player in tableResult.Players)
				{
					if (player.Account == GameData.Inst.UserPlayerData.Account)
					{
						tableFinishPlayer = player;
						if (player.Awards is null)
							break;
						awards.AddRange(player.Awards);
						break;
					}
				}
			}
			if (GameData.Inst.TableFinishInfo.TableRoundCount < MIN_TABLE_ROUND_COUNT)
			{
				return;
			}
			bool isFriendPK = GameData.Inst.IsFriendPK;
			bool isClubRace = CacheData.Inst.GetCardGameType() == 8;
			// Defeat and victory have their own branches; any other value takes the tie branch.
			int selfFinalResult = TableFinishComment.GetSelfFinalResult(GameData.Inst.TableFinishInfo);
			if (selfFinalResult == RESULT_TYPE_DEFEAT)
			{
				if (isClubRace)
				{
					// Each clone callback checks the token because the canvas may finish loading
					// after the battle has ended.
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneClubRaceGroupDefeat(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						ClubRaceGroupDefeatEvent.Trigger(ClubRaceGroupDefeatEventType.ShowCanvas, tableFinishPlayer);
					});
				}
				else if (isFriendPK)
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneFriendPKQualifyingDefeat(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						CanvasFriendPKQualifyingDefeatEvent.Trigger(CanvasFriendPKQualifyingDefeatEventType.ShowQualifyingCanvas, tableFinishPlayer);
					});
				}
				else
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneQualifyingDefeat(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						CanvasDefeatEvent.Trigger(CanvasDefeatEventType.ShowQualifyingCanvas, tableFinishPlayer);
					});
				}
			}
			else if (selfFinalResult == RESULT_TYPE_VICTORY)
			{
				if (isClubRace)
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneClubRaceGroupVictory(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						ClubRaceGroupVictoryEvent.Trigger(ClubRaceGroupVictoryEventType.ShowCanvas, tableFinishPlayer, awards);
					});
				}
				else if (isFriendPK)
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneFriendPKQualifyingVictory(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						CanvasFriendPKQualifyingVictoryEvent.Trigger(CanvasFriendPKQualifyingVictoryEventType.ShowQualifyingCanvas, tableFinishPlayer, awards);
					});
				}
				else
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneQualifyingVictory(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						CanvasVictoryEvent.Trigger(CanvasVictoryEventType.ShowQualifyingCanvas, tableFinishPlayer, awards);
					});
				}
			}
			else
			{
				if (isClubRace)
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneClubRaceGroupTie(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						ClubRaceGroupTieEvent.Trigger(ClubRaceGroupTieEventType.ShowCanvas, tableFinishPlayer);
					});
				}
				else if (isFriendPK)
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneFriendPKQualifyingTie(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						CanvasFriendPKQualifyingTieEvent.Trigger(CanvasFriendPKQualifyingTieEventType.ShowQualifyingCanvas, tableFinishPlayer);
					});
				}
				else
				{
					Utility.Singleton.Singleton<GameCreate>.Inst.CloneQualifyingTie(() =>
					{
						if (battleToken.IsCancellationRequested) return;
						CanvasTieEvent.Trigger(CanvasTieEventType.ShowQualifyingCanvas, tableFinishPlayer);
					});
				}
			}
		}
	}
}
