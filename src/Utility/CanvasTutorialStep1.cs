/*
 * Drives the first guided battle of the tutorial as a scripted sequence. ShowCanvas resets
 * TutorialData, starts a simulated match and plays an opening; after that, each press of the
 * full-screen button advances _currentIndex and shows the next tip or finger animation. Battle
 * outcomes arrive as GameEvents and move the script on by sending fake TableCardInfo,
 * EnemySelectCard or TableResult packets through TutorialSimulationEvent. The GameEvent handlers
 * act only while TutorialData.IsTutorial is set and CacheData.TutorialPart2Status equals Status,
 * and several branches also require a particular _currentIndex, so clicks and hits must come in
 * the scripted order. _currentStatus advances the tip text, _nFingerStatus records which finger
 * loop a card deselect should restart, and HideCanvas clears most of this state.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Extensions;
using Utility.Event;
using QUAMEDOR;
using Cysharp.Threading.Tasks;

namespace Utility
{

	/// <summary>
	/// 新手教學步驟1畫面
	/// </summary>
	public class CanvasTutorialStep1 : BaseUIController, IEventListener<TutorialPart2Event>, IEventListener<GameEvent>, IEventListener<TutorialSimulationEvent>, IEventListener<LobbyEvent>
	{
		/// <summary>
		/// Passed as the first argument of every SetTipFrameText call on the battle tip frame; the
		/// opening and the first click pass the literal 6115 and 6116 instead.
		/// </summary>
		int _startKey = 6115;
		// 卡片
		private int _nSkillKeyRank1 = 190101;
		/// <summary>
		/// Matched against SkillID in the TableSkillWaittingRelease and TableHit cases, where the
		/// branch taken also depends on TutorialData.UserReleaseSkillRank2.
		/// </summary>
		private int _nSkillKeyRank2 = 290101;
		/// <summary>
		/// A hit with this skill ends the scripted battle: after 1 s the TableHit case sends a
		/// TableResult packet.
		/// </summary>
		private int _nSkillKeyRank3 = 390101;
		
        /// <summary>
        /// Second argument to SetTipFrameText, increased after each tip is shown so the next call
        /// shows the following text; reset to 0 in ShowCanvas, not in HideCanvas.
        /// </summary>
        private int _currentStatus;
        private int _stepCurrentStatus;
        /// <summary>
        /// Script position for OnClickEnter, from 0 to 8, incremented at the end of each accepted
        /// click; the TableSkillWaittingRelease and TableHit cases compare it with 5 and 6 to tell
        /// the first rank-1 exchange from the second.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// GameEvents are ignored unless CacheData.TutorialPart2Status equals this value;
        /// ShowCanvas passes the same 2 to SetTutorialStatus, and the TableResult case passes 3.
        /// </summary>
        private int Status = 2;
        private GameObject _img_BgAll;
        private GameObject _btnClick;
        private GameObject _battleTipTitle;
        private Transform _tipBtnList;
        private Transform _tipList;
        private Transform _fingerRankAni;
        private TutorialTipFrameActor _tipFrameActor;
        private TutorialTipFrameActor _tipFrameActor2;
        private GameObject _tipObj;
        private GameObject _iconLeft;
        /// <summary>
        /// Guard for OnClickEnter: while it is true, clicks are ignored. ShowCanvas sets it so that
        /// nothing responds before the opening tip has moved in.
        /// </summary>
        private bool _isClick;
        /// <summary>
        /// Set by the Step1* packet methods (1 to 5, or 0 once the first exchange finishes) and
        /// read by the TableUnselectCard case to restart the matching finger loop.
        /// </summary>
        private int _nFingerStatus;
        private GameObject _btn_skip;
        private int _n_rank4HitCount;
        /// <summary>
        /// Keeps the opening from running twice, whether ShowCanvas or a SendPacket event starts
        /// it; cleared in HideCanvas.
        /// </summary>
        private bool _isOpeningStarted;
        
        /// <summary>
        /// Each arrow is shown by its matching OnPlayFinger* method, and ResetFingerAni hides all
        /// five together.
        /// </summary>
        private GameObject _arrow_0;
        private GameObject _arrow_1;
        private GameObject _arrow_2;
        private GameObject _arrow_3;
        private GameObject _arrow_4;


        /// <summary>
        /// 事件触发
        /// </summary>
        /// <param name="events"></param>
        public async void OnEventTrigger(GameEvent events)
        {
            // Each case first checks the tutorial flag and Status, so these GameEvents are ignored
            // outside this tutorial part. Because the handler is async void, other events can run
            // during the TableHit delays, and a cancelled destroy token makes a wait return early
            // and skip the remaining steps.
            switch(events.Type)
            {
	            //玩家释放技能動畫結束
                case GameEventType.UserReleaseSkill:
                    if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
                        // Any skill release by anyone stops the finger hint and hides the battle
                        // tip frame.
                        ResetFingerAni();
                        _tipFrameActor2.gameObject.SetActive(false);
                    }
                    break;
	            //釋放連招待機
                case GameEventType.TableSkillWaittingRelease:
                {
                    if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
	                    // Only the local player's entry is used, and only its first waiting
	                    // release and that release's first skill ID are inspected.
	                    TableSkillWaittingRelease ev = events.TableSkillWaittingRelease;
	                    ResetFingerAni();
	                    _tipFrameActor2.gameObject.SetActive(false);
	                    for (int i = 0; i < ev.Players.Count; i++)
		                    if (ev.Players[i].Account == Singleton<GameData>.Inst.UserPlayerData.Account)
		                    {
			                    // _currentIndex is 5 only after the click at index 4 has started
			                    // the rank-1 finger loop, so this branch reacts to the first
			                    // rank-1 combo and not to the later one.
			                    if (ev.Players[i].WaittingRelease[0].IsRunning && ev.Players[i].WaittingRelease[0].SkillID[0] == _nSkillKeyRank1 && _currentIndex == 5)
			                    {
				                    // This handler never hides the block; HideBlock is triggered
				                    // at the end of the TableHit handling for the player's hit.
				                    BlockEvent.Trigger(BlockEventType.ShowBlock);
					                //過招結果
					                Step1Rank1FinishTableCardInfo();
			                    }
			                    else if (Singleton<TutorialData>.Inst.UserReleaseSkillRank2 == 0 && ev.Players[i].WaittingRelease[0].IsRunning && ev.Players[i].WaittingRelease[0].SkillID[0] == _nSkillKeyRank2)
			                    {
				                    // When UserReleaseSkillRank2 is 0 the enemy picks six cards;
				                    // when it is 1, EnemySelect2 picks three instead.
				                    EnemySelect1();
			                    }
			                    else if (Singleton<TutorialData>.Inst.UserReleaseSkillRank2 == 1 && ev.Players[i].WaittingRelease[0].IsRunning && ev.Players[i].WaittingRelease[0].SkillID[0] == _nSkillKeyRank2)
			                    {
				                    EnemySelect2();
			                    }
		                    }
                    }
                    break;
                }
	            //玩家選牌
                case GameEventType.UserSelectCard:
                {
                    if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
	                    // Selecting a card stops the finger hint; a later deselect can restart it.
	                    ResetFingerAni();
                    }
                    break;
                }
                //反選卡牌
                case GameEventType.TableUnselectCard:
                {
                    if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
	                    TableUnselectCard ev = events.TableUnselectCard;
	                    ResetFingerAni();

	                    // The hint restarts only when the local player has no selected positions
	                    // left. For example, with _nFingerStatus 3 the OnPlayFingerRank2 loop
	                    // starts again after 1.5 s and repeats every 2 s. Status 0 matches no
	                    // case, so no hint restarts then.
	                    for (int i = 0; i < ev.Players.Count; i++)
	                    {
		                    if (ev.Players[i].Account == Singleton<GameData>.Inst.UserPlayerData.Account && ev.Players[i].PosIDs.Count == 0)
		                    {
			                    switch (_nFingerStatus)
			                    {
				                    case 1:
					                    StartFingerLoop("OnPlayFingerRank1", 1.5f, 2f);
					                    break;
				                    case 2:
					                    StartFingerLoop("OnPlayFingerRank1_2", 1.5f, 2.5f);
					                    break;
				                    case 3:
					                    StartFingerLoop("OnPlayFingerRank2", 1.5f, 2f);
					                    break;
				                    case 4:
					                    StartFingerLoop("OnPlayFingerRank3", 1.5f, 2f);
					                    break;
				                    case 5:
					                    StartFingerLoop("OnPlayFingerRank4", 1.5f, 2.5f);
					                    break;
			                    }
		                    }
	                    }
                    }
                    break;
                }
                //命中結果
                case GameEventType.TableHit:
                    if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
	                    // Only hits released by the local player are handled; each one shows the
	                    // block, and the block is hidden at the end of the branch once its delays
	                    // are over.
	                    TableHit ev = events.TableHit;
	                    for (int i = 0; i < ev.Players.Count; i++)
		                    if (ev.Players[i].SkillHit.ReleaseAccount == Singleton<GameData>.Inst.UserPlayerData.Account)
		                    {
			                    ResetFingerAni();
			                    BlockEvent.Trigger(BlockEventType.ShowBlock);
			                    //第一次玩家過招結果
			                    if (_currentIndex == 5 && ev.Players[i].SkillHit.SkillID == _nSkillKeyRank1)
			                    {
				                    // First rank-1 hit: the button is shown but kept
				                    // non-interactable through the 3 s of delays, so the player
				                    // cannot skip ahead while the new cards are sent; it becomes
				                    // interactable again before the next tip appears.
				                    _tipFrameActor2.gameObject.SetActive(false);
				                    ButtonClick(true);
				                    _btnClick.GetComponent<Button>().interactable = false;
				                    if (await UniTask.Delay(2000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    // Sets _nFingerStatus to 2 and CurrentSelectCounts to 5 for
				                    // the combo step.
				                    Step1Rank1ConnectionsTableCardInfo();
				                    if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    _btnClick.GetComponent<Button>().interactable = true;
				                    _img_BgAll.SetActive(true);
				                    _tipFrameActor2.gameObject.SetActive(true);
				                    _tipFrameActor2.SetTipFrameText(_startKey, _currentStatus);
				                    _currentStatus += 1;
				                    ButtonClick(true);
			                    }
			                    //第二次玩家過招結果
			                    else if(_currentIndex == 6 && ev.Players[i].SkillHit.SkillID == _nSkillKeyRank1)
			                    {
				                    // Second rank-1 hit, which follows the click at index 5: after
				                    // 1.5 s the next tip shows with image 0, and the button lets
				                    // the click at index 6 deal the rank-2 cards.
				                    ButtonClick(false);
				                    _tipFrameActor2.gameObject.SetActive(false);
				                    if (await UniTask.Delay(1500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    _img_BgAll.SetActive(true);
				                    _tipFrameActor2.gameObject.SetActive(true);
				                    _tipFrameActor2.SetTipFrameText(_startKey, _currentStatus);
				                    _currentStatus += 1;
				                    _tipFrameActor2.SetTipImgList(0);
				                    ButtonClick(true);
			                    }
			                    //隨便一個卡牌命中
			                    else if (Singleton<TutorialData>.Inst.UserReleaseSkillRank2 == 1 && ev.Players[i].SkillHit.SkillID == _nSkillKeyRank2)
			                    {
				                    // UserReleaseSkillRank2 is changed outside this class. At 1,
				                    // the next cards are dealt (_nFingerStatus 4) and the rank-3
				                    // finger loop starts without waiting for a click.
				                    ButtonClick(false);
				                    _tipFrameActor2.gameObject.SetActive(false);
				                    if (await UniTask.Delay(500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    Step1Rank3TableCardInfo();
				                    StartFingerLoop("OnPlayFingerRank3", 1.5f, 2f);
				                    if (await UniTask.Delay(1500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
			                    }
			                    //第二次隨便一個卡牌命中
			                    else if (Singleton<TutorialData>.Inst.UserReleaseSkillRank2 == 2 && ev.Players[i].SkillHit.SkillID == _nSkillKeyRank2)
			                    {
				                    // At 2, the rank-4 cards are dealt and the third tip button
				                    // and tip appear with image 2. After one more second the
				                    // button lets the click at index 7 start the rank-4 finger
				                    // loop.
				                    ButtonClick(false);
				                    _tipFrameActor2.gameObject.SetActive(false);
				                    if (await UniTask.Delay(500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    Step1Rank4TableCardInfo();
				                    if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    _img_BgAll.SetActive(true);
				                    SoundEvent.Trigger(SoundEventType.PlayActionSound, SceneType.BattleScene,
					                    SoundStateType.Battle, "Aim_Caution");
				                    _tipBtnList.GetChild(2).gameObject.SetActive(true);
				                    _tipList.GetChild(2).gameObject.SetActive(true);
				                    _tipFrameActor2.SetTipFrameText(_startKey, _currentStatus);
				                    _currentStatus += 1;
				                    _tipFrameActor2.SetTipImgList(2);
				                    if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    ButtonClick(true);
			                    }
			                    //召喚最大卡牌
			                    else if (ev.Players[i].SkillHit.SkillID == _nSkillKeyRank3)
			                    {
				                    // After 1 s, sends the same TableResult packet that OnSkip
				                    // sends.
				                    _tipFrameActor2.gameObject.SetActive(false);
				                    if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				                    TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableResult, false, null, null, null, null, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
			                    }
			                    BlockEvent.Trigger(BlockEventType.HideBlock);
		                    } 

                    }

                    break;
	            //牌局結果
                case GameEventType.TableResult:
                    if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
	                    
	                    // The battle is over: the tutorial status is advanced to 3, and HideCanvas
	                    // then resets the screen.
	                    Singleton<CacheData>.Inst.SetTutorialStatus(3);
	                    HideCanvas();
                    }
                    break;
            }
        }
        
        
        
        /// <summary>
        /// 监听新手教程步骤2事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(TutorialPart2Event events)
        {
	        // StartTutorialStep1 hides the loading screen before ShowCanvas starts the simulated
	        // match; StartTutorialStep2 only hides this screen.
	        switch (events.Type)
	        {
		        case TutorialPart2Type.StartTutorialStep1:
			        TutorialLoadingController.Hide();
			        ShowCanvas();
			        break;
		        case TutorialPart2Type.StartTutorialStep2:
			        HideCanvas();
			        break;

	        }
        }
        
        /// <summary>
        /// 监听LobbyEvent事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(LobbyEvent events)
        {
	        // Fading out or going to the lobby hides the screen, which also resets its state and
	        // the card pool.
	        switch (events.Type)
	        {
		        case LobbyEventType.FadeOut:
			        HideCanvas();
			        break;
		        case LobbyEventType.GoTo:
			        if (events.LobbyTarget == LobbyTarget.Lobby)
			        {
				        HideCanvas();
			        }
			        break;
	        }
        }

        /// <summary>
        /// 監聽對戰模擬事件
        /// </summary>
        /// <param name="events"></param>
        public async void OnEventTrigger(TutorialSimulationEvent events)
        {
	        switch (events.Type)
	        {
		        case TutorialSimulationEventType.SendPacket:
			        // Runs the same opening as ShowCanvas, once, when the tutorial is on step 1.
			        if (Singleton<TutorialData>.Inst.TutorialStep == 1 && !_isOpeningStarted)
			        {
				        // The flag is set before TableInit because TableInit itself triggers
				        // SendPacket events, which reach this handler again and must not restart
				        // the opening.
				        _isOpeningStarted = true;
				        TableInit();
				        // After 3 s the first tip slides in from the left. The button, the skip
				        // button and clicking are enabled, and the block removed, only when that
				        // animation finishes.
				        if (await UniTask.Delay(3000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				        _tipObj.SetActive(true);
				        _iconLeft.SetActive(true);
				        _tipFrameActor.SetTipFrameText(6115, _currentStatus);
				        _tipFrameActor.ShowTipFrameLeftMoveIn(() =>
				        {
					        ButtonClick(true);
					        _tipFrameActor.ShowBgFadeIn();
					        _isClick = false;
					        _btn_skip.SetActive(true);
					        BlockEvent.Trigger(BlockEventType.HideBlock);
				        });
			        }
			        break;
	        }
        }
        /// <summary>
        /// 關閉畫面
        /// </summary>
        public override void HideCanvas()
        {
            // Clears the fake card data and asks the game to reset its card pool. It then hides
            // every tip, hint and button and zeroes the script counters, so the next ShowCanvas
            // starts again from index 0.
            base.HideCanvas();
            _tipObj.SetActive(false);
            Singleton<TutorialData>.Inst.ResetCardInfo();
            GameEvent.Trigger(GameEventType.ResetCardPool, QuitRoomType.Null, null,null,null,null,null, null,null,null,
                null,null,null,null);
            _btn_skip.SetActive(false);
            _img_BgAll.gameObject.SetActive(false);
            ResetFingerAni();
            ResetTipList();
            _n_rank4HitCount = 0;
            _currentIndex = 0;
            _stepCurrentStatus = 0;
            _isOpeningStarted = false;
            _nFingerStatus = 0;
            ButtonClick(false);
            _battleTipTitle.gameObject.SetActive(false);
            // Scale 0 is the start value that the click at index 1 tweens up to 1.
            _battleTipTitle.transform.localScale = new Vector3(0,0,0);
            _tipFrameActor2.ResetTipImgList();
        }

        /// <summary>
        /// 顯示畫面
        /// </summary>
        public override async void ShowCanvas()
        {
	        // Resets TutorialData, then sets both HP pairs and the step before the simulated match
	        // starts. The same HP values, and the four IDs passed to Simulation, are sent again in
	        // the TableInit packet.
	        Singleton<TutorialData>.Inst.ResetCardInfo();
	        Singleton<TutorialData>.Inst.ResetUser();
	        Singleton<TutorialData>.Inst.ResetEnemy();
	        Singleton<TutorialData>.Inst.UserReleaseSkillRank1 = 0;
	        Singleton<TutorialData>.Inst.UserReleaseSkillRank2 = 0;
	        // Sets the status that the GameEvent handlers compare with Status. The block stays up
	        // until the opening tip has moved in.
	        Singleton<CacheData>.Inst.SetTutorialStatus(2);
	        BlockEvent.Trigger(BlockEventType.ShowBlock);
            base.ShowCanvas();
            _currentStatus = 0;
            _n_rank4HitCount = 0;
            ResetTipList();
   
            Singleton<TutorialData>.Inst.EnemyHPMax = 1000;
            Singleton<TutorialData>.Inst.EnemyHP = 1000;
            Singleton<TutorialData>.Inst.UserHPMax = 1780;
            Singleton<TutorialData>.Inst.UserHP = 1780;
            Singleton<TutorialData>.Inst.IsTutorial = true;
            Singleton<TutorialData>.Inst.TutorialStep = 1;

            
            
            TutorialSimulationRoomNormalMatch tutorialSimulationRoomNormalMatch = new TutorialSimulationRoomNormalMatch();
            tutorialSimulationRoomNormalMatch.Simulation(100901,100101,100902,190201,3);

            
            // Clicks stay ignored until the opening callback clears this flag.
            _isClick = true;
            // TutorialStep was set to 1 above, so the opening runs here whenever
            // IsShowTutorialLoading is set; otherwise it waits for a SendPacket event handled by
            // OnEventTrigger(TutorialSimulationEvent). The loading flag is cleared only after the
            // wait, so a cancelled wait leaves it set.
            if (Singleton<TutorialData>.Inst.IsShowTutorialLoading && Singleton<TutorialData>.Inst.TutorialStep == 1)
            {
	            _isOpeningStarted = true;
	            TableInit();
	            if (await UniTask.Delay(3000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
	            _tipObj.SetActive(true);
	            _iconLeft.SetActive(true);
	            _tipFrameActor.SetTipFrameText(6115, _currentStatus);
	            _tipFrameActor.ShowTipFrameLeftMoveIn(() =>
	            {
		            ButtonClick(true);
		            _tipFrameActor.ShowBgFadeIn();
		            _isClick = false;
		            _btn_skip.SetActive(true);
		            BlockEvent.Trigger(BlockEventType.HideBlock);
	            });
	            Singleton<TutorialData>.Inst.IsShowTutorialLoading = false;
            }
        }
        
        /// <summary>
        /// 初始化UI
        /// </summary>
        protected override void InitializeUI()
        {
	        base.InitializeUI();
	        // Fields are found by child name, so these strings must match the object names in the
	        // hierarchy; _iconLeft is searched under the tip frame rather than under this
	        // transform.
	        _tipObj = Utilities.Select(RootTransformCache, transform, "TipObj");
	        _tipFrameActor = Utilities.Select(RootTransformCache, transform, "TipFrame").GetComponent<TutorialTipFrameActor>();
	        _iconLeft = Utilities.Select(RootTransformCache, _tipFrameActor.transform, "Img_iconLeft");
	        _tipBtnList = Utilities.Select(RootTransformCache, transform, "TipBtnList").transform;
	        _tipList = Utilities.Select(RootTransformCache, transform, "TipList").transform;
	        _tipFrameActor2 = Utilities.Select(RootTransformCache, transform, "BattleTipFrame").GetComponent<TutorialTipFrameActor>();
            _img_BgAll = Utilities.Select(RootTransformCache, transform, "Img_BgAll");
            _btnClick = Utilities.Select(RootTransformCache, transform, "Btn_Click");
            _battleTipTitle = Utilities.Select(RootTransformCache, transform, "BattleTipTitle");
            _fingerRankAni = Utilities.Select(RootTransformCache, transform, "FingerRankAni").transform;
            _btn_skip = Utilities.Select(RootTransformCache, transform, "btn_skip");
            _arrow_0 = Utilities.Select(RootTransformCache, transform, "arrow_0");
            _arrow_1 = Utilities.Select(RootTransformCache, transform, "arrow_1");
            _arrow_2 = Utilities.Select(RootTransformCache, transform, "arrow_2");
            _arrow_3 = Utilities.Select(RootTransformCache, transform, "arrow_3");
            _arrow_4 = Utilities.Select(RootTransformCache, transform, "arrow_4");
        }
		
		/// <summary>
		/// 註冊監聽類型
		/// </summary>
        protected override void RegisterEvent()
        {
	        // Every subscription here has a matching UnSubscribe in UnregisterEvent; a new
	        // listener interface needs both.
	        base.RegisterEvent();
	        EventMGR.Subscribe<TutorialPart2Event>(this);
	        EventMGR.Subscribe<GameEvent>(this);
	        EventMGR.Subscribe<TutorialSimulationEvent>(this);
	        EventMGR.Subscribe<LobbyEvent>(this);
        }
		
		/// <summary>
		/// 解除註冊類型
		/// </summary>
		protected override void UnregisterEvent()
		{
			base.UnregisterEvent();
			EventMGR.UnSubscribe<TutorialPart2Event>(this);
			EventMGR.UnSubscribe<GameEvent>(this);
			EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
			EventMGR.UnSubscribe<LobbyEvent>(this);
		}

		/// <summary>
		/// 初始化按鈕UI監聽
		/// </summary>
		protected override void InitializeUIClickEvent()
		{
			base.InitializeUIClickEvent();
			// The skip button is looked up again by name here, while _btnClick must already have
			// been assigned by InitializeUI.
			Utilities.Select(RootTransformCache, transform, "btn_skip") //跳過教學按鈕
				.GetOrAddComponent<ClickEvent>().OnClickCall = OnSkip;
			_btnClick.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickEnter;
		}

		/// <summary>
		/// 初始化資料
		/// </summary>
		protected override void InitializeData()
		{ 
			base.InitializeData();
			// The screen starts hidden with all state reset. HideCanvas uses the fields assigned
			// in InitializeUI, so they must exist by this point.
			HideCanvas();
		}

		
		/// <summary>
		/// 點擊
		/// </summary>
		private async void OnClickEnter()
		{
			// Each accepted click runs the branch for the current _currentIndex and then advances
			// it. Branches that await set _isClick back to false just before the increment, so the
			// index moves on only after their delay, and a cancelled wait leaves it unchanged.
			if (_isClick) 
				return;

			_isClick = true;
			// The block shown here is removed at the end of the method, after any delay in the
			// chosen branch.
			BlockEvent.Trigger(BlockEventType.ShowBlock);
			if (_currentIndex == 0)
			{
				_tipObj.SetActive(true);
				_tipFrameActor.SetTipFrameText(6116, _currentStatus);
				_isClick = false;
				ButtonClick(true);
				_iconLeft.SetActive(true);
				_currentStatus++;
			}
			else if (_currentIndex == 1)
			{
				_tipObj.SetActive(false);
				_battleTipTitle.gameObject.SetActive(true);
				_battleTipTitle.transform.localScale = new Vector3(0,0,0);
				_img_BgAll.gameObject.SetActive(true);
				_img_BgAll.GetComponent<Image>().color = new Color32(0,0,0,0);
				// Complete() jumps the fade straight to alpha 150. Only the title's scale tween
				// takes its 0.3 s, and its callback re-enables clicking and the button.
				_img_BgAll.transform.GetComponent<Image>().DOColor(new Color32(0,0,0,150),0.3f).Complete();
				_battleTipTitle.transform.DOScale(new Vector3(1f,1f,1f), 0.3f).onComplete =
					delegate
					{
						_isClick = false;
						ButtonClick(true);
					};
				_currentStatus++;
			}
			else if (_currentIndex == 2)
			{
				_tipObj.SetActive(false);
				// Asks the simulation to show the battle UI, then shows the first tip button and
				// tip; clicks are accepted again only after 1 s.
				TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ShowUI,null, TargetMethod.TutorialStart,false, null, null, null, null, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
				_img_BgAll.SetActive(true);
				_tipFrameActor2.gameObject.SetActive(true);
				SoundEvent.Trigger(SoundEventType.PlayActionSound, SceneType.BattleScene, SoundStateType.Battle,"Aim_Caution");
				_tipBtnList.GetChild(0).gameObject.SetActive(true);
				_tipList.GetChild(0).gameObject.SetActive(true);
				_battleTipTitle.SetActive(false);
				_tipFrameActor2.SetTipFrameText(_startKey, _currentStatus);
				_currentStatus++;
				if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				_isClick = false;
			}
			else if (_currentIndex == 3)
			{
				_tipObj.SetActive(false);
				ResetTipList();
				// Deals the first fake hand and sets _nFingerStatus to 1 before the second tip
				// appears.
				Step1Rank1TableCardInfo();
				if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				SoundEvent.Trigger(SoundEventType.PlayActionSound, SceneType.BattleScene, SoundStateType.Battle,"Aim_Caution");
				_tipFrameActor2.gameObject.SetActive(true);
				_tipBtnList.GetChild(1).gameObject.SetActive(true);
				_tipList.GetChild(1).gameObject.SetActive(true);
				_img_BgAll.SetActive(true);
				_tipFrameActor2.ResetTipImgList();
				_tipFrameActor2.SetTipFrameText(_startKey, _currentStatus);
				_currentStatus++;
				if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				_isClick = false;
			}
			else if (_currentIndex == 4)
			{
				ResetTipList();
				_tipFrameActor2.gameObject.SetActive(false);
				_img_BgAll.SetActive(false);
				ButtonClick(false);
				// From here the button is hidden and progress comes from battle GameEvents. The
				// rank-1 hint starts after 1.5 s and repeats every 2 s until a selection or
				// release calls ResetFingerAni.
				StartFingerLoop("OnPlayFingerRank1",1.5f,2f);
				_isClick = false;
			}
			else if (_currentIndex == 5)
			{
				ButtonClick(false);
				ResetTipList();
				_tipFrameActor2.gameObject.SetActive(false);
				_img_BgAll.SetActive(false);
				// The hint repeats every 3 s here, while a deselect with _nFingerStatus 2 restarts
				// it every 2.5 s.
				StartFingerLoop("OnPlayFingerRank1_2",1.5f,3f);
				_isClick = false;
			}
			else if(_currentIndex == 6)
			{
				ResetTipList();
				ButtonClick(false);
				// Deals the rank-2 hand (_nFingerStatus 3); the next tip text is set after 1 s
				// while the frame is still hidden.
				Step1Rank2TableCardInfo();
				_img_BgAll.SetActive(false);
				_tipFrameActor2.gameObject.SetActive(false);
				_tipFrameActor2.ResetTipImgList();
				if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow()) return;
				_tipFrameActor2.SetTipFrameText(_startKey, _currentStatus);
				_currentStatus++;
				StartFingerLoop("OnPlayFingerRank2",1.5f,2f);
				_isClick = false;
			}
			else if (_currentIndex == 7)
			{
				ResetTipList();
				ButtonClick(false);
				_tipFrameActor2.gameObject.SetActive(false);
				_img_BgAll.SetActive(false);
				_tipFrameActor2.ResetTipImgList();
				_currentStatus++;
				// Index 8 repeats this hint without advancing _currentStatus. Clicks after index 8
				// match no branch and only move the index on.
				StartFingerLoop("OnPlayFingerRank4",1.5f,2f);
				_isClick = false;
			}
			else if(_currentIndex == 8)
			{
				ResetTipList();
				ButtonClick(false);
				_tipFrameActor2.gameObject.SetActive(false);
				_img_BgAll.SetActive(false);
				_tipFrameActor2.ResetTipImgList();
				StartFingerLoop("OnPlayFingerRank4",1.5f,2f);
				_isClick = false;
			}
			_currentIndex++;
			BlockEvent.Trigger(BlockEventType.HideBlock);
		}
		/// <summary>
		/// on_off 按鈕
		/// </summary>
		/// <param name="active">on_off</param>
		void ButtonClick(bool active)
		{
			_btnClick.SetActive(active);
		}

		void OnPlayFingerRank1()
		{
			// DOKill stops the moves from the previous repeat so they do not overlap, and
			// Initialize(true) restarts the skeleton before teaching_start plays once. Its
			// Complete callback switches to teaching_loop and chains the moves. Here the finger
			// goes from (-110,-232) down to (-110,-500) in 0.5 s, then right to (110,-500) in 0.5
			// s.
			_fingerRankAni.DOKill();
			_arrow_0.SetActive(true);
			_fingerRankAni.gameObject.SetActive(true);
			_fingerRankAni.localPosition = new Vector3(-110,-232,0);
			_fingerRankAni.GetComponent<SkeletonGraphic>().Initialize(true);
			_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
				.SetAnimation(0, "teaching_start", false).Complete += v =>
			{
				_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
					.SetAnimation(0, "teaching_loop", true);
				_fingerRankAni.DOLocalMove(new Vector3(-110,-500,0), 0.5f).onComplete = ()=>
				{
						
					_fingerRankAni.DOLocalMove(new Vector3(110,-500,0), 0.5f);
						
				};
			};
		}
		
		void OnPlayFingerRank1_2()
		{
			// Same pattern with three moves: up to (-330,-285) in 0.5 s, across to (110,-285) in 1
			// s, then down to (110,-500) in 0.5 s.
			_fingerRankAni.DOKill();
			_arrow_1.SetActive(true);
			_fingerRankAni.gameObject.SetActive(true);
			_fingerRankAni.localPosition = new Vector3(-330,-546,0);
			_fingerRankAni.GetComponent<SkeletonGraphic>().Initialize(true);
			_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
				.SetAnimation(0, "teaching_start", false).Complete += v =>
			{
				_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
					.SetAnimation(0, "teaching_loop", true);
				_fingerRankAni.DOLocalMove(new Vector3(-330,-285,0), 0.5f).onComplete = ()=>
				{
					_fingerRankAni.DOLocalMove(new Vector3(110,-285,0), 1f).onComplete =
						delegate
						{
							_fingerRankAni.DOLocalMove(new Vector3(110,-500,0), 0.5f);
						};
				};
			};
		}
		
		void OnPlayFingerRank2()
		{
			// A single move straight down from (330,-52) to (330,-500) in 1 s; the empty callback
			// does nothing.
			_fingerRankAni.DOKill();
			_arrow_2.SetActive(true);
			_fingerRankAni.gameObject.SetActive(true);
			_fingerRankAni.localPosition = new Vector3(330,-52,0);
			_fingerRankAni.GetComponent<SkeletonGraphic>().Initialize(true);
			_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
				.SetAnimation(0, "teaching_start", false).Complete += v =>
			{
				_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
					.SetAnimation(0, "teaching_loop", true);
				_fingerRankAni.DOLocalMove(new Vector3(330,-500,0), 1f).onComplete = ()=>
				{
						
				};
			};
		}
		
		void OnPlayFingerRank3()
		{
			// A single move from (-110,128) down to (-110,-285) in 1 s.
			_fingerRankAni.DOKill();
			_arrow_3.SetActive(true);
			_fingerRankAni.gameObject.SetActive(true);
			_fingerRankAni.localPosition = new Vector3(-110,128,0);
			_fingerRankAni.GetComponent<SkeletonGraphic>().Initialize(true);
			_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
				.SetAnimation(0, "teaching_start", false).Complete += v =>
			{
				_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
					.SetAnimation(0, "teaching_loop", true);
				_fingerRankAni.DOLocalMove(new Vector3(-110,-285,0), 1f).onComplete = ()=>
				{
					
				};
			};
		}
		
		void OnPlayFingerRank4()
		{
			// Down from (330,-285) to (330,-500), then left to (110,-500), 0.5 s each.
			_fingerRankAni.DOKill();
			_arrow_4.SetActive(true);
			_fingerRankAni.gameObject.SetActive(true);
			_fingerRankAni.localPosition = new Vector3(330,-285,0);
			_fingerRankAni.GetComponent<SkeletonGraphic>().Initialize(true);
			_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
				.SetAnimation(0, "teaching_start", false).Complete += v =>
			{
				_fingerRankAni.GetComponent<SkeletonGraphic>().AnimationState
					.SetAnimation(0, "teaching_loop", true);
				_fingerRankAni.DOLocalMove(new Vector3(330,-500,0), 0.5f).onComplete = ()=>
				{
					_fingerRankAni.DOLocalMove(new Vector3(110,-500,0), 0.5f);
				};
			};
		}
		/// <summary>
		/// 開始tween
		/// </summary>
		/// <param name="method"></param>
		/// <param name="delay"></param>
		/// <param name="rate"></param>
		void StartFingerLoop(string method,float delay,float rate)
		{
			// Unity calls the method named by the string on this component after delay seconds,
			// then every rate seconds, so the string must match one of the OnPlayFinger* names
			// exactly. Repeated calls add up, and the CancelInvoke in ResetFingerAni stops them
			// all.
			InvokeRepeating(method,delay,rate);
		}
		/// <summary>
		/// 重置Tween
		/// </summary>
		void ResetFingerAni()
		{
			// Hides all five arrows, since each finger method turns on only its own arrow.
			_arrow_0.SetActive(false);
			_arrow_1.SetActive(false);
			_arrow_2.SetActive(false);
			_arrow_3.SetActive(false);
			_arrow_4.SetActive(false);
			CancelInvoke();
			_fingerRankAni.DOKill();
			_fingerRankAni.gameObject.SetActive(false);
		}
		/// <summary>
		/// 重置Tip
		/// </summary>
		void ResetTipList()
		{
			// Hides every child of both lists, however many there are, plus the dark background;
			// callers then turn on the child for the current tip by index 0, 1 or 2.
			for (int i = 0; i < _tipBtnList.childCount; i++)
				_tipBtnList.GetChild(i).gameObject.SetActive(false);
			for (int i = 0; i < _tipList.childCount; i++)
				_tipList.GetChild(i).gameObject.SetActive(false);
			_img_BgAll.gameObject.SetActive(false);
		}
		#region 假過招封包模擬
		/// <summary>
		/// 過招封包模擬--加連招
		/// </summary>
		void Step1Rank1TableCardInfo()
		{
			// Sets the finger state first, then sends three-entry lists of positions, skills,
			// release ranks and counts as a TableCardInfo packet; the other Step1* methods follow
			// the same pattern with different lists.
			_nFingerStatus = 1;
			Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;
			var _a_userCardPosIdList = new List<int>(){1,2,5};
			var _a_userCardSkillIdList = new List<int>(){0,0,_nSkillKeyRank1};
			var _a_releaseRankList = new List<int>(){0,3,7};
			var a_mCountList = new List<int>() { 190103, 1,1 };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableCardInfo,false, _a_userCardPosIdList, 
				_a_userCardSkillIdList, _a_releaseRankList, a_mCountList, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
		}

		void Step1Rank1FinishTableCardInfo()
		{
			// Finger state 0 means a deselect restarts no hint while the rank-1 result plays.
			_nFingerStatus = 0;
			Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;
			var _a_userCardPosIdList = new List<int>(){0,1,2};
			var _a_userCardSkillIdList = new List<int>(){_nSkillKeyRank1,1,0};
			var _a_releaseRankList = new List<int>(){4,11,15};
			var a_mCountList = new List<int>() { 0, 0,0 };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableCardInfo,false, _a_userCardPosIdList, 
				_a_userCardSkillIdList, _a_releaseRankList, a_mCountList, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
		}

		void Step1Rank1ConnectionsTableCardInfo()
		{
			_nFingerStatus = 2;
			// The only step that sets CurrentSelectCounts to 5; all the others use 3.
			Singleton<TutorialData>.Inst.CurrentSelectCounts = 5;
			var _a_userCardPosIdList = new List<int>(){4,5,6};
			var _a_userCardSkillIdList = new List<int>(){0,0,0};
			var _a_releaseRankList = new List<int>(){1,2,5};
			var a_mCountList = new List<int>() { 1, 1,0 };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableCardInfo,false, _a_userCardPosIdList, 
				_a_userCardSkillIdList, _a_releaseRankList, a_mCountList, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
		}

		void Step1Rank2TableCardInfo()
		{
			_nFingerStatus = 3;
			Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;
			var _a_userCardPosIdList = new List<int>(){3,7,11};
			var _a_userCardSkillIdList = new List<int>(){0,_nSkillKeyRank1,_nSkillKeyRank2};
			var _a_releaseRankList = new List<int>(){6,9,10};
			var a_mCountList = new List<int>() { 190103, 0,0 };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableCardInfo,false, _a_userCardPosIdList, 
				_a_userCardSkillIdList, _a_releaseRankList, a_mCountList, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
		}
		void Step1Rank3TableCardInfo()
		{
			_nFingerStatus = 4;
			Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;
			var _a_userCardPosIdList = new List<int>(){5,9,13};
			var _a_userCardSkillIdList = new List<int>(){0,0,_nSkillKeyRank2};
			var _a_releaseRankList = new List<int>(){4,8,9};
			var a_mCountList = new List<int>() { 1, 1,290102 };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableCardInfo,false, _a_userCardPosIdList, 
				_a_userCardSkillIdList, _a_releaseRankList, a_mCountList, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
		}
		
		void Step1Rank4TableCardInfo()
		{
			_nFingerStatus = 5;
			Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;
			var _a_userCardPosIdList = new List<int>(){2,3,7};
			var _a_userCardSkillIdList = new List<int>(){0,0,_nSkillKeyRank3};
			var _a_releaseRankList = new List<int>(){6,10,11};
			var a_mCountList = new List<int>() { 1, 1,190103 };
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableCardInfo,false, _a_userCardPosIdList, 
				_a_userCardSkillIdList, _a_releaseRankList, a_mCountList, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
		}
		/// <summary>
		/// 假過招，敵方選牌
		/// </summary>
		void EnemySelect1()
		{
			// Sends six enemy positions, while EnemySelect2 sends three; the shorter argument list
			// leaves the remaining parameters to Trigger's defaults.
			var _a_enemyCardPosIdList = new List<int>() {0, 1, 2,3,7,6};
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null,
				TargetMethod.TutorialStart, false, null, null, null, null, _a_enemyCardPosIdList);
		}
		
		void EnemySelect2()
		{
			var _a_enemyCardPosIdList = new List<int>() {9,8,4};
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null,
				TargetMethod.TutorialStart, false, null, null, null, null, _a_enemyCardPosIdList);
		}
		/// <summary>
		/// 假過招，表演初始化
		/// </summary>
		void TableInit()
		{
			// Copies account, character and skin from the room's players. The player whose account
			// matches SelfInfo becomes the user, and every other player is written to the enemy
			// slot, so with several other players the last one wins.
			foreach (var player in Singleton<CacheData>.Inst.RoomNormalMatch.Players)
			{
				if (player.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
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

			//傳送卡審表順序
			var _userCardPoolList = new List<int>(){190101,190102,190103,290101,290102,390101,390102,490101};
			var _enemyCardPoolList = new List<int>(){190101,190102,190103,290101,290102,390101,390102,490101};
			//傳送牌局初始化資訊封包
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null,TargetMethod.TableInit,
				false, null, null, null, null, null, 0, null, 0, _userCardPoolList, 
				_enemyCardPoolList, 1780, 100901, 100101, 1000, 100902, 190201, 0);
			//牌局準備
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null,TargetMethod.TableFight,
				false, null, null, null, null, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0,0);
		}
		#endregion

		#region 教學關閉封包模擬
		/// <summary>
		/// Sends the TableResult packet without checking any state, so it acts at whatever step the
		/// skip button is pressed.
		/// </summary>
		void OnSkip()
		{
			//送牌局findresult Action隨便送都會跳關閉教學
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,null, TargetMethod.TableResult,false, null, 
				null, null, null, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0);
		}
		#endregion
	}
}
