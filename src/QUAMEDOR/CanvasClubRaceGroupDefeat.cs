/*
 * Drives the defeat result screen for club race group matches. A ClubRaceGroupDefeatEvent of type
 * ShowCanvas shows the canvas and loads the local player's Spine skins. It then fills the round
 * markers, the score module and the award list from GameData's table-finish info and calls
 * PlaySpine, which shows the buttons and starts the result animation; the award and score panels
 * appear when it ends. Lobby tab changes, the match exit effect, a record restart and a HideCanvas
 * event all route to HideCanvas, which resets panels, buttons and modules. _showVersion is shared
 * by show and hide so a skin load that finishes late is dropped, and _isLeaving keeps the lobby
 * and again buttons from acting twice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.UI;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using Utility.Extensions;

namespace QUAMEDOR
{
    /// <summary>
    /// Listens to four event types; each handler except the ShowCanvas case ends in HideCanvas, so
    /// any of them closes this screen.
    /// </summary>
    public class CanvasClubRaceGroupDefeat : BaseUIController, IEventListener<ClubRaceGroupDefeatEvent>,
        IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        
        /// <summary>
        /// Used by GetSpriteScore for ranked games, looked up by the rank entry's icon name; when
        /// unassigned, no rank sprite is returned.
        /// </summary>
        public SpriteAtlas RankSprites;
        /// <summary>
        /// Used by GetSpriteScore for normal games, looked up by the score entry's icon name; when
        /// unassigned, no score sprite is returned.
        /// </summary>
        public SpriteAtlas ScoreSprites;
        
        /// <summary>
        /// Replaced in InitializeUI by the Character component on this object, so the serialized
        /// value only matters before initialization.
        /// </summary>
        [SerializeField] private Character _characterDefeat;
        
        /// <summary>
        /// Indexed directly by a round's ResultType, so entry n is the sprite for result type n.
        /// </summary>
        [SerializeField] private Sprite[] _spriteRound;

        private GameObject _resultFraction;
        private GameObject _resultAward;
        private ClubRaceGroupResultSummary _raceSummary;
        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;
        
        /// <summary>
        /// Set by the first click on lobby or again so a second click is ignored; cleared by
        /// ShowCanvas and by cancelling the pace dialog.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Bumped by every show and every hide; a pending show compares its captured value after
        /// the skin await and stops if they differ.
        /// </summary>
        private int _showVersion;
        
        /// <summary>
        /// Filled in InitializeUI with the three round images in order, so index i is round i + 1.
        /// </summary>
        private Image[] _rounds;
        private Image _imgRound1;
        private Image _imgRound2;
        private Image _imgRound3;
        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtRoundTitle;


        /// <summary>
        /// Selecting any lobby tab closes this result screen.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.SelectTab)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Closes the screen when the match-out effect plays.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Clears _isLeaving so a newly shown screen accepts button clicks again.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Invalidates any show still waiting on LoadSkin, so it exits instead of filling a
            // hidden canvas.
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
            // Null-conditional calls let this run even if the character or one of its modules is
            // not there.
            _characterDefeat?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterDefeat?.FindModule<ClubRaceGroupResultFractionAnimationModule>()?.ResetModule();
            _characterDefeat?.FindModule<ClubRaceGroupResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// Async void, so nothing awaits this handler. The canvas is shown before the skin load,
        /// and everything after the await runs once the skins arrive, unless a hide or a newer show
        /// came in meanwhile.
        /// </summary>
        public async void OnEventTrigger(ClubRaceGroupDefeatEvent events)
        {
            switch (events.Type)
            {
                case ClubRaceGroupDefeatEventType.ShowCanvas:
                    ShowCanvas();
                    ApplyTitleLocalization();
                    _raceSummary.Show();
                    // Cleared before the await, so until the skins load PlaySpine-related checks
                    // see an empty list.
                    _resultAwardList = new List<ResultAward>();
                    // Never assigned, so SetData below always receives a null icon.
                    Sprite icon = null;
                    var scoreBonus = events.PlayerResult.ScoreAddStateValue;
                    var expBonus = events.PlayerResult.ResultCharacterExpUp.ExpUpStateValue;
                    // Example: a hide arriving during the await raises _showVersion from 4 to 5
                    // while this call holds 4, so the check after the await breaks out.
                    var showVersion = ++_showVersion;
                    var skins = await LoadSkin();
                    if (showVersion != _showVersion) break;

                    // Builds this player's result for each round in TableResults order, matching
                    // on CacheData.SelfInfo.Account.
                    var games = GameData.Inst.TableFinishInfo.TableResults;
                    var roundList = new List<int>();
                    foreach (var round in games)
                    {
                        foreach (var player in round.Players)
                        {
                            if (player.Account == CacheData.Inst.SelfInfo.Account)
                            {
                                roundList.Add(player.ResultType);
                            }
                        }
                    }

                    // Hides every marker first, so rounds without a result stay hidden. Example:
                    // roundList [0, 1] shows round 1 with _spriteRound[0] and round 2 with
                    // _spriteRound[1], and leaves round 3 off.
                    foreach (var image in _rounds)
                    {
                        image.gameObject.SetActive(false);
                    }
                    for (var i = 0; i < roundList.Count; i++)
                    {
                        var item = roundList[i];
                        _rounds[i].sprite = _spriteRound[item];
                        _rounds[i].gameObject.SetActive(true);
                    }

                    // Uses GameData.UserPlayerData.Account, while the round loop uses
                    // CacheData.SelfInfo.Account. If several players match, the last one wins. If
                    // none matches, selfPlayer stays null and the lines below throw.
                    Player selfPlayer = null;
                    foreach (var variablePlayer in GameData.Inst.TableFinishInfo.Players)
                    {
                        if (variablePlayer.Account == GameData.Inst.UserPlayerData.Account)
                        {
                            selfPlayer = variablePlayer;
                        }
                    }
                    var seasonId = GameData.Inst.TableFinishInfo.SeasonID;
                    // Copies into a new list so that appending activity awards leaves
                    // selfPlayer.Awards unchanged.
                    _resultAwardList = selfPlayer.Awards != null
                        ? new List<ResultAward>(selfPlayer.Awards)
                        : new List<ResultAward>();
                    
                    if (selfPlayer.Activitys != null && selfPlayer.Activitys.Count > 0)
                    {
                        foreach (var activity in selfPlayer.Activitys)
                        {
                            if (activity?.Awards == null) continue;
                            foreach (var t in activity.Awards)
                            {
                                // Writes the activity ID into each award's TypeKey. This changes
                                // the award objects held in selfPlayer.Activitys, not copies of them.
                                t.TypeKey = $"{activity.ActivityID}";
                                _resultAwardList.Add(t);
                            }
                        }
                    }

                    var resultAwardExist = false;
                    // True when the player has any award, base or activity, after the merge above.
                    if (_resultAwardList.Count > 0)
                    {
                        resultAwardExist = true;
                    }

                    // Only the fraction module whose CharacterModuleID is 1 gets data; any others
                    // are left untouched.
                    var characterFractionList = _characterDefeat.FindModules<ClubRaceGroupResultFractionModule>();
                    for (var i = 0; i < characterFractionList.Length; i++)
                    {
                        var characterFraction = characterFractionList[i];
                        if (characterFraction.CharacterModuleID == 1)
                        {
                            // Before and after score sprites come from GetSpriteScore with the
                            // same season, so both use the atlas chosen by the current card game
                            // type.
                            characterFraction.SetData(selfPlayer.NickName,
                                GetSpriteScore(selfPlayer.BeforeScore, seasonId),
                                GetSpriteScore(selfPlayer.AfterScore, seasonId), icon,
                                selfPlayer.BeforeScore, selfPlayer.AfterScore,
                                 true,skins,
                                LocalizationMGR.Inst.GetLocalizedString(
                                    $"{CharacterTable.Inst.FindDataByID(events.PlayerResult.CharacterID).CHARACTERS_NAME_ID}"),
                                events.PlayerResult.CharacterID, "defeat", expBonus,
                                selfPlayer.ScoreAddState, scoreBonus, resultAwardExist);
                            // Award data is handed to the award module only when there is
                            // something to show.
                            if (resultAwardExist)
                            {
                                _characterDefeat.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
                            }

                            characterFraction.Refresh();
                        }
                    }

                    PlaySpine();
                    break;
                // Unlike ShowCanvas, hiding needs no await and runs at once.
                case ClubRaceGroupDefeatEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// A record restart closes this screen.
        /// </summary>
        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.RestartGame)
            {
                HideCanvas();
            }
        }

        #region Init

        /// <summary>
        /// Wires the Character modules and caches every UI node this screen uses; the lookups are
        /// by child name under RootTransformCache.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _characterDefeat = gameObject.GetOrAddComponent<Character>();
            var moduleResultFractionUI = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            var moduleResultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            // Both panels are added to AdditionalModuleList before Initialization is called, so
            // the list is complete when it runs.
            _characterDefeat.AdditionalModuleList = new List<GameObject>();
            _characterDefeat.AdditionalModuleList.Add(moduleResultFractionUI);
            _characterDefeat.AdditionalModuleList.Add(moduleResultAward);
            _characterDefeat.Initialization();

            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            // The summary component sits on the parent of the ResultAward node and is given both
            // panels to control.
            _raceSummary = _resultAward.transform.parent.gameObject.GetOrAddComponent<ClubRaceGroupResultSummary>();
            _raceSummary.Setup(_resultFraction, _resultAward);
            btn_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));
            btn_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btn_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");
            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive")
                .GetComponent<Image>();
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive")
                .GetComponent<Image>();
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive")
                .GetComponent<Image>();
            _rounds = new Image[3];
            _rounds[0] = _imgRound1;
            _rounds[1] = _imgRound2;
            _rounds[2] = _imgRound3;
            // These lookups use ?. so a missing title node leaves its field null, which
            // ApplyTitleLocalization then skips.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtRoundTitle = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Called on every show so the titles follow the current language; keys are passed to
        /// LocalizationMGR as they stand.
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
        /// Each button gets a click component with sound whose callback is the matching handler
        /// below.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            var btnBackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            btnBackLobby.AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;
            var btnAgain = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btnAgain.AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;
            var btnResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");
            btnResultData.AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        /// <summary>
        /// Subscribes to the same four event types that UnregisterEvent removes, keeping the two
        /// lists in step.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<ClubRaceGroupDefeatEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<ClubRaceGroupDefeatEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts hidden with no buttons active; HideCanvas also bumps _showVersion and resets the
        /// modules.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            btn_BackLobby.SetActive(false);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(false);
            HideCanvas();
        }

        #endregion

        #region OnClick

        /// <summary>
        /// Both branches quit the game and trigger QuitRoom with QuitRoomType.Null; the record
        /// branch also clears EnterRecord first. _isLeaving is not reset here.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            GameData.Inst.QuitGame();
            if (CacheData.Inst.EnterRecord)
            {
                CacheData.Inst.EnterRecord = false;
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
                return;
            }

            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        /// <summary>
        /// Friend PK games go straight to a new invite for the same enemy player; other games open
        /// the pace dialog first.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            if (GameData.Inst.IsFriendPK)
            {
                GameData.Inst.QuitGame();
                GameData.Inst.TableResultList.Clear();
                // Quit and clearing TableResultList happen before the invite clone, so the invite
                // starts from empty result data.
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite,
                        GameData.Inst.EnemyPlayerData.PlayerID);
                });
                return;
            }

            // The first callback runs on confirm and leaves _isLeaving set while the fight match
            // opens; the second runs on cancel and clears it so the buttons work again.
            CanvasClubRaceGroupPace.Open(index =>
            {
                GameData.Inst.QuitGame();
                GameData.Inst.TableResultList.Clear();
                UICreationService.Inst.OpenClubRaceGroupFightMatch(() =>
                {
                    // Ends the waiting state and moves the lobby to the fight match once that UI
                    // has been created.
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.ClubRaceGroupFightMatch);
                });
            }, () =>
            {
                _isLeaving = false;
            });
        }

        /// <summary>
        /// Opens the result data canvas; this screen stays open.
        /// </summary>
        private void OnClickResultData()
        {
            ClubRaceGroupResultDataEvent.Trigger(ClubRaceGroupResultDataEventType.ShowCanvas);
        }

        #endregion
        
        /// <summary>
        /// Redraws the fraction and award modules from the data they already hold.
        /// </summary>
        private void Refresh()
        {
            _characterDefeat.FindModule<ClubRaceGroupResultFractionModule>().Refresh();
            _characterDefeat.FindModule<ResultAwardModule>().Refresh();
        }

        /// <summary>
        /// Holds the player's base awards followed by activity awards; rebuilt on each show and
        /// read by PlaySpine and its animation callback.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        private void PlaySpine()
        {
            // Back to lobby is always shown; again is always hidden; result data is shown only
            // outside record playback.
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

            SoundEvent.Trigger(SoundEventType.Bgm, SceneType.Club 
                , SoundStateType.Result, "result");
            var resultAwardExist = false;
            if (_resultAwardList.Count > 0)
            {
                resultAwardExist = true;
            }

            // The panels below are set only once the defeat animation reports completion, so they
            // stay as HideCanvas left them until then.
            _characterDefeat.FindModule<ClubRaceGroupResultFractionAnimationModule>().PlayAnimation(resultAwardExist, "defeat", () =>
            {
                var cardType = CacheData.Inst.GetCardGameType();
                // Awards are shown only in normal or ranked games with at least one award;
                // otherwise the award panel is hidden. The fraction panel is shown either way.
                if ((cardType == CardGameType.NormalGame ||
                     cardType == CardGameType.RankedGame) &&
                    _resultAwardList.Count > 0)
                {
                    _resultAward.SetActive(true);
                    _characterDefeat.FindModule<ResultAwardModule>().ShowModule();
                    _characterDefeat.FindModule<ResultAwardAnimationModule>().PlayAnimation();
                }
                else
                {
                    _resultAward.SetActive(false);
                }

                _resultFraction.SetActive(true);
            });
        }
        

        /// <summary>
        /// Picks the atlas by card game type: normal games use ScoreTable by score, ranked games
        /// use RankTable by season and score. Any other type, a missing atlas or a missing rank
        /// entry returns null.
        /// </summary>
        private Sprite GetSpriteScore(int score, int seasonId)
        {
            var cardType = CacheData.Inst.GetCardGameType();
            if (cardType == CardGameType.NormalGame)
            {
                if (ScoreSprites != null)
                {
                    return ScoreSprites.GetSprite(ScoreTable.Inst.FindDataByScore(score).SCORE_ICON ?? "");
                }
            }
            else if (cardType == CardGameType.RankedGame)
            {
                if (RankSprites != null)
                {
                    var rankClass = RankTable.Inst.FindDataByScore(seasonId, score);
                    if (rankClass != null)
                        return RankSprites.GetSprite(rankClass.RANK_ICON ?? "");
                }
            }

            return null;
        }
        
        /// <summary>
        /// Loads every skin listed for the local account in TableAnimation, concurrently. Example:
        /// SkinID [5, 12] requests "5_character" and "12_character". With no match or no skins the
        /// result is an empty list.
        /// </summary>
        private async UniTask<List<SkeletonDataAsset>> LoadSkin()
        {
            var myAccount = CacheData.Inst.SelfInfo.Account;
            var players = CacheData.Inst.TableAnimation.Players;
            var tasks = new List<UniTask<SkeletonDataAsset>>();
            foreach (var player in players)
            {
                if (player.Account != myAccount) continue;
                player.SkinID.ForEach(id =>
                {
                    var skinId = $"{id}_character";
                    tasks.Add(LoadSkinAsync(skinId));
                });
            }
            // WhenAll keeps task order, so the list order matches the SkinID order.
            return new List<SkeletonDataAsset>(await UniTask.WhenAll(tasks));
        }
        
        /// <summary>
        /// Turns the callback-based cache load into a UniTask; the task completes when the callback
        /// first fires, and TrySetResult ignores any later call.
        /// </summary>
        private UniTask<SkeletonDataAsset> LoadSkinAsync(string skinId)
        {
            var tcs = new UniTaskCompletionSource<SkeletonDataAsset>();
            GameSkinCacheData.Inst.LoadDataAsset(skinId, true, v => { tcs.TrySetResult(v); });
            return tcs.Task;
        }
    }
}
