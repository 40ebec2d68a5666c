/*
 * Shows the end-of-match victory screen for qualifying games and drives it from events on the
 * shared event manager. On a ShowQualifyingCanvas event it first awaits the player's skin assets,
 * then fills the round markers from the table results and gathers the awards. It then feeds the
 * score, character and award data into the Character modules, and PlaySpineAsync sets the buttons
 * and plays the reveal animation. HideCanvas bumps _showSeq, so a show flow that is still awaiting
 * skins stops once it resumes. _isLeaving blocks repeated Back Lobby and Again clicks until
 * ShowCanvas clears it.
 */
using System.Collections.Generic;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using ExtensionMethods = Utility.Extensions.ExtensionMethods;

namespace QUAMEDOR
{
    /// <summary>
    /// Subscribes to four event types in RegisterEvent and unsubscribes from the same four in
    /// UnregisterEvent; every listener except CanvasVictoryEvent only hides the canvas.
    /// </summary>
    public class CanvasQualifyingVictory : BaseUIController, IEventListener<CanvasVictoryEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Used by GetSpriteScore for card game types 1 and 5, looked up by the RANK_ICON of the
        /// RankTable row.
        /// </summary>
        public UnityEngine.U2D.SpriteAtlas RankSprites; //Spire Icon on game result 

        /// <summary>
        /// Used by GetSpriteScore for card game type 0, looked up by the SCORE_ICON of the
        /// ScoreTable row.
        /// </summary>
        public UnityEngine.U2D.SpriteAtlas ScoreSprites; //Spire Icon on game result 

        [UnityEngine.SerializeField]
        private GameObject _objFraction;

        [UnityEngine.SerializeField]
        private Sprite[] _spriteRound;

        /// <summary>
        /// Component that hosts the result modules; created or fetched in InitializeUI, and every
        /// module lookup goes through it.
        /// </summary>
        private Character _characterVictory;

        private GameObject _resultFraction;

        private GameObject _resultAward;

        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;

        /// <summary>
        /// Set by the first Back Lobby or Again click so later clicks do nothing; only ShowCanvas
        /// resets it.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Generation counter for show flows; HideCanvas increments it, and the async show path
        /// compares it with its own copy after awaiting.
        /// </summary>
        private int _showSeq;

        /// <summary>
        /// The three round marker images, in round order, so index i shows the player's i-th table
        /// result.
        /// </summary>
        private Image[] _rounds;
        private Image _imgRound1;
        private Image _imgRound2;
        private Image _imgRound3;

        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtRoundTitle;

