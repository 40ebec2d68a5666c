/*
 * Runs a scripted tutorial made of story dialogue and a simulated card battle, moved forward one
 * step at a time by a counter. ShowCanvas resets the tutorial data, claims the shared tutorial
 * status and starts the simulation. TableInit then sends the opening table packets, and
 * StartTutorial waits a few seconds before running the first step. OnClickEnter runs one step per
 * call, keyed by _index; it is reached from the on-screen button or, in battle steps, from a
 * TableHit game event after the player makes the hinted card connection. Story lines and battle
 * tips take their text from two base keys plus running offsets, and repeating finger hints are
 * scheduled by method name. The lobby, game and simulation handlers act only while
 * CacheData.TutorialPart2Status equals Status, and HideCanvas clears the UI and most counters when
 * the tutorial ends or is skipped.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Random = UnityEngine.Random;

namespace Utility
{
    /// <summary>
    /// Tutorial canvas that listens to four event types: the tutorial-part event opens it, a lobby
    /// GoTo closes it, game events advance or re-hint the battle steps, and the simulation ShowUI
    /// event can reopen it. Its step state is split between instance fields and the TutorialData,
    /// CacheData and GameData singletons, so the call order ShowCanvas, TableInit, StartTutorial,
    /// then OnClickEnter must be kept.
    /// </summary>
    public class CanvasTutorialStep0 : BaseUIController,
        Event.IEventListener<TutorialPart2Event>,
        Event.IEventListener<LobbyEvent>,
        Event.IEventListener<GameEvent>,
        Event.IEventListener<TutorialSimulationEvent>
    {
        public UnityEngine.U2D.SpriteAtlas SpriteAtlas;

        /// <summary>
        /// Offset added to _startKey for the next story line; each story step uses it and then
        /// advances it, and HideCanvas and StartTutorial set it back to 0.
        /// </summary>
        private int _currentStatus;
        /// <summary>
        /// Opens the canvas when asked for step 0; unlike the other handlers this one has no status
        /// check, because ShowCanvas is what sets the status.
        /// </summary>
        public void OnEventTrigger(TutorialPart2Event events)
        {
            if (events.Type == TutorialPart2Type.StartTutorialStep0)
                ShowCanvas();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Going to the lobby while this tutorial owns the status marks TutorialStep as -1 and
            // ends the tutorial with the same match-out effect, transition and HideCanvas that the
            // last story step uses.
            if (events.Type == LobbyEventType.GoTo &&
                Singleton.Singleton<CacheData>.Inst.TutorialPart2Status == Status)
            {
                if (events.LobbyTarget == LobbyTarget.Lobby)
                {
                    Singleton.Singleton<TutorialData>.Inst.TutorialStep = -1;
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect,
                        0,
                        false
                    );
                    TutorialLoadingController.ShowTutorialTransition();
                    HideCanvas();
                }
            }
        }

        /// <summary>
        /// Number of the next step OnClickEnter will run; only StartTutorial sets it back to 0, and
        /// it is advanced at the end of each completed step.
        /// </summary>
        private int _index;
        /// <summary>
        /// Keys are the _index on entry to OnClickEnter, so a step's completion is reported when
        /// the click or hit that follows it arrives; for example, entering with _index 6 reports
        /// the first id once the tip of step 5 has been acknowledged.
        /// </summary>
        private static readonly Dictionary<int, string> STEP_COMPLETE_ON_ENTER_INDEX = new Dictionary<int, string>
        {
            { 6, "t_a_01" },
            { 8, "t_a_02" },
            { 9, "t_a_03" },
            { 10, "t_a_04" },
            { 11, "t_a_05" },
            { 17, "t_a_06" },
        };
        /// <summary>
        /// Routes simulated battle events: skill releases bring in scripted card layouts and enemy
        /// picks, card selection hides or restores the finger hint, and TableHit advances the step.
        /// </summary>
        public async void OnEventTrigger(GameEvent events)
        {
            if (Singleton.Singleton<CacheData>.Inst.TutorialPart2Status != Status)
            {
                return;
            }
            switch (events.Type)
            {
                // Both cases read events.TableSkillWaittingRelease, so an event without that
                // payload returns early.
                case GameEventType.UserReleaseSkill:
                case GameEventType.TableSkillWaittingRelease:
                    if(events.TableSkillWaittingRelease == null)
                        return;
                    if (Singleton.Singleton<TutorialData>.Inst.IsTutorial && Singleton.Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    {
                        var waittingRelease = events.TableSkillWaittingRelease;

                        ResetTipList();
                        ResetFingerAni();
                        _tipFrameActor2.gameObject.SetActive(false);

                        // Only the local player's entry is used, and from it only the first
                        // waiting release and its first skill id.
                        for (int i = 0; i < waittingRelease.Players.Count; i++)
                        {
                            if (waittingRelease.Players[i].Account == Singleton.Singleton<GameData>.Inst.UserPlayerData.Account)
                            {
                                // _index 8 means step 7, the first connect prompt, has finished
                                // and is waiting for the player. A rank-1 release at that point
                                // shows the block and sends the layout that follows it.
                                if (waittingRelease.Players[i].WaittingRelease[0].IsRunning &&
                                    waittingRelease.Players[i].WaittingRelease[0].SkillID[0] == _rank1Skill &&
                                    _index  == 8) //釋放第一階的牌
                                {
                                    BlockEvent.Trigger(BlockEventType.ShowBlock);
                                    Step1Rank1FinishTableCardInfo();
                                }

                                else if (Singleton.Singleton<TutorialData>.Inst.UserReleaseSkillRank2 == 0 &&
                                         waittingRelease.Players[i].WaittingRelease[0].IsRunning &&
                                         waittingRelease.Players[i].WaittingRelease[0].SkillID[0] == _rank2Skill)//釋放第二階的牌
                                {
                                    // A rank-2 release picks the enemy's scripted selection by
                                    // TutorialData.UserReleaseSkillRank2, which ShowCanvas sets to
                                    // 0. A value of 0 gives EnemySelect1, 1 gives EnemySelect2,
                                    // and any other value does nothing.
                                    EnemySelect1();
                                }
                                else if(Singleton.Singleton<TutorialData>.Inst.UserReleaseSkillRank2 == 1 &&
                                        waittingRelease.Players[i].WaittingRelease[0].IsRunning &&
                                        waittingRelease.Players[i].WaittingRelease[0].SkillID[0] == _rank2Skill)//釋放第二階的牌
                                {
                                    EnemySelect2();
                                }
                            }
                        }
                    }
                    break;
                case GameEventType.UserSelectCard:
                    // CancelInvoke with no name stops every repeating finger hint on this
                    // component as soon as the player picks a card.
                    CancelInvoke();
                    _spineFinger2.gameObject.SetActive(false);
                    break;
                case GameEventType.TableSelectCard:
                    // A selection on the table hides the arrows and stops every hint loop.
                    if(Singleton.Singleton<TutorialData>.Inst.IsTutorial)
                        ResetFingerAni();
                    break;
                case GameEventType.TableUnselectCard:
                    if (Singleton.Singleton<TutorialData>.Inst.IsTutorial)
                    {
                        var unselectCard = events.TableUnselectCard;
                        ResetFingerAni();
                        for (int i = 0; i < unselectCard.Players.Count; i++)
                        {
                            if (unselectCard.Players[i].Account == Singleton.Singleton<GameData>.Inst.UserPlayerData.Account)
                            {
                                // When the player's selection is emptied, the hint for the current
                                // layout restarts, chosen by _fingerStatus. For example, after
                                // Step1Rank2TableCardInfo it is 3, so OnPlayFingerRank2 repeats
                                // every 2 s after 1.5 s; status 0 restarts nothing.
                                if (unselectCard.Players[i].PosIDs.Count == 0)
                                {
                                    switch (_fingerStatus)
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
                    }
                    break;
                // A table hit is how the player finishes a connect step. Clearing
                // _awaitPlayerConnect and _isClick first lets OnClickEnter pass its guards and run
                // the next step.
                case GameEventType.TableHit:
                    
                    if (!isWaitting)
                    {
                        _awaitPlayerConnect = false;
                        _isClick = false;
                        OnClickEnter();
                    }
                    break;
                case GameEventType.TableSkillRelease:
                    // Acts only during the simulated battle (TutorialStep 0, set by TableInit).
                    // The local player's release ends the wait for a connection, and skill 490101
                    // also shows the input block.
                    if (Singleton.Singleton<TutorialData>.Inst.TutorialStep == 0)
                    {
                        var release = events.TableSkillRelease;
                        for (int i = 0; i < release.Players.Count; i++)
                        {
                            if (release.Players[i].Account == Singleton.Singleton<GameData>.Inst.UserPlayerData.Account)
                            {
                                _awaitPlayerConnect = false;
                                if (release.Players[i].SkillRelease.SkillID == 490101)
                                {
                                    BlockEvent.Trigger(BlockEventType.ShowBlock);
                                }
                            }
                        }
                    }
                    break;
                case GameEventType.TableCardInfo:
                    break;
            }
        }

        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            // Reopens the canvas only while it is hidden, the simulated battle is at step 0 and this
            // tutorial owns the status (its own step 5 sends ShowUI while it is shown).
            if (events.Type == TutorialSimulationEventType.ShowUI)
            {
                if (Singleton.Singleton<TutorialData>.Inst.TutorialStep == 0 && !IsShow &&
                    Singleton.Singleton<CacheData>.Inst.TutorialPart2Status == Status)
                    ShowCanvas();
            }
            
        }

        /// <summary>
        /// Base text key for story lines; SetStoryTipText adds _currentStatus to it, so the first
        /// line is 6101.
        /// </summary>
        private int _startKey = 6101;
        /// <summary>
        /// Base text key for battle tips; SetBattleTipText adds _stepCurrentStatus to it, so the
        /// first tip is 6117.
        /// </summary>
        private int _startKey_Step1 = 6117;
        /// <summary>
        /// Set while a step is in progress; each step clears it once it is ready for input, and
        /// TableHit clears it before advancing.
        /// </summary>
        private bool _isClick;
        private int _hitCount;
        /// <summary>
        /// Which finger hint TableUnselectCard restarts: 1 to 5 for the five scripted layouts, 0
        /// for none.
        /// </summary>
        private int _fingerStatus;
        private int _rank4HitCount;
        /// <summary>
        /// Offset added to _startKey_Step1 for the next battle tip; HideCanvas and StartTutorial
        /// set it back to 0.
        /// </summary>
        private int _stepCurrentStatus;
        /// <summary>
        /// While true, TableHit events do not advance the tutorial; HideCanvas sets it to false.
        /// </summary>
        private bool isWaitting;
        /// <summary>
        /// True while a step waits for the player's own card connection; the button then only
        /// records an invalid attempt.
        /// </summary>
        private bool _awaitPlayerConnect;
        private GameObject _imgBgAll;
        private GameObject _btnClick;
        private GameObject _btn_skip;

        private bool cardInfo3;
        
        private GameObject _battleTipTitle;
        private Transform _tipBtnList;
        private Transform _tipList;
        private Transform _fingerRankAni;
        
        private GameObject _arrow_0;
        private GameObject _arrow_1;
        private GameObject _arrow_2;
        private GameObject _arrow_3;
        private GameObject _arrow_4;
        
        private TutorialTipFrameActor _tipFrameActor;
        private TutorialTipFrameActor _tipFrameActor2;

        private int[] _userSkillList = new int[]{190101, 190103, 490101};
        private int[] _enemySkillList = new int[]{190101, 190102};
        
        // 第一階的牌
        private int _rank1Skill = 190101;
        
        // 第二階的牌
        private int _rank2Skill = 290101;
        
        // 第三階的牌
        private int _rank3Skill = 390101;
        
        private GameObject _tipObj;

        /// <summary>
        /// The _index whose step is running, or -1 when none is; together with _isClick it keeps
        /// the same step from running twice.
        /// </summary>
        private int _processingIndex = -1;

        private GameObject _iconLeft;
        private GameObject _iconRight;
        private Image _imgRight;
        
        private SkeletonGraphic _spineFinger2;

        private Sequence _sequenceFinger;

        /// <summary>
        /// Value this tutorial writes to CacheData.TutorialPart2Status in ShowCanvas; the handlers
        /// compare it to tell whether the current tutorial is this one.
        /// </summary>
        private int Status = 1;
        
        /// <summary>
        /// Sets text on the story tip frame directly, with no offset or analytics, unlike
        /// SetStoryTipText.
        /// </summary>
        public void SetTipFrameText(int key, int index = 0)
        {
            _tipFrameActor.SetTipFrameText(key, index);
        }
        
        
        /// <summary>
        /// Resolves every child object by name through Utilities.Select, so renaming an object in
        /// the hierarchy breaks these lookups. The two story icons are searched under the story tip
        /// frame, and the right portrait image under the right icon.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            
            _tipObj = Utilities.Select(RootTransformCache, transform, "TipObj");
            
            // 戰鬥中兩個ＵＩ拆分開來
            _tipBtnList = Utilities.Select(RootTransformCache, transform, "TipBtnList").transform;
            _tipList = Utilities.Select(RootTransformCache, transform, "TipList").transform;
            
            _tipFrameActor = Utilities.Select(RootTransformCache, transform, "TipFrame").GetComponent<TutorialTipFrameActor>();
            _tipFrameActor2 = Utilities.Select(RootTransformCache, transform, "BattleTipFrame").GetComponent<TutorialTipFrameActor>();
            
            _imgBgAll = Utilities.Select(RootTransformCache, transform, "Img_BgAll");
            _btnClick = Utilities.Select(RootTransformCache, transform, "Btn_Click");
            _battleTipTitle = Utilities.Select(RootTransformCache, transform, "BattleTipTitle");
            _fingerRankAni = Utilities.Select(RootTransformCache, transform, "FingerRankAni").transform;
            _iconRight = Utilities.Select(RootTransformCache, _tipFrameActor.transform, "Mask_iconRight");
            _imgRight = Utilities.Select(RootTransformCache, _iconRight.transform, "Img_icon").GetComponent<Image>();
            _iconLeft = Utilities.Select(RootTransformCache, _tipFrameActor.transform, "Img_iconLeft");
            _spineFinger2 = Utilities.Select(RootTransformCache, transform, "FingerRankAni0_2").GetComponent<SkeletonGraphic>();
            _btn_skip = Utilities.Select(RootTransformCache, transform, "btn_skip");

            _arrow_0 = Utilities.Select(RootTransformCache, transform, "arrow_0");
            _arrow_1 = Utilities.Select(RootTransformCache, transform, "arrow_1");
            _arrow_2 = Utilities.Select(RootTransformCache, transform, "arrow_2");
            _arrow_3 = Utilities.Select(RootTransformCache, transform, "arrow_3");
            _arrow_4 = Utilities.Select(RootTransformCache, transform, "arrow_4");
        }

        /// <summary>
        /// Subscribes to the same four event types that UnregisterEvent removes; keep both lists
        /// identical.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Event.EventMGR.Subscribe<TutorialPart2Event>(this);
            Event.EventMGR.Subscribe<LobbyEvent>(this);
            Event.EventMGR.Subscribe<GameEvent>(this);
            Event.EventMGR.Subscribe<TutorialSimulationEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Event.EventMGR.UnSubscribe<TutorialPart2Event>(this);
            Event.EventMGR.UnSubscribe<LobbyEvent>(this);
            Event.EventMGR.UnSubscribe<GameEvent>(this);
            Event.EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
        }

        /// <summary>
        /// The on-screen button goes through OnClickByButton, which rejects presses during connect
        /// steps; skip ends the tutorial at once.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            _btnClick.GetOrAddComponent<UI.ClickEvent>().OnClickCall = OnClickByButton;
            _btn_skip.GetOrAddComponent<UI.ClickEvent>().OnClickCall = OnClickSkip;
        }

        /// <summary>
        /// The canvas starts hidden, which also runs every reset in HideCanvas once at load.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        #region Canvas 顯示與隱藏

        /// <summary>
        /// Tears the tutorial down: releases cached skins, resets card info and the card pool,
        /// hides every tip, icon and hint, and zeroes the counters. _index is not reset here;
        /// StartTutorial resets it on the next run.
        /// </summary>
        public override void HideCanvas()
        {
            Singleton.Singleton<GameSkinCacheData>.Inst.ReleaseAll();
            Singleton.Singleton<GameSkinCacheData>.Inst.ReleaseAll(false);
            base.HideCanvas();
            if (Singleton.Singleton<CacheData>.Inst.TutorialPart2Status == Status)
            {
                // Step tracking is stopped only when this tutorial owns the status, which may not
                // be so for the HideCanvas call made at load.
                TutorialAnalytics.StopStepTracking();
            }
            Singleton.Singleton<TutorialData>.Inst.ResetCardInfo();
            Singleton.Singleton<GameSkinCacheData>.Inst.ReleaseAll(false);
            GameEvent.Trigger(GameEventType.ResetCardPool);
            _btn_skip.SetActive(false);
            cardInfo3 = false;
            CancelInvoke();
            ResetTipList();
            _iconLeft.SetActive(false);
            _iconRight.SetActive(false);
            // Restores the left icon's start position and unflipped scale, because step 24 mirrors
            // it and slides it off to x -1500.
            _iconLeft.transform.localPosition = new Vector3(-279f,258,0f);
            _iconLeft.transform.localScale = new Vector3(1,1,1);
            _imgBgAll.gameObject.SetActive(false);
            ResetFingerAni();
            _rank4HitCount = 0;
            _stepCurrentStatus = 0;
            _fingerStatus = 0;
            _awaitPlayerConnect = false;
            _processingIndex = -1;
            isWaitting = false;
            ButtonClick(false);
            
            _battleTipTitle.gameObject.SetActive(false );
            _battleTipTitle.transform.localScale = new Vector3(0, 0, 0);
            _tipFrameActor2.ResetTipImgList();
            _currentStatus = 0;
        }

        /// <summary>
        /// Order matters here. Tutorial data is reset and input is blocked before the canvas shows,
        /// and the status is claimed before the simulation and TableInit so the status-gated
        /// handlers accept their events. TableInit then starts the step sequence.
        /// </summary>
        public override void ShowCanvas()
        {

            GameBackgroundEvent.Trigger(GameBackgroundEventType.LoadBG, 2, null);
            // Starting at 0 means the first rank-2 release gets EnemySelect1.
            Singleton.Singleton<TutorialData>.Inst.UserReleaseSkillRank2 = 0;
            Singleton.Singleton<TutorialData>.Inst.ResetCardInfo();
            Singleton.Singleton<TutorialData>.Inst.ResetUser();
            Singleton.Singleton<TutorialData>.Inst.ResetEnemy();
            // Input stays blocked through the opening delay in Tip0; step 0 blocks again and its
            // BlockAsync lifts the block.
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            base.ShowCanvas();
            ResetTipList();
            _tipFrameActor.Reset();
            Singleton.Singleton<CacheData>.Inst.SetTutorialStatus(Status);
            // These HP values match the 1780 and 1000 passed in the TableInit packet.
            Singleton.Singleton<TutorialData>.Inst.EnemyHPMax = 1000;
            Singleton.Singleton<TutorialData>.Inst.EnemyHP = 1000;
            Singleton.Singleton<TutorialData>.Inst.UserHPMax = 1780;
            Singleton.Singleton<TutorialData>.Inst.UserHP = 1780;

            var simulation = new TutorialSimulationRoomNormalMatch();
            // The same four ids are passed again in TableInit's packet.
            simulation.Simulation(100901, 100101, 100902, 190201, 2);
            
            TutorialAnalytics.BattleStart();

            TableInit();

        }
        #endregion
        
        #region 點擊按鈕事件
        /// <summary>
        /// Skip ends the tutorial from any step: it clears character skill effects, plays the
        /// match-out effect and transition, and HideCanvas resets the rest.
        /// </summary>
        private void OnClickSkip()
        {
            TutorialAnalytics.StorySkip();
            _isClick = false;

            CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearAll,
                0,
                0,
                0,
                0,
                false,
                null,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null
            );
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect,
                0,
                false
            );
            TutorialLoadingController.ShowTutorialTransition();
            HideCanvas();
        }
        
        /// <summary>
        /// During connect steps the player must make the connection on the table, which arrives as
        /// TableHit, so a button press is only logged as an invalid attempt.
        /// </summary>
        private void OnClickByButton()
        {
            if (_awaitPlayerConnect)
            {
                TutorialAnalytics.ActionAttempt("invalid");
                return;
            }
            OnClickEnter();
        }
        
        /// <summary>
        /// Methods are scheduled by name, so the strings must match the OnPlayFinger method names.
        /// Cancelling an existing invoke of the same name first keeps repeated calls from running
        /// two loops at once.
        /// </summary>
        private void StartFingerLoop(string method,float delay, float rate)
        {
            if(IsInvoking(method))
                CancelInvoke(method);
            InvokeRepeating(method, delay, rate);
            TutorialAnalytics.HintShown();
        }
        
        #endregion

        #region 新手劇情
        /// <summary>
        /// Runs one tutorial step chosen by _index: steps 0 to 4 and 17 to 25 are story, and steps
        /// 5 to 16 are the guided battle. _index is advanced only at the very end, after any
        /// awaited delays.
        /// </summary>
        private async void OnClickEnter()
        {
            // Because _index has not moved yet while a step is running, a second call returns
            // here; for example, during the 1 s waits of step 6 both values are 6.
            if (_processingIndex == _index)
            {
                return;
            }
            
            // The button is hidden before the _isClick check, so even a call rejected below leaves
            // it hidden until a step shows it again.
            _btnClick.SetActive(false); 
            if (_isClick)
            {
                return;
            }
            
            _isClick = true;
            _processingIndex = _index;

            // Reports the completion of the step that just ended, for the indexes in the table
            // only.
            if (STEP_COMPLETE_ON_ENTER_INDEX.TryGetValue(_index, out var value))
            {
                TutorialAnalytics.StepComplete(value);
            }
            
            // Every step starts with a clean tip list and blocked input; the BlockAsync call in
            // each branch lifts the block 0.5 s later.
            ResetTipList();
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            if (_index == 0)
            {
                // Step 0 opens the story: it shows the skip button, hides the battle UI and slides
                // the story frame in.
                _btn_skip.SetActive(true);
                _tipObj.SetActive(true);
                TutorialAnalytics.StoryStart();
                
                SetStoryTipText();
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.HideUI, null, TargetMethod.TutorialStart, false);
                _tipFrameActor.ShowTipFrameRightMoveIn(() =>
                {
                    // The background fades in and the button comes back only after the frame has
                    // finished sliding in.
                    _tipFrameActor.ShowBgFadeIn();
                    _isClick = false;
                    ButtonClick(true);
                });
                
                // The portrait sprite is loaded by name through a callback while the icon is shown
                // at once, so it may show the previous sprite until loading completes.
                Singleton.Singleton<TextureCacheData>.Inst.LoadData("img_001_pain",
                    (sprite) =>
                    {
                        _imgRight.sprite = sprite;
                    }
                );
                _iconRight.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 1)
            {
                // Steps 1 to 3 and 18 to 23 only show the next story line with a portrait and give
                // back the button.
                SetStoryTipText();
                _isClick = false;
                ButtonClick(true);
                
                _iconLeft.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 2)
            {
                SetStoryTipText();
                _isClick = false;
                ButtonClick(true);
                
                Singleton.Singleton<TextureCacheData>.Inst.LoadData("img_001_sad",
                    (sprite) =>
                    {
                        _imgRight.sprite = sprite;
                    }
                );
                _iconRight.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 3)
            {
                SetStoryTipText();
                _isClick = false;
                ButtonClick(true);
                
                _iconLeft.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 4)
            {
                // Step 4 leaves the story for the battle: it fades the story frame and dims the
                // screen with a translucent black overlay.
                TutorialAnalytics.StoryPause();
                
                _tipFrameActor.ShowBgFadeOut();
                _tipObj.SetActive(false);
                _imgBgAll.gameObject.SetActive(true);
                _imgBgAll.GetComponent<Image>().color = new Color32(0, 0, 0, 150);
                _isClick = false;
                // Step 4 advances _index itself and calls OnClickEnter again, so step 5 runs
                // straight away. The return skips the shared increment at the end, which would
                // otherwise advance _index a second time while step 5 is still waiting.
                _index++;
                BlockAsync();
                OnClickEnter();
                return;
            }
            else if (_index == 5)
            {
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ShowUI, null, TargetMethod.TutorialStart, false);
                _imgBgAll.SetActive(true);
                _tipFrameActor2.gameObject.SetActive(true);
                
                SoundEvent.Trigger(SoundEventType.Sfx,
                    SceneType.Tutorial,
                    SoundStateType.Sfx,
                    SoundName.Sfx.Event.Aim_Caution);
                // The first battle tip uses child 0 of both tip lists and text key 6117.
                _tipBtnList.GetChild(0).gameObject.SetActive(true);
                _tipList.GetChild(0).gameObject.SetActive(true);
                _battleTipTitle.SetActive(false );
                SetBattleTipText();
                _stepCurrentStatus++;
                // Each awaited delay returns early if the component is destroyed, leaving _index
                // and _processingIndex unchanged.
                if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                _isClick = false;
                ButtonClick(true);
                BlockAsync();
            }
            else if (_index == 6)
            {
                // Step 6 sends the first scripted layout (finger status 1) and waits 1 s. It then
                // shows the second tip (6118) and waits another 1 s before giving back the button.
                Step1Rank1TableCardInfo();
                if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                SoundEvent.Trigger(SoundEventType.Sfx,
                    SceneType.Tutorial,
                    SoundStateType.Sfx,
                    SoundName.Sfx.Event.Aim_Caution);
                _tipFrameActor2.gameObject.SetActive(true);
                
                _tipBtnList.GetChild(1).gameObject.SetActive(true);
                _tipList.GetChild(1).gameObject.SetActive(true);
                _imgBgAll.SetActive(true);
                _tipFrameActor2.ResetTipImgList();
                SetBattleTipText();
                _stepCurrentStatus++;
                if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                _isClick = false;
                ButtonClick(true);
                BlockAsync();
            }
            else if (_index == 7)
            {
                // Step 7 hides the tips and waits for the player's connection. The button stays
                // hidden, so the next step comes from TableHit, not from a click.
                _tipFrameActor2.gameObject.SetActive(false);
                _imgBgAll.SetActive(false);
                _awaitPlayerConnect = true;
                StartFingerLoop("OnPlayFingerRank1",1.5f, 2f);
                _isClick = false;
                BlockAsync();
            }
            else if (_index == 8)
            {
                // Step 8 sends a layout allowing a longer connection and shows tip 6119; as in
                // step 7, TableHit moves on.
                Step1Rank1ConnectionsTableCardInfo();
                
                _imgBgAll.SetActive(false);
                _tipFrameActor2.gameObject.SetActive(true);
                SetBattleTipText();
                _stepCurrentStatus++;
                _awaitPlayerConnect = true;
                StartFingerLoop("OnPlayFingerRank1_2",1.5f, 3f);
                _isClick = false;
                BlockAsync();
            }
            else if (_index == 9)
            {
                // Step 9 is a tip to read (6120) with its first image, and the button moves on.
                _imgBgAll.SetActive(true);
                _tipFrameActor2.gameObject.SetActive(true);
                SetBattleTipText();
                _stepCurrentStatus++;
                _tipFrameActor2.SetTipImgList(0);
                _isClick = false;
                ButtonClick(true);
                BlockAsync();
                
            }
            else if (_index == 10)
            {
                // Step 10 sends the rank-2 layout, waits 1 s, then shows tip 6121 and hints the
                // rank-2 connection.
                Step1Rank2TableCardInfo();
                _imgBgAll.SetActive(false);
                _tipFrameActor2.gameObject.SetActive(false);
                _tipFrameActor2.ResetTipImgList();
                if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                
                SetBattleTipText();
                _stepCurrentStatus++;
                _awaitPlayerConnect = true;
                StartFingerLoop("OnPlayFingerRank2", 1.5f, 2f);
                _isClick = false;
                BlockAsync();
                
            }
            else if (_index == 12)
            {
                // Step 12 only lifts the block; steps 11 and 14 have no branch and only go through
                // the shared steps above and the increment at the end.
                BlockAsync();
            }
            else if (_index == 13)
            {
                // Step 13 sends the rank-3 layout and hints it without a new tip; TableHit moves
                // on.
                Step1Rank3TableCardInfo();
                _awaitPlayerConnect = true;
                StartFingerLoop("OnPlayFingerRank3", 1.5f, 2f);
                _isClick = false;
                BlockAsync();
            }
            else if (_index == 15)
            {
                // Step 15 sends the rank-4 layout and, after 1 s, shows the third tip (6122) with
                // image 2. The button comes back after one more second.
                Step1Rank4TableCardInfo();
                if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                _imgBgAll.SetActive(true);
                SoundEvent.Trigger(SoundEventType.Sfx,
                    SceneType.Tutorial,
                    SoundStateType.Sfx,
                    SoundName.Sfx.Event.Aim_Caution);
                _tipBtnList.GetChild(2).gameObject.SetActive(true);
                _tipList.GetChild(2).gameObject.SetActive(true);
                SetBattleTipText();
                _stepCurrentStatus++;
                _tipFrameActor2.SetTipImgList(2);
                if (await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                _isClick = false;
                ButtonClick(true);
                BlockAsync();
            }
            else if (_index == 16)
            {
                // Step 16 hides the tips, moves the battle tip offset past 6122 without showing
                // text, and hints the rank-4 connection.
                _tipFrameActor2.gameObject.SetActive(false);
                _imgBgAll.SetActive(false);
                _tipFrameActor2.ResetTipImgList();
                _stepCurrentStatus++;
                _awaitPlayerConnect = true;
                StartFingerLoop("OnPlayFingerRank4", 1.5f, 2f);
                _isClick = false;
                BlockAsync();
            }
            else if (_index == 17)
            {
                ResetFinger();
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableResult, false);
                SoundEvent.Trigger(SoundEventType.Sfx,
                    SceneType.Tutorial,
                    SoundStateType.Sfx,
                    SoundName.Sfx.Event.dissociation);
                if (await UniTask.Delay(2500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.HideUI, null, TargetMethod.TutorialStart, false);
                SetStoryTipText();
                _tipObj.SetActive(true);
                _tipFrameActor.ShowBgFadeIn();
                _tipFrameActor.ShowTipFrameRightMoveIn(() =>
                {
                    _isClick = false;
                    ButtonClick(true);
                });
                Singleton.Singleton<TextureCacheData>.Inst.LoadData("img_001_smile",
                    (sprite) =>
                    {
                        _imgRight.sprite = sprite;
                    }
                );
                _iconRight.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 18)
            {
                SetStoryTipText();
                _isClick = false;
                ButtonClick(true);
                
                _iconLeft.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 19)
            {
                Singleton.Singleton<TextureCacheData>.Inst.LoadData("img_001_normal",
                    (sprite) =>
                    {
                        _imgRight.sprite = sprite;
                    }
                );
                SetStoryTipText();
                _isClick = false;
                ButtonClick(true);
                _iconRight.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 20)
            {
                SetStoryTipText();
                _isClick = false;
                ButtonClick(true);
                _btnClick.SetActive(true);
                _iconLeft.SetActive(true);
                _currentStatus++;
                BlockAsync();
            }
            else if(_index == 21 || _index == 22 || _index == 23)
            {
                SetStoryTipText();
                _iconLeft.SetActive(true);
                _isClick = false;
                ButtonClick(true);
                
                _currentStatus++;
                BlockAsync();
            }
            else if (_index == 24)
            {
                // Step 24 mirrors the left icon and, after 100 ms, slides it to x -1500 over 1 s;
                // the button comes back when the slide completes.
                _iconLeft.SetActive(true);
                _iconLeft.transform.localScale = new Vector3(-1,1,1);
                if (await UniTask.Delay(100, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;
                _iconLeft.transform.DOLocalMoveX(-1500, 1f).onComplete = () =>
                {
                    _isClick = false;
                    ButtonClick(true);
                };
                BlockAsync();
            }
            else if (_index == 25)
            {
                // Step 25 slides the story frame out and fades the background. It then ends the
                // tutorial with the match-out effect, the transition and HideCanvas.
                TutorialAnalytics.StoryPause();
                
                _tipFrameActor.ShowTipFrameLeftMoveOut(()=>
                {
                    _tipFrameActor.ShowBgFadeOut(()=>
                    {
                        _isClick = false;
                        ButtonClick(true);
                        FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect,
                            0,
                            false
                        );
                        TutorialLoadingController.ShowTutorialTransition();
                        HideCanvas();
                    });
                });
                BlockAsync();
            }
            // Shared end of a step: move on to the next step and mark none as running. In branches
            // that await, this runs only after their delays, and not at all if the component was
            // destroyed.
            _index ++;
            _processingIndex = -1;
        }
        
        /// <summary>
        /// Lifts the input block 0.5 s after a step begins, unless the component is destroyed
        /// first. The caller does not wait for it.
        /// </summary>
        private async void BlockAsync()
        {
            if(await UniTask.Delay(TimeSpan.FromSeconds(0.5f), cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                return;
            BlockEvent.Trigger(BlockEventType.HideBlock);
        }
        #endregion
        
        /// <summary>
        /// Story text uses _startKey with _currentStatus as its index, and analytics gets their
        /// sum; for example, step 18 runs with _currentStatus 5 and logs 6106.
        /// </summary>
        private void SetStoryTipText()
        {
            _tipFrameActor.SetTipFrameText(_startKey, _currentStatus);
            
            TutorialAnalytics.StoryLine(_startKey + _currentStatus);
        }

        /// <summary>
        /// Battle tips work the same way from _startKey_Step1; for example, step 10 runs with
        /// _stepCurrentStatus 4 and logs 6121.
        /// </summary>
        private void SetBattleTipText()
        {
            _tipFrameActor2.SetTipFrameText(_startKey_Step1, _stepCurrentStatus);
            
            TutorialAnalytics.StepStartByMsgId(_startKey_Step1 + _stepCurrentStatus, this.GetCancellationTokenOnDestroy());
        }

        /// <summary>
        /// Hides every child of both battle tip lists, plus the overlay, the finger and both story
        /// icons, so only the current step's tips show.
        /// </summary>
        private void ResetTipList()
        {
            for (int i = 0; i < _tipBtnList.childCount; i++)
            {
                _tipBtnList.GetChild(i).gameObject.SetActive(false);
            }
            
            for (int i = 0; i < _tipList.childCount; i++)
            {
                _tipList.GetChild(i).gameObject.SetActive(false);
            }
            
            _imgBgAll.gameObject.SetActive(false);
            _spineFinger2.gameObject.SetActive(false);
            _iconLeft.SetActive(false);
            _iconRight.SetActive(false);
        }
        
        #region 新手指引
        /// <summary>
        /// Sets the counters back to the first story step and hides the story frame, then hands off
        /// to Tip0. TableInit calls it after the battle packets are sent.
        /// </summary>
        public void StartTutorial()
        {
            _currentStatus = 0;
            _stepCurrentStatus = 0;
            _index = 0;
            _isClick = false;
            _processingIndex = -1;
            CancelInvoke();
            _tipFrameActor.gameObject.SetActive(false );
            Tip0();
        }
        /// <summary>
        /// Opening delay: 2.5 s, an ambience sound, 3 s more, then step 0. Either wait stops the
        /// sequence if the component is destroyed.
        /// </summary>
        private async void Tip0()
        {
            if (await UniTask.Delay(2500, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                return;
            SoundEvent.Trigger(SoundEventType.Sfx,
                SceneType.Tutorial,
                SoundStateType.Sfx,
                SoundName.Sfx.Event.fire_ambience);
            if (await UniTask.Delay(3000, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow())
                return;
            OnClickEnter();
        }
        
        #endregion
        
        #region 手指引導

        private void ButtonClick(bool active)
        {
            _btnClick.SetActive(active);
        }
        
        /// <summary>
        /// Cancels each finger loop by name; these are the five names that StartFingerLoop is given
        /// in this class.
        /// </summary>
        private void ResetFinger()
        {
            if(IsInvoking("OnPlayFingerRank1"))
                CancelInvoke("OnPlayFingerRank1");
            if(IsInvoking("OnPlayFingerRank2"))
                CancelInvoke("OnPlayFingerRank2");
            if(IsInvoking("OnPlayFingerRank3"))
                CancelInvoke("OnPlayFingerRank3");
            if(IsInvoking("OnPlayFingerRank1_2"))
                CancelInvoke("OnPlayFingerRank1_2");
            if(IsInvoking("OnPlayFingerRank4"))
                CancelInvoke("OnPlayFingerRank4");
        }

        /// <summary>
        /// Stops the finger hint fully: hides all five arrows, cancels every invoke on this
        /// component, and kills the tweens on FingerRankAni and hides it.
        /// </summary>
        private void ResetFingerAni()
        {
            _arrow_0.SetActive(false);
            _arrow_1.SetActive(false);
            _arrow_2.SetActive(false);
            _arrow_3.SetActive(false);
            _arrow_4.SetActive(false);
            CancelInvoke();
            _fingerRankAni.DOKill();
            _fingerRankAni.gameObject.SetActive(false);
            ResetFinger();
        }
        
        /// <summary>
        /// Rank-1 hint path in local coordinates: it starts at (-70,-320), moves down to (-70,-530)
        /// in 0.5 s, then right to (140,-530) in 0.5 s.
        /// </summary>
        private void OnPlayFingerRank1()
        {
            var paths = new[] { new Vector2(-70, -320), new Vector2(-70, -530), new Vector2(140, -530), };
            var times = new[] { 0f, 0.5f, 0.5f };
            _arrow_0.SetActive(true);
            DoPlayFinger(paths, times);
        }
        
        /// <summary>
        /// Four-point path: down, a 1 s move from x -330 across to x 110, then back down.
        /// </summary>
        private void OnPlayFingerRank1_2()
        {
            var paths = new[] { new Vector2(-330, -545), new Vector2(-330, -285), new Vector2(110, -285), new Vector2(110, -545) };
            var times = new[] { 0f, 0.5f, 1f, 0.5f };
            _arrow_1.SetActive(true);
            DoPlayFinger(paths, times);
        }
        
        /// <summary>
        /// A single downward drag from y -80 to y -530 in 1 s.
        /// </summary>
        private void OnPlayFingerRank2()
        {

            var paths = new[] { new Vector2(330, -80), new Vector2(330, -530) };
            var times = new[] { 0f, 1f};
            _arrow_2.SetActive(true);
            DoPlayFinger(paths, times);
        }

        /// <summary>
        /// A single downward drag from y 120 to y -285 in 1 s.
        /// </summary>
        private void OnPlayFingerRank3()
        {
            var paths = new[] { new Vector2(-110, 120), new Vector2(-110, -285) };
            var times = new[] { 0f, 1f};
            _arrow_3.SetActive(true);
            DoPlayFinger(paths, times);

        }
        
        /// <summary>
        /// Down from (330,-285) to (330,-500), then left to (110,-500), 0.5 s each.
        /// </summary>
        private void OnPlayFingerRank4()
        {
            var paths = new[] { new Vector2(330, -285), new Vector2(330, -500), new Vector2(110, -500), };
            var times = new[] { 0f, 0.5f, 0.5f };
            _arrow_4.SetActive(true);
            DoPlayFinger(paths, times);

        }

        /// <summary>
        /// Plays one hint pass. It kills the previous sequence, moves the finger to paths[0] and
        /// plays teaching_start once; when that completes it switches to teaching_loop and adds one
        /// linear move per later point. times[i] is the length of the move into paths[i], so
        /// times[0] is never read and both arrays need the same length.
        /// </summary>
        private void DoPlayFinger(Vector2[] paths, float[] times)
        {
            OnTweenKill();
            _spineFinger2.DOKill();
            _spineFinger2.transform.localPosition = paths[0];
            _spineFinger2.gameObject.SetActive(true);
            _spineFinger2.Initialize(true);
            
            _spineFinger2.AnimationState.SetAnimation(0, "teaching_start", false).Complete+=( v=>
            {
                _spineFinger2.AnimationState.SetAnimation(0, "teaching_loop", true);
                _sequenceFinger = DOTween.Sequence();
                for (int i = 1; i < paths.Length; i++)
                {
                    _sequenceFinger.Append(_spineFinger2.transform.DOLocalMove(paths[i], times[i]).SetEase(Ease.Linear));
                }
            });
        }

        /// <summary>
        /// Kills the previous hint sequence if it is still active, so a new repeat does not overlap
        /// the last pass.
        /// </summary>
        private void OnTweenKill()
        {
            if (_sequenceFinger != null && _sequenceFinger.IsActive())
            {
                _sequenceFinger.Kill();
            }
        }
        
        /// <summary>
        /// Sends the first scripted layout to the simulation as four parallel lists of three
        /// entries each. It sets finger status 1 so that TableUnselectCard can restore the rank-1
        /// hint, and allows three selections.
        /// </summary>
        private void Step1Rank1TableCardInfo()
        {
            _fingerStatus = 1;

            Singleton.Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;

            var selectCard = new List<int> { 1, 2, 5 };
            var skillId = new List<int> { 0, 0, _rank1Skill };
            var comboCount = new List<int> { 0, 3, 7 };
            var CardRank = new List<int> { 190103, 1, 1 };
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableCardInfo, false,
                selectCard, skillId, comboCount, CardRank);
        }

        /// <summary>
        /// Layout sent when the player releases the rank-1 skill while waiting in step 7; finger
        /// status 0 means nothing is restored on unselect.
        /// </summary>
        private void Step1Rank1FinishTableCardInfo()
        {
            _fingerStatus = 0;

            Singleton.Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;

            var selectCard = new List<int> { 0,1,2 };
            var skillId = new List<int> { _rank1Skill, 1, 0 };
            var comboCount = new List<int> { 4, 11, 15 };
            var CardRank = new List<int> { 0,0,0 };
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableCardInfo, false,
                selectCard, skillId, comboCount, CardRank);
        }
        
        /// <summary>
        /// Layout for step 8, allowing five selections instead of three; finger status 2 restores
        /// the OnPlayFingerRank1_2 hint.
        /// </summary>
        private void Step1Rank1ConnectionsTableCardInfo()
        {
            _fingerStatus = 2;

            Singleton.Singleton<TutorialData>.Inst.CurrentSelectCounts = 5;

            var selectCard = new List<int> { 4, 5 , 6 };
            var skillId = new List<int> { 0, 0, 0 };
            var comboCount = new List<int> { 1, 2, 5 };
            var CardRank = new List<int> { 1, 1, 0 };
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableCardInfo, false,
                selectCard, skillId, comboCount, CardRank);
        }

        /// <summary>
        /// Layout for step 10; finger status 3 restores the rank-2 hint.
        /// </summary>
        private void Step1Rank2TableCardInfo()
        {
            _fingerStatus = 3;
            
            Singleton.Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;

            var selectCard = new List<int> { 3, 7 , 11 };
            var skillId = new List<int> { 0, _rank1Skill, _rank2Skill };
            var comboCount = new List<int> { 6, 9, 10 };
            var CardRank = new List<int> { 190103, 0, 0 };
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableCardInfo, false,
                selectCard, skillId, comboCount, CardRank);
        }

        /// <summary>
        /// Layout for step 13; finger status 4 restores the rank-3 hint.
        /// </summary>
        private void Step1Rank3TableCardInfo()
        {
            _fingerStatus = 4;

            Singleton.Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;

            var selectCard = new List<int> { 5,9,13 };
            var skillId = new List<int> { 0, 0, _rank2Skill };
            var comboCount = new List<int> { 4, 8, 9 };
            var CardRank = new List<int> { 1, 1, 290102 };
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableCardInfo, false,
                selectCard, skillId, comboCount, CardRank);

        }
        
        /// <summary>
        /// Layout for step 15; finger status 5 restores the rank-4 hint.
        /// </summary>
        private void Step1Rank4TableCardInfo()
        {
            _fingerStatus = 5;

            Singleton.Singleton<TutorialData>.Inst.CurrentSelectCounts = 3;

            var selectCard = new List<int> { 2,3,7 };
            var skillId = new List<int> { 0, 0, _rank3Skill };
            var comboCount = new List<int> { 6,10,11 };
            var CardRank = new List<int> { 1, 1, 190103 };
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableCardInfo, false,
                selectCard, skillId, comboCount, CardRank);
        }

        /// <summary>
        /// Enemy picks sent on the player's rank-2 release while UserReleaseSkillRank2 is 0: six
        /// entries.
        /// </summary>
        private void EnemySelect1()
        {
            var selectCard = new List<int> { 0,1,2,3,7,6};
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart, false,
                null, null, null, null, selectCard
                );
        }
        
        /// <summary>
        /// Enemy picks sent on the rank-2 release while UserReleaseSkillRank2 is 1: three entries.
        /// </summary>
        private void EnemySelect2()
        {
            var selectCard = new List<int> { 9,8,4};
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySelectCard, null, TargetMethod.TutorialStart, false, 
                null, null, null, null, selectCard);
        }

        #endregion
        
        #region TableInit

        /// <summary>
        /// Copies the room's players into GameData: the player whose account matches SelfInfo
        /// becomes the user, and any other becomes the enemy, so with more than two players the
        /// last one wins. It then sends the TableInit and TableFight packets and only after that
        /// starts the step sequence.
        /// </summary>
        private async void TableInit()
        {
            foreach (var player in Singleton.Singleton<CacheData>.Inst.RoomNormalMatch.Players)
            {
                if (player.Account == Singleton.Singleton<CacheData>.Inst.SelfInfo.Account)
                {
                    Singleton.Singleton<GameData>.Inst.UserPlayerData.Account = player.Account;
                    Singleton.Singleton<GameData>.Inst.UserPlayerData.CharacterID = player.CharacterID;
                    Singleton.Singleton<GameData>.Inst.UserPlayerData.CharacterSkinID = player.SkinID;
                }
                else
                {
                    Singleton.Singleton<GameData>.Inst.EnemyPlayerData.Account = player.Account;
                    Singleton.Singleton<GameData>.Inst.EnemyPlayerData.CharacterID = player.CharacterID;
                    Singleton.Singleton<GameData>.Inst.EnemyPlayerData.CharacterSkinID = player.SkinID;
                }
            }
            
            // TutorialStep 0 turns on the step-0 checks in the TableSkillRelease and ShowUI
            // handlers; a lobby GoTo sets it to -1.
            Singleton.Singleton<TutorialData>.Inst.TutorialStep = 0;
            
            var skillIds = new List<int>()
            {
                190101,190102,190103,290101,290102,390101,390102,490101
            };

            var alliesSkillIds = new List<int>()
            {
                190101,190102,190103,290101,290102,390101,390102,490101
            };

            // Both skill lists hold the same eight ids. The trailing numbers repeat the HP values
            // and ids that ShowCanvas sets and passes to Simulation.
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket,
                null, TargetMethod.TableInit, false,
                null, null, null, null, null, 0, null, 0,
                skillIds, alliesSkillIds, 1780, 100901, 100101, 1000, 100902, 190201);
            
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.TableFight, false);
            
            StartTutorial();
        }
        #endregion
    }
}
