/*
 * Runs the qualifying-round match screen. It listens for match-character and normal-match events
 * and acts on them only while the cached card game type is 1 or 5. Opening shows the canvas with
 * the VS intro animations and the signed-in player's own character. When match info arrives it
 * swaps the titles, switches to looping animations, fills in the opponents and starts a three-step
 * countdown that sends the selected skill list when it ends. Flags such as isMatch, isRecord,
 * isAgain and isCountCanceled carry state from one event to the next, and Reset clears most of
 * them together with the child layers. Closing, cancelling or a loading failure stops the
 * Invoke-driven countdown and hides the canvas, either at once or after the layers have slid out
 * for half a second.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using QUAMEDOR;
using static Utility.Other.Utilities;

namespace Utility
{
    /// <summary>
    /// The class implements two listener interfaces, and RegisterEvent subscribes it to both, so
    /// the two OnEventTrigger overloads are its entry points from the event manager.
    /// </summary>
    public class CanvasQualifyingRoundMatchCharacter : BaseUIController, IEventListener<FightMatchCharacterEvent>, IEventListener<NormalMatchEvent>
    {
        /// <summary>
        /// The title, countdown and fight texts pop to twice their size over 0.1 seconds and then
        /// shrink back to 1 over the same time; these two fields set that pulse.
        /// </summary>
        private float size_Big = 2;
        private float scale_time = 0.1f;
        /// <summary>
        /// The child layers are found by path in InitializeUI. This controller forwards
        /// InitializeUI, Reset, MoveIn, MoveOut and the info setters to them and draws no character
        /// art itself.
        /// </summary>
        FightMatchCharacterBackgroundLayer characterBackgroundLayer;
        FightMatchCharacterLoopLayer characterLoopLayer;
        FightMatchCharacterCharacterInformationLayer characterInformationLayer;
        FightMatchCharacterCharacterIdleLayer characterIdleLayer;
        FightMatchCharacterSkillGroupLayer skillGroupLayer;
        FightMatchCharacterBottomLayer bottomLayer;

        /// <summary>
        /// OnClose turns this on and Reset turns it off, so after a cancel it stays up until the
        /// slide-out finishes and resets the screen.
        /// </summary>
        GameObject img_Block;//下一回合UI阻塞
        GameObject img_RecordBlock;//回放的阻塞

        bool isSendPacket;//送出技能組合
        bool isAgain;//重配對中
        bool isRecord;//回放
        bool isRobot;//機器人
        int characterID = 0;
        /// <summary>
        /// Set to true once match info arrives. While it is set, OnClose ignores the cancel button
        /// and opening skips sliding in the bottom layer. CloseFightMatchCharacter, LoadingFail and
        /// Reset clear it.
        /// </summary>
        bool isMatch = false;
        // 取消倒數計時（用於取消配對時停止倒數計時）
        bool isCountCanceled = false;
        /// <summary>
        /// Set by the ErorrReady event and read one second after screen loading finishes. If it is
        /// set, loading is hidden instead of entering the game, and the flag is cleared again.
        /// </summary>
        bool isReadyErorr;//配對錯誤
        /// <summary>
        /// WaitAnimation sets this to 3, and CountTime lowers it by one each second until it
        /// reaches 0 and the ready packet goes out.
        /// </summary>
        int timeOut = 3;//倒數時間
        // 用於控制UniTask的取消
        private CancellationTokenSource cancelToken = new CancellationTokenSource();

        #region 本地化UI
        Text txt_Title;//匹配中
        Text txt_Fight;//對戰開始
        Text txt_Title_back;
        Text txt_Fight_back;
        // 正整數倒數時間
        Image img_time;
        /// <summary>
        /// Countdown digit sprites. Index 0 is shown first, and CountTime then picks index Count -
        /// timeOut. With three sprites the screen shows index 0, then index 1 when timeOut is 2,
        /// then index 2 when timeOut is 1.
        /// </summary>
        public List<UnityEngine.Sprite> numberSprites = new List<UnityEngine.Sprite>();

        // 回合數顯示
        Image img_Round;
        /// <summary>
        /// Receives a one-based round number when the screen opens.
        /// </summary>
        RoundDisplayController roundDisplayController;
        /// <summary>
        /// Indexed by the room's current round count. SetRoundSprite stores a sprite only in a slot
        /// the list already has, so all three round sprites are kept only if the list holds at
        /// least three entries.
        /// </summary>
        public List<UnityEngine.Sprite> roundSprites = new List<UnityEngine.Sprite>();
        #endregion

        #region spine
        SkeletonGraphic spine_BG;
        SkeletonGraphic spine_Light;
        SkeletonGraphic spine_Vs;
        #endregion

        #region Sprite
        /// <summary>
        /// Looked up by sprite name to pick the victory, defeat or tie art for the round balls and
        /// the connecting lines.
        /// </summary>
        public SpriteAtlas resultTypeSprites;
        #endregion

        #region Asset
        // RoundProgressBar
        GameObject img_Step01; // 第一局與第二局的線
        GameObject img_Step02; // 第二局與第三局的線
        
        // 回合球顯示
        Image img_RoundActive1; // Round 1的球
        Image img_RoundActive2; // Round 2的球
        Image img_RoundActive3; // Round 3的球
        #endregion

        /// <summary>
        /// 監聽開始配對游戲事件
        /// </summary>
        /// <param name="events">事件</param>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Events are ignored unless the cached card game type is 1 or 5.
            if(Singleton<CacheData>.Inst.GetCardGameType() == 1 || Singleton<CacheData>.Inst.GetCardGameType() == 5)
            {
                switch (events.Type)
                {
                    case FightMatchCharacterEventType.OpenFightMatchCharacter:
                        // Opening continues only for game type 5 with a table animation cached;
                        // game type 1 returns here without changing anything.
                        if(Singleton<CacheData>.Inst.GetCardGameType() != 5 || Singleton<CacheData>.Inst.TableAnimation == null)
                        {
                            return;
                        }
                        // In record mode Reset is skipped below, so isRecord stays true, and
                        // SetNormalMatchInfo then leaves the screen untouched.
                        isRecord = events.Record;
                        if (events.Record)
                        {
                            // In record mode only the fight loading is cloned. Once it is ready, a
                            // transition event carrying isRecord is raised, and none of the VS
                            // setup below runs.
                            Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                            {
                                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition, 0, false, isRecord);
                            });
                            break;
                        }
                        characterInformationLayer.SetMode();
                        skillGroupLayer.SetMode();
                        // Reset clears isMatch, so its value is saved and put back. If match info
                        // came before the open, the screen then keeps ignoring the cancel button
                        // and skips moving the bottom layer in.
                        bool matchState = isMatch;
                        Reset();
                        isMatch = matchState;
                        // Assigned after Reset because Reset clears both flags.
                        isAgain = events.Again;
                        isRobot = events.Robot;

                        if (Singleton<CacheData>.Inst.GetCardGameType() != 2)
                        {
                            // Both title texts get the same localized string. The back copy's
                            // scale was left at 0 by Reset, so the pop tween below is what makes
                            // it appear.
                            txt_Title.text = LocalizationMGR.Inst.GetLocalizedString("442");//准备中
                            txt_Title_back.text = LocalizationMGR.Inst.GetLocalizedString("442");//准备中
                            // The back title grows to size_Big, and only after that tween
                            // completes does a second tween bring it back to scale 1, about 0.2
                            // seconds in all.
                            txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete = () =>
                            {
                                txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(1, 1, 1), scale_time); ;
                            };
                            
                            if (events.Record)
                                break;

                            // ShowCanvas sets the round sprite and the result balls from the
                            // cached data. The round display then gets CurRoundCount + 1, so a
                            // count of 0 shows as round 1.
                            ShowCanvas();
                            
                            // 更新回合数显示
                            roundDisplayController.UpdateRoundDisplay(Singleton<CacheData>.Inst.RoomNormalMatch.CurRoundCount + 1);

                            // Switches the music to this scene and plays the VS transition sound.
                            SoundEvent.Trigger(SoundEventType.ReturnToMeau, SceneType.QualifyingMatchRound);
                            SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.GameNormal, SoundStateType.Sound, "VS_transition01");
                            // Each spine is activated, reinitialized and given its one-shot intro
                            // animation on track 0. WaitAnimation later replaces these with
                            // looping animations.
                            spine_BG.gameObject.SetActive(true);
                            spine_BG.Initialize(true);
                            spine_BG.AnimationState.SetAnimation(0, "vs_start2", false);
                            spine_Light.gameObject.SetActive(true);
                            spine_Light.Initialize(true);
                            spine_Light.AnimationState.SetAnimation(0, "vs_start1", false);

                            // Only the entry whose account matches the signed-in player fills the
                            // self side here. Opponents are filled in WaitAnimation once match
                            // info arrives.
                            Singleton<CacheData>.Inst.RoomNormalMatch.Players.ForEach(player =>
                            {
                                if (player.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                                {
                                    skillGroupLayer.SetData(player.CharacterID);
                                    characterLoopLayer.SetSelfInfo(player.CharacterID, player.SkinID);
                                    characterInformationLayer.SetSelfInfo(player.CharacterID, player.NickName, player.Score);
                                    characterInformationLayer.SetCosmetic(player, true);
                                    characterIdleLayer.SetSelfInfo(isAgain, player.CharacterID, player.SkinID);
                                }
                            });
                            characterBackgroundLayer.MoveIn();
                            // The bottom layer slides in only while no match info has come yet,
                            // and SetNormalMatchInfo slides it back out.
                            if (isMatch == false)
                            {
                                bottomLayer.MoveIn();
                            }
                            // A re-match raises OnFightMatchAgain right after opening.
                            if (isAgain == true)
                            {
                                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnFightMatchAgain);
                            }
                        }
                        else
                        {
                            if(events.MatchCharacterID == 0)
                            {
                                break;
                            }
                            characterID = events.MatchCharacterID;
                        }
                        break;
                    case FightMatchCharacterEventType.CloseFightMatchCharacter:
                        // Setting isCountCanceled makes any CountTime call that still runs return
                        // at once, and CancelInvoke drops the pending call, so no ready packet is
                        // sent.
                        isCountCanceled = true;
                        isMatch = false;
                        if (IsInvoking("CountTime") == true)
                            CancelInvoke("CountTime");
                        HideCanvas();
                        break;
                    // Both tasks start together. The layers slide out and the screen hides after
                    // 500 ms, while ChangeState decides after 1000 ms whether to enter the game.
                    case FightMatchCharacterEventType.ScreenLoadingFinish:
                        MoveOut().Forget();
                        ChangeState().Forget();
                        break;
                    case FightMatchCharacterEventType.LoadingFail:
                        // Same teardown as closing, and DOKill also stops any pop tween still
                        // running on the back title before the canvas hides.
                        isCountCanceled = true;
                        isMatch = false;
                        if (IsInvoking("CountTime") == true)
                            CancelInvoke("CountTime");
                        txt_Title_back.DOKill();
                        HideCanvas();
                        break;
                    case FightMatchCharacterEventType.UpdateData:
                        // Passes the data refresh on to the loop layer only.
                        characterLoopLayer.UpdateData();
                        break;
                }
            }
        }

        /// <summary>
        /// 接收其他玩家的錯誤訊息
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(NormalMatchEvent events)
        {
            if(Singleton<CacheData>.Inst.GetCardGameType() == 1 || Singleton<CacheData>.Inst.GetCardGameType() == 5)
            {
                switch (events.Type)
                {
                    case NormalMatchEventType.SetNormalMatchInfo: 
                        // While replaying, match info changes nothing on this screen.
                        if(isRecord)
                        {
                            break;
                        }
                        int gameType = Singleton<CacheData>.Inst.GetCardGameType();
                        if(gameType == 1 || gameType == 5)
                        {   
                            // As soon as a match is found, the skill group slides in and the
                            // bottom layer slides out.
                            skillGroupLayer.OnMoveIn();
                            bottomLayer.MoveOut();
                        }
                        if (Singleton<CacheData>.Inst.GetCardGameType() != 2)
                        {
                            // From here on the cancel button is ignored. A new countdown is about
                            // to start, so the cancel flag left by an earlier close or cancel is
                            // cleared.
                            isMatch = true;
                            // 重置取消倒數計時
                            isCountCanceled = false;
                            txt_Title.text = LocalizationMGR.Inst.GetLocalizedString("443");//匹配中
                            txt_Title_back.text = LocalizationMGR.Inst.GetLocalizedString("443");//匹配中
                            txt_Fight.text = LocalizationMGR.Inst.GetLocalizedString("445");//對戰開始！
                            txt_Fight_back.text = LocalizationMGR.Inst.GetLocalizedString("445");//對戰開始！
                            SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.GameNormal, SoundStateType.Sound, "match_complete");
                            // The chained tweens hold WaitAnimation back until the back title has
                            // popped out and shrunk back, roughly 0.2 seconds.
                            txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete = () =>
                            {
                                txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(1, 1, 1), scale_time).onComplete = () =>
                                {
                                    WaitAnimation(events.RoomNormalMatch).Forget();
                                };
                            };
                            break;
                        } 
                        Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
                        {
                            Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                            {
                                if (isAgain == true)
                                {
                                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnGameLoadFinish);
                                    return;
                                }
                                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
                            });
                        });

                        break;
                    case NormalMatchEventType.OnMatchCancel: 
                        // Stops the countdown and slides out. isMatch is not cleared here, but the
                        // Reset at the end of MoveOut clears it after 500 ms.
                        isCountCanceled = true;
                        if (IsInvoking("CountTime") == true)
                            CancelInvoke("CountTime");
                        MoveOut().Forget();
                        break;
                    case NormalMatchEventType.HideCanvas:
                        // The return sound follows the current service state: the card battle
                        // scene in game, the playground in the lobby, and none otherwise.
                        if (Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.GameNormal)
                        {
                            SoundEvent.Trigger(SoundEventType.ReturnToMeau, SceneType.GameCardBattle);
                        }
                        else if (Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.Lobby)
                        {
                            SoundEvent.Trigger(SoundEventType.ReturnToMeau, SceneType.Playground);
                        }
                        isCountCanceled = true;
                        if (IsInvoking("CountTime") == true)
                            CancelInvoke("CountTime");
                        // Unlike a cancel, this resets and hides at once with no slide-out.
                        Reset();
                        HideCanvas();
                        break;
                    case NormalMatchEventType.ErorrReady:
                        isReadyErorr = true;//配對錯誤
                        break;
                }
            }

        }

        /// <summary>
        /// Besides showing the canvas, this records MatchFight as the current position, refreshes
        /// the round sprite and balls, and starts every CharacterMovement module on the skill
        /// group's Character. HideCanvas resets those same modules.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.MatchFight);
            
            // 更新回合步驟
            UpdateRoundSteps();
            
            var module = skillGroupLayer.GetComponent<Character>().FindModules<CharacterMovement>();
            foreach (var item in module)
            {
                item.DoMovement();
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            var module = skillGroupLayer.GetComponent<Character>().FindModules<CharacterMovement>();
            foreach (var item in module)
            {
                item.ResetModule();
            }
        }

        /// <summary>
        /// Finds every child by path, initializes the child layers and hides the round lines and
        /// balls. SetRoundSprite refreshes the display only once img_Round is set, so a round
        /// sprite delivered before img_Round is looked up below is stored without a refresh.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // 載入回合Sprite
            LoadLocalizedSprite($"pop_up_tab2_round1_selected_txt", (s) => SetRoundSprite(0, s));
            LoadLocalizedSprite($"pop_up_tab2_round2_selected_txt", (s) => SetRoundSprite(1, s));
            LoadLocalizedSprite($"pop_up_tab2_round3_selected_txt", (s) => SetRoundSprite(2, s));

            // 回合數顯示
            img_Round = Select(RootTransformCache, transform, "img_Round").GetComponent<Image>();
            
            txt_Title = Select(RootTransformCache, transform, "txt_Title").GetComponent<Text>();
            txt_Fight = Select(RootTransformCache, transform, "txt_Fight").GetComponent<Text>();
            txt_Title_back = Select(RootTransformCache, transform, "txt_Title_back").GetComponent<Text>();
            txt_Fight_back = Select(RootTransformCache, transform, "txt_Fight_back").GetComponent<Text>();
            img_time = Select(RootTransformCache, transform, "img_time").GetComponent<Image>();

            roundDisplayController = Select(RootTransformCache, transform, "RoundLayer").GetComponent<RoundDisplayController>();

            characterBackgroundLayer = Select(RootTransformCache, transform, "CharacterBackgroundLayer").GetComponent<FightMatchCharacterBackgroundLayer>();
            characterLoopLayer = Select(RootTransformCache, transform, "CharacterLoopLayer").GetComponent<FightMatchCharacterLoopLayer>();
            characterInformationLayer = Select(RootTransformCache, transform, "CharacterLoopLayer").GetComponent<FightMatchCharacterCharacterInformationLayer>();
            characterIdleLayer = Select(RootTransformCache, transform, "CharacterIdleLayer").GetComponent<FightMatchCharacterCharacterIdleLayer>();
            skillGroupLayer = Select(RootTransformCache, transform, "SkillGroupLayer").GetComponent<FightMatchCharacterSkillGroupLayer>();
            bottomLayer = Select(RootTransformCache, transform, "BottomLayer").GetComponent<FightMatchCharacterBottomLayer>();

            img_Block = Select(RootTransformCache, transform, "img_Block");
            img_RecordBlock = Select(RootTransformCache, transform, "img_RecordBlock");
            img_RecordBlock.SetActive(false);
            img_Block.SetActive(false);

            characterBackgroundLayer.InitializeUI();
            characterLoopLayer.InitializeUI();
            characterInformationLayer.InitializeUI();
            characterIdleLayer.InitializeUI();
            skillGroupLayer.InitializeUI();
            // The skill group's Character is initialized here because ShowCanvas and HideCanvas
            // work on its movement modules.
            skillGroupLayer.GetComponent<Character>().Initialization();
            bottomLayer.InitializeUI();

            spine_BG = Select(RootTransformCache, transform, "spine_BG").GetComponent<SkeletonGraphic>();//VS框架背景
            spine_Light = Select(RootTransformCache, transform, "spine_Light").GetComponent<SkeletonGraphic>();//开场背景
            characterInformationLayer.SetMatchEffectSource(spine_Light);//讓文字圖片可以被光影遮罩
            spine_Vs = Select(RootTransformCache, transform, "spine_Vs").GetComponent<SkeletonGraphic>();//大头像晃动星星
            
            // 初始化RoundProgressBar相关Asset
            img_Step01 = Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/img_Step01");
            img_Step02 = Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/img_Step02");
            // Each progress-bar piece is null-checked here and wherever it is used, so a missing
            // piece only leaves its part of the bar unchanged.
            if (img_Step01 != null)
            {
                img_Step01.SetActive(false); // 初始隐藏第一局与第二局之间的线
            }
            if (img_Step02 != null)
            {
                img_Step02.SetActive(false); // 初始隐藏第二局与第三局之间的线
            }
            
            // 初始化回合球
            GameObject round1 = Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/Round1");
            GameObject round2 = Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/Round2");
            GameObject round3 = Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/Round3");
            
            // Each round's ball is the img_RoundActive child of Round1, Round2 or Round3. A
            // missing round or child leaves the field null, and the display code skips null balls.
            if (round1 != null)
            {
                GameObject roundActive = Select(RootTransformCache, round1.transform, "img_RoundActive");
                if (roundActive != null)
                {
                    img_RoundActive1 = roundActive.GetComponent<Image>();
                    if (img_RoundActive1 != null)
                    {
                        img_RoundActive1.gameObject.SetActive(false); // 初始隐藏
                    }
                }
            }
            
            if (round2 != null)
            {
                GameObject roundActive = Select(RootTransformCache, round2.transform, "img_RoundActive");
                if (roundActive != null)
                {
                    img_RoundActive2 = roundActive.GetComponent<Image>();
                    if (img_RoundActive2 != null)
                    {
                        img_RoundActive2.gameObject.SetActive(false); // 初始隐藏
                    }
                }
            }
            
            if (round3 != null)
            {
                GameObject roundActive = Select(RootTransformCache, round3.transform, "img_RoundActive");
                if (roundActive != null)
                {
                    img_RoundActive3 = roundActive.GetComponent<Image>();
                    if (img_RoundActive3 != null)
                    {
                        img_RoundActive3.gameObject.SetActive(false); // 初始隐藏
                    }
                }
            }
            
            characterLoopLayer.Callback += BumpCallback;
        }

        void BumpCallback()
        {
        }
        
        /// <summary>
        /// 設置回合Sprite
        /// </summary>
        /// <param name="index">回合索引（0=1st round,1=2nd round,2=3rd round）</param>
        /// <param name="sprite">Sprite資源</param>
        void SetRoundSprite(int index, Sprite sprite)
        {
            // Null sprites and indexes outside the list are dropped. For example, with only two
            // slots the third round sprite (index 2) is never stored.
            if (sprite == null || roundSprites == null || index < 0 || index >= roundSprites.Count)
                return;
            
            roundSprites[index] = sprite;
            
            // 如果img_Round已经初始化，立即更新顯示
            if (img_Round != null)
            {
                // Redraws right away so a late-loading sprite replaces the one already shown.
                UpdateRoundSteps();
            }
        }

        /// <summary>
        /// 更新回合Sprite和RoundProgressBar
        /// </summary>
        void UpdateRoundSteps()
        {
            // Without a cached room there is nothing to draw, so the lines, sprite and balls keep
            // their current state.
            if (Singleton<CacheData>.Inst.RoomNormalMatch == null)
                return;
            
            // Used directly as the roundSprites index, so a count of 0 selects the first-round
            // sprite and 2 selects the third.
            int curRoundCount = Singleton<CacheData>.Inst.RoomNormalMatch.CurRoundCount;
            
            // 先隐藏所有线
            if (img_Step01 != null)
            {
                // Both lines are hidden on every refresh, before the sprite and balls are set.
                img_Step01.SetActive(false);
            }
            if (img_Step02 != null)
            {
                img_Step02.SetActive(false);
            }
            
            // 设置回合Sprite
            img_Round.sprite = roundSprites[curRoundCount];
            
            // 更新回合显示
            UpdateRoundDisplay();
        }
        
        /// <summary>
        /// 根据胜负结果设置线的颜色
        /// </summary>
        /// <param name="imgStep">要设置的线</param>
        /// <param name="lastplayers">上一局数据</param>
        /// <param name="currentPlayers">当前局数据</param>
        void SetRoundSteps(GameObject imgStep = null, List<Player> lastplayers = null, List<Player> currentPlayers = null)
        {
            // Does nothing without a line object. Otherwise it shows the line and colors it from
            // the signed-in player's entries in the previous and the current round.
            if (imgStep != null)
            {
                imgStep.SetActive(true);
                string m_Account = Singleton<GameData>.Inst.UserPlayerData.Account;
                Player lastplayer = null;
                foreach (Player player in lastplayers)
                {
                    if (player.Account == m_Account)
                    {
                        lastplayer = player;
                        break;
                    }
                }
                Player currentPlayer = null;
                foreach (Player player in currentPlayers)
                {
                    if (player.Account == m_Account)
                    {
                        currentPlayer = player;
                        break;
                    }
                }
                Image img_Line = imgStep.GetComponent<Image>();
                // 获取上一局胜负结果
                if (lastplayer!=null && lastplayer.ResultType==1 && currentPlayer!=null && currentPlayer.ResultType == 1)
                {
                    img_Line.sprite = resultTypeSprites.GetSprite("ranking_round_line_victory");
                }
                else if (lastplayer!=null && lastplayer.ResultType==0 && currentPlayer!=null && currentPlayer.ResultType == 0)
                {
                    img_Line.sprite = resultTypeSprites.GetSprite("ranking_round_line_defeat");
                }
                else
                {
                    img_Line.sprite = resultTypeSprites.GetSprite("ranking_round_line_tie");
                }
            }
        }
        
        /// <summary>
        /// 更新回合显示
        /// </summary>
        void UpdateRoundDisplay()
        {
            // 检查是否有回合结果数据
            if (Singleton<GameData>.Inst.TableResultList == null || Singleton<GameData>.Inst.TableResultList.Count == 0)
            {
                // 没有回合结果，隐藏所有球
                if (img_RoundActive1 != null) img_RoundActive1.gameObject.SetActive(false);
                if (img_RoundActive2 != null) img_RoundActive2.gameObject.SetActive(false);
                if (img_RoundActive3 != null) img_RoundActive3.gameObject.SetActive(false);
                return;
            }
            
            // Results are matched to balls by list position. If the player lost the first round
            // and tied the second, ball 1 shows defeat, ball 2 shows tie, and the cleanup loop
            // below hides ball 3.
            string m_Account = Singleton<GameData>.Inst.UserPlayerData.Account;
            
            for (int i = 0; i < Singleton<GameData>.Inst.TableResultList.Count; i++)
            {
                // TableResultList.Count tops 3
                if (i >= 3)
                {
                    break;
                }
                
                // Entry i holds every player's result for round i + 1.
                TableResult tableResult = Singleton<GameData>.Inst.TableResultList[i];
                Image roundActive = null;
                
                // 获取对应的球Image组件
                switch (i)
                {
                    case 0:
                        roundActive = img_RoundActive1;
                        break;
                    case 1:
                        roundActive = img_RoundActive2;
                        break;
                    case 2:
                        roundActive = img_RoundActive3;
                        break;
                }
                
                // 检查球是否存在
                if (roundActive == null)
                {
                    // A missing ball skips its round without affecting the others.
                    continue;
                }
                
                // 遍历玩家找到当前玩家
                Player player = null;
                // The signed-in player's entry is found by account. If it is absent, the ball for
                // that round is hidden.
                foreach (Player p in tableResult.Players)
                {
                    if (p.Account == m_Account)
                    {
                        player = p;
                        break;
                    }
                }
                
                if (player != null)
                {
                    // 显示球
                    roundActive.gameObject.SetActive(true);
                    
                    // 根据ResultType设置图片
                    switch (player.ResultType)
                    {
                        case 0: // 失败
                            roundActive.sprite = resultTypeSprites.GetSprite("ranking_round_ball_defeat");
                            break;
                        case 1: // 胜利
                            roundActive.sprite = resultTypeSprites.GetSprite("ranking_round_ball_victory");
                            break;
                        case 2: // 平局
                            roundActive.sprite = resultTypeSprites.GetSprite("ranking_round_ball_tie");
                            break;
                        default: // 未知
                            // Any other ResultType hides the ball that was just shown.
                            roundActive.gameObject.SetActive(false);
                            break;
                    }
                }
                else
                {
                    // 没有找到玩家数据，隐藏球
                    roundActive.gameObject.SetActive(false);
                }
            }
            
            // 清理没有数据的球
            for (int i = Singleton<GameData>.Inst.TableResultList.Count; i < 3; i++)
            {
                // The cleanup loop starts at the result count, so with three or more results it
                // does nothing, and with one result it hides balls 2 and 3.
                Image roundActive = null;
                switch (i)
                {
                    case 0:
                        roundActive = img_RoundActive1;
                        break;
                    case 1:
                        roundActive = img_RoundActive2;
                        break;
                    case 2:
                        roundActive = img_RoundActive3;
                        break;
                }
                
                if (roundActive != null)
                {
                    roundActive.gameObject.SetActive(false);
                }
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            GameObject btn_Cancel = Select(RootTransformCache, transform, "btn_Cancel");
            // The cancel button's click runs OnClose, which does nothing once a match is found.
            ClickEventWithSound click_Down = btn_Cancel.AddComponent<ClickEventWithSound>();
            click_Down.OnClickCall = OnClose;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscribes both overloads, then lets the idle and bottom layers register their own
            // listeners.
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<NormalMatchEvent>(this);

            characterIdleLayer.RegisterEvent();
            bottomLayer.RegisterEvent();
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<NormalMatchEvent>(this);

            characterIdleLayer.UnregisterEvent();
            bottomLayer.UnregisterEvent();
            characterLoopLayer.UnregisterEvent();
        }
        #region LocalFunction
        protected override void InitializeData()
        {
            base.InitializeData();

            // The screen starts hidden, which also resets the skill group's movement modules.
            HideCanvas();
        }
        /// <summary>
        /// Clears the flags, the child layers, the titles, the countdown image and the spines, and
        /// sets both back-title scales to 0 so the next pop tween grows them from nothing.
        /// isReadyErorr, isCountCanceled, timeOut and characterID are left as they are.
        /// </summary>
        void Reset()
        {
            img_RecordBlock.SetActive(false);
            img_Block.SetActive(false);
            isRobot = false;
            isAgain = false;
            isRecord = false;
            isSendPacket = false;
            isMatch = false;
            img_Block.SetActive(false);

            skillGroupLayer.Reset();
            bottomLayer.Reset();
            characterLoopLayer.Reset();
            characterInformationLayer.Reset();
            characterIdleLayer.Reset();
            txt_Title.text = "";
            txt_Title_back.text = "";
            img_time.sprite = numberSprites[0];
            img_time.gameObject.SetActive(false);

            spine_BG.gameObject.SetActive(false);//VS框架背景
            spine_Light.gameObject.SetActive(false);//开场背景
            spine_Vs.gameObject.SetActive(false);//大头像晃动星星
            txt_Title_back.GetComponent<RectTransform>().localScale = new Vector3(0, 0, 0);
            txt_Fight_back.GetComponent<RectTransform>().localScale = new Vector3(0, 0, 0);
            
            // 重置回合球
            ResetRoundActiveBalls();
        }
        /// <summary>
        /// Clears each ball's sprite as well as hiding it, so the next show starts without old
        /// result art.
        /// </summary>
        void ResetRoundActiveBalls()
        {
            if (img_RoundActive1 != null)
            {
                img_RoundActive1.sprite = null;
                img_RoundActive1.gameObject.SetActive(false);
            }
            if (img_RoundActive2 != null)
            {
                img_RoundActive2.sprite = null;
                img_RoundActive2.gameObject.SetActive(false);
            }
            if (img_RoundActive3 != null)
            {
                img_RoundActive3.sprite = null;
                img_RoundActive3.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Cancel-button handler. It returns while isMatch is set, and the countdown starts only
        /// after isMatch is set, so it never runs during the countdown. It clears the titles and
        /// the idle layer, hides the spines, raises img_Block and plays the return-to-menu sound
        /// for the lobby or game state.
        /// </summary>
        void OnClose()
        {
            if (isMatch)
                return;

            txt_Title.text = "";
            txt_Title_back.text = "";
            characterIdleLayer.Reset();
            spine_BG.gameObject.SetActive(false);
            spine_Light.gameObject.SetActive(false);
            spine_Vs.gameObject.SetActive(false);
            img_Block.SetActive(true);

            if (!isSendPacket)
            {
                // 重新创建CancellationTokenSource
                if (cancelToken != null)
                {
                    // The old source is cancelled before it is disposed, so anything holding its
                    // token sees the cancellation, and a fresh source takes its place.
                    cancelToken.Cancel();
                    cancelToken.Dispose();
                    cancelToken = null;
                }
                cancelToken = new CancellationTokenSource();

                // The layers slide out, then the canvas hides and resets, which also lowers
                // img_Block again.
                MoveOut().Forget();
            }

            if (Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.GameNormal)
            {
                SoundEvent.Trigger(SoundEventType.ReturnToMeau, SceneType.GameCardBattle);
            }
            else if (Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.Lobby)
            {
                SoundEvent.Trigger(SoundEventType.ReturnToMeau, SceneType.Playground);
            }
        }

        /// <summary>
        /// Runs only for a first match, not a re-match. It waits one second and then either hides
        /// loading, when an error was reported, or sets GoGameNormal and raises LoadingFinish.
        /// </summary>
        async UniTaskVoid ChangeState()
        {
            if (!isAgain)
            {
                // SuppressCancellationThrow yields true when the destroy token fires, so a
                // destroyed screen does nothing more.
                if(await UniTask.Delay(1000,cancellationToken: this.SafeGetDestroyToken()).SuppressCancellationThrow())
                    return;

                if(isReadyErorr == true)
                {
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.HideLoading);
                    isReadyErorr = false;
                }
                else
                {
                    Singleton<CacheData>.Inst.GoGameNormal = true;
                    CavLoadingEvent.Trigger(CavLoadingEventType.LoadingFinish);
                }
                
            }
        }

        /// <summary>
        /// A one-second tick that reschedules itself through Invoke by name. The string used with
        /// IsInvoking and CancelInvoke must match this method's name.
        /// </summary>
        void CountTime()
        {
            // A cancelled countdown stops here without rescheduling, even if one call was already
            // queued.
            if (isCountCanceled)
                return;
            timeOut--;
            if (timeOut > 0)
            {
                // 倒數計時do動
                img_time.sprite = numberSprites[numberSprites.Count - timeOut];
                // Each remaining step swaps the digit sprite and repeats the pop tween before the
                // next tick is scheduled.
                img_time.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete = () =>
                {
                    img_time.GetComponent<RectTransform>().DOScale(new Vector3(1, 1, 1), scale_time);
                };
                Invoke("CountTime", 1);
            }
            else
            {
                // At zero the selected skills are sent and the transition starts. With timeOut at
                // 3, this happens on the third tick, three seconds after WaitAnimation first
                // schedules CountTime.
                UserReady();
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
            }
        }

        /// <summary>
        /// Waits half a second for the skill animation, then switches the spines to looping
        /// animations, hides the back title, pops the fight text and the first countdown digit,
        /// schedules the countdown and fills in the other players from the room data.
        /// </summary>
        async UniTaskVoid WaitAnimation(RoomNormalMatch RoomNormalMatch)
        {
            //等待技能動畫，蓋住
            if(await UniTask.Delay(500,cancellationToken: this.SafeGetDestroyToken()).SuppressCancellationThrow())
                return;

            spine_BG.Initialize(true);
            spine_BG.AnimationState.SetAnimation(0, "vs_loop3", true);
            spine_Light.Initialize(true);
            spine_Light.AnimationState.SetAnimation(0, "vs_loop2", true);

            spine_Vs.gameObject.SetActive(false);
            SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.Playground, SoundStateType.Sound, "match_random_loop");
            
            // 倒數計時
            timeOut = 3;
            // The countdown restarts at 3 with digit sprite 0, whatever an earlier match left
            // behind.
            img_time.sprite = numberSprites[0];
            img_time.gameObject.SetActive(true);
            
            txt_Title_back.GetComponent<RectTransform>().localScale = new Vector3(0, 0, 0);
            txt_Fight_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete = () =>
            {
                txt_Fight_back.GetComponent<RectTransform>().DOScale(new Vector3(1, 1, 1), scale_time);
            };
            img_time.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete = () =>
            {
                img_time.GetComponent<RectTransform>().DOScale(new Vector3(1, 1, 1), scale_time);
            };
            // CountTime first runs one second later and counts down from the timeOut set above.
            Invoke("CountTime", 1);

            RoomNormalMatch.Players.ForEach(player =>
            {
                // Every player whose account differs from the signed-in one is passed to the
                // opponent side of the idle, loop and information layers.
                if (player.Account != Singleton<CacheData>.Inst.SelfInfo.Account)
                {
                    
                    characterIdleLayer.SetPlayerInfo(player.CharacterID, player.SkinID);
                    characterLoopLayer.MatchID(player.CharacterID, player.SkinID);
                    characterInformationLayer.SetPlayerInfo(player.CharacterID, player.NickName, player.Score);
                }
                // Cosmetics are set for every player, flagged by whether that player is the
                // signed-in one.
                characterInformationLayer.SetCosmetic(player, player.Account == Singleton<CacheData>.Inst.SelfInfo.Account);

                if(isRecord && player.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                {
                    characterLoopLayer.SetSelfInfo(player.CharacterID, player.SkinID);
                    characterInformationLayer.SetSelfInfo(player.CharacterID, player.NickName, player.Score);
                    characterIdleLayer.SetSelfInfo(isAgain, player.CharacterID, player.SkinID);
                }
            });
        }

        /// <summary>
        /// Slides all five layers out, waits 500 ms for the slide to finish (stopping if the object
        /// is destroyed), then hides and resets. Callers start it with Forget and do not wait for
        /// it.
        /// </summary>
        async UniTaskVoid MoveOut()
        {
            characterBackgroundLayer.MoveOut();
            characterLoopLayer.MoveOut();
            characterIdleLayer.MoveOut();
            skillGroupLayer.MoveOut();
            bottomLayer.MoveOut();
            if(await UniTask.Delay(500,cancellationToken:this.SafeGetDestroyToken()).SuppressCancellationThrow()) return;
            
            // Hiding comes before Reset, so the canvas is already out of view when the layers and
            // texts are cleared.
            HideCanvas();
            Reset();
        }

        /// <summary>
        /// Sends nothing during the tutorial or while EnterRecord is set. Otherwise it sends the
        /// selected skill list, or null when there is no list.
        /// </summary>
        void UserReady()
        {
            if (Singleton<TutorialData>.Inst.IsTutorial == true)
                return;
            
            List<int> skillList = skillGroupLayer.GetSelectedSkillList();

            if (Singleton<CacheData>.Inst.EnterRecord == false)
            {
                // Both a skill list and a game type other than 2 are needed to send the list;
                // either failing sends a ready packet with null instead.
                if (skillList != null && Singleton<CacheData>.Inst.GetCardGameType() != 2)
                {
                    Singleton<ClientSend>.Inst.UserReady("user", skillList);
                }
                else
                {
                    Singleton<ClientSend>.Inst.UserReady("user", null);
                }
            }

        }
        #endregion
    }
}