        /// <summary>
        /// Rebuilt on every show; PlaySpineAsync and its animation callback read it to decide
        /// whether the award panel appears.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CharacterPanel)
            {
                HideCanvas();
            }
        }
        
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
            {
                HideCanvas();
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }

        /// <summary>
        /// Dereferences _resultAward and the buttons without null checks, so InitializeUI must have
        /// run first; the module resets use null-conditionals, so a missing module is skipped.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            // Invalidates any show flow still waiting in LoadSkin, so it returns instead of
            // filling modules on a hidden canvas.
            _showSeq++;
            _resultAward.SetActive(false);
            btn_Again.SetActive(false);
            btn_BackLobby.SetActive(false);
            btn_ResultData.SetActive(false);
            _characterVictory?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterVictory?.FindModule<QualifyingResultFractionAnimationModule>()?.ResetModule();
            _characterVictory?.FindModule<QualifyingResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// async void, so the sender does not wait for the show flow; a failure in LoadSkin is
        /// caught below and the screen continues with no skins.
        /// </summary>
        public async void OnEventTrigger(CanvasVictoryEvent events)
        {
            switch (events.Type)
            {
                case CanvasVictoryEventType.HideCanvas:
                    HideCanvas();
                    break;
                case CanvasVictoryEventType.ShowQualifyingCanvas:

                    ShowCanvas();
                    ApplyTitleLocalization();

                    // Cleared before any await, so an early return leaves no awards from a
                    // previous match.
                    _resultAwardList = new List<ResultAward>();


                    // Never assigned, so the modules always receive a null icon.
                    Sprite icon = null;
                    float scoreBonus;
                    scoreBonus = events.PlayerResult.ScoreAddStateValue;
                    float expBonus;
                    // Falls back to 0 when the result carries no character experience data.
                    expBonus = events.PlayerResult.ResultCharacterExpUp?.ExpUpStateValue ?? 0;

                    // 在任何 await 前抓本次展示序號；之後所有 await 後都要比對，
                    // Game 結束（OnClickAgain 等路徑作廢）會推進 _showSeq，舊流程就直接收手。
                    int showSeq = _showSeq;

                    List<Spine.Unity.SkeletonDataAsset> skeletonList;
                    try
                    {
                        skeletonList = await LoadSkin();
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                        skeletonList = new List<Spine.Unity.SkeletonDataAsset>();
                    }

                    // A hide during the skin load has moved _showSeq on, so this stale flow stops
                    // before touching the round markers or modules.
                    if (showSeq != _showSeq)
                    {
                        // 已被 fight match / hide 等作廢；不再繼續 spine / 結算資料展示。
                        return;
                    }

                    // Collects the ResultType the local account got at each table, in table order;
                    // a missing TableFinishInfo gives an empty list and hides every marker.
                    var tableResults = GameData.Inst.TableFinishInfo?.TableResults ?? new List<TableResultInfo>();
                    var roundList = new List<int>();
                    foreach (var result in tableResults)
                    {
                        if (result?.Players != null)
                        {
                            foreach (var p in result.Players)
                            {
                                if (p.Account == CacheData.Inst.SelfInfo.Account)
                                {
                                    roundList.Add(p.ResultType);
                                }
                            }
                        }
                    }

                    // Hides all markers first, so rounds from an earlier match do not stay visible
                    // when this match has fewer results.
                    foreach (var r in _rounds)
                    {
                        r.gameObject.SetActive(false);
                    }

                    // For example, roundList [0, 2] with three sprites shows round 1 with sprite 0
                    // and round 2 with sprite 2, and round 3 stays hidden; a ResultType of 5 would
                    // also stay hidden.
                    for (var i = 0; i < roundList.Count && i < _rounds.Length; i++)
                    {
                        var rType = roundList[i];
                        if (_spriteRound != null && rType >= 0 && rType < _spriteRound.Length)
                        {
                            _rounds[i].sprite = _spriteRound[rType];
                            _rounds[i].gameObject.SetActive(true);
                        }
                    }

                    // Matched on UserPlayerData.Account, not on SelfInfo.Account used for the
                    // rounds; if the account appears twice, the last entry wins.
                    Player mePlayer = null;
                    foreach (var p in GameData.Inst.TableFinishInfo?.Players ?? new List<Player>())
                    {
                        if (p.Account == GameData.Inst.UserPlayerData.Account)
                            mePlayer = p;
                    }

                    // Without the player's result, only Back Lobby is offered and PlaySpineAsync
                    // never runs, so the animation and other buttons stay off.
                    if (mePlayer == null)
                    {
                        Debug.LogWarning($"[CanvasQualifyingVictory] TableFinishInfo.Players 查無 Account={GameData.Inst.UserPlayerData.Account}");
                        btn_BackLobby.SetActive(true);
                        return;
                    }

                    var seasonID = GameData.Inst.TableFinishInfo.SeasonID;

                    // Copied into a new list so appending activity awards below does not grow
                    // mePlayer.Awards.
                    _resultAwardList = mePlayer.Awards != null
                        ? new List<ResultAward>(mePlayer.Awards)
                        : new List<ResultAward>();

                    if (mePlayer.Activitys != null && mePlayer.Activitys.Count > 0)
                    {
                        foreach (var activity in mePlayer.Activitys)
                        {
                            if (activity?.Awards != null)
                            {
                                foreach (var award in activity.Awards)
                                {
                                    // Changes the award object itself, tagging each activity award
                                    // with its ActivityID so it can be told apart from the
                                    // player's own awards.
                                    award.TypeKey = $"{activity.ActivityID}";
                                    _resultAwardList.Add(award);
                                }
                            }
                        }
                    }

                    var isResultAward = false;
                    if (_resultAwardList.Count > 0)
                    {
                        isResultAward = true;
                    }

                    // Only modules with CharacterModuleID 1 are filled; the award list is handed
                    // over once for each such module before it refreshes.
                    var modules = _characterVictory.FindModules<QualifyingResultFractionModule>();
                    foreach (var module in modules)
                    {
                        if (module.CharacterModuleID != 1)
                            continue;

                        module.SetData(
                            mePlayer.NickName,
                            GetSpriteScore(mePlayer.BeforeScore, seasonID),
                            GetSpriteScore(mePlayer.AfterScore, seasonID),
                            icon,
                            mePlayer.BeforeScore,
                            mePlayer.AfterScore,
                            true,
                            skeletonList,
                            GetCharacterName(events.PlayerResult.CharacterID),
                            events.PlayerResult.CharacterID,
                            "victory",
                            expBonus,
                            mePlayer.ScoreAddState,
                            scoreBonus,
                            isResultAward);

                        if (isResultAward)
                        {
                            _characterVictory?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);
                        }

                        module.Refresh();
                    }

                    // Runs in the same call once the data is set; buttons and the reveal depend on
                    // _resultAwardList being final by now.
                    PlaySpineAsync();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.CloseAllCanvas)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Builds the module host and caches every child object; must precede InitializeData, whose
        /// HideCanvas uses these fields.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _characterVictory = gameObject.GetOrAddComponent<Character>();

            GameObject resultFractionUIObject = Utilities.Select(RootTransformCache, transform, "SafeAreaRoot/ScaledContentWrapper/CharacterInfo/ResultFraction");
            GameObject resultObject = Utilities.Select(RootTransformCache, transform, "SafeAreaRoot/ScaledContentWrapper/ResultAward");

            // The two extra objects are added before Initialization() so that call sees the result
            // fraction and award hierarchies.
            _characterVictory.AdditionalModuleList = new List<GameObject>();
            _characterVictory.AdditionalModuleList.Add(resultFractionUIObject);
            _characterVictory.AdditionalModuleList.Add(resultObject);

            _characterVictory.Initialization();
            
            _resultFraction = Utilities.Select(RootTransformCache, transform, "SafeAreaRoot/ScaledContentWrapper/CharacterInfo/ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "SafeAreaRoot/ScaledContentWrapper/ResultAward");
            
            btn_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");

            // Attaches the hint flash to the txt_Black child of Back Lobby; a missing child passes
            // null to Attach.
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));

            btn_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btn_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");

            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive").GetComponent<Image>();
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive").GetComponent<Image>();
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive").GetComponent<Image>();

            _rounds = new Image[3];
            _rounds[0] = _imgRound1;
            _rounds[1] = _imgRound2;
            _rounds[2] = _imgRound3;

            // Missing title objects leave the field null; ApplyTitleLocalization skips null
            // fields.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtRoundTitle = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Called on every show, so the titles follow the current language.
        /// </summary>
        private void ApplyTitleLocalization()
        {
            if (_txtAgainTitle != null)
            {
                _txtAgainTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8209");
            }

            if (_txtResultTitle != null)
            {
                _txtResultTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8210");
            }

            if (_txtRoundTitle != null)
            {
                _txtRoundTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8208");
            }
        }

        /// <summary>
        /// Wires each button to a new ClickEventWithSound; Back Lobby and Again go through the
        /// _isLeaving guard, Result Data does not.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Utilities.Select(RootTransformCache, transform, "btn_BackLobby").AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, "btn_Again").AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, "btn_ResultData").AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<CanvasVictoryEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<CanvasVictoryEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts hidden; HideCanvas here also moves _showSeq on once and resets the modules.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            
            btn_BackLobby.SetActive(false);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(false);
            HideCanvas();
        }

        /// <summary>
        /// Ends the current game and clears the stored table results before either rematch path
        /// opens a new screen.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving)
                return;
            _isLeaving = true;

            GameData.Inst.QuitGame();

            GameData.Inst.TableResultList.Clear();

            // Friend PK reopens the invite for the same opponent; otherwise the qualifying match
            // screen opens, and its callback ends the waiting state and moves the lobby there.
            if (GameData.Inst.IsFriendPK == true)
            {
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    //再次挑戰
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID);
                });
            }
            else
            {
                UICreationService.Inst.OpenQualifyingFightMatch(() =>
                {
                    Utility.WaitingEvent.Trigger(Utility.WaitingEventType.EndWaiting, false);
                    Utility.LobbyEvent.Trigger(Utility.LobbyEventType.GoTo, Utility.LobbyTarget.QualifyingFightMatch);
                });
            }
        }

        /// <summary>
        /// Sets the tutorial flags before cloning the loading screen, so the loading flow sees step
        /// 2; step 2 of the tutorial starts one second later.
        /// </summary>
        async void GoTutorialStep2()
        {
            //!<< 離開戰鬥場景
            TutorialData.Inst.TutorialStep = 2;
            TutorialData.Inst.IsShowTutorialLoading = true;

            BaseCreate.Inst.CloneFightLoading(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect);
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.PlayTransition);
            });
            //!<< 遊戲結算後等待1秒
            await UniTask.Delay(1000);
            TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialStep2);
        }

        /// <summary>
        /// Tutorial step 1 leaves the fight scene through GoTutorialStep2, and step 2 starts the
        /// nickname step; other tutorial steps only quit the game.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving)
                return;
            _isLeaving = true;

            GameData.Inst.QuitGame();

            if (TutorialData.Inst.IsTutorial == true)
            {
                switch (TutorialData.Inst.TutorialStep)
                {
                    case 1:
                        GoTutorialStep2();
                        break;
                    case 2:
                        TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname);
                        break;
                }
            }
            else
            {
                // Outside the tutorial, both branches quit the room; the record flag is cleared
                // first when set.
                if (CacheData.Inst.EnterRecord)
                {
                    CacheData.Inst.EnterRecord = false;
                    GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
                }
                else
                {
                    GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
                }
            }
        }

        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasQualifying);
        }

        private void Refresh()
        {
            _characterVictory.FindModule<QualifyingResultFractionModule>().Refresh();
            _characterVictory.FindModule<ResultAwardModule>().Refresh();
        }

        /// <summary>
        /// Sets the buttons by mode. In the tutorial only Back Lobby shows. From a record, Again
        /// and Result Data stay off. Card game types 0, 1 and 5 show Again unless it is a friend
        /// PK; any other type shows only Result Data and Back Lobby.
        /// </summary>
        private void PlaySpineAsync()
        {
            btn_BackLobby.SetActive(true);

            if (TutorialData.Inst.IsTutorial)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
                btn_Again.SetActive(false);
                btn_ResultData.SetActive(false);
            }
            else
            {
                if (!CacheData.Inst.EnterRecord)
                {
                    var gameType = CacheData.Inst.GetCardGameType();
                    switch (gameType)
                    {
                        case 0:
                        case 1:
                        case 5:
                            if (GameData.Inst.IsFriendPK)
                            {
                                btn_Again.SetActive(false);
                            }
                            else
                            {
                                btn_Again.SetActive(true);
                            }

                            btn_ResultData.SetActive(true);
                            break;
                        default:
                            btn_Again.SetActive(false);
                            btn_ResultData.SetActive(true);
                            break;
                    }
                }
                else
                {
                    btn_Again.SetActive(false);
                    btn_ResultData.SetActive(false);
                }
            }

            // Starts the result music before the reveal animation.
            SoundEvent.Trigger(SoundEventType.Play, SceneType.LIVEBATTLE, SoundStateType.RESULT, "result");

            var isResultAward = false;
            if (_resultAwardList.Count > 0)
            {
                isResultAward = true;
            }

            // The callback runs when the reveal ends. The award panel and its animation appear
            // only outside the tutorial, for game types 0, 1 or 5, when there are awards. The
            // fraction panel is activated in every case.
            _characterVictory.FindModule<QualifyingResultFractionAnimationModule>().PlayAnimation(isResultAward, "victory", () =>
            {
                if (TutorialData.Inst.IsTutorial)
                {
                    _resultAward.SetActive(false);
                }
                else
                {
                    var gameType = CacheData.Inst.GetCardGameType();
                    switch (gameType)
                    {
                        case 0:
                        case 1:
                        case 5:
                            if (_resultAwardList.Count > 0)
                            {
                                _resultAward.SetActive(true);
                                _characterVictory.FindModule<ResultAwardModule>().ShowModule();
                                _characterVictory.FindModule<ResultAwardAnimationModule>().PlayAnimation();
                            }
                            else
                            {
                                _resultAward.SetActive(false);
                            }

                            break;
                        default:
                            _resultAward.SetActive(false);
                            break;
                    }
                }

                _resultFraction.SetActive(true);
            });
        }

        /// <summary>
        /// Type 0 maps the score through ScoreTable; types 1 and 5 map season and score through
        /// RankTable. Any other type, a missing atlas or no table row returns null.
        /// </summary>
        private Sprite GetSpriteScore(int score, int seasonID)
        {
            switch (CacheData.Inst.GetCardGameType())
            {
                case 0:
                    if (ScoreSprites == null)
                        return null;
                    var scoreInfo = ScoreTable.Inst.FindDataByScore(score);
                    if (scoreInfo == null)
                        return null;
                    return ScoreSprites.GetSprite($"{scoreInfo.SCORE_ICON}");
                
                case 1:
                case 5:
                    if (RankSprites == null)
                        return null;
                    var rankInfo = RankTable.Inst.FindDataByScore(seasonID, score);
                    if (rankInfo == null)
                        return null;
                    return RankSprites.GetSprite($"{rankInfo.RANK_ICON}");
            }

            return null;
        }

        /// <summary>
        /// Returns an empty name and logs a warning when the character ID has no table row;
        /// otherwise it returns the localized name from the row's name key.
        /// </summary>
        private string GetCharacterName(int characterID)
        {
            var model = CharacterTable.Inst.FindDataByID(characterID);
            if (model == null)
            {
                Debug.LogWarning($"[CanvasQualifyingVictory] CharacterTable 查無 CharacterID={characterID}");
                return string.Empty;
            }
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{model.CHARACTERS_NAME_ID}");
        }

        /// <summary>
        /// Starts one load for each SkinID of the local account in TableAnimation and waits for all
        /// of them. For example, SkinIDs [12, 40] load "12_character" and "40_character". WhenAll
        /// keeps that order, and no matching player gives an empty list.
        /// </summary>
        private async UniTask<List<Spine.Unity.SkeletonDataAsset>> LoadSkin()
        {
            var myPlayer = CacheData.Inst.TableAnimation.Players;

            var tasks = new List<UniTask<Spine.Unity.SkeletonDataAsset>>();
            myPlayer.ForEach(player =>
            {
                if (player.Account == CacheData.Inst.SelfInfo.Account)
                {
                    player.SkinID.ForEach(id =>
                    {
                        var skinId = $"{id}_character";
                        tasks.Add(LoadSkinAsync(skinId));
                    });
                }
            });
            
            return new List<Spine.Unity.SkeletonDataAsset>(await UniTask.WhenAll(tasks));
        }
        
        /// <summary>
        /// Wraps the callback loader in a task that finishes only when onLoaded fires; TrySetResult
        /// ignores any later callback.
        /// </summary>
        private UniTask<Spine.Unity.SkeletonDataAsset> LoadSkinAsync(string skinId)
        {
            var tcs = new UniTaskCompletionSource<Spine.Unity.SkeletonDataAsset>();

            GameSkinCacheData.Inst.LoadDataAsset(skinId, self: true, onLoaded: (v) =>
            {
                tcs.TrySetResult(v);
            });

            return tcs.Task;
        }
    }
}
