/*
 * Runs the club race group-round matching screen. Both event handlers act only while the card game
 * type is ClubRaceGroupRound. Opening the screen shows the player's own character, the round
 * number and earlier round results. A match reply then plays the versus animation and a three-step
 * countdown, which ends by sending the ready request and triggering the transition. The sub-layer
 * components cached in InitializeUI do the sliding and the character display, and this class puts
 * them in order. Flags shared between event handlers, Invoke calls and UniTask delays carry state
 * across steps, and Reset clears most of them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using QUAMEDOR;
using Spine.Unity;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Event;
using Random = UnityEngine.Random;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;

namespace Utility
{
    /// <summary>
    /// Each handler returns at once unless the current card game type is ClubRaceGroupRound, so
    /// other modes that raise the same events leave this canvas untouched.
    /// </summary>
    public class CanvasClubRaceGroupRoundMatchCharacter : BaseUIController, IEventListener<FightMatchCharacterEvent>, IEventListener<NormalMatchEvent>
    {
        // 補充屬性
        private readonly List<Text> txt_GroupTitles = new List<Text>();
        /// <summary> 補充 - 計時器 </summary>
        private CancellationTokenSource cancelToken = new CancellationTokenSource();

        // Start Initial Data
        private FightMatchCharacterBackgroundLayer characterBackgroundLayer;
        private FightMatchCharacterLoopLayer characterLoopLayer;
        private FightMatchCharacterCharacterInformationLayer characterInformationLayer;
        private FightMatchCharacterCharacterIdleLayer characterIdleLayer;
        private FightMatchCharacterSkillGroupLayer skillGroupLayer;
        private FightMatchCharacterBottomLayer bottomLayer;
        private GameObject img_Block;
        private GameObject img_RecordBlock;

        // Others
        private bool isSendPacket;
        private bool isAgain;
        private bool isRecord;
        private bool isRobot;
        private int characterID;
        /// <summary>
        /// Set once a match reply arrives. While it is true, OnClose ignores the cancel button and
        /// reopening the screen leaves the bottom layer out.
        /// </summary>
        private bool isMatch;
        /// <summary>
        /// Set by StopCountTime and cleared only when a new match reply arrives. CountTime and
        /// WaitAnimation stop early while it is true, and on reopen isMatch is kept only if this is
        /// false.
        /// </summary>
        private bool isCountCanceled;
        /// <summary>
        /// Set by the ErorrReady event and cleared by ChangeState, which hides loading in that case
        /// instead of entering the game.
        /// </summary>
        private bool isReadyErorr;
        // End Initial Data

        // Start UI Data
        private Text txt_Title;
        private Text txt_Fight;
        private Text txt_Title_back;
        private Text txt_Fight_back;
        private Image img_time;
        private Image img_Round;
        /// <summary>
        /// Peak scale of the pop tweens: a text or number grows to this size over scale_time
        /// seconds and then shrinks back to 1 over the same time, 0.2 s in all.
        /// </summary>
        private float size_Big = 2;
        private float scale_time = 0.1f;

        private ClubRaceGroupRoundDisplayController roundDisplayController;
        private SkeletonGraphic spine_BG;
        private SkeletonGraphic spine_Light;
        private SkeletonGraphic spine_Vs;
        public SpriteAtlas resultTypeSprites;
        // End UI Data

        // Start Logic Data
        private int timeOut = 3;
        /// <summary>
        /// Countdown images. Index 0 is shown first and CountTime reads from the end of the list,
        /// so a 3-step count needs at least three entries.
        /// </summary>
        public List<Sprite> numberSprites = new List<Sprite>();
        /// <summary>
        /// Indexed by the zero-based current round count. SetRoundSprite only replaces existing
        /// slots, so the list must already hold one entry per round.
        /// </summary>
        public List<Sprite> roundSprites = new List<Sprite>();
        // End Logic Data
        
        private GameObject img_Step01;
        private GameObject img_Step02;
        /// <summary>
        /// Result balls for rounds one to three; each lookup may return null, so every use checks
        /// for null.
        /// </summary>
        private UnityEngine.UI.Image img_RoundActive1;
        private UnityEngine.UI.Image img_RoundActive2;
        private UnityEngine.UI.Image img_RoundActive3;
        
        // Start Handle Event
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (CacheData.Inst.GetCardGameType() != CardGameType.ClubRaceGroupRound)
                return;
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OpenFightMatchCharacter:
                    #region 開啟場景
                    if (CacheData.Inst.GetCardGameType() != CardGameType.ClubRaceGroupRound || CacheData.Inst.TableAnimation == null)
                        return;
                    isRecord = events.Record;
                    // Record playback skips all UI setup: it only clones the fight loading screen
                    // and triggers the transition once that screen exists.
                    if (events.Record)
                    {
                        BaseCreate.Inst.CloneFightLoading(() =>
                        {
                            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition, 0, false, isRecord, false, 0, false, 0f);
                        });
                    }
                    else
                    {
                        characterInformationLayer.SetMode();
                        skillGroupLayer.SetMode();
                        // Reset clears isMatch, so the value is saved first. A match counts as
                        // still running only if its countdown wasn't stopped: isMatch true with
                        // isCountCanceled false stays true.
                        var currentIsMatch = isMatch && !isCountCanceled;
                        Reset();
                        isMatch = currentIsMatch;
                        isAgain = events.Again;
                        isRobot = events.Robot;

                        // UI: 開場比對動畫
                        if (CacheData.Inst.GetCardGameType() != CardGameType.OuterPacketRain)
                        {
                            // UI: 標題
                            txt_Title.text = txt_Title_back.text = LocalizationMGR.Inst.GetLocalizedString("442");
                            // Pops the title: it scales to size_Big in 0.1 s, then back to 1 in
                            // 0.1 s. Reset left the scale at zero, so the text grows from nothing.
                            txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete =
                                () => { txt_Title_back.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time); };

                            if (events.Record == false)
                            {
                                ShowCanvas();

                                // CurRoundCount is zero-based, so the controller gets a one-based
                                // number; for example, 0 is shown as round 1.
                                roundDisplayController.UpdateRoundDisplay(CacheData.Inst.RoomNormalMatch.CurRoundCount + 1);

                                SoundEvent.Trigger(SoundEventType.PlayList, SceneType.ClubRaceGroupRoundMatchCharacter, SoundStateType.SE, null);
                                SoundEvent.Trigger(SoundEventType.PlayOneShot, SceneType.CanvasMain, SoundStateType.RealTimeLobby_SE, "VS_transition01");

                                spine_BG.gameObject.SetActive(true);
                                spine_BG.Initialize(true);
                                spine_BG.AnimationState.SetAnimation(0, "vs_start2", false);
                                spine_Light.gameObject.SetActive(true);
                                spine_Light.Initialize(true);
                                spine_Light.AnimationState.SetAnimation(0, "vs_start1", false);

                                // Only the entry whose account matches the signed-in player fills
                                // the self side; WaitAnimation fills the opponent side later.
                                CacheData.Inst.RoomNormalMatch.Players.ForEach(player =>
                                {
                                    if (player.Account == CacheData.Inst.SelfInfo.Account)
                                    {
                                        skillGroupLayer.SetData(player.CharacterID);
                                        characterLoopLayer.SetSelfInfo(player.CharacterID, player.SkinID);
                                        characterInformationLayer.SetSelfInfo(player.CharacterID, player.NickName, player.Score, ClubOf(player.Account));
                                        characterInformationLayer.SetCosmetic(player, true);
                                        characterIdleLayer.SetSelfInfo(isAgain, player.CharacterID, player.SkinID);
                                    }
                                });

                                characterBackgroundLayer.MoveIn();
                                // While a match is already running, the bottom layer stays hidden.
                                if (!isMatch)
                                    bottomLayer.MoveIn();
                                // A rematch raises its own event so other listeners can handle the
                                // rematch flow.
                                if (isAgain)
                                {
                                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnFightMatchAgain);
                                }
                            }
                        }
                        else
                        {
                            if (events.MatchCharacterID != 0)
                            {
                                characterID = events.MatchCharacterID;
                            }
                        }
                    }
                    break;
                #endregion

                case FightMatchCharacterEventType.CloseFightMatchCharacter:
                    #region 關閉場景
                    // The countdown is stopped before hiding, so a pending CountTime can't send
                    // ready after the close.
                    StopCountTime();
                    HideCanvas();
                    break;
                #endregion

                case FightMatchCharacterEventType.ScreenLoadingFinish:
                    #region 螢幕Loading完畢
                    // The two run at the same time: MoveOut slides the layers away and hides the
                    // canvas after 0.5 s, while ChangeState waits 1 s before deciding whether to
                    // enter the game.
                    MoveOut().Forget();
                    ChangeState().Forget();
                    break;
                #endregion

                case FightMatchCharacterEventType.LoadingFail:
                    #region Loading失敗
                    StopCountTime();
                    DOTween.Kill(txt_Title_back);
                    HideCanvas();
                    break;
                #endregion

                case FightMatchCharacterEventType.UpdateData:
                    #region 更新角色資料
                    characterLoopLayer.UpdateData();
                    break;
                    #endregion
            }
        }

        /// <summary>
        /// The match info case starts the versus sequence that ends in the countdown; the other
        /// cases cancel, hide or flag an error.
        /// </summary>
        public void OnEventTrigger(NormalMatchEvent events)
        {
            if (CacheData.Inst.GetCardGameType() != CardGameType.ClubRaceGroupRound)
                return;
            switch (events.Type)
            {
                case NormalMatchEventType.SetNormalMatchInfo:
                    #region REPLY: 使用者要媒合
                    // Replays don't run the live match sequence.
                    if (isRecord)
                        break;
                    if (CacheData.Inst.GetCardGameType() == CardGameType.ClubRaceGroupRound)
                    {
                        skillGroupLayer.OnMoveIn();
                        bottomLayer.MoveOut();
                    }
                    if (CacheData.Inst.GetCardGameType() != CardGameType.OuterPacketRain)
                    {
                        isMatch = true;
                        isCountCanceled = false;
                        txt_Title.text = txt_Title_back.text = LocalizationMGR.Inst.GetLocalizedString("443");
                        txt_Fight.text = txt_Fight_back.text = LocalizationMGR.Inst.GetLocalizedString("445");

                        SoundEvent.Trigger(SoundEventType.PlayOneShot, SceneType.CanvasMain, SoundStateType.RealTimeLobby_SE, "match_complete");
                        // Three steps in a chain: the title grows for 0.1 s and shrinks for 0.1 s,
                        // and only then does WaitAnimation start, adding another 0.5 s before the
                        // countdown appears.
                        txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete =
                            () => { txt_Title_back.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time).onComplete = () => { WaitAnimation(events.RoomNormalMatch).Forget(); }; };
                    }
                    else
                    {
                        BaseCreate.Inst.CloneFightMatchCharacter(() =>
                        {
                            BaseCreate.Inst.CloneFightLoading(() =>
                            {
                                // Start Game
                                if (isAgain)
                                {
                                    // 再來一局
                                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnGameLoadFinish);
                                }
                                else
                                {
                                    // 正常進入遊戲
                                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
                                }
                            });
                        });
                    }
                    break;
                #endregion

                case NormalMatchEventType.OnMatchCancel:
                    #region 取消媒合
                    // The countdown stops before the slide-out, so no ready is sent for a
                    // cancelled match.
                    StopCountTime();
                    MoveOut().Forget();
                    break;
                #endregion

                case NormalMatchEventType.HideCanvas:
                    #region 關閉畫布
                    // Restores the sound list of the scene the player returns to, either the lobby
                    // or the normal game.
                    if (CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal)
                        SoundEvent.Trigger(SoundEventType.PlayList, SceneType.GameNormalCanvasMain, SoundStateType.SE, null);
                    if (CacheData.Inst.NowState == BaseService.BaseServiceState.Lobby)
                        SoundEvent.Trigger(SoundEventType.PlayList, SceneType.LobbyCanvasMain, SoundStateType.SE, null);

                    StopCountTime();
                    Reset();
                    HideCanvas();
                    break;
                #endregion

                case NormalMatchEventType.ErorrReady:
                    #region 錯誤 無法就緒
                    // Only sets the flag here; ChangeState reads it after loading finishes.
                    isReadyErorr = true;
                    break;
                    #endregion
            }
        }

        #region Override

        /// <summary>
        /// Besides showing the canvas, sets the player's position to match-fight and refreshes the
        /// group titles and round visuals from cached room data. It then starts each movement
        /// module on the skill group's Character with a null argument; HideCanvas resets those
        /// modules.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            CacheData.Inst.SetNowPosition(NowPosition.MatchFight);
            foreach (var title in txt_GroupTitles)
                title.text = SocietiesRaceGroupDefine.Msg(31872, "快捷鍵");
            UpdateRoundSteps();
            foreach (var defaultMovement in skillGroupLayer.GetComponent<Character>().FindModules<CharacterMovement>())
                defaultMovement.DoMovement(null);
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var defaultMovement in skillGroupLayer.GetComponent<Character>().FindModules<CharacterMovement>())
                defaultMovement.ResetModule();
        }

        #endregion Override
        #region Initialization

        /// <summary>
        /// Caches every child component by name and initializes the sub-layers. Handlers elsewhere
        /// use these fields without null checks, apart from the round balls and step connectors.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Sprites for img_Round, indices correspond to roundSprites list
            LoadLocalizedSprite("pop_up_tab2_round1_selected_txt", s => { SetRoundSprite(0, s); });
            LoadLocalizedSprite("pop_up_tab2_round2_selected_txt", s => { SetRoundSprite(1, s); });
            LoadLocalizedSprite("pop_up_tab2_round3_selected_txt", s => { SetRoundSprite(2, s); });
            img_Round = Utilities.Select(RootTransformCache, transform, "img_Round").GetComponent<Image>();

            txt_Title = Utilities.Select(RootTransformCache, transform, "txt_Title").GetComponent<Text>();
            txt_Fight = Utilities.Select(RootTransformCache, transform, "txt_Fight").GetComponent<Text>();
            txt_Title_back = Utilities.Select(RootTransformCache, transform, "txt_Title_back").GetComponent<Text>();
            txt_Fight_back = Utilities.Select(RootTransformCache, transform, "txt_Fight_back").GetComponent<Text>();
            img_time = Utilities.Select(RootTransformCache, transform, "img_time").GetComponent<Image>();

            roundDisplayController = Utilities.Select(RootTransformCache, transform, "RoundLayer").GetComponent<ClubRaceGroupRoundDisplayController>();
            // CharacterBackgroundLayer
            characterBackgroundLayer = Utilities.Select(RootTransformCache, transform, "CharacterBackgroundLayer").GetComponent<FightMatchCharacterBackgroundLayer>();

            // CharacterLoopLayer
            characterLoopLayer = Utilities.Select(RootTransformCache, transform, "CharacterLoopLayer").GetComponent<FightMatchCharacterLoopLayer>();

            // CharacterInformationLayer
            characterInformationLayer = Utilities.Select(RootTransformCache, transform, "CharacterLoopLayer").GetComponent<FightMatchCharacterCharacterInformationLayer>();

            // CharacterIdleLayer
            characterIdleLayer = Utilities.Select(RootTransformCache, transform, "CharacterIdleLayer").GetComponent<FightMatchCharacterCharacterIdleLayer>();

            // SkillGroupLayer
            skillGroupLayer = Utilities.Select(RootTransformCache, transform, "SkillGroupLayer").GetComponent<FightMatchCharacterSkillGroupLayer>();

            // GroupLayer is optional; without it, txt_GroupTitles stays empty.
            var groupLayer = Utilities.Select(RootTransformCache, transform, "GroupLayer")?.transform;
            if (groupLayer != null)
            {
                foreach (Transform child in groupLayer)
                {
                    var title = child.Find("txt_title")?.GetComponent<Text>();
                    if (title != null) txt_GroupTitles.Add(title);
                }
            }

            // BottomLayer
            bottomLayer = Utilities.Select(RootTransformCache, transform, "BottomLayer").GetComponent<FightMatchCharacterBottomLayer>();

            // UI - block
            img_Block = Utilities.Select(RootTransformCache, transform, "img_Block");
            img_RecordBlock = Utilities.Select(RootTransformCache, transform, "img_RecordBlock");
            img_RecordBlock.SetActive(false);
            img_Block.SetActive(false);

            characterBackgroundLayer.InitializeUI();
            characterLoopLayer.InitializeUI();
            characterInformationLayer.InitializeUI();
            characterIdleLayer.InitializeUI();
            skillGroupLayer.InitializeUI();
            // The skill group's Character must be initialized before ShowCanvas looks up its
            // movement modules.
            skillGroupLayer.GetComponent<Character>().Initialization();
            bottomLayer.InitializeUI();

            spine_BG = Utilities.Select(RootTransformCache, transform, "spine_BG").GetComponent<SkeletonGraphic>();
            spine_Light = Utilities.Select(RootTransformCache, transform, "spine_Light").GetComponent<SkeletonGraphic>();
            // The information layer uses the light spine as its match-effect source, so
            // spine_Light has to be cached before this call.
            characterInformationLayer.SetMatchEffectSource(spine_Light);
            spine_Vs = Utilities.Select(RootTransformCache, transform, "spine_Vs").GetComponent<SkeletonGraphic>();

            // The step connectors and round balls are found by path, and any of them may be null;
            // the ones found start hidden until round data is shown.
            img_Step01 = Utilities.Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/img_Step01");
            img_Step02 = Utilities.Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/img_Step02");
            if (img_Step01 != null) img_Step01.SetActive(false);
            if (img_Step02 != null) img_Step02.SetActive(false);
            
            var round1Go = Utilities.Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/Round1");
            var round2Go = Utilities.Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/Round2");
            var round3Go = Utilities.Select(RootTransformCache, transform, "RoundLayer/RoundProgressBar/Round3");
            if (round1Go != null)
            {
                var go = Utilities.Select(RootTransformCache, round1Go.transform, "img_RoundActive");
                if (go != null)
                {
                    img_RoundActive1 = go.GetComponent<Image>();
                    if (img_RoundActive1 != null) img_RoundActive1.gameObject.SetActive(false);
                }
            }
            if (round2Go != null)
            {
                var go = Utilities.Select(RootTransformCache, round2Go.transform, "img_RoundActive");
                if (go != null)
                {
                    img_RoundActive2 = go.GetComponent<Image>();
                    if (img_RoundActive2 != null) img_RoundActive2.gameObject.SetActive(false);
                }
            }
            if (round3Go != null)
            {
                var go = Utilities.Select(RootTransformCache, round3Go.transform, "img_RoundActive");
                if (go != null)
                {
                    img_RoundActive3 = go.GetComponent<Image>();
                    if (img_RoundActive3 != null) img_RoundActive3.gameObject.SetActive(false);
                }
            }
            characterLoopLayer.Callback += BumpCallback;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities
                .Select(RootTransformCache, transform, "btn_Cancel")
                .AddComponent<ClickEventWithSound>()
                .OnClickCall = OnClose;
        }

        /// <summary>
        /// Subscribes this controller to both event types and lets the idle and bottom layers
        /// register their own listeners.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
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

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden and appears only through OpenFightMatchCharacter.
            HideCanvas();
        }

        #endregion Initialization

        #region Function

        /// <summary>
        /// Looks up the club first among the group-match room players, where a matching player with
        /// a non-empty club name wins. Otherwise only the signed-in player gets a club, built from
        /// SocietiesCache.MyInfo, and anyone else gets null. For example, an opponent absent from
        /// the room list gets null, while the player's own account falls back to their cached club
        /// name and badge.
        /// </summary>
        private static Guild ClubOf(string account)
        {
            var players = CacheData.Inst.RoomGroupMatch?.Players;
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    if (player == null || player.Account != account) continue;
                    // A matching player with an empty club name ends the scan, and the lookup
                    // falls through to the self fallback.
                    if (string.IsNullOrEmpty(player.Club?.ClubName)) break;
                    return player.Club;
                }
            }

            bool isSelf = CacheData.Inst.SelfInfo != null && CacheData.Inst.SelfInfo.Account == account;
            var my = SocietiesCache.MyInfo;
            if (!isSelf || my == null) return null;

            return new Guild { ClubName = my.Name, BadgeID = my.BadgeID };
        }

        private void BumpCallback()
        {
        }

        /// <summary>
        /// Stores a loaded round-title sprite in an existing slot. Null sprites and out-of-range
        /// indices are dropped without notice; for example, index 2 is ignored when the list holds
        /// only two entries.
        /// </summary>
        private void SetRoundSprite(int index, Sprite sprite)
        {
            if (sprite == null || roundSprites == null || index < 0 || index >= roundSprites.Count) return;
            roundSprites[index] = sprite;
            // If scene already loaded, refresh displayed sprite
            if (img_Round != null) UpdateRoundSteps();
        }
        /// <summary>
        /// Hides both step connectors and shows the sprite for the zero-based CurRoundCount (a
        /// count of 1 shows roundSprites[1], the second-round image), then redraws the result
        /// balls.
        /// </summary>
        private void UpdateRoundSteps()
        {
            // Without room data nothing is shown yet, and the previous sprite and balls stay as
            // they are.
            if (CacheData.Inst.RoomNormalMatch == null) return;

            int round = CacheData.Inst.RoomNormalMatch.CurRoundCount;

            if (img_Step01 != null)
                img_Step01.SetActive(false);
            if (img_Step02 != null)
                img_Step02.SetActive(false);

            img_Round.sprite = roundSprites[round];

            // 每次開場都更新輪次狀態顯示
            UpdateRoundDisplay();
        }

        /// <summary>
        /// Shows one step connector and picks its sprite from the signed-in player's result in both
        /// lists. Both ResultType values 1 give victory, both 0 give defeat, and any other pair
        /// gives tie, including when the player is absent from either list.
        /// </summary>
        private void SetRoundSteps(GameObject imgStep = null,List<Player> lastplayers = null,List<Player> currentPlayers = null)
        {
            if (imgStep != null)
            {
                imgStep.SetActive(true);
                // Matches on the GameData account, while the event handlers compare against
                // CacheData.SelfInfo.
                string selfAccount = GameData.Inst.UserPlayerData.Account;
                Player lastPlayer = null;
                foreach (var p in lastplayers)
                    if (p.Account == selfAccount)
                    {
                        lastPlayer = p;
                        break;
                    }
                Player currentPlayer = null;
                foreach (var p in currentPlayers)
                    if (p.Account == selfAccount)
                    {
                        currentPlayer = p;
                        break;
                    }
                var imgComp = imgStep.GetComponent<Image>();
                // 同時為1 都贏
                if (lastPlayer != null && lastPlayer.ResultType == 1 && currentPlayer != null && currentPlayer.ResultType == 1)
                {
                    imgComp.sprite = resultTypeSprites.GetSprite("ranking_round_line_victory");
                }
                // 同時為0 都輸
                else if (lastPlayer != null && lastPlayer.ResultType == 0 && currentPlayer != null && currentPlayer.ResultType == 0)
                {
                    imgComp.sprite = resultTypeSprites.GetSprite("ranking_round_line_defeat");
                }
                // 其他狀況
                else
                {
                    imgComp.sprite = resultTypeSprites.GetSprite("ranking_round_line_tie");
                }
            }
        }

        /// <summary>
        /// 更新輪次進度球球
        /// </summary>
        private void UpdateRoundDisplay()
        {
            // With no stored table results, all three balls are hidden and nothing else is
            // checked.
            if (GameData.Inst.TableResultList == null || GameData.Inst.TableResultList.Count == 0)
            {
                if (img_RoundActive1 != null) img_RoundActive1.gameObject.SetActive(false);
                if (img_RoundActive2 != null) img_RoundActive2.gameObject.SetActive(false);
                if (img_RoundActive3 != null) img_RoundActive3.gameObject.SetActive(false);
                return;
            }
            // 處理3輪局資料
            string account = GameData.Inst.UserPlayerData.Account;
            // Shows at most the first three results, one per ball. For example, results [win, tie]
            // light ball 1 as victory and ball 2 as tie, and the loop below hides ball 3.
            for (int i = 0; i < GameData.Inst.TableResultList.Count && i < 3; i++)
            {
                var tableResult = GameData.Inst.TableResultList[i];
                UnityEngine.UI.Image img = null;
                switch (i)
                {
                    case 0: img = img_RoundActive1; break;
                    case 1: img = img_RoundActive2; break;
                    case 2: img = img_RoundActive3; break;
                }
                if (img == null) continue;
                // 找出自己的 player
                Player selfPlayer = null;
                foreach (var player in tableResult.Players)
                {
                    if (player.Account == account)
                    {
                        selfPlayer = player;
                        break;
                    }
                }
                if (selfPlayer != null)
                {
                    img.gameObject.SetActive(true);
                    // ResultType 0, 1 and 2 map to defeat, victory and tie; any other value hides
                    // the ball.
                    switch (selfPlayer.ResultType)
                    {
                        case 0: img.sprite = resultTypeSprites.GetSprite("ranking_round_ball_defeat"); break; // D
                        case 1: img.sprite = resultTypeSprites.GetSprite("ranking_round_ball_victory"); break; // V
                        case 2: img.sprite = resultTypeSprites.GetSprite("ranking_round_ball_tie"); break; // T
                        default: img.gameObject.SetActive(false); break;
                    }
                }
                else
                {
                    img.gameObject.SetActive(false);
                }
            }
            // Hides the balls past the number of results, so balls from an earlier, longer list
            // don't stay visible.
            for (int i = GameData.Inst.TableResultList.Count; i < 3; i++)
            {
                UnityEngine.UI.Image img = null;
                switch (i)
                {
                    case 0: img = img_RoundActive1; break;
                    case 1: img = img_RoundActive2; break;
                    case 2: img = img_RoundActive3; break;
                }
                if (img != null) img.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the canvas to its pre-open state. Clears the match flags except isCountCanceled
        /// and isReadyErorr, resets every sub-layer, empties the titles, and hides the spines and
        /// the countdown. The title backs get zero scale so the next pop tween grows them from
        /// nothing.
        /// </summary>
        private void Reset()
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
            // The countdown image goes back to its first number, so the next count starts from the
            // first step.
            img_time.sprite = numberSprites[0];
            img_time.gameObject.SetActive(false);
            spine_BG.gameObject.SetActive(false);
            spine_Light.gameObject.SetActive(false);
            spine_Vs.gameObject.SetActive(false);
            txt_Title_back.GetComponent<RectTransform>().localScale = new Vector3(0f, 0f, 0f);
            txt_Fight_back.GetComponent<RectTransform>().localScale = new Vector3(0f, 0f, 0f);
            // 重置輪次進度球球
            ResetRoundActiveBalls();
            
        }

        /// <summary>
        /// Clears the sprite and hides each ball that exists, whereas UpdateRoundDisplay only hides
        /// them.
        /// </summary>
        private void ResetRoundActiveBalls()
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
        #endregion Function

        #region Logic
        /// <summary>
        /// Cancel button handler. It does nothing once a match reply has set isMatch, so a matched
        /// player can't back out during the countdown.
        /// </summary>
        private void OnClose()
        {
            if (isMatch)
                return;
            txt_Title.text = "";
            txt_Title_back.text = "";
            characterIdleLayer.Reset();
            spine_BG.gameObject.SetActive(false);
            spine_Light.gameObject.SetActive(false);
            spine_Vs.gameObject.SetActive(false);
            // The block image stays up until Reset hides it after MoveOut.
            img_Block.SetActive(true);
            if (!isSendPacket)
            {
                // Cancels and disposes the old source before creating the new one, so each close
                // leaves one live source.
                if(cancelToken != null)
                {
                    cancelToken.Cancel();
                    cancelToken.Dispose();
                    cancelToken = null;
                }
                cancelToken = new CancellationTokenSource();
                MoveOut().Forget();
            }
            {
                // Restores the scene's sound list whether or not the slide-out ran.
                if (CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal)
                    SoundEvent.Trigger(SoundEventType.PlayList, SceneType.GameNormalCanvasMain, SoundStateType.SE, null);
                if (CacheData.Inst.NowState == BaseService.BaseServiceState.Lobby)
                    SoundEvent.Trigger(SoundEventType.PlayList, SceneType.LobbyCanvasMain, SoundStateType.SE, null);
            }
        }

        /// <summary>
        /// Runs after screen loading finishes and returns at once for a rematch. Otherwise it waits
        /// one second of scaled game time, then either hides loading (when ErorrReady arrived
        /// earlier) or flags the switch to the normal game and reports that loading finished.
        /// </summary>
        private async UniTaskVoid ChangeState()
        {
            if (isAgain)
                return;

            // The delay ends early if this object is destroyed; SuppressCancellationThrow turns
            // that into a true result instead of an exception, and the method then does nothing.
            var isCanceled = await UniTask.Delay(1000, DelayType.DeltaTime, PlayerLoopTiming.Update, SafeGetDestroyToken()).SuppressCancellationThrow();
            if (isCanceled) return;
            if (isReadyErorr)
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.HideLoading);
                // Cleared after use, so the next load isn't treated as an error.
                isReadyErorr = false;
            }
            else
            {
                CacheData.Inst.GoGameNormal = true;
                CavLoadingEvent.Trigger(CavLoadingEventType.LoadingFinish);
            }
        }


        /// <summary>
        /// Marks the countdown as cancelled and removes any pending Invoke. This stops a scheduled
        /// CountTime, and a WaitAnimation still in its delay also bails out.
        /// </summary>
        private void StopCountTime()
        {
            isCountCanceled = true;
            if (IsInvoking(nameof(CountTime)))
                CancelInvoke(nameof(CountTime));
        }

        /// <summary>
        /// Invoke calls this once per second; each call lowers timeOut and shows the next number
        /// from the end of numberSprites. With three sprites and timeOut at 3, the first call shows
        /// index 1, the second shows index 2, and the third reaches zero, sends ready and triggers
        /// the transition. WaitAnimation showed sprite 0 before the first call.
        /// </summary>
        private void CountTime()
        {
            if (isCountCanceled)
                return;
            timeOut -= 1;
            if (timeOut > 0)
            {
                // The index is Count minus the steps left, so the last sprite is the final number
                // before ready.
                img_time.sprite = numberSprites[numberSprites.Count - timeOut];
                img_time.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete =
                    () => { img_time.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time); };
                // Schedules the next call; StopCountTime breaks this chain.
                Invoke(nameof(CountTime), 1);
            }
            else
            {
                UserReady();
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
            }
        }

        #region Round abort 
        /// <summary>
        /// Starts 0.5 s after the match reply's title pop. Switches the spines to their looping
        /// versus animations, sets the countdown to 3 with its first number visible, and swaps the
        /// title for the fight text. Then it schedules CountTime one second later and fills the
        /// opponent side from the room's players.
        /// </summary>
        private async UniTaskVoid WaitAnimation(RoomNormalMatch RoomNormalMatch)
        {
            var isCanceled = await UniTask.Delay(500, DelayType.DeltaTime, PlayerLoopTiming.Update, SafeGetDestroyToken()).SuppressCancellationThrow();
            if (isCanceled) return;

            // A cancel during the delay stops the sequence before any countdown is scheduled.
            if (isCountCanceled)
                return;
            spine_BG.Initialize(true);
            spine_BG.AnimationState.SetAnimation(0, "vs_loop3", true);
            spine_Light.Initialize(true);
            spine_Light.AnimationState.SetAnimation(0, "vs_loop2", true);
            spine_Vs.gameObject.SetActive(false);

            SoundEvent.Trigger(SoundEventType.PlayOneShot, SceneType.LobbyCanvasMain, SoundStateType.RealTimeLobby_SE, "match_random_loop");

            timeOut = 3;
            img_time.sprite = numberSprites[0];
            img_time.gameObject.SetActive(true);
            txt_Title_back.GetComponent<RectTransform>().localScale = new Vector3(0f, 0f, 0f);
            txt_Fight_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete =
                () => { txt_Fight_back.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time); };
            img_time.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time).onComplete =
                () => { img_time.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time); };
            Invoke(nameof(CountTime), 1);

            // Each player other than the signed-in one fills the opponent side, so with several
            // opponents the last one in the list wins. Cosmetics are set for every player, flagged
            // as self or not.
            RoomNormalMatch.Players.ForEach(player =>
            {
                if (player.Account != CacheData.Inst.SelfInfo.Account)
                {
                    characterIdleLayer.SetPlayerInfo(player.CharacterID, player.SkinID);
                    characterLoopLayer.MatchID(player.CharacterID, player.SkinID);
                    characterInformationLayer.SetPlayerInfo(player.CharacterID, player.NickName, player.Score, ClubOf(player.Account));
                }

                characterInformationLayer.SetCosmetic(player, player.Account == CacheData.Inst.SelfInfo.Account);

                // 如果是replay
                if (isRecord && player.Account == CacheData.Inst.SelfInfo.Account)
                {
                    characterLoopLayer.SetSelfInfo(player.CharacterID, player.SkinID);
                    characterInformationLayer.SetSelfInfo(player.CharacterID, player.NickName, player.Score, ClubOf(player.Account));
                    characterIdleLayer.SetSelfInfo(isAgain, player.CharacterID, player.SkinID);
                }
            });
        }
        #endregion Round abort
        
        #region Round start
        /// <summary>
        /// Starts every layer's slide-out at once, then hides and resets the canvas 0.5 s later. If
        /// the object is destroyed during the wait, neither step runs.
        /// </summary>
        private async UniTaskVoid MoveOut()
        {
            characterBackgroundLayer.MoveOut();
            characterLoopLayer.MoveOut();
            characterIdleLayer.MoveOut();
            skillGroupLayer.MoveOut();
            bottomLayer.MoveOut();

            var isCanceled = await UniTask.Delay(500, DelayType.DeltaTime, PlayerLoopTiming.Update, SafeGetDestroyToken()).SuppressCancellationThrow();
            if (isCanceled) return;

            HideCanvas();
            Reset();
        }

        /// <summary>
        /// Sends the ready request at the end of the countdown; tutorials and record playback send
        /// nothing. The selected skill list goes out when it isn't null and the mode isn't
        /// OuterPacketRain; otherwise null is sent.
        /// </summary>
        private void UserReady()
        {
            if (TutorialData.Inst.IsTutorial)
            {
                return;
            }
            var skillList = skillGroupLayer.GetSelectedSkillList();
            // Send UserReady
            if (!CacheData.Inst.EnterRecord)
            {
                if (skillList is { } && CacheData.Inst.GetCardGameType() != CardGameType.OuterPacketRain)
                {
                    ClientSend.Inst.UserReady("user", skillList);
                }
                else
                {
                    ClientSend.Inst.UserReady("user", null);
                }
            }
        }

        #endregion Round start
        #endregion Logic
    }
}
