/*
 * Drives a scripted battle tutorial: a UI controller that listens to tutorial, lobby, game and
 * simulation events and walks a fixed script of tip frames, finger hints, scripted hands and
 * scripted enemy boards. ShowCanvas seeds TutorialData and the simulated room, TableInit sends the
 * table setup and fight packets, and StartTutorial resets all step state and lets Tip0 open the
 * first step. Each step runs in OnClickEnterAsync, keyed by _index, and is entered either by the
 * click button or by game events such as TableHit, UserReleaseSkill and TableSkillRelease calling
 * OnClickEnter. The _isClick guard and a cancellable step token shared by the delayed steps keep
 * one step running at a time and let HideCanvas or a restart abort pending waits. The run ends
 * when a hit leaves a target at 0 HP, when the player skips, or when the player leaves to the
 * lobby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;


namespace Utility
{
	/// <summary>
	/// Implements four listener interfaces; each OnEventTrigger overload handles one event type,
	/// subscribed in RegisterEvent and removed in UnregisterEvent.
	/// </summary>
	public class CanvasTutorialStep2 : BaseUIController, IEventListener<TutorialPart2Event>, IEventListener<LobbyEvent>, IEventListener<GameEvent>, IEventListener<TutorialSimulationEvent>
	{
		/// <summary>
		/// Base message keys: _startKey plus _currentStatus picks the intro texts, _startKeyP2 plus
		/// _currentStatusP2 picks the battle tips, and that battle sum is also the analytics
		/// message ID.
		/// </summary>
		private int _startKey = 6124, _startKeyP2 = 6128;
		private const int DELAY_BEFORE_BARRIER_CARD = 1500;
		private const int DELAY_BEFORE_INTERRUPT_CARD = 1500;
		/// <summary>
		/// Written to CacheData.TutorialPart2Status at the end of ShowCanvas; the game and progress
		/// handlers ignore events unless the stored status still equals it.
		/// </summary>
		private int Status = 3;

		public UnityEngine.U2D.SpriteAtlas SpriteAtlas;

		/// <summary>
		/// Intro tip counter; steps 0 to 3 each show text _startKey + _currentStatus and then
		/// increment it, so they show keys 6124 to 6127.
		/// </summary>
		private	int _currentStatus = 0;
		/// <summary>
		/// Next step for OnClickEnterAsync; it is incremented after a branch finishes, so inside
		/// event handlers it is one past the last finished step (after step 6 starts the first
		/// finger hint, it is 7).
		/// </summary>
		private	int _index = 0;

		/// <summary>
		/// Battle tip counter; in the normal order step 5 uses 0, ShowGuardTip 1, step 11 uses 2,
		/// step 18 uses 3 and step 19 uses 4, each incrementing it afterwards.
		/// </summary>
		private	int _currentStatusP2 = 0;

		private GameObject _imgBgAll;
		private GameObject _btnClick;
		private GameObject _btn_skip;
		private Transform _tipBtnList;
		private Transform _tipList;
		private GameObject _tipObj;
		private GameObject _battleTipTitle;

		private TutorialTipFrameActor _tipFrameActor;
		private TutorialTipFrameActor _tipFrameActorP2;
		/// <summary>
		/// Re-entry guard for OnClickEnterAsync: set when a step starts, cleared by the step or by
		/// an event handler when the next advance is allowed.
		/// </summary>
		private bool _isClick;
		/// <summary>
		/// Created lazily by StepToken and linked to the destroy token; CancelSteps cancels it so
		/// every pending step delay aborts.
		/// </summary>
		private CancellationTokenSource _stepCts;

		private GameObject _iconLeft;
		private GameObject _iconRight;

		private SkeletonGraphic _spineFinger2;

		//Tween移動結束參數
		private Sequence _sequenceFinger;

		// ==================== 逐時段 AI 模擬控制狀態 ====================
		// index 1x = 「前戲 vs 敵方 Heavy SUPPORT」 / index 2x = 「敵方 Heavy ATTACK vs 主角後戲」
		// 0=未啟動 / 1=攻擊時段敵方板面已排定等待玩家攻擊 / 2=已推進
		private int _b1EnemyAtkPhase = 0;

		// index 2x 主角後戲 vs 敵方 Heavy ATTACK：等玩家選完 3 格後，在任一格選定後、放技前暫停進度條
		private bool _b2WaitEnemyProgres = false;
		/// <summary>
		/// Milliseconds; ResumeEnemyProgresAndRelease waits this long before releasing, or 800 ms
		/// while it is still 0.
		/// </summary>
		private int _b2EnemyCastTime = 0;   // 敵方放技快轉時間，由 EnemySkillProgres 事件抓取
		// index 1x 敵方 Heavy ATTACK vs 我方 SUPPORT：玩家釋放後，等敵方 Heavy ATTACK 傷害結果再推進教學
		private bool _b2EnemyReleasing = false;
		/// <summary>
		/// Cleared right before the release packet and set by the first enemy TableHit, so repeated
		/// hits in the 4500 ms window advance only once.
		/// </summary>
		private bool _b2Advanced = false; // 防止持續廣播時重複觸發推進步驟
		// ==================== 逐時段 AI 模擬控制狀態 ====================

		private GameObject _arrow_1, _arrow_2, _arrow_3, _arrow_4, _arrow_5;
		/// <summary>
		/// The canvas is shown first so TutorialData, the simulated room and the status value are
		/// in place before StartTutorial schedules step 0.
		/// </summary>
		public void OnEventTrigger(TutorialPart2Event events)
		{
      		if (events.Type == TutorialPart2Type.StartTutorialStep2)
			{
				ShowCanvas();
				StartTutorial();
			}
    	}

    	public void OnEventTrigger(LobbyEvent events)
		{
      		LobbyEventType m_LobbyEventType = events.Type; 
			switch (m_LobbyEventType)
			{
				case LobbyEventType.GoTo:
				{
					// Only a move to the lobby itself closes the tutorial; other GoTo targets
					// leave it running.
					if (events.LobbyTarget == LobbyTarget.Lobby)
					{
						HideCanvas();
					}
				}
				break;
				case LobbyEventType.EnterStart:
				{
					// Leaving mid-battle stops the simulation and clears both the local card cache
					// and the card pool before closing the canvas.
					TutorialSimulationEvent.Trigger(TutorialSimulationEventType.StopTutorial, null,
						TargetMethod.TutorialStart);
					/// 因中途退出時沒有收到UserReleaseSkill，所以要重置掉本地暫存的牌
					TutorialData.Inst.ResetCardInfo();
					QUAMEDOR.GameEvent.Trigger(QUAMEDOR.GameEventType.ResetCardPool, QUAMEDOR.QuitRoomType.Null);
					HideCanvas();
				}
				break;
			}
    	}

		public void OnEventTrigger(GameEvent events)
		{
            /// 教學還沒開始，不需要監聽遊戲事件做出反應
            if (CacheData.Inst.TutorialPart2Status != Status) { return; }
            switch (events.Type)
            {
                /// 使用者選卡框左邊照片顯示
                case GameEventType.UserSelectCard:
                {
                    // Any selection stops the finger hint; the unselect case restarts it once the
                    // selection is empty again.
                    CancelFingerAni();
                    _spineFinger2.gameObject.SetActive(false);
                    break;
                }
                /// 使用者反選卡框左邊照片顯示
                case GameEventType.UserUnselectCard:
                {
                    /// 如果還有選到卡片，return
                    if (events.UserUnselectCard.PosIDs.Count > 0) { return; }
                    CancelFingerAni();
                    // _index is one past the step that started the hint, so 8 restores the hint
                    // step 6 started and 10 the one step 9 started; 9 and 11 restart nothing.
                    switch (_index)
                    {
                        case 8: StartFingerLoop("OnPlayFingerRank1", 1, 1); break;
                        case 10: StartFingerLoop("OnPlayFingerRank2", 1, 1.5f); break;
                        case 12: StartFingerLoop("OnPlayFingerRank3", 1, 2.5f); break;
                        case 13: case 19: StartFingerLoop("OnPlayFingerRank4", 1, 1.5f); break;
                        case 14: StartFingerLoop("OnPlayFingerRank5", 1, 1); break;
                        case 9: case 11: /*卡片已解鎖*/ break;
                    }
                    break;
                }
                case GameEventType.UserReleaseSkill:
                {
                    ResetTipList();
                    CancelFingerAni();
                    _spineFinger2.gameObject.SetActive(false);
                    // The step this release completes decides the scripted enemy reply: at _index
                    // 7 it opens the attack window and lays the enemy board, at 13, 14 and 19 it
                    // sends the matching board, and at 12 only the battle tip closes.
                    if (_index == 7)
                    {
                        _tipFrameActorP2.gameObject.SetActive(false);
                        // 玩家選完板面：開啟敵方 Heavy ATTACK 與主角前戲暴露時段的攻擊板面模擬
                        _b1EnemyAtkPhase = 1;
                        EnemySelectBoard1();
                    }
					else if (_index == 12)
					{
						_tipFrameActorP2.gameObject.SetActive(false);
					}
					else if (_index == 13) 
					{
						_tipFrameActorP2.gameObject.SetActive(false);
						EnemySelect2();
					}
					else if (_index == 14)
					{
						_tipFrameActorP2.gameObject.SetActive(false);
						EnemySelect3();
					}
					else if (_index == 19)
					{
						_tipFrameActorP2.gameObject.SetActive(false);
						EnemySelect4();
					}
                    break;
                }
                case GameEventType.TableHit:
                {
                    TableHit _tableHit = events.TableHit;
                    /// 主角前戲卡暴露期間，偵測來自敵方 Heavy ATTACK 的攻擊結果
                    if (_b1EnemyAtkPhase == 1)
                    {
                        // A hit counts as the enemy's when its release account is non-empty and
                        // differs from the player's account; the player's own hits keep the window
                        // open.
                        bool b1EnemyAttacked = false;
                        for (int i = 0; i < _tableHit.Players.Count; i++)
                        {
                            string releaseAcc = _tableHit.Players[i].SkillHit.ReleaseAccount;
                            if (string.IsNullOrEmpty(releaseAcc)) { continue; }
                            if (releaseAcc == CacheData.Inst.SelfInfo.Account) { continue; }
                            b1EnemyAttacked = true;
                        }
                        if (b1EnemyAttacked)
                        {
                            // Phase 2 closes this branch until StartTutorial resets it, so later
                            // hits fall through to the other cases.
                            _b1EnemyAtkPhase = 2;
                            _isClick = false;
                            OnClickEnter();
                        }
                    }
                    /// 主角釋放索力技後，等敵方 Heavy ATTACK 的攻擊卡牌傷害結果全部到齊再推進
                    else if (_b2EnemyReleasing)
                    {
                        bool b2EnemyAttacked = false;
                        for (int i = 0; i < _tableHit.Players.Count; i++)
                        {
                            string releaseAcc = _tableHit.Players[i].SkillHit.ReleaseAccount;
                            if (string.IsNullOrEmpty(releaseAcc)) { continue; }
                            if (releaseAcc == CacheData.Inst.SelfInfo.Account) { continue; }
                            b2EnemyAttacked = true;
                        }
                        if (b2EnemyAttacked && !_b2Advanced)
                        {
                            _b2Advanced = true;
                            _isClick = false;
                            OnClickEnter();
                        }
                    }
                    else
                    {
                        // Ordinary hit: the guard is cleared so the advance always runs for steps
                        // up to 20; steps with no branch in OnClickEnterAsync (14 to 17) are
                        // passed by these hits.
                        _isClick = false;
                        if (_index <= 20)
                        {
                            OnClickEnter();
                        }

                        for (int i = 0; i < _tableHit.Players.Count; i++)
                        {
                            // Any hit result that leaves a target at exactly 0 HP ends the battle:
                            // the skip button hides, the table result is sent, and ResetTutorial
                            // marks the run finished 200 ms later.
                            for (int j = 0; j < _tableHit.Players[i].SkillHit.HitResult.Count; j++)
                            {
                                if (_tableHit.Players[i].SkillHit.HitResult[j].AffterHP == 0.0f)
                                {
                                    _btn_skip.gameObject.SetActive(false);
                                    ResetTutorial();
                                    TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableResult);
                                    SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.Battle, SoundStateType.Battle_Tutorial, "dissociation");
                                }
                            }
                        }
                    }

                    break;
                }
                case GameEventType.TableSkillRelease:
                {
                    int index = _index;
                    // At _index 11, after step 10 has scheduled the player's release, a skill
                    // release advances the script unless the enemy-release wait is active, in
                    // which case the TableHit path owns the advance.
                    switch (index)
                    {
                        case 11:
                        {
                            if (_b2EnemyReleasing) break;
                            OnClickEnter();
                            break;
                        }
                    }
                    break;
                }
                case GameEventType.TableFight:
                {
                    // The fight start arms the skip button after 1500 ms; TableResult hides it
                    // again.
                    SkipButton().Forget();
                    break;
                }
                case GameEventType.TableResult:
                {
                    _btn_skip.SetActive(false);
                    break;
                }
            }
		}

		public void OnEventTrigger(TutorialSimulationEvent events)
		{
			switch (events.Type)
			{
				case TutorialSimulationEventType.LoadFinish:
				{
					/// 確定是教學第二步才要執行
					if (TutorialData.Inst.TutorialStep == 2) 
					{
						TableInit();
                    }
					break;
				}
				case TutorialSimulationEventType.EnemySkillProgres:
				{
					// Consumed once: step 8 raises the wait flag, so only the first progress event
					// after it records the cast time and pauses the enemy bar.
					if (CacheData.Inst.TutorialPart2Status == Status && _b2WaitEnemyProgres)
					{
						// 敵方放技快轉時間由遊戲事件決定，這裡用來當作「暫停什麼時候開始算」的時間
						_b2WaitEnemyProgres = false;
						_b2EnemyCastTime = events.Time;
						Singleton<TutorialData>.Inst.EnemyIsProgres = false;
						PauseEnemyProgresBar().Forget();
					}
					break;
				}
			}
		}

		public void SetTipFrameText(int key, int index = 0)
		{
			// Writes to the intro frame only; battle tips go through SetBattleTipText, which also
			// records analytics.
			_tipFrameActor.SetTipFrameText(key, index);
		}


    	#region TUTORIAL

		/// <summary>
		/// 初始化教學相關的UI元件引用
		/// </summary>
		protected override void InitializeUI()
		{
			base.InitializeUI();

			// References are found by child name under RootTransformCache; the two icons are
			// searched under the intro tip frame rather than the canvas root.
			_tipBtnList = Utilities.Select(RootTransformCache, transform, "TipBtnList").transform;
			_tipList = Utilities.Select(RootTransformCache, transform, "TipList").transform;

			_tipObj = Utilities.Select(RootTransformCache, transform, "TipObj");
			_tipFrameActor = Utilities.Select(RootTransformCache, transform, "TipFrame").GetComponent<TutorialTipFrameActor>();
			_battleTipTitle = Utilities.Select(RootTransformCache, transform, "BattleTipTitle");
			_tipFrameActorP2 = Utilities.Select(RootTransformCache, transform, "BattleTipFrame").GetComponent<TutorialTipFrameActor>();
			_imgBgAll = Utilities.Select(RootTransformCache, transform, "Img_BgAll");
			_btnClick = Utilities.Select(RootTransformCache, transform, "Btn_Click");
			_iconRight = Utilities.Select(RootTransformCache, _tipFrameActor.transform, "Mask_iconRight");
			_iconLeft = Utilities.Select(RootTransformCache, _tipFrameActor.transform, "Img_iconLeft");

			_spineFinger2 = Utilities.Select(RootTransformCache, transform, "FingerRankAni").GetComponent<SkeletonGraphic>();
			

			_btn_skip = Utilities.Select(RootTransformCache, transform, "btn_skip");

			var _imgRight = Utilities.Select(RootTransformCache, transform, "Img_icon").GetComponent<Image>();
			// The sprite is assigned from the load callback rather than returned.
			TextureCacheData.Inst.LoadData("img_001_normal", (sprite) => { _imgRight.sprite = sprite; });
		
			_arrow_1 = Utilities.Select(RootTransformCache, transform, "arrow_1");
			_arrow_2 = Utilities.Select(RootTransformCache, transform, "arrow_2");
			_arrow_3 = Utilities.Select(RootTransformCache, transform, "arrow_3");
			_arrow_4 = Utilities.Select(RootTransformCache, transform, "arrow_4");
			_arrow_5 = Utilities.Select(RootTransformCache, transform, "arrow_5");
		}

		/// <summary>
		/// 註冊教學相關的事件監聽器
		/// </summary>
		protected override void RegisterEvent()
		{
			base.RegisterEvent();
			EventMGR.Subscribe<TutorialPart2Event>(this);
			EventMGR.Subscribe<LobbyEvent>(this);
			EventMGR.Subscribe<GameEvent>(this);
			EventMGR.Subscribe<TutorialSimulationEvent>(this);
		}

		/// <summary>
		/// 註銷教學相關的事件監聽器
		/// </summary>
		protected override void UnregisterEvent()
		{
			base.UnregisterEvent();
			EventMGR.UnSubscribe<TutorialPart2Event>(this);
			EventMGR.UnSubscribe<LobbyEvent>(this);
			EventMGR.UnSubscribe<GameEvent>(this);
			EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
		}

		/// <summary>
		/// 為教學相關的按鈕元件添加點擊事件處理器
		/// </summary>
		protected override void InitializeUIClickEvent()
		{
			base.InitializeUIClickEvent();
			// The click button and the script's events both go through OnClickEnter and share the
			// _isClick guard.
			_btnClick.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickEnter;
			_btn_skip.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickSkip;
		}

		
		protected override void InitializeData()
		{
			base.InitializeData();
			// The canvas starts hidden; HideCanvas here also clears tutorial card state and the
			// card pool.
			HideCanvas();
		}

		/// <summary>
		/// 關閉教學UI畫面
		/// </summary>
		public override void HideCanvas()
		{
			base.HideCanvas();
			// Cancelling the step token first stops pending step delays, so no step can reopen UI
			// after the canvas closes.
			CancelSteps();
        	// 第二步被迫中斷（被下一步蓋掉或強制關畫面）→ 送中斷事件 + 調校樣本
        	if (CacheData.Inst.TutorialPart2Status == Status) { TutorialAnalytics.StopStepTracking(); }
			/// 關閉敵方雙時段技能進度條暴露
			BaseTutorialEvent.Trigger(BaseTutorialType.BattleTutorialSkillProgresClose, null, null, false, null);
			/// 第二步進行中被離開（如再戰）時，清掉本地暫存的牌，避免殘留/搶鎖
			TutorialData.Inst.ResetCardInfo();
			/// 戰鬥頁「重新開始」會再開教學第二步，那時伺服器端 AI 可能已起來，必須把伺服器端暫存牌一併清掉
			TutorialData.Inst.IsAuto = false;
			TutorialData.Inst.IsSide = false;
			QUAMEDOR.GameEvent.Trigger(QUAMEDOR.GameEventType.ResetCardPool, QUAMEDOR.QuitRoomType.Null);
			_btn_skip.SetActive(false);
			CancelFingerAni();
			ResetTipList();
			_iconLeft.SetActive(false);
			_iconRight.SetActive(false);
		}

		public override void ShowCanvas()
		{
			// Data is reset and seeded before base.ShowCanvas so the simulated match starts with
			// the fixed HP values below.
			GameBackgroundEvent.Trigger(GameBackgroundEventType.LoadBG, 3);

			TutorialData.Inst.ResetCardInfo();
			TutorialData.Inst.ResetUser();
			TutorialData.Inst.ResetEnemy();
			CacheData.Inst.SetTutorialStatus(3);

			BlockEvent.Trigger(BlockEventType.ShowBlock);
			base.ShowCanvas();
			ResetTipList();
			_tipFrameActor.Reset();

			TutorialData.Inst.EnemyHPMax = 1000;
			TutorialData.Inst.EnemyHP = 1000;
			TutorialData.Inst.UserHPMax = 1780;
			TutorialData.Inst.UserHP = 1780;
			// These simulation arguments repeat values that TableInit sends again; change both
			// together.
			var simulation = new TutorialSimulationRoomNormalMatch();
			simulation.Simulation(100901, 100101, 100902, 190201, 3);

			TutorialData.Inst.IsTutorial = true;

			// When the loading screen is already showing for step 2, the table is set up here;
			// otherwise the LoadFinish handler does it.
			if (TutorialData.Inst.IsShowTutorialLoading && TutorialData.Inst.TutorialStep == 2)
			{
				TableInit();
			}

			// Set last: the GameEvent and progress handlers react only after this, and TableInit's
			// 300 ms wait lets its TableFight arrive after the status is set.
			CacheData.Inst.TutorialPart2Status = Status;
		}

		private void OnClickSkip()
		{
        	// 使用者手動略過第二步
        	_isClick = false;
			// Skipping writes the finished status and sends the table result at once, unlike
			// ResetTutorial, which waits 200 ms; HideCanvas then tears the UI down.
			CacheData.Inst.SetTutorialStatus(99);
            TutorialAnalytics.BattleComplete(true); // 送 tutorial_battle_complete(skip=true) + 記樣本
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableResult);
			SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.Battle, SoundStateType.Battle_Tutorial, "dissociation");
			HideCanvas();
		}

		private async void ResetTutorial()
		{
			// If the object is destroyed during the 200 ms wait, this returns and the finished
			// status is not written.
			if (await UniTask.Delay(200, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
			{
				return;
			}

			CacheData.Inst.SetTutorialStatus(99);
			TutorialAnalytics.BattleComplete(false); // 自然戰鬥結束（非略過）+ 記樣本
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.StopTutorial, null,
				TargetMethod.TutorialStart);
		}

		private void StartFingerLoop(string method, float delay, float rate)
        {
			// Restarting a running loop cancels it first so one repeat per hint method exists; the
			// hint counter is bumped on every start, including restarts after an unselect.
			if (IsInvoking(method)) { CancelInvoke(method); }
			InvokeRepeating(method, delay, rate);
			TutorialAnalytics.HintShown(); // 手指提示被看到（含次數）
        }

		private void OnClickEnter()
		{
			// Lets click callbacks and event handlers start a step synchronously without awaiting
			// it.
			OnClickEnterAsync().Forget();
		}

		private CancellationToken StepToken()
		{
			// Linked to the destroy token, so destroying the object also cancels step delays;
			// after CancelSteps disposes it, the next call makes a fresh one.
			if (_stepCts == null) { _stepCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken()); }
			return _stepCts.Token;
		}

		private void CancelSteps()
		{
			if (_stepCts == null) { return; }
			_stepCts.Cancel();
			_stepCts.Dispose();
			_stepCts = null;
		}

		private async UniTaskVoid OnClickEnterAsync()
		{
            try
            {
			_btnClick.SetActive(false);
			// The button is hidden before the guard check, so a blocked click still leaves it off.
			if(_isClick == true)
			{
				return;
			}
			
			_isClick = true;
			var stepToken = StepToken();
			// 第二步逐步提示 → 推進到個別步驟追蹤表
			if (STEP_COMPLETE_ON_ENTER_INDEX.TryGetValue(_index, out string stepCompleteId))
			{
				TutorialAnalytics.StepComplete(stepCompleteId);
			}
			ResetTipList();
			// Each step shows the input block, and each branch calls BlockAsync, which hides it
			// 500 ms later.
			BlockEvent.Trigger(BlockEventType.ShowBlock);

			// Step 0 hides the battle UI and slides the intro frame in; clicks are re-enabled only
			// when that animation finishes, while steps 1 to 3 enable them at once.
			if( _index == 0 )
			{
				TutorialSimulationEvent.Trigger(TutorialSimulationEventType.HideUI, null, TargetMethod.TutorialStart);
				_tipObj.SetActive(true);
				_tipFrameActor.SetTipFrameText(_startKey, _currentStatus);
				_tipFrameActor.ShowTipFrameLeftMoveIn(() =>
				{
					_btnClick.SetActive(true);
					/// 動畫播完才開啟防穿透區
					_tipFrameActor.ShowBgFadeIn(null);
					_isClick = false;
				});
				_iconLeft.SetActive(true);
				_currentStatus++;

				BlockAsync();
			}
			else if (_index == 1)
			{
				_tipObj.SetActive(true);
				_tipFrameActor.SetTipFrameText(_startKey, _currentStatus);
				_isClick = false;
				_btnClick.SetActive(true);
				_iconLeft.SetActive(true);
				_currentStatus++;

				BlockAsync();
			}
			else if (_index == 2)
			{
				_tipObj.SetActive(true);
				_tipFrameActor.SetTipFrameText(_startKey, _currentStatus);
				_isClick = false;
				_btnClick.SetActive(true);
				_iconLeft.SetActive(true);
				_currentStatus++;

				BlockAsync();
			}
			else if (_index == 3)
			{
				_tipObj.SetActive(true);
				_tipFrameActor.SetTipFrameText(_startKey, _currentStatus);
				_isClick = false;
				_btnClick.SetActive(true);
				_iconRight.SetActive(true);
				_currentStatus++;

				BlockAsync();
			}
			else if (_index == 4)
			{
				// Step 4 restores the battle UI, slides the intro frame out and after 500 ms runs
				// step 5 directly; it increments _index itself and returns, skipping the shared
				// increment.
				TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ShowUI, null, TargetMethod.TutorialStart);
				_tipObj.SetActive(true);
				_tipFrameActor.ShowTipFrameRightMoveOut(() =>
				{
					/// 動畫播完才隱藏防穿透區
					_tipFrameActor.ShowBgFadeOut(null);
				});

				// A cancelled delay returns before _index changes, so a restarted run is not
				// pushed forward.
				if (await UniTask.Delay(500, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
					
				_isClick = false;
				_index++;
				OnClickEnter();
				BlockAsync();
				return;
			}
			else if (_index == 5)
			{
				_battleTipTitle.SetActive(false);
				
				if (await UniTask.Delay(300, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }

				// Step 5 lays out the first scripted hand, then after a second shows battle tip
				// 6128 with the click button.
				OnCardInfo1();
				if (await UniTask.Delay(1000, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }

				_isClick = false;
				_btnClick.SetActive(true);
				_imgBgAll.SetActive(true);
				SoundEvent.Trigger(SoundEventType.PlaySound,
						SceneType.Battle,
						SoundStateType.Battle_Tutorial,
						"Aim_Caution");
				_tipBtnList.GetChild(0).gameObject.SetActive(true);
				_tipList.GetChild(0).gameObject.SetActive(true);
				SetBattleTipText(_startKeyP2, _currentStatusP2);
				_tipFrameActorP2.SetTipImgList(_currentStatusP2);
				_tipFrameActorP2.gameObject.SetActive(true);
				_currentStatusP2++;
				BlockAsync();
			}
			else if (_index == 6)
			{
				_btnClick.SetActive(false);
				// Step 6 hides the button and starts the first finger hint; the next advance comes
				// from the release at _index 7 and the enemy hit that follows.
				StartFingerLoop("OnPlayFingerRank1", 1, 1);
				BlockAsync();
			}
			else if (_index == 7)
			{
				ResetFinger();
				// Step 7 lays out a new hand, then the enemy's first board, then tip 6141 with the
				// button.
				OnCardInfo2();
				if (await UniTask.Delay(1000, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				/// 敵方 Heavy SUPPORT 板面先穩定塞牌，再讓面板與卡片一起亮相
				EnemySelect1Part1();
				if (await UniTask.Delay(500, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				_imgBgAll.SetActive(true);
				SoundEvent.Trigger(SoundEventType.PlaySound,
						SceneType.Battle,
						SoundStateType.Battle_Tutorial,
						"Aim_Caution");
				_tipBtnList.Find("Tip4").gameObject.SetActive(true);
				_tipList.Find("Tip4").gameObject.SetActive(true);
				SetBattleTipText(6141, 0);
				_tipFrameActorP2.SetTipImgList(5);
				_tipFrameActorP2.gameObject.SetActive(true);
				_btnClick.SetActive(true);
				_isClick = false;
				BlockAsync();
			}
			else if (_index == 8)
			{
				// 玩家釋放後留在教學 UI 等敵方 Heavy SUPPORT 正要解放，再送第二段板面
				ResetFinger();
				// Step 8 sends the second enemy board and raises _b2WaitEnemyProgres; the next tip
				// comes from ShowGuardTip once the enemy progress event pauses the bar.
				EnemySelect1Part2();
				_b2WaitEnemyProgres = true;
				_btnClick.SetActive(false);
				_isClick = false;
				BlockAsync();
			} 
			else if (_index == 9)
			{
				_btnClick.SetActive(false);
				StartFingerLoop("OnPlayFingerRank2", 1, 1.5f);
				BlockAsync();
			} 
			else if (_index == 10)
			{
				ResetFinger();
				// Step 10 resumes the enemy bar and, after the recorded cast time, sends the
				// player's release.
				ResumeEnemyProgresAndRelease().Forget();
				_btnClick.SetActive(false);
				_isClick = false;
				BlockAsync();
			} 
			else if (_index == 11)
			{
				ResetFinger();
				OnCardInfo3();
				// Step 11 shows the third hand, then the next battle tip and the rank-3 finger,
				// leaving the button off so the player must act.
				if (await UniTask.Delay(DELAY_BEFORE_INTERRUPT_CARD, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				_isClick = false;
				SetBattleTipText(_startKeyP2, _currentStatusP2);
				_tipFrameActorP2.SetTipImgList(_currentStatusP2);
				_tipFrameActorP2.gameObject.SetActive(true);
				_btnClick.SetActive(false);
				_currentStatusP2++;
				StartFingerLoop("OnPlayFingerRank3", 0.5f, 2.5f);
				BlockAsync();
			} 
			else if (_index == 12)
			{
				if (await UniTask.Delay(DELAY_BEFORE_INTERRUPT_CARD, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				// The tutorial card wait cannot be cancelled, so the token is checked after it
				// closes before touching the UI.
				await ShowTutorialCardAsync(1002);
				if (stepToken.IsCancellationRequested) { return; }
				OnCardInfo5();
				if (await UniTask.Delay(1000, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				_imgBgAll.SetActive(true);
				_tipBtnList.Find("Tip3").gameObject.SetActive(true);
				_tipList.Find("Tip3").gameObject.SetActive(true);
				SetBattleTipText(6140, 0);
				_tipFrameActorP2.SetTipImgList(3);
				_tipFrameActorP2.gameObject.SetActive(true);
				
				if (await UniTask.Delay(500, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }

				_isClick = false;
				_btnClick.SetActive(true);
				BlockAsync();
			} 
			else if (_index == 13)
			{
				ResetFinger();
				// Step 13 only starts the rank-5 finger; the release at _index 14 sends the
				// enemy's next board.
				StartFingerLoop("OnPlayFingerRank5", 0.5f, 2f);
				_isClick = false;
				BlockAsync();
			} 
			else if (_index == 18)
			{
				// Step 18 follows tutorial card 1003 with the fourth hand, the next battle tip and
				// the rank-4 finger.
				if (await UniTask.Delay(DELAY_BEFORE_INTERRUPT_CARD, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				await ShowTutorialCardAsync(1003);
				if (stepToken.IsCancellationRequested) { return; }
				ResetFinger();
				OnCardInfo4();
				if (await UniTask.Delay(1000, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				SetBattleTipText(_startKeyP2, _currentStatusP2);
				_tipFrameActorP2.SetTipImgList(4);
				_tipFrameActorP2.gameObject.SetActive(true);
				_currentStatusP2++;
				if (await UniTask.Delay(500, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				_isClick = false;
				StartFingerLoop("OnPlayFingerRank4", 0.5f, 2f);
				BlockAsync();
			} 
			else if (_index == 19)
			{
				// Step 19 shows the next battle tip and the button after a second.
				if (await UniTask.Delay(1000, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				_imgBgAll.SetActive(true);
				SetBattleTipText(_startKeyP2, _currentStatusP2);
				_tipFrameActorP2.gameObject.SetActive(true);
				_currentStatusP2++;
				_isClick = false;
				_btnClick.SetActive(true);
				BlockAsync();
			} 
			else if (_index == 20)
			{
				// Step 20 hands the battle over: selection limit 0, auto and side flags on, card
				// info sent with both flag values, then the robot takes over.
				if (await UniTask.Delay(1000, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
				TutorialData.Inst.CurrentSelectCounts = 0;
				_tipFrameActorP2.gameObject.SetActive(false);
				TutorialData.Inst.IsAuto = true;
				TutorialData.Inst.IsSide = true;
				_isClick = false;
				_btnClick.SetActive(false);

				TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
					TargetMethod.TableCardInfo, true);
				TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
					TargetMethod.TableCardInfo, false);

				TutorialSimulationEvent.Trigger(TutorialSimulationEventType.RobotAuto, null,
					TargetMethod.TutorialStart);

				BlockAsync();
			} 
			// Shared advance for every branch that did not return; indices with no branch reach
			// here too.
			_index++;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[TutorialStep2] OnClickEnter 中斷（index={_index}）：\n{e}");
                // An exception mid-step logs the index and re-enables the button so the step can
                // be retried; _index is not advanced.
                RecoverFromInterrupt();
            }
		}

		public void StartTutorial()
		{
			// Pending delays from a previous run are cancelled before counters and flags are
			// zeroed, so an old step cannot act on the new run's state.
			CancelSteps();
			_currentStatus = 0;
			_currentStatusP2 = 0;
			_index = 0;
			_isClick = false;
			_b1EnemyAtkPhase = 0;
			_b2WaitEnemyProgres = false;
			_b2EnemyCastTime = 0;
			_b2EnemyReleasing = false;
			_b2Advanced = false;

			TutorialAnalytics.ArmBattleComplete(); // 武裝「戰鬥完成」判定（它是自然第二關結束，非點擊式）
			CancelFingerAni();
			_tipFrameActor.gameObject.SetActive(false);
			// Tip0 opens step 0 after the loading screen hides.
			Tip0().Forget();
		}
		#region Tip階段

		// ==================== 教學中斷恢復 ====================
		/// 教學步驟中段發生例外時呼叫：讓流程回到「可繼續點擊」的狀態，
		/// 避免因按鈕被關掉而整個教學卡死。
		private void RecoverFromInterrupt()
		{
			// Called from the catch blocks of OnClickEnterAsync and ShowGuardTip; it leaves _index
			// and the step token unchanged.
			_isClick = false;
			if (_btnClick != null)
			{
				_btnClick.SetActive(true);
			}

			BlockEvent.Trigger(BlockEventType.HideBlock);
		}
		// ==================== 教學中斷恢復 ====================

		private async void BlockAsync()
        {
            // Tied to the destroy token, not the step token, so the block is lifted even after
            // CancelSteps.
            if (await UniTask.Delay(500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
            {
                return;
            }

            BlockEvent.Trigger(BlockEventType.HideBlock);
        }

		private void SetBattleTipText(int key, int index)
		{
			_tipFrameActorP2.SetTipFrameText(key, index);
            // The analytics ID is key plus index: 6128 with _currentStatusP2 1 gives 6129, and
            // fixed tips such as 6141 with index 0 give 6141.
            TutorialAnalytics.StepStartByMsgId(key + index, this.GetCancellationTokenOnDestroy()); // 進入子步驟（key+index 即 MsgID，如 6128）
		}

		private void ResetTipList()
		{
			// Hides every highlight child of both lists, the battle frame images, the dim
			// background and both icons; called at each step start and on each release.
			for (int i = 0; i < _tipBtnList.childCount; i++)
			{
				_tipBtnList.GetChild(i).gameObject.SetActive(false);
			}
			for (int i = 0; i < _tipList.childCount; i++)
			{
				_tipList.GetChild(i).gameObject.SetActive(false);
			}
			_tipFrameActorP2.ResetTipImgList();
			_imgBgAll.gameObject.SetActive(false);
			_iconLeft.SetActive(false);
			_iconRight.SetActive(false);
		}

		private async UniTaskVoid Tip0()
		{
			// The 100 ms wait uses the destroy token only; the 2400 ms wait uses the step token so
			// a restart or hide in that window stops step 0 from opening.
			var ct = this.GetCancellationTokenOnDestroy();
			var stepToken = StepToken();
			await UniTask.Delay(100, cancellationToken: ct);
			TutorialLoadingController.Hide();
			if (await UniTask.Delay(2400, cancellationToken: stepToken).SuppressCancellationThrow()) { return; }
			// Unity's equality check, true once the object has been destroyed.
			if (this == null) 
			{
				return;
			}
			OnClickEnter();
		}

		private async UniTaskVoid SkipButton()
		{
			// Uses only the destroy token, so the button still appears 1500 ms after the fight
			// starts even if steps were cancelled.
			await UniTask.Delay(1500, cancellationToken: this.GetCancellationTokenOnDestroy());
			if (this == null) 
			{
				return;
			}
			_btn_skip.SetActive(true);
		}
		#endregion

		#region Finger 提示
		/// <summary>
		/// Stops only the five hint invokes; unlike CancelFingerAni it leaves the arrows, the
		/// finger and the tween alone.
		/// </summary>
		private void ResetFinger()
		{
			if (IsInvoking("OnPlayFingerRank1")) { CancelInvoke("OnPlayFingerRank1"); }
			if (IsInvoking("OnPlayFingerRank2")) { CancelInvoke("OnPlayFingerRank2"); }
			if (IsInvoking("OnPlayFingerRank3")) { CancelInvoke("OnPlayFingerRank3"); }
			if (IsInvoking("OnPlayFingerRank4")) { CancelInvoke("OnPlayFingerRank4"); }
			if (IsInvoking("OnPlayFingerRank5")) { CancelInvoke("OnPlayFingerRank5"); }
		}

		private void OnPlayFingerRank1()
		{
			// Local positions on the canvas: the finger appears at the first point, then moves to
			// the second over 0.5 s.
			var v2 = new[]
			{
				new Vector2(-105, -320), new Vector2(-105, -500),
			};

			var f = new[]
			{
				0, .5f,
			};
			
			_arrow_1.SetActive(true);
			DoPlayFinger(v2, f);
		}

		private void OnPlayFingerRank2()
		{
			var v2 = new[]
			{
				new Vector2(-310, -320), new Vector2(-310, -500),
			};

			var f = new[]
			{
				0, .5f,
			};
			
			_arrow_2.SetActive(true);
			DoPlayFinger(v2, f);
		}

		private void OnPlayFingerRank3()
		{
			// Three moves of 1, 0.5 and 0.5 s take 2 s, inside the 2.5 s repeat used for this
			// hint.
			var v2 = new[]
			{
				new Vector2(320, -90), new Vector2(320, -500), new Vector2(105, -500), new Vector2(105, -280),
			};

			var f = new[]
			{
				0, 1, .5f, .5f,
			};
			
			_arrow_3.SetActive(true);
			DoPlayFinger(v2, f);
		}

		private void OnPlayFingerRank4()
		{
			var v2 = new[]
			{
				new Vector2(-70, -500), new Vector2(-320, -500), new Vector2(-320, -280),
			};

			var f = new[]
			{
				0, .5f, .5f,
			};
			
			_arrow_4.SetActive(true);
			DoPlayFinger(v2, f);
		}

		private void OnPlayFingerRank5()
		{
			var v2 = new[]
			{
				new Vector2(-320, -280), new Vector2(-320, -500), new Vector2(-70, -500),
			};
			
			var f = new[]
			{
				0, .5f, .5f,
			};
			
			_arrow_5.SetActive(true);
			DoPlayFinger(v2, f);
		}

		private void DoPlayFinger(Vector2[] paths, float[] times)
		{
			// Each call kills the previous sequence and restarts the skeleton at the first point,
			// so every repeat replays the whole path.
			OnTweenKill();
			_spineFinger2.DOKill();
			_spineFinger2.transform.localPosition = paths[0];
			_spineFinger2.gameObject.SetActive(true);
			_spineFinger2.Initialize(true);
			// Moves start only after the intro animation completes; times[0] is never read because
			// the first point is a jump, not a tween.
			_spineFinger2.AnimationState.SetAnimation(0, "teaching_start", false).Complete  += e =>
			{
				_spineFinger2.AnimationState.SetAnimation(0, "teaching_loop", true);
				_sequenceFinger = DOTween.Sequence();
				for (int i = 1; i < paths.Length; i++)
				{
					_sequenceFinger.Append(_spineFinger2.transform.DOLocalMove(paths[i], times[i]).SetEase(Ease.Linear));
				}
			};
		}

		private void CancelFingerAni()
		{
			_arrow_1.SetActive(false);
			_arrow_2.SetActive(false);
			_arrow_3.SetActive(false);
			_arrow_4.SetActive(false);
			_arrow_5.SetActive(false);
			
			ResetFinger();

			// CancelInvoke() with no name stops every pending Invoke on this component, not only
			// the hint methods.
			CancelInvoke();
			
			OnTweenKill();
		}

		private void OnTweenKill()
		{
			// IsActive skips a sequence that already finished or was killed.
			if (_sequenceFinger != null && _sequenceFinger.IsActive())
			{
				_sequenceFinger.Kill();
			}

			_spineFinger2.gameObject.SetActive(false);
		}
		#endregion

		#region 玩家整理
		private void OnCardInfo1()
		{
			/// 玩家可選取數量
			TutorialData.Inst.CurrentSelectCounts = 2;
			/// 己方手牌位置
			var userPosList = new List<int> { 1, 2, 5, };
			/// 己方手牌對應卡片ID
			var userCardList = new List<int> { 0, 1, 190101, };
			/// 敵方手牌位置
			var enemyPosList = new List<int> { 0, 1, 4, };
			/// 敵方手牌對應卡片ID
			var enemyCardList = new List<int> { 0, 190101, 0, }; 
			
			SetTableCardInfo(userPosList, userCardList, enemyPosList, enemyCardList);
		}

		private void OnCardInfo2()
		{
			Debug.LogError("OnCardInfo2");
			/// 玩家可選取數量
			TutorialData.Inst.CurrentSelectCounts = 2;
			/// 己方手牌位置
			var userPosList = new List<int> { 0, 4, 6, };
			/// 己方手牌對應卡片ID
			var userCardList = new List<int> { 1, 190103, 1, };
			/// 敵方手牌位置
			var enemyPosList = new List<int> { 0, 1, 2, 3, 5, 4 };
			/// 敵方手牌對應卡片ID
			var enemyCardList = new List<int> { 0, 190101, 190103, 1, 0, 0, };

			SetTableCardInfo(userPosList, userCardList, enemyPosList, enemyCardList);
		}

		private void OnCardInfo3()
		{
			Debug.LogError("OnCardInfo3");
			// Five selectable cards, more than any other scripted hand.
			TutorialData.Inst.CurrentSelectCounts = 5;
			/// 己方手牌位置
			var userPosList = new List<int> { 3, 7, 11, };
			/// 己方手牌對應卡片ID
			var userCardList = new List<int> { 1, 1, 290102, };
			/// 敵方手牌位置
			var enemyPosList = new List<int> { 1, 6, 7, };
			/// 敵方手牌對應卡片ID
			var enemyCardList = new List<int> { 0, 1, 1, }; 

			SetTableCardInfo(userPosList, userCardList, enemyPosList, enemyCardList);
		}

		private void OnCardInfo4()
		{
			Debug.LogError("OnCardInfo4");
			TutorialData.Inst.CurrentSelectCounts = 3;
			/// 己方手牌位置
			var userPosList = new List<int> { 0, 1, 4, };
			/// 己方手牌對應卡片ID
			var userCardList = new List<int> { 0, 390102, 0, };
			/// 敵方手牌位置
			var enemyPosList = new List<int> { 0, 4, 5, };
			/// 敵方手牌對應卡片ID
			var enemyCardList = new List<int> { 190102, 0, 0, };

			SetTableCardInfo(userPosList, userCardList, enemyPosList, enemyCardList);
		}

		private void OnCardInfo5()
		{
			Debug.LogError("OnCardInfo5");
			TutorialData.Inst.CurrentSelectCounts = 3;
			/// 己方手牌位置
			var userPosList = new List<int> { 0, 1, 4, };
			/// 己方手牌對應卡片ID
			var userCardList = new List<int> { 1, 1, 390103, };
			/// 敵方手牌位置
			var enemyPosList = new List<int> { 10, 11, 15, };
			/// 敵方手牌對應卡片ID
			var enemyCardList = new List<int> { 0, 0, 190104, };

			SetTableCardInfo(userPosList, userCardList, enemyPosList, enemyCardList);
		}

		/// 設定訓練房卡片資訊
		private void SetTableCardInfo(List<int> userPosList,
			List<int> userCardList,
			List<int> enemyPosList = null,
			List<int> enemyCardList = null)
		{
			// Both sides go in one TableCardInfo packet with the flag false; step 20 sends this
			// packet type with true and with false instead.
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableCardInfo,
				false,
				userPosList, userCardList,
				enemyPosList, enemyCardList);
		}
		#endregion

		#region 敵方 Heavy 逐時段 AI
		/// <summary>
		/// 【index 7 前戲】主角卡暴露中，敵方 Heavy 出牌板面
		/// </summary>
		private void EnemySelectBoard1()
		{
			/// [0]初始塞牌 [1]蓄力後重派 [2]直發板面卡
			var cardIDs = new List<int> { 1, 0, 4, };
			// Enemy boards go through EnemySelectCard with only the card list set and the other
			// arguments null or zero.
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart,
				false,
				null,
				null,
				null,
				null,
				cardIDs);
		}

		/// <summary>
		/// 【index 7】敵方 Heavy SUPPORT 先塞入第一段板面
		/// </summary>
		private void EnemySelect1Part1()
		{
			var cardIDs = new List<int> { 1, 5, };
			// Unlike the other boards, this one passes explicit trailing arguments ending in
			// false.
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart,
				false,
				null,
				null,
				null,
				null,
				cardIDs,
				0, null, 0, null, null, 0, 0, 0, 0, 0, 0, 0,
				false);
		}

		/// <summary>
		/// 【第 8 格】玩家解放前戲牌後，敵方送出第二段板面
		/// </summary>
		private void EnemySelect1Part2()
		{
			var cardIDs = new List<int> { 1, 5, 4, 0, };
			// Repeats part 1's two entries and adds two more, with stage 2 as the last argument.
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart,
				false,
				null,
				null,
				null,
				null,
				cardIDs,
				0, null, 0, null, null, 0, 0, 0, 0, 0, 0, 2); // stage=2
		}

		/// <summary>
		/// 【index 13】敵方重鋪 Heavy 板面
		/// </summary>
		private void EnemySelect2()
		{
			var cardIDs = new List<int> { 0, 4, 5, };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart,
				false,
				null,
				null,
				null,
				null,
				cardIDs);
		}
		/// <summary>
		/// 【index 14】敵方 Heavy ATTACK 後戲板面
		/// </summary>
		private void EnemySelect3()
		{
			var cardIDs = new List<int> { 15, 11, 10, };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart,
				false,
				null,
				null,
				null,
				null,
				cardIDs);
		}

		/// <summary>
		/// 【index 19】敵方重鋪板面，供主角 index 20 教學點擊解放
		/// </summary>
		private void EnemySelect4()
		{
			// Same board as EnemySelect2, sent after the release at _index 19.
			var cardIDs = new List<int> { 0, 4, 5, };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart,
				false,
				null,
				null,
				null,
				null,
				cardIDs);
		}
		#endregion

		#region 戰鬥過程
		/// <summary>
		/// 顯示教學卡，關閉（或失敗）後才完成
		/// </summary>
		private async UniTask ShowTutorialCardAsync(int tutorialId)
		{
			// Completes only through TrySetResult: when the card's close callback runs, when the
			// service is not registered, or when showing it throws, so a missing service or failed
			// show does not stall the step.
			var tcs = new UniTaskCompletionSource();
			Singleton<BaseCreate>.Inst.CloneTutorialCard(() =>
			{
				try
				{
					if (!MonoSingleton<BaseServiceLocator>.Inst.TryGetService<CanvasTutorialCard>(out var card))
					{
						Debug.LogError($"[TutorialCard] 教學卡服務未註冊，略過本張卡：{tutorialId}");
						tcs.TrySetResult();
						return;
					}
					card.Show(tutorialId, TutorialCardMode.Tutorial, () => tcs.TrySetResult());
				}
				catch (Exception e)
				{
					Debug.LogError($"[TutorialCard] 開卡失敗，略過本張卡：{tutorialId}\n{e}");
					tcs.TrySetResult();
				}
			});
			await tcs.Task;
		}

		private async UniTaskVoid ShowGuardTip()
		{
            try
            {
			// Runs after step 8: waits for tutorial card 1001 to close, then shows Tip2 and the
			// next battle tip and re-enables the button so the player can reach step 9.
			await ShowTutorialCardAsync(1001);

			_imgBgAll.SetActive(true);
			
			SoundEvent.Trigger(SoundEventType.PlaySound,
				SceneType.Battle,
				SoundStateType.Battle_Tutorial,
				"Aim_Caution");
				
			_tipBtnList.Find("Tip2").gameObject.SetActive(true);
			_tipList.Find("Tip2").gameObject.SetActive(true);
			SetBattleTipText(_startKeyP2, _currentStatusP2);
			_tipFrameActorP2.SetTipImgList(_currentStatusP2);
			_tipFrameActorP2.gameObject.SetActive(true);
			_currentStatusP2++;
			_btnClick.SetActive(true);
			_isClick = false;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[TutorialStep2] ShowGuardTip 中斷：\n{e}");
                RecoverFromInterrupt();
            }
		}

		private async UniTaskVoid ResumeEnemyProgresAndRelease()
		{
			/// 恢復敵方雙時段技能進度條暴露，讓玩家看到反制時間
			BaseTutorialEvent.Trigger(BaseTutorialType.BattleTutorialSkillProgresReplay, Singleton<GameData>.Inst.EnemyPlayerData.Account,
				null,
				false,
				null);

			/// 等敵方放技時間結束，再送玩家解放（沒抓到值才退回 0.8 秒）
			await UniTask.Delay(_b2EnemyCastTime > 0 ? _b2EnemyCastTime : 800,
				cancellationToken: StepToken());

			/// 主線：送出解放
			_b2Advanced = false;
			_b2EnemyReleasing = true;
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableSkillRelease);
			/// 等敵方 Heavy ATTACK 的攻擊卡牌傷害結果到齊（由 TableHit 事件推進），
			/// 逾時後結束等待
			await UniTask.Delay(4500, cancellationToken: StepToken());
			_b2EnemyReleasing = false;
		}

		/// <summary>
		/// 暫停敵方的技能進度條，並推進教學到顯示提示
		/// </summary>
		private async UniTaskVoid PauseEnemyProgresBar()
		{
			// Waits one frame before pausing the enemy bar, then shows the guard tip.
			await UniTask.DelayFrame(1, cancellationToken: this.GetCancellationTokenOnDestroy());

			/// 暫停敵方技能進度條
			BaseTutorialEvent.Trigger(BaseTutorialType.BattleTutorialSkillProgresStop, Singleton<GameData>.Inst.EnemyPlayerData.Account,
				null,
				false,
				null);

			ShowGuardTip().Forget();
		}

		private async void TableInit()
		{
			// The player's account fills the user slot and every other account the enemy slot, so
			// with more than one other player the last one listed wins.
			foreach (var player in CacheData.Inst.RoomNormalMatch.Players)
			{
				if (player.Account == CacheData.Inst.SelfInfo.Account)
				{
                    Singleton<GameData>.Inst.UserPlayerData.Account = player.Account;
                    Singleton<GameData>.Inst.UserPlayerData.CharacterID = player.CharacterID;
                    Singleton<GameData>.Inst.UserPlayerData.CharacterSkinID = player.SkinID;
				}
				else
				{
                    Singleton<GameData>.Inst.EnemyPlayerData.Account = player.Account;
                    Singleton<GameData>.Inst.EnemyPlayerData.CharacterID = player.CharacterID;
                    Singleton<GameData>.Inst.EnemyPlayerData.CharacterSkinID = player.SkinID;
				}
			}

			// The step value that the LoadFinish handler and ShowCanvas check before calling
			// TableInit.
			TutorialData.Inst.TutorialStep = 2;

			/// 敵方牌組
			var enemyCardDeck = new List<int>
			{
				190101, 
				190102,
				190103,
				290101,
				290102,
				390103,
				390102,
				490101,
			};
			/// 敵方牌組核心面ID
			var enemyCoreID = new List<int>
			{
				190101, 
				190102, 
				190103, 
				190104,
				290101, 
				290102, 
				390101, 
				390102,
			};

			// The HP values and IDs match what ShowCanvas gave TutorialData and the simulation;
			// this packet is sent before the fight packet below.
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableInit,
				false,
				null,
				null,
				null,
				null,
				null,
				0, null, 0,
				enemyCardDeck,
				enemyCoreID,
				1780,
				100901, 
				100101,
				1000,
				100902,
				190201);

			// TableFight comes back as a GameEvent that arms the skip button. It waits as the
			// simulation's own TableInit does: on a resume the battle scene's packet handler
			// registers a frame after LoadFinish, and a fight sent at once is dropped.
			await UniTask.Delay(300);
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableFight);
		}
		#endregion

		// ==================== index → 送審步驟對照 ====================
		// OnClickEnter 內 _index 值 → tutorial_step_complete 的 step_id。
		// 只有以下 index 會送，其餘 index 不送。
		private static readonly Dictionary<int, string> STEP_COMPLETE_ON_ENTER_INDEX = new Dictionary<int, string>
		{
			{ 7,  "t_b_01" }, // 戰鬥屬性示意
			{ 8,  "t_b_07" }, // 敵方技能進度條
			{ 10, "t_b_02" }, // 敵方技能運作示意
			{ 12, "t_b_03" }, // 反制操作示意（破牌）
			{ 18, "t_b_04" }, // 戰鬥傷口產生 H1
			{ 19, "t_b_05" }, // 異常傷口產生 H2
			{ 20, "t_b_06" }, // 解放帶出狀態切換
		};
		// ==================== index → 送審步驟對照 ====================
		#endregion
	}
}
