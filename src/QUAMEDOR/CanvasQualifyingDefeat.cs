/*
 * Runs the defeat result screen for qualifying matches, driven by four event types that this
 * controller subscribes to through EventMGR. A ShowQualifyingCanvas event opens the canvas, loads
 * the player's skin assets, and fills the round markers, score sprites and award list from the
 * finished-table data. It then hands off to PlaySpine, which sets button visibility and plays the
 * result animation. The Lobby, match-out and record events all route to HideCanvas, which
 * increments _showSeq so that a show still waiting on asset loading gives up. The back and again
 * buttons share _isLeaving, so only the first click of either acts until the canvas is shown
 * again.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace QUAMEDOR
{
    /// <summary>
    /// The Character component gathers the fraction and award modules, which do the actual display
    /// and animation; this controller feeds them data and decides when panels and buttons appear.
    /// </summary>
    public class CanvasQualifyingDefeat : BaseUIController, IEventListener<CanvasDefeatEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// GetSpriteScore uses this atlas for card game types 1 and 5, looking up the RANK_ICON of
        /// the RankTable row found for season and score.
        /// </summary>
        public SpriteAtlas RankSprites;


        /// <summary>
        /// GetSpriteScore uses this atlas for card game type 0, looking up the SCORE_ICON of the
        /// ScoreTable row found for the score.
        /// </summary>
        public SpriteAtlas ScoreSprites;


        [SerializeField] private Character _characterDefeat;
        /// <summary>
        /// Indexed by a player's ResultType; a type outside the array's bounds leaves that round
        /// marker hidden.
        /// </summary>
        [SerializeField] private Sprite[] _spriteRound;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;
        /// <summary>
        /// Set by the first click on back or again and cleared only by ShowCanvas, so any further
        /// clicks before the next showing are ignored.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Incremented by every HideCanvas; the show handler captures it before awaiting skin
        /// loading and stops if it changed, e.g. captured 4 but a hide during loading made it 5.
        /// </summary>
        private int _showSeq;
        /// <summary>
        /// Built in InitializeUI as Round1, Round2, Round3 in that order and filled in the order
        /// the player's results are found.
        /// </summary>
        private Image[] _rounds;
        private Image _imgRound1;
        private Image _imgRound2;
        private Image _imgRound3;
        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtRoundTitle;

        /// <summary>
        /// Rebuilt on each show; PlaySpine and its animation callback read its count to decide
        /// whether the award panel appears.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();

        public void OnEventTrigger(LobbyEvent events)
        {
            // A lobby Back event closes this screen.
            if (events.Type == LobbyEventType.Back)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // The match-out effect closes the result screen.
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
            {
                HideCanvas();
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Re-arms the back and again buttons for this showing.
            _isLeaving = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Invalidates any show handler still awaiting LoadSkin so it will not fill a hidden
            // canvas.
            _showSeq++;
            if (_resultAward != null)
            {
                _resultAward.SetActive(false);
            }
            // All three buttons start hidden; PlaySpine decides which ones to reveal.
            btn_Again.SetActive(false);
            btn_BackLobby.SetActive(false);
            btn_ResultData.SetActive(false);
            // The null-conditional calls skip the reset of any module the Character does not have.
            _characterDefeat?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterDefeat?.FindModule<QualifyingResultFractionAnimationModule>()?.ResetModule();
            _characterDefeat?.FindModule<QualifyingResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// Because this is async void, the event sender does not wait; the show branch returns
        /// control at the LoadSkin await and resumes later.
        /// </summary>
        public async void OnEventTrigger(CanvasDefeatEvent events)
        {
            switch (events.Type)
            {
                case CanvasDefeatEventType.HideCanvas:
                    HideCanvas();
                    break;
                case CanvasDefeatEventType.ShowQualifyingCanvas:
                    ShowCanvas();
                    // Titles are localized again on every showing.
                    ApplyTitleLocalization();

                    _resultAwardList = new List<ResultAward>();
                    // Stays null and is passed as the icon argument to SetData.
                    Sprite icon = null;
                    float scoreBonus = events.PlayerResult.ScoreAddStateValue;
                    // Falls back to 0 when the result carries no character experience data.
                    float expBonus = events.PlayerResult.ResultCharacterExpUp?.ExpUpStateValue ?? 0f;

                    // Snapshot of the sequence taken before the await; compared after it.
                    int showSeq = _showSeq;
                    List<SkeletonDataAsset> spines;
                    try
                    {
                        // A failed load is logged and replaced by an empty list, so the screen
                        // still appears without skins.
                        spines = await LoadSkin();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                        spines = new List<SkeletonDataAsset>();
                    }
                    // A HideCanvas during loading changed _showSeq, so this outdated show stops
                    // here.
                    if (showSeq != _showSeq)
                    {
                        return;
                    }
                    // Collects, in table order, the ResultType of every player entry whose Account
                    // matches the cached self account; null tables or player lists are skipped.
                    List<TableResultInfo> resultInfos = Singleton<GameData>.Inst.TableFinishInfo?.TableResults
                                                        ?? new List<TableResultInfo>();
                    List<int> myResultTypes = new List<int>();
                    foreach (var tableResultInfo in resultInfos)
                    {
                        if (tableResultInfo?.Players == null)
                        {
                            continue;
                        }
                        foreach (Player player in tableResultInfo.Players)
                        {
                            if (player.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                            {
                                myResultTypes.Add(player.ResultType);
                            }
                        }
                    }
                    // Clears markers left over from a previous showing before any are set again.
                    foreach (var image in _rounds)
                    {
                        image.gameObject.SetActive(false);
                    }
                    // Shows at most three results; e.g. types [0, 2] set Round1 to sprite 0 and
                    // Round2 to sprite 2 while Round3 stays hidden, and a fourth result is
                    // ignored.
                    for (int i = 0; i < myResultTypes.Count && i < _rounds.Length; i++)
                    {
                        int resultType = myResultTypes[i];
                        if (_spriteRound != null && resultType >= 0 && resultType < _spriteRound.Length)
                        {
                            _rounds[i].sprite = _spriteRound[resultType];
                            _rounds[i].gameObject.SetActive(true);
                        }
                    }
                    Player myPlayer = null;
                    // Matches against the UserPlayerData account; if several players match, the
                    // last one wins.
                    foreach (Player player in Singleton<GameData>.Inst.TableFinishInfo?.Players
                                               ?? new List<Player>())
                    {
                        if (player.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
                        {
                            myPlayer = player;
                        }
                    }
                    // Without the player's data only the back button is shown, and the break skips
                    // awards, module data and PlaySpine.
                    if (myPlayer == null)
                    {
                        Debug.LogWarning("[CanvasQualifyingDefeat] TableFinishInfo.Players 查無 Account="
                                         + Singleton<GameData>.Inst.UserPlayerData.Account);
                        btn_BackLobby.SetActive(true);
                        break;
                    }
                    // TableFinishInfo is non-null here because myPlayer was found in its Players
                    // list.
                    int seasonID = Singleton<GameData>.Inst.TableFinishInfo.SeasonID;

                    // A new list, so the activity awards added below do not grow myPlayer.Awards
                    // itself.
                    _resultAwardList = myPlayer.Awards != null
                            ? new List<ResultAward>(myPlayer.Awards)
                            : new List<ResultAward>();

                    if (myPlayer.Activitys != null && myPlayer.Activitys.Count > 0)
                    {
                        // Activity awards are appended after the regular ones, and each is tagged
                        // with its activity ID as TypeKey, which changes the ResultAward objects
                        // held by the activity.
                        foreach (var activity in myPlayer.Activitys)
                        {
                            if (activity?.Awards == null)
                            {
                                continue;
                            }
                            foreach (ResultAward award in activity.Awards)
                            {
                                award.TypeKey = $"{activity.ActivityID}";
                                _resultAwardList.Add(award);
                            }
                        }
                    }

                    // True exactly when at least one regular or activity award exists.
                    bool isHaveAward = false;

                    if (_resultAwardList.Count > 0)
                    {
                        isHaveAward = true;
                    }
                    // Only modules whose CharacterModuleID is 1 receive data; any others keep
                    // their previous state.
                    foreach (QualifyingResultFractionModule m in _characterDefeat.FindModules<QualifyingResultFractionModule>())
                    {
                        if (m.CharacterModuleID == 1)
                        {
                            // Before and after scores go in both as sprites from GetSpriteScore
                            // and as raw numbers; the same "defeat" key is later passed to the
                            // animation in PlaySpine.
                            m.SetData(myPlayer.NickName
                                    , GetSpriteScore(myPlayer.BeforeScore, seasonID)
                                    , GetSpriteScore(myPlayer.AfterScore, seasonID)
                                    , icon
                                    , myPlayer.BeforeScore
                                    , myPlayer.AfterScore
                                    , true
                                    , spines
                                    , GetCharacterName(events.PlayerResult.CharacterID)
                                    , events.PlayerResult.CharacterID
                                    , "defeat"
                                    , expBonus
                                    , myPlayer.ScoreAddState
                                    , scoreBonus
                                    , isHaveAward
                            );

                            if (isHaveAward)
                            {
                                // Awards are pushed to the award module only when there are any,
                                // before the fraction module refreshes.
                                _characterDefeat.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
                            }
                            m.Refresh();
                        }
                    }
                    // Reveals the buttons and starts the result animation now that all module data
                    // is in place.
                    PlaySpine();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            // Leaving the record view closes this screen.
            if (events.Type == RecordEventType.HideRecord)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Ensures a Character exists and registers the ResultFraction and ResultAward objects as
        /// additional modules before calling Initialization.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _characterDefeat = gameObject.GetOrAddComponent<Character>();
            GameObject resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            GameObject resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            _characterDefeat.AdditionalModuleList = new List<GameObject>();
            _characterDefeat.AdditionalModuleList.Add(resultFraction);
            _characterDefeat.AdditionalModuleList.Add(resultAward);
            _characterDefeat.Initialization();
            // The same two objects are looked up again and kept in fields for PlaySpine and
            // HideCanvas.
            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            btn_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            // Attaches CloseHintFlash to the back button's txt_Black child.
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));
            btn_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btn_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");

            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive").GetComponent<Image>();
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive").GetComponent<Image>();
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive").GetComponent<Image>();
            // Fixed three-slot array; the show handler's round loop is bounded by its length.
            _rounds = new Image[3];
            _rounds[0] = _imgRound1;
            _rounds[1] = _imgRound2;
            _rounds[2] = _imgRound3;
            // A missing title object leaves its field null, and ApplyTitleLocalization then skips
            // it.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtRoundTitle = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Sets the again, result and round titles from localization keys.
        /// </summary>
        private void ApplyTitleLocalization()
        {
            if (_txtAgainTitle != null)
            {
                _txtAgainTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(
                    "8209");
            }
            if (_txtResultTitle != null)
            {
                _txtResultTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(
                    "8210");
            }
            if (_txtRoundTitle != null)
            {
                _txtRoundTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(
                    "8208");
            }
        }

        protected override void InitializeUIClickEvent()
        {
            // Each button gets a ClickEventWithSound whose OnClickCall runs the matching handler.
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, "btn_BackLobby").AddComponent<ClickEventWithSound>()
                .OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, "btn_Again").AddComponent<ClickEventWithSound>().OnClickCall
                = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, "btn_ResultData").AddComponent<ClickEventWithSound>()
                .OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // These four subscriptions must stay in step with UnregisterEvent below.
            EventMGR.Subscribe<CanvasDefeatEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasDefeatEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Hides the buttons and the canvas so the screen starts closed until a show event arrives.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            btn_BackLobby.SetActive(false);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(false);
            HideCanvas();
        }

        private void DoBackLobby()
        {
            // Only the first click acts until ShowCanvas clears the flag.
            if (_isLeaving)
            {
                return;
            }
            _isLeaving = true;
            Singleton<GameData>.Inst.QuitGame();
            // When entered from a record, the flag is cleared first; both paths then trigger the
            // same QuitRoom event.
            if (Singleton<CacheData>.Inst.EnterRecord)
            {
                Singleton<CacheData>.Inst.EnterRecord = false;
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
                return;
            }
            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        private void OnClickAgain()
        {
            if (_isLeaving)
            {
                return;
            }
            _isLeaving = true;
            Singleton<GameData>.Inst.QuitGame();
            // Clears the stored table results before starting another match.
            Singleton<GameData>.Inst.TableResultList.Clear();

            // In friend PK the invite is recreated and shown for the enemy player's ID; otherwise
            // the qualifying match screen opens, and its callback ends waiting and sends the lobby
            // to QualifyingFightMatch.
            if (Singleton<GameData>.Inst.IsFriendPK)
            {
                Singleton<BaseCreate>.Inst.CloneInviteFriendPK(()
                                                               => BaseService.InviteFriendPKEvent.Trigger(
                    BaseService.InviteFriendPKEventType.ShowInvite,
                    Singleton<GameData>.Inst.EnemyPlayerData.PlayerID));
            }
            else
            {
                Singleton<UICreationService>.Inst.OpenQualifyingFightMatch(()
                                                                           => {
                                                                               WaitingEvent.Trigger(
                                                                                   WaitingEventType.EndWaiting,
                                                                                   false);
                                                                               LobbyEvent.Trigger(
                                                                                   LobbyEventType.GoTo,
                                                                                   lobbyTarget: LobbyTarget
                                                                                   .QualifyingFightMatch);
                                                                           });
            }
        }

        private void OnClickResultData()
        {
            // Requests the qualifying result-data canvas with a null payload.
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasQualifying, null);
        }

        /// <summary>
        /// Refreshes both the fraction and award modules.
        /// </summary>
        private void Refresh()
        {
            _characterDefeat.FindModule<QualifyingResultFractionModule>().Refresh();
            _characterDefeat.FindModule<ResultAwardModule>().Refresh();
        }

        private void PlaySpine()
        {
            // The back button is always shown once the animation starts.
            btn_BackLobby.SetActive(true);

            // From a record only back is shown; for game types 0, 1 and 5 again is shown unless in
            // friend PK, and result data is shown for every non-record type.
            if (!Singleton<CacheData>.Inst.EnterRecord)
            {
                int gameType = Singleton<CacheData>.Inst.GetCardGameType();

                if (gameType == 0
                    || gameType == 1
                    || gameType == 5)
                {
                    if (Singleton<GameData>.Inst.IsFriendPK)
                    {
                        btn_Again.SetActive(false);
                    }
                    else
                    {
                        btn_Again.SetActive(true);
                    }
                    btn_ResultData.SetActive(true);
                }
                else
                {
                    btn_Again.SetActive(false);
                    btn_ResultData.SetActive(true);
                }
            }
            else
            {
                btn_Again.SetActive(false);
                btn_ResultData.SetActive(false);
            }

            // 音效
            SoundEvent.Trigger(SoundEventType.BGM
                             , SceneType.RaceLobby
                             , SoundStateType.Victory
                             , "result"
                             , false
                             , false
            );

            // Recomputed from the list that the show handler filled.
            bool isHaveAward = false;

            if (_resultAwardList.Count > 0)
            {
                isHaveAward = true;
            }

            // After the defeat animation, the callback shows and animates the award panel only for
            // game types 0, 1 and 5 with awards, hides it in other cases, and always shows the
            // fraction panel last.
            _characterDefeat.FindModule<QualifyingResultFractionAnimationModule>()
                .PlayAnimation(isHaveAward
                             , "defeat"
                             , () => {
                                 int gameType = Singleton<CacheData>.Inst.GetCardGameType();
                                 if (gameType == 0
                                     || gameType == 1
                                     || gameType == 5)
                                 {
                                     if (_resultAwardList.Count > 0)
                                     {
                                         _resultAward.SetActive(true);
                                         _characterDefeat.FindModule<ResultAwardModule>().ShowModule();
                                         _characterDefeat.FindModule<ResultAwardAnimationModule>().PlayAnimation();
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
        /// Type 0 looks up by score alone and types 1 and 5 by season and score; a missing atlas, a
        /// missing table row or any other game type yields null.
        /// </summary>
        private Sprite GetSpriteScore(int score, int seasonID)
        {
            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                case 0:
                    if (ScoreSprites != null)
                    {
                        var data = Singleton<ScoreTable>.Inst.FindDataByScore(score);
                        if (data == null)
                        {
                            return null;
                        }
                        // A null icon name is replaced by an empty string before the atlas lookup.
                        return ScoreSprites.GetSprite(data.SCORE_ICON ?? "");
                    }
                    break;
                case 1:
                case 5:
                    if (RankSprites != null)
                    {
                        var data = Singleton<RankTable>.Inst.FindDataByScore(seasonID, score);
                        if (data == null)
                        {
                            return null;
                        }
                        return RankSprites.GetSprite(data.RANK_ICON ?? "");
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Localizes the character's CHARACTERS_NAME_ID as a string key; an unknown ID logs a
        /// warning and returns an empty string.
        /// </summary>
        private string GetCharacterName(int characterID)
        {
            CharacterClass characterClass = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (characterClass == null)
            {
                Debug.LogWarning($"[CanvasQualifyingDefeat] CharacterTable 查無 CharacterID={characterID}");
                return string.Empty;
            }
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{characterClass.CHARACTERS_NAME_ID}");
        }

        /// <summary>
        /// For each animation player whose account matches the self account, every SkinID becomes a
        /// load of "&lt;id&gt;_character"; all loads run together and results keep request order,
        /// and no match gives an empty list.
        /// </summary>
        private async UniTask<List<SkeletonDataAsset>> LoadSkin()
        {
            List<RoomGroupPlayerInfo> players = Singleton<CacheData>.Inst.TableAnimation.Players;
            var tasks = new List<UniTask<SkeletonDataAsset>>();

            foreach (RoomGroupPlayerInfo info in players)
            {
                if (info.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                {
                    info.SkinID.ForEach(id =>
                    {
                        string skinId = $"{id}_character";
                        tasks.Add(LoadSkinAsync(skinId));
                    });
                }
            }
            return new List<SkeletonDataAsset>(await UniTask.WhenAll(tasks));
        }

        /// <summary>
        /// Turns the callback loader into a UniTask; TrySetResult ignores repeated callbacks, and
        /// the task stays pending until the loader calls back.
        /// </summary>
        private UniTask<SkeletonDataAsset> LoadSkinAsync(string skinId)
        {
            var tcs = new UniTaskCompletionSource<SkeletonDataAsset>();
            Singleton<GameSkinCacheData>.Inst.LoadDataAsset(skinId, true, v => tcs.TrySetResult(v));
            return tcs.Task;
        }
    }
}
