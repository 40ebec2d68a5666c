/*
 * Shows the tie result screen at the end of a club race group match and handles its buttons. A
 * ClubRaceGroupTieEvent of type ShowCanvas makes the canvas visible and loads the local player's
 * character skins. It then fills the round markers, the score panel and the award list from
 * GameData's finished-table info, plays the result animation and reveals the buttons. Lobby,
 * record and match-out events, or a HideCanvas tie event, hide the canvas and reset the result
 * modules. A version counter shared by HideCanvas and the show path drops a show whose skin load
 * finishes after a newer show or a hide.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using Utility.Event;
using Utility.Localization;

namespace QUAMEDOR
{
    /// <summary>
    /// Listens for four event types, subscribed in RegisterEvent and unsubscribed in
    /// UnregisterEvent, and routes each to showing or hiding the canvas.
    /// </summary>
    public class CanvasClubRaceGroupTie : BaseUIController, IEventListener<ClubRaceGroupTieEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        #region Data

        /// <summary>
        /// GetSpriteScore reads from this atlas in Rank mode and from ScoreSprites in Competition
        /// mode; if the atlas is unassigned, that mode yields a null sprite.
        /// </summary>
        public SpriteAtlas RankSprites;
        public SpriteAtlas ScoreSprites;
        /// <summary>
        /// Indexed directly by each round's ResultType, so it must have an entry for every
        /// ResultType value that appears in the table results.
        /// </summary>
        [SerializeField] private Sprite[] _spriteRound;

        /// <summary>
        /// The Character component on this canvas acts as the container for the result modules;
        /// every FindModule lookup in this class goes through it, and InitializeUI sets it up.
        /// </summary>
        private Character _characterTie;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private ClubRaceGroupResultSummary _raceSummary;
        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;
        /// <summary>
        /// Rebuilt on each show from the player's own awards plus awards from each activity;
        /// PlaySpineAsync uses its count to decide whether the award panel appears.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        /// <summary>
        /// Set by the back and again buttons so repeated clicks are ignored; cleared by ShowCanvas
        /// and by cancelling the pace dialog.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Bumped by every hide and every show; the show path keeps its own copy across the
        /// skin-load await and stops if the two no longer match.
        /// </summary>
        private int _showVersion;
        /// <summary>
        /// Holds the Round1 to Round3 marker images in that order, so index i of the per-round
        /// result list drives marker i.
        /// </summary>
        private Image[] _rounds;
        private Image _imgRound1, _imgRound2, _imgRound3;

        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtRoundTitle;
        #endregion

        #region Interface



        /// <summary>
        /// Hides the result screen when the lobby canvas is requested; the FightMatchCharacterEvent
        /// and RecordEvent handlers hide it the same way for their own trigger types.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.ShowCanvas)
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

        /// <summary>
        /// Clearing the leaving flag here lets the buttons act again after an earlier click on this
        /// canvas.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }

        /// <summary>
        /// Bumping the version invalidates any show still waiting on its skins. The buttons stay
        /// hidden until PlaySpineAsync reveals them. The null-conditional module resets tolerate a
        /// missing module or character.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            _showVersion++;
            if (_resultAward != null)
            {
                _resultAward.SetActive(false);
            }

            if (_raceSummary != null)
            {
                _raceSummary.Hide();
            }
            btn_Again.SetActive(false);
            btn_BackLobby.SetActive(false);
            btn_ResultData.SetActive(false);

            _characterTie?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterTie?.FindModule<ClubRaceGroupResultFractionAnimationModule>()?.ResetModule();
            _characterTie?.FindModule<ClubRaceGroupResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// async void lets the show path await the skin load inside an event callback. The case
        /// continues only if no hide or newer show ran during the await.
        /// </summary>
        public async void OnEventTrigger(ClubRaceGroupTieEvent events)
        {
            switch (events.Type)
            {
                case ClubRaceGroupTieEventType.ShowCanvas:
                    ShowCanvas();
                    ApplyTitleLocalization();

                    _raceSummary.Show();

                    Sprite characterScoreSprite = null;

                    // Cleared at the start of a show so that awards from an earlier match cannot
                    // leak into this one.
                    _resultAwardList = new List<ResultAward>();

                    float scoreBonus = events.PlayerResult.ScoreAddStateValue;
                    float expBonus = events.PlayerResult.ResultCharacterExpUp.ExpUpStateValue;

                    // Example: this show captures 5; if HideCanvas runs during LoadSkin, the field
                    // becomes 6, 5 != 6, and the case breaks without touching the now-hidden
                    // canvas.
                    var showVersion = ++_showVersion;
                    var _characterList = await LoadSkin();
                    if (showVersion != _showVersion) break;

                    // Collects the local player's ResultType from each table result in order, one
                    // entry for each round in which their account appears.
                    List<TableResultInfo> tableResults = GameData.Inst.TableFinishInfo.TableResults;
                    List<int> teamList = new List<int>();
                    foreach (var result in tableResults)
                    {
                        foreach (var player in result.Players)
                        {
                            if (player.Account == CacheData.Inst.SelfInfo.Account)
                            {
                                teamList.Add(player.ResultType);
                            }
                        }
                    }

                    //隱藏小圖，再依各回合結果顯示
                    foreach (var round in _rounds)
                    {
                        // All three markers are hidden first, so rounds with no result stay
                        // hidden.
                        round.gameObject.SetActive(false);
                    }

                    // Example: teamList [2, 0] gives Round1 the sprite _spriteRound[2] and Round2
                    // the sprite _spriteRound[0], and leaves Round3 hidden.
                    for (int i = 0; i < teamList.Count; i++)
                    {
                        int resultType = teamList[i];
                        _rounds[i].sprite = _spriteRound[resultType];
                        _rounds[i].gameObject.SetActive(true);
                    }

                    Player _player = null;
                    // Matches on UserPlayerData's account; if several players match, the last one
                    // wins. The round loop above matches on CacheData's SelfInfo account instead.
                    foreach (Player player in GameData.Inst.TableFinishInfo.Players)
                    {
                        if (player.Account == GameData.Inst.UserPlayerData.Account)
                        {
                            _player = player;
                        }
                    }

                    int seasonID = GameData.Inst.TableFinishInfo.SeasonID;
                    // Copies the awards into a new list so that appending activity awards below
                    // leaves the player's own Awards list unchanged.
                    _resultAwardList = _player.Awards != null ? new List<ResultAward>(_player.Awards) : new List<ResultAward>();

                    if (_player.Activitys != null && _player.Activitys.Count > 0)
                    {
                        foreach (var item in _player.Activitys)
                        {
                            if (item?.Awards != null)
                            {
                                foreach (var award in item.Awards)
                                {
                                    // Tags each activity award with its activity ID as TypeKey.
                                    // This writes to the award object itself, so the tag also
                                    // stays on the player's activity data.
                                    award.TypeKey = $"{item.ActivityID}";
                                    _resultAwardList.Add(award);
                                }
                            }
                        }
                    }
                    // Computed once here and passed to the score module; PlaySpineAsync works out
                    // the same flag again from the list.
                    bool isResultShowAward = false;
                    if (_resultAwardList.Count > 0)
                    {
                        isResultShowAward = true;
                    }
                    foreach (var resultModule in _characterTie.FindModules<ClubRaceGroupResultFractionModule>())
                    {
                        // Only the module with CharacterModuleID 1 receives data and is refreshed;
                        // any other module of this type keeps its previous state.
                        if (resultModule.CharacterModuleID == 1)
                        {
                            // The before and after score icons come from GetSpriteScore for the
                            // current mode and season. characterScoreSprite is still null at this
                            // point. The "tie" key matches the one passed to the animation module.
                            resultModule.SetData(
                                _player.NickName,

                                GetSpriteScore(_player.BeforeScore, seasonID),
                                GetSpriteScore(_player.AfterScore, seasonID),
                                characterScoreSprite,
                                _player.BeforeScore,
                                _player.AfterScore,
                                true,
                                _characterList,
                                LocalizationMGR.Inst.GetLocalizedString(
                                    $"{CharacterTable.Inst.FindDataByID(events.PlayerResult.CharacterID).CHARACTERS_NAME_ID}"),
                                events.PlayerResult.CharacterID,
                                "tie",
                                expBonus,
                                _player.ScoreAddState,
                                scoreBonus,
                                isResultShowAward
                            );

                            if (isResultShowAward)
                            {
                                // The award module gets the list before Refresh, and only when
                                // there is something to show.
                                _characterTie.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
                            }

                            resultModule.Refresh();
                        }
                    }

                    // Runs synchronously: it reveals the buttons and starts the result animation,
                    // and the award and score panels appear in the animation's completion
                    // callback.
                    PlaySpineAsync();

                    break;

                case ClubRaceGroupTieEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }
        
        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.ShowCanvas)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// AdditionalModuleList must be filled before Initialization so that modules under
        /// ResultFraction and ResultAward can be found by the lookups used elsewhere.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _characterTie = gameObject.GetOrAddComponent<Character>();

            GameObject moduleArea = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            GameObject resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            _characterTie.AdditionalModuleList = new List<GameObject>();
            _characterTie.AdditionalModuleList.Add(moduleArea);
            _characterTie.AdditionalModuleList.Add(resultAward);
            _characterTie.Initialization();

            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            // The summary component sits on ResultAward's parent and is given both panels to show
            // and hide.
            _raceSummary = _resultAward.transform.parent.gameObject.GetOrAddComponent<ClubRaceGroupResultSummary>();
            _raceSummary.Setup(_resultFraction, _resultAward);
            btn_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            // Attaches the flash hint to the back button's txt_Black child.
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));
            btn_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btn_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");

            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive").GetComponent<Image>();
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive").GetComponent<Image>();
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive").GetComponent<Image>();
            // The array order fixes the mapping from round index to marker image, which the show
            // path depends on.
            _rounds = new Image[3];
            _rounds[0] = _imgRound1;
            _rounds[1] = _imgRound2;
            _rounds[2] = _imgRound3;

            // If a title object is missing, its field stays null and ApplyTitleLocalization skips
            // it.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtRoundTitle = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Runs on every show, so the titles use the language that is current at that moment.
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
        /// Each button gets a ClickEventWithSound component whose click callback is one of the
        /// handlers below.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Utilities.Select(RootTransformCache, transform, "btn_BackLobby").AddComponent<ClickEventWithSound>()
               .OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, "btn_Again").AddComponent<ClickEventWithSound>()
               .OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, "btn_ResultData").AddComponent<ClickEventWithSound>()
               .OnClickCall = OnClickResultData;
        }

        /// <summary>
        /// Every subscription here has a matching unsubscription in UnregisterEvent; keep the two
        /// lists in step.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<ClubRaceGroupTieEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<ClubRaceGroupTieEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts hidden; HideCanvas also bumps the version and resets the modules.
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
        /// QuitGame runs before the QuitRoom event. When the screen was reached from a record, the
        /// EnterRecord flag is cleared first. In both cases QuitRoom is raised with
        /// QuitRoomType.Null and null arguments.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving)
            {
                return;
            }

            _isLeaving = true;

            GameData.Inst.QuitGame();
            if (CacheData.Inst.EnterRecord)
            {
                CacheData.Inst.EnterRecord = false;
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null);
            }
            else
            {
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null);
            }
        }

        /// <summary>
        /// Opens the result data canvas; this button does not check or set the leaving flag.
        /// </summary>
        private void OnClickResultData()
        {
            ClubRaceGroupResultDataEvent.Trigger(ClubRaceGroupResultDataEventType.ShowCanvas);
        }

        /// <summary>
        /// In a friend PK, quits the game and clears the table results, then clones the invite and
        /// shows it for the opponent's player ID. Otherwise it opens the pace dialog. Confirming
        /// quits and opens the fight match, then ends the waiting state and sends the lobby to the
        /// fight match target. Cancelling clears the leaving flag so the buttons work again.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving)
            {
                return;
            }

            _isLeaving = true;

            if (GameData.Inst.IsFriendPK)
            {
                GameData.Inst.QuitGame();
                GameData.Inst.TableResultList.Clear();
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID);
                });
                return;
            }
            
            CanvasClubRaceGroupPace.Open(
                onConfirm: (roomId) =>
                {
                    GameData.Inst.QuitGame();
                    GameData.Inst.TableResultList.Clear();

                    UICreationService.Inst.OpenClubRaceGroupFightMatch(() =>
                    {
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting);

                        LobbyEvent.Trigger(
                            LobbyEventType.GoTo,
                            LobbyTarget.ClubRaceGroupFightMatch,
                            StoreTarget.None);
                    });
                },
                onCancel: () =>
                {
                    _isLeaving = false;
                });
        }
        /// <summary>
        /// Refreshes the first score module and the award module found on the character.
        /// </summary>
        private void Refresh()
        {
            _characterTie.FindModule<ClubRaceGroupResultFractionModule>().Refresh();
            _characterTie.FindModule<ResultAwardModule>().Refresh();
        }
        /// <summary>
        /// The back button is always shown and the again button always stays hidden. The result
        /// data button is shown only when the screen was not reached from a record.
        /// </summary>
        private void PlaySpineAsync()
        {
            btn_BackLobby.SetActive(true);

            if (!CacheData.Inst.EnterRecord)
            {
                btn_Again.SetActive(false);
                btn_ResultData.SetActive(true);
            }
            else
            {
                btn_Again.SetActive(false);
                btn_ResultData.SetActive(false);
            }

            SoundEvent.Trigger(SoundEventType.PlayBGM, SceneType.Result, SoundStateType.Fight, "result");

            // In the animation's completion callback, the award panel appears only in Competition
            // or Rank mode with at least one award; in every case the score panel is made active
            // at the end.
            bool isResultShowAward = false;
            if (_resultAwardList.Count > 0)
            {
                isResultShowAward = true;
            }
            _characterTie.FindModule<ClubRaceGroupResultFractionAnimationModule>().PlayAnimation(isResultShowAward, "tie", () =>
            {
                int cardGameType = CacheData.Inst.GetCardGameType();
                if (cardGameType == (int)EGameSubMode.Competition || cardGameType == (int)EGameSubMode.Rank)
                {
                    if (_resultAwardList.Count > 0)
                    {
                        _resultAward.SetActive(true);
                        _characterTie.FindModule<ResultAwardModule>().ShowModule();
                        _characterTie.FindModule<ResultAwardAnimationModule>().PlayAnimation();
                    }
                    else
                    {
                        _resultAward.SetActive(false);
                    }
                }
                else
                {
                    _resultAward.SetActive(false);
                }
                _resultFraction.SetActive(true);
            });
        }

        /// <summary>
        /// 根據積分與賽季 ID 取得對應的圖示 Sprite。
        /// </summary>
        private Sprite GetSpriteScore(int score, int seasonID)
        {
            // Competition maps the score directly to an icon through ScoreTable. Rank first looks
            // up the rank for the season and score, then takes its icon. Any other mode, an
            // unassigned atlas, or a missing rank returns null. A null icon name becomes an empty
            // string before the atlas lookup.
            switch (CacheData.Inst.GetCardGameType())
            {
                // 對戰賽：積分 → 圖示
                case (int)EGameSubMode.Competition:
                    if (ScoreSprites != null)
                        return ScoreSprites.GetSprite(ScoreTable.Inst.FindDataByScore(score).SCORE_ICON ?? "");
                    break;

                // 排位賽：積分 → 段位 → 圖示
                case (int)EGameSubMode.Rank:
                    if (RankSprites != null)
                    {
                        var rank = RankTable.Inst.FindDataByScore(seasonID, score);
                        if (rank != null)
                            return RankSprites.GetSprite(rank.RANK_ICON ?? "");
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Starts one load for each of the local player's SkinIDs in TableAnimation. Example:
        /// SkinID [12, 40] loads "12_character" and "40_character". WhenAll keeps this start order
        /// in the result. If the player is not found, the list is empty.
        /// </summary>
        private async UniTask<List<SkeletonDataAsset>> LoadSkin()
        {
            List<RoomGroupPlayerInfo> Players = CacheData.Inst.TableAnimation.Players;

            List<UniTask<SkeletonDataAsset>> tasks = new List<UniTask<SkeletonDataAsset>>();
            foreach (var player in Players)
            {
                if (player.Account == CacheData.Inst.SelfInfo.Account)
                {
                    player.SkinID.ForEach(id =>
                    {
                        string skinId = $"{id}_character";
                        tasks.Add(LoadSkinAsync(skinId));
                    });
                }
            }

            return new List<SkeletonDataAsset>(await UniTask.WhenAll(tasks));
        }

        /// <summary>
        /// Turns the callback-based load into a UniTask. TrySetResult makes a second callback
        /// harmless, and the awaiting show stays pending until the first callback fires.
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
        #endregion

    }
}
