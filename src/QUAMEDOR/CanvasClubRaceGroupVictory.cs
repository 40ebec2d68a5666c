/*
 * Drives the victory screen shown after a club race group match. A ShowCanvas victory event shows
 * the canvas and loads the player's skin assets. It then fills the round icons from the table
 * results and gathers awards from the player's finish entry and its activities. These go to the
 * fraction and award modules hosted on a Character component, and then the result animation runs
 * and the buttons are set. Hide events from lobby, record, fight-match or victory sources reset
 * those modules. Fields set in InitializeUI are used unguarded by the show path and HideCanvas, so
 * that setup has to come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseService;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Localization;

namespace QUAMEDOR
{
    public class CanvasClubRaceGroupVictory : BaseUIController, IEventListener<ClubRaceGroupVictoryEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        // sprites
        public SpriteAtlas RankSprites;
        public SpriteAtlas ScoreSprites;

        // prefab
        [SerializeField]
        private GameObject _objFraction;

        // round icon
        [SerializeField]
        private Sprite[] _spriteRound;
        /// <summary>
        /// Character component on this object that hosts the fraction, fraction-animation and award
        /// modules; every later module lookup goes through it.
        /// </summary>
        private Character _characterVictory = null;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        /// <summary>
        /// Summary component on ResultAward's parent, shown on each show event and hidden on each
        /// hide.
        /// </summary>
        private ClubRaceGroupResultSummary _raceSummary = null;
        /// <summary>
        /// Rebuilt on each show; PlaySpineAsync reads it again after data is set to decide whether
        /// the award panel appears.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();

        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;

        /// <summary>
        /// Blocks repeat clicks on the back and again buttons; it is cleared by ShowCanvas or by
        /// the cancel callback of the pace canvas.
        /// </summary>
        private bool _isLeaving = false;
        /// <summary>
        /// Bumped on every hide and every show. A show keeps its own copy across the skin-load
        /// await and stops if the counter moved, e.g. show captures 5, a hide makes it 6, so the
        /// stale show breaks out.
        /// </summary>
        private int _showVersion;

        /// <summary>
        /// The three round indicator images in round order; slot i shows the i-th round result of
        /// the local player.
        /// </summary>
        private Image[] _rounds;
        private Image _imgRound1;
        private Image _imgRound2;
        private Image _imgRound3;

        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtRoundTitle;

        // Canvas - Function
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.Hide)
                HideCanvas();
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
                HideCanvas();
        }
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }
        public override void HideCanvas()
        {
            base.HideCanvas();
            // Incrementing here makes any show still awaiting LoadSkin drop out instead of filling
            // a hidden canvas.
            _showVersion++;
            if (_raceSummary != null)
            {
                _raceSummary.Hide();
            }

            _resultAward.SetActive(false);

            btn_Again.SetActive(false);
            btn_BackLobby.SetActive(false);
            btn_ResultData.SetActive(false);

            // Each reset is skipped if the Character or that module is not present.
            _characterVictory?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterVictory?.FindModule<ClubRaceGroupResultFractionAnimationModule>()?.ResetModule();
            _characterVictory?.FindModule<ClubRaceGroupResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// async void, so the event sender does not wait for the skin load and any exception after
        /// the await is not returned to the caller.
        /// </summary>
        public async void OnEventTrigger(ClubRaceGroupVictoryEvent events)
        {
            switch (events.Type)
            {

                case ClubRaceGroupVictoryEventType.ShowCanvas:
                    ShowCanvas();
                    ApplyTitleLocalization();
                    _raceSummary.Show();
                    _resultAwardList = new List<ResultAward>();
                    Sprite icon = null;
                    // Bonus values are read from the event before the await so this event's values
                    // are the ones passed on.
                    float scoreBonus = events.PlayerResult.ScoreAddStateValue;
                    float expBonus = events.PlayerResult.ResultCharacterExpUp.ExpUpStateValue;
                    var showVersion = ++_showVersion;
                    var list = await LoadSkin();
                    // A hide or a newer show during the load changed the counter; break leaves the
                    // switch with nothing further set up.
                    if (showVersion != _showVersion) break;
                    var playerResults = GameData.Inst.TableFinishInfo.TableResults;
                    // One entry per table result in which the local account appears, in table
                    // order, so index i is round i.
                    List<int> _results = new List<int>();
                    foreach (TableResultInfo tableResult in playerResults)
                    {
                        foreach (Player player in tableResult.Players)
                        {
                            if (player.Account == CacheData.Inst.SelfInfo.Account)
                            {
                                _results.Add(player.ResultType);
                            }
                        }
                    }
                    foreach (var round in _rounds)
                    {
                        round.gameObject.SetActive(false);
                    }

                    // The i-th result fills the i-th of the three round images, and each
                    // resultType selects its sprite from _spriteRound by index; unmatched rounds
                    // stay hidden.
                    for (int i = 0; i < _results.Count; i++)
                    {
                        int resultType = _results[i];
                        _rounds[i].sprite = _spriteRound[resultType];
                        _rounds[i].gameObject.SetActive(true);
                    }
                    Player player1 = null;
                    // Keeps the last entry whose account matches the user's account; the round
                    // icons above matched on SelfInfo.Account instead.
                    foreach (Player player in GameData.Inst.TableFinishInfo.Players)
                    {
                        if (player.Account == GameData.Inst.UserPlayerData.Account)
                            player1 = player;
                    }

                    var seasonID = GameData.Inst.TableFinishInfo.SeasonID;
                    // 獎勵
                    // 安全檢查
                    _resultAwardList = player1.Awards != null ? new List<ResultAward>(player1.Awards) : new List<ResultAward>();

                    // 檢查是否有 Activity 獎勵
                    if (player1.Activitys != null && player1.Activitys.Count > 0)
                    {
                        foreach (ResultActivity activity in player1.Activitys)
                        {
                            if (activity?.Awards != null)
                            {
                                foreach (ResultAward award in activity.Awards)
                                {
                                    // TypeKey on the award object itself is overwritten with the
                                    // activity ID as text, e.g. activity 12 gives "12".
                                    award.TypeKey = $"{activity.ActivityID}";
                                    _resultAwardList.Add(award);
                                }
                            }
                        }
                    }
                    // True when there is any award at all, from the base awards or from
                    // activities.
                    bool showAward = false;
                    if (_resultAwardList.Count > 0)
                        showAward = true;

                    // Only fraction modules whose CharacterModuleID is 1 receive data; the icon
                    // argument is passed as null.
                    var moduleArray = _characterVictory.FindModules<ClubRaceGroupResultFractionModule>();
                    foreach (ClubRaceGroupResultFractionModule module in moduleArray)
                    {
                        if (module.CharacterModuleID == 1)
                        {
                            // Before and after scores get their sprites from GetSpriteScore. The
                            // character name is localized from the table row for the event's
                            // character ID, and the loaded skin list is handed over as well.
                            module.SetData(player1.NickName, GetSpriteScore(player1.BeforeScore, seasonID), GetSpriteScore(player1.AfterScore, seasonID), icon,
                                player1.BeforeScore, player1.AfterScore, true, list,
                                LocalizationMGR.Inst.GetLocalizedString($"{CharacterTable.Inst.FindDataByID(events.PlayerResult.CharacterID).CHARACTERS_NAME_ID}"),
                                events.PlayerResult.CharacterID, "victory", expBonus, player1.ScoreAddState, scoreBonus, showAward);
                            if (showAward)
                            {
                                _characterVictory?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);
                            }
                            module.Refresh();
                        }
                    }

                    // Called synchronously; it sets the buttons and sound and starts the result
                    // animation, whose callback shows the panels.
                    PlaySpineAsync();
                    break;

                case ClubRaceGroupVictoryEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.Hide)
                HideCanvas();
        }

        // Basic Function
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Attaches the module host to this object, reusing one already there.
            _characterVictory = gameObject.GetOrAddComponent<Character>();
            var resultFraction = Utilities.Select(RootTransformCache, transform, $"SafeAreaRoot/ScaledContentWrapper/CharacterInfo/ResultFraction");
            var resultAward = Utilities.Select(RootTransformCache, transform, $"SafeAreaRoot/ScaledContentWrapper/ResultAward");
            // The fraction and award objects are listed before Initialization runs, so both are in
            // place when the Character is initialized.
            _characterVictory.AdditionalModuleList = new List<GameObject>();
            _characterVictory.AdditionalModuleList.Add(resultFraction);
            _characterVictory.AdditionalModuleList.Add(resultAward);
            _characterVictory.Initialization();
            _resultFraction = Utilities.Select(RootTransformCache, transform, $"SafeAreaRoot/ScaledContentWrapper/CharacterInfo/ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, $"SafeAreaRoot/ScaledContentWrapper/ResultAward");
            // The summary sits on ResultAward's parent and is given both panels so it can show and
            // hide them.
            _raceSummary = _resultAward.transform.parent.gameObject.GetOrAddComponent<ClubRaceGroupResultSummary>();
            _raceSummary.Setup(_resultFraction, _resultAward);

            btn_BackLobby = Utilities.Select(RootTransformCache, transform, $"btn_BackLobby");
            // Attaches CloseHintFlash to the back-lobby button's text child.
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));
            btn_Again = Utilities.Select(RootTransformCache, transform, $"btn_Again");
            btn_ResultData = Utilities.Select(RootTransformCache, transform, $"btn_ResultData");
            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive").GetComponent<Image>(); ;
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive").GetComponent<Image>(); ;
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive").GetComponent<Image>(); ;

            // Order is round 1, 2, 3, matching the index of the per-round results.
            _rounds = new Image[3];
            _rounds[0] = _imgRound1;
            _rounds[1] = _imgRound2;
            _rounds[2] = _imgRound3;

            // Title
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtRoundTitle = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Sets each title text from a fixed localization key, only for titles found during
        /// InitializeUI.
        /// </summary>
        private void ApplyTitleLocalization()
        {
            if (_txtAgainTitle != null)
            {
                _txtAgainTitle.text = LocalizationMGR.Inst.GetLocalizedString("8209");
            }
            if (_txtResultTitle != null)
            {
                _txtResultTitle.text = LocalizationMGR.Inst.GetLocalizedString("8210");
            }
            if (_txtRoundTitle != null)
            {
                _txtRoundTitle.text = LocalizationMGR.Inst.GetLocalizedString("8208");
            }
        }

        /// <summary>
        /// Each button gets an added ClickEventWithSound whose click callback runs the matching
        /// handler.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            var _btnBackLobby = Utilities.Select(RootTransformCache, transform, $"btn_BackLobby");
            _btnBackLobby.AddComponent<ClickEventWithSound>().OnClickCall += DoBackLobby;
            var _btnAgain = Utilities.Select(RootTransformCache, transform, $"btn_Again");
            _btnAgain.AddComponent<ClickEventWithSound>().OnClickCall += OnClickAgain;
            var _btnResult = Utilities.Select(RootTransformCache, transform, $"btn_ResultData");
            _btnResult.AddComponent<ClickEventWithSound>().OnClickCall += OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<ClubRaceGroupVictoryEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<ClubRaceGroupVictoryEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts with all buttons off and the canvas hidden until a ShowCanvas event arrives.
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
        /// In a friend PK match this leaves the game and opens the friend invite for the same
        /// opponent. Otherwise it opens the pace canvas, whose confirm callback leaves the game and
        /// goes to club race group matching, and whose cancel callback clears _isLeaving.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving)
                return;
            _isLeaving = true;

            if (GameData.Inst.IsFriendPK)
            {
                GameData.Inst.QuitGame();
                GameData.Inst.TableResultList.Clear();
                // The invite event is sent only after the invite clone finishes, using the enemy's
                // player ID.
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    InviteFriendPKEvent.Trigger(InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID);
                });
            }
            else
            {
                // _isLeaving stays true while the pace canvas is open; only its second callback
                // releases it.
                CanvasClubRaceGroupPace.Open((_) =>
                {
                    GameData.Inst.QuitGame();
                    GameData.Inst.TableResultList.Clear();
                    UICreationService.Inst.OpenClubRaceGroupFightMatch(() =>
                    {
                        // Waiting is ended and the lobby is sent to the fight match page once the
                        // fight match UI has opened.
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                        LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.ClubRaceGroupFightMatch, StoreTarget.None);
                    });
                }, () =>
                {
                    _isLeaving = false;
                }, false);
            }
        }

        /// <summary>
        /// Moves the tutorial to step 2 and shows the fight loading screen. Its callback sends
        /// OnMatchOutEffect, which also hides this canvas through the fight-match handler, then
        /// PlayTransition. Step 2 starts after a fixed 1000 ms delay, whether or not loading has
        /// finished.
        /// </summary>
        private async void GoTutorialStep2()
        {
            TutorialData.Inst.TutorialStep = 2;
            TutorialData.Inst.IsShowTutorialLoading = true;
            BaseCreate.Inst.CloneFightLoading(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect);
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.PlayTransition);
            });
            await UniTask.Delay(1000);
            TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialStep2);
        }

        /// <summary>
        /// Leaves the game first, then branches. In the tutorial, step 1 moves on to step 2, step 2
        /// starts the nickname part, and other steps do nothing more. Outside the tutorial the room
        /// is quit, and record mode also clears its flag first.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving)
                return;
            _isLeaving = true;
            GameData.Inst.QuitGame();
            if (TutorialData.Inst.IsTutorial)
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
            else if (CacheData.Inst.EnterRecord)
            {
                CacheData.Inst.EnterRecord = false;
                GameEvent.Trigger(GameEventType.QuitRoom);
            }
            else
            {
                GameEvent.Trigger(GameEventType.QuitRoom);
            }
        }

        /// <summary>
        /// Asks the result-data canvas to show; no player list is passed.
        /// </summary>
        private void OnClickResultData()
        {
            ClubRaceGroupResultDataEvent.Trigger(ClubRaceGroupResultDataEventType.ShowCanvas);
        }

        /// <summary>
        /// Refreshes the fraction and award modules; it throws if either module is missing.
        /// </summary>
        void Refresh()
        {
            _characterVictory.FindModule<ClubRaceGroupResultFractionModule>().Refresh();
            _characterVictory.FindModule<ResultAwardModule>().Refresh();
        }

        /// <summary>
        /// Back-lobby is always shown and the again button is always hidden here. Result data is
        /// shown only outside the tutorial and outside record mode.
        /// </summary>
        private void PlaySpineAsync()
        {
            btn_BackLobby.SetActive(true);

            // The block overlay is removed only in the tutorial.
            if (TutorialData.Inst.IsTutorial)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
                btn_Again.SetActive(false);
                btn_ResultData.SetActive(false);
            }
            else
            {
                if (CacheData.Inst.EnterRecord)
                {
                    btn_Again.SetActive(false);
                    btn_ResultData.SetActive(false);
                }
                else
                {
                    btn_Again.SetActive(false);
                    btn_ResultData.SetActive(true);
                }
            }

            SoundEvent.Trigger(SoundEventType.Play, SceneType.InGame, SoundStateType.Result, "result");

            // Same test as in the show path: any collected award means the animation is told to
            // leave room for awards.
            bool showAward = false;
            if (_resultAwardList.Count > 0)
                showAward = true;

            // Runs when the animation finishes. The award panel is shown only outside the
            // tutorial, for card game types 0 or 8, with a non-empty list; the fraction panel is
            // shown in every case.
            _characterVictory.FindModule<ClubRaceGroupResultFractionAnimationModule>().PlayAnimation(showAward, "victory", () =>
            {
                if (TutorialData.Inst.IsTutorial)
                {
                    _resultAward.SetActive(false);
                }
                else
                {
                    int cardGameType = CacheData.Inst.GetCardGameType();
                    if (cardGameType == 0 || cardGameType == 8)
                    {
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
                    }
                    else
                        _resultAward.SetActive(false);
                }
                _resultFraction.SetActive(true);
            });
        }

        /// <summary>
        /// Card game type 0 looks up the score icon by score alone in ScoreTable. Type 8 looks up
        /// the rank icon in RankTable by season and score, returning null when no row matches. Any
        /// other type, or a missing atlas, gives null.
        /// </summary>
        private Sprite GetSpriteScore(int score, int seasonID)
        {
            var cardGameType = CacheData.Inst.GetCardGameType();
            switch (cardGameType)
            {
                case 0:
                    if (ScoreSprites != null)
                    {
                        var tempData = ScoreTable.Inst.FindDataByScore(score);
                        // A null icon name is replaced by an empty string before asking the atlas.
                        return ScoreSprites.GetSprite(tempData.SCORE_ICON ?? "");
                    }

                    break;
                case 8:
                    if (RankSprites != null)
                    {
                        var tempData = RankTable.Inst.FindDataByScore(seasonID, score);
                        if (tempData != null) return RankSprites.GetSprite(tempData.RANK_ICON ?? "");
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Starts one load per skin ID of the local player's entry in the table animation list, all
        /// at once. WhenAll returns the assets in start order, e.g. SkinID [3, 7] loads
        /// "3_character" then "7_character". With no matching entry or no IDs the list is empty.
        /// </summary>
        private async UniTask<List<SkeletonDataAsset>> LoadSkin()
        {
            var list = CacheData.Inst.TableAnimation.Players;
            List<UniTask<SkeletonDataAsset>> tasks = new List<UniTask<SkeletonDataAsset>>();

            foreach (RoomGroupPlayerInfo player in list)
            {
                if (player.Account == CacheData.Inst.SelfInfo.Account)
                {
                    player.SkinID.ForEach(id =>
                    {
                        var skinId = $"{id}_character";
                        tasks.Add(LoadSkinAsync(skinId));
                    });
                }
            }

            return new List<SkeletonDataAsset>(await UniTask.WhenAll(tasks));
        }

        /// <summary>
        /// Turns the callback load into an awaitable task that completes when the callback first
        /// fires. TrySetResult ignores any later call, and the task never completes if the callback
        /// never runs.
        /// </summary>
        private UniTask<SkeletonDataAsset> LoadSkinAsync(string skinId)
        {
            UniTaskCompletionSource<SkeletonDataAsset> tcs = new UniTaskCompletionSource<SkeletonDataAsset>();

            GameSkinCacheData.Inst.LoadDataAsset(skinId, true, v =>
            {
                tcs.TrySetResult(v);
            });

            return tcs.Task;
        }
    }
}
