/*
 * Runs the defeat result screen for qualifying and friend PK matches, driven entirely by events
 * subscribed in RegisterEvent. A ShowQualifyingCanvas event shows the canvas, fills localized
 * labels, loads the player's Spine skins asynchronously, and then reads the table-finish data.
 * From that data it builds the per-round win/loss markers and a combined award list. It feeds both
 * to the character's result modules and starts the animation that finally reveals the award and
 * score panels. Any hide path bumps _showSeq, which makes an in-flight show abandon its work after
 * the await. The lobby and retry buttons share an _isLeaving latch, so only one leave action runs
 * per showing.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using System;
using System.Collections.Generic;
using UnityEngine;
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
    /// Lobby GoTo, the match-out effect, Record FilterOff and the explicit HideCanvas event all end
    /// in HideCanvas; only ShowQualifyingCanvas populates the screen.
    /// </summary>
    public class CanvasFriendPKQualifyingDefeat : BaseUIController,
        IEventListener<CanvasFriendPKQualifyingDefeatEvent>,
        IEventListener<RecordEvent>,
        IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Although serialized, this reference is replaced in InitializeUI by the Character
        /// component on this same GameObject.
        /// </summary>
        [SerializeField] private Character _characterDefeat;
        /// <summary>
        /// Indexed by a round's ResultType; a round whose type falls outside this array leaves its
        /// marker hidden.
        /// </summary>
        [SerializeField] private Sprite[] _spriteRound;
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;

        /// <summary>
        /// Generation counter: HideCanvas increments it, and a show captures it before awaiting
        /// skins, then stops if it changed. Example: the show captures 4, a hide during loading
        /// makes it 5, and the resumed show returns without touching the UI.
        /// </summary>
        private int _showSeq;

        /// <summary>
        /// Three markers, in Round1..Round3 order, assigned in InitializeUI.
        /// </summary>
        private Image[] _rounds;
        private Image _imgRound1;
        private Image _imgRound2;
        private Image _imgRound3;

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Re-arms the leave buttons for this showing.
            _isLeaving = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            // Invalidates any show that is still waiting on LoadSkin.
            _showSeq++;

            if (_resultAward != null)
            {
                _resultAward.SetActive(false);
            }

            // These fields are dereferenced without checks, so InitializeUI must have assigned
            // them before any hide runs.
            btn_Again.SetActive(false);
            btn_BackLobby.SetActive(false);
            btn_ResultData.SetActive(false);

            // The null-conditionals skip a missing character or module instead of throwing.
            _characterDefeat?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterDefeat?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();


            _characterDefeat?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();
        }

        /// <summary>
        /// Because this is async void, the event dispatcher regains control at the first await;
        /// everything after LoadSkin runs later, when the skins finish loading.
        /// </summary>
        public async void OnEventTrigger(CanvasFriendPKQualifyingDefeatEvent events)
        {
            switch (events.Type)
            {
                case CanvasFriendPKQualifyingDefeatEventType.HideCanvas:
                    HideCanvas();
                    break;

                case CanvasFriendPKQualifyingDefeatEventType.ShowQualifyingCanvas:
                    ShowCanvas();

                    {
                        // The round label is only written when the node exists under this canvas.
                        var txtRound = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetComponent<Text>();
                        if (txtRound != null)
                        {
                            txtRound.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8208");
                        }
                    }

                    {
                        var txtBlack = Utilities.Select(RootTransformCache, transform, "txt_Black")?.GetComponent<Text>();
                        if (txtBlack != null)
                        {
                            var str = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("825"); 
                            
                            // An empty localization result keeps the label's existing text.
                            if (!string.IsNullOrEmpty(str))
                            {
                                txtBlack.text = str;
                            }
                        }    
                    }
                    
                    // Cleared up front so that awards from the previous showing cannot leak into a
                    // run that stops early.
                    _resultAwardList = new List<ResultAward>();
                    var seq = _showSeq;

                    List<SkeletonDataAsset> skins;

                    // A failed skin load is logged, and the screen continues with no skins rather
                    // than aborting.
                    try
                    {
                        skins = await LoadSkin();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        skins = new List<SkeletonDataAsset>();
                    }

                    // A hide happened while skins were loading, so this showing is stale.
                    if (seq != _showSeq)
                    {
                        return;
                    }

                    // Missing finish info is treated as zero rounds.
                    var results = GameData.Inst.TableFinishInfo?.TableResults ?? new List<TableResultInfo>();

                    var roundResults = new List<int>();

                    // Collects this player's ResultType for each table result, in order. Example:
                    // three rounds in which the player's types are 0, 1, 1 give roundResults [0,
                    // 1, 1].
                    foreach (var result in results)
                    {
                        if (result?.Players != null)
                        {
                            foreach (var playerResult in result.Players)
                            {
                                if (playerResult.Account == CacheData.Inst.SelfInfo.Account)
                                {
                                    roundResults.Add(playerResult.ResultType);
                                }
                            }
                        }
                    }

                    // 先隱藏所有局次標記
                    foreach (var round in _rounds)
                    {
                        round.gameObject.SetActive(false);
                    }

                    // 按實際局數顯示勝敗
                    for (int i = 0; i < roundResults.Count && i < _rounds.Length; i++)
                    {
                        // At most three results are shown. Example: roundResults [1, 0] shows
                        // Round1 with _spriteRound[1] and Round2 with _spriteRound[0], and leaves
                        // Round3 hidden.
                        var resultType = roundResults[i];
                        if (_spriteRound != null && resultType >= 0 && resultType < _spriteRound.Length)
                        {
                            _rounds[i].sprite = _spriteRound[resultType];
                            _rounds[i].gameObject.SetActive(true);
                        }
                    }

                    Player playerDefeatInfo = null;

                    // The match here uses UserPlayerData.Account; if several entries match, the
                    // last one wins.
                    foreach (var resultPlayer in (GameData.Inst.TableFinishInfo?.Players ?? new List<Player>()))
                    {
                        if (resultPlayer.Account == GameData.Inst.UserPlayerData.Account)
                        {
                            playerDefeatInfo = resultPlayer;
                        }
                    }

                    // 防呆：拿不到自己的 PlayerInfo 就不繼續後面播放，避免 NRE 導致整段動畫沒播
                    if (playerDefeatInfo == null)
                    {
                        Debug.LogWarning($"[CanvasFriendPKQualifyingDefeat] TableFinishInfo.Players 查無 Account={GameData.Inst.UserPlayerData.Account}");
                        // Only the back button is offered; break exits the switch, skipping module
                        // setup and PlaySpine.
                        btn_BackLobby.SetActive(true);
                        break;
                    }

                    // A new list is built, so appending activity awards below does not change the
                    // player's own Awards collection.
                    _resultAwardList = playerDefeatInfo.Awards != null
                        ? new List<ResultAward>(playerDefeatInfo.Awards)
                        : new List<ResultAward>();

                    if (playerDefeatInfo.Activitys != null && playerDefeatInfo.Activitys.Count > 0)
                    {
                        foreach (var activity in playerDefeatInfo.Activitys)
                        {
                            if (activity?.Awards != null)
                            {
                                foreach (var award in activity.Awards)
                                {
                                    // Each activity award is tagged with its ActivityID as a
                                    // string; this writes to the award objects themselves, which
                                    // are shared with the player data.
                                    award.TypeKey = $"{activity.ActivityID}";
                                    _resultAwardList.Add(award);
                                }
                            }
                        }
                    }

                    // True whenever base or activity awards exist.
                    var is_award_show = false;

                    if (_resultAwardList.Count > 0)
                    {
                        is_award_show = true;
                    }
                    else
                    {
                        is_award_show = false;
                    }

                    // Every fraction module gets the loaded skins, the "defeat" mode and the round
                    // results before the animation starts.
                    foreach (var module in _characterDefeat.FindModules<FriendPKResultFractionAnimationModule>())
                    {
                        module.SetDataMain(skins, "defeat", roundResults);
                    }

                    if (is_award_show)
                    {
                        // Award data is pushed only when there is something to show.
                        _characterDefeat.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
                    }

                    PlaySpine();
                    break;


            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.FilterOff:
                    HideCanvas();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // GetOrAddComponent guarantees a Character exists, even if none was placed in the
            // scene.
            _characterDefeat = gameObject.GetOrAddComponent<Character>();
            var resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            var awardPanel = Utilities.Select(RootTransformCache, transform, "ResultAward");
            // Both panels are attached before Initialization runs, so that call sees them among
            // the character's modules.
            _characterDefeat.AdditionalModuleList = new List<GameObject>();
            _characterDefeat.AdditionalModuleList.Add(resultFraction);
            _characterDefeat.AdditionalModuleList.Add(awardPanel);
            _characterDefeat.Initialization();
            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");

            btn_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");

            // Attaches CloseHintFlash to the back button's label.
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));

            btn_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");

            btn_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");

            // GetComponent is called without a null guard, so these three paths must exist in the
            // hierarchy.
            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive").GetComponent<Image>();
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive").GetComponent<Image>();
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive").GetComponent<Image>();

            // This order maps roundResults[i] to Round(i+1).
            _rounds = new Image[3];
            _rounds[0] = _imgRound1;
            _rounds[1] = _imgRound2;
            _rounds[2] = _imgRound3;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            var btnBackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            // Each button gets a sound-playing click handler wired to its action.
            btnBackLobby.AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;

            var btnReTry = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btnReTry.AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;

            var btnResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");
            btnResultData.AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<CanvasFriendPKQualifyingDefeatEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasFriendPKQualifyingDefeatEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // The canvas starts hidden, with no buttons, until a show event arrives.
            btn_BackLobby.SetActive(false);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(false);

            HideCanvas();
        }
        /// <summary>
        /// Set by either leave action and cleared only in ShowCanvas, so repeated clicks within one
        /// showing do nothing.
        /// </summary>
        bool _isLeaving = false;

        private void DoBackLobby()
        {
            if (_isLeaving) return;
            _isLeaving = true;

            // Both branches trigger the same QuitRoom event; EnterRecord is only cleared when it
            // was set.
            GameData.Inst.QuitGame();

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

        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;

            GameData.Inst.QuitGame();

            // Previous round results are dropped before a new match starts.
            GameData.Inst.TableResultList.Clear();
            // A friend PK reopens the invite to the same opponent by PlayerID. Otherwise the
            // qualifying match UI opens, and its callback ends the waiting state and navigates the
            // lobby there.
            if (GameData.Inst.IsFriendPK)
            {
                BaseCreate.Inst.CloneInviteFriendPK(() => { BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID); });
            }
            else
            {
                UICreationService.Inst.OpenQualifyingFightMatch(() =>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.QualifyingFightMatch);
                });
            }
        }

        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasQualifying);
        }

        private void Refresh()
        {
            // Forwards to the award module's Refresh.
            _characterDefeat.FindModule<ResultAwardModule>().Refresh();
        }

        private void PlaySpine()
        {
            // On this defeat screen the retry button stays hidden, while back and result-data
            // become available as soon as the animation starts.
            btn_BackLobby.SetActive(true);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(true);

            SoundEvent.Trigger(SoundEventType.PlayBGM, SceneType.Other, SoundStateType.Result, "result");

            var is_award_show = false;

            if (_resultAwardList.Count > 0)
            {
                is_award_show = true;
            }

            // The flag tells the fraction animation whether awards follow. Its completion callback
            // shows and animates the award panel only when awards exist, then reveals the score
            // panel. Forget discards the returned UniTask.
            _characterDefeat.FindModule<FriendPKResultFractionAnimationModule>().PlayAnimation(is_award_show, "defeat",()=>
            {
                if (_resultAwardList.Count>0)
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
            }).Forget();
        }

        private async UniTask<List<SkeletonDataAsset>> LoadSkin()
        {
            // Only this player's entries contribute skins; each SkinID becomes "{id}_character".
            // Example: SkinID [12, 30] loads "12_character" and "30_character".
            var players = CacheData.Inst.TableAnimation.Players;
            var tasks = new List<UniTask<SkeletonDataAsset>>();

            foreach (var player in players)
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

            // WhenAll returns the assets in task order and completes immediately with an empty
            // array when no skins were requested.
            var skins = await UniTask.WhenAll(tasks);
            return new List<SkeletonDataAsset>(skins);
        }

        private UniTask<SkeletonDataAsset> LoadSkinAsync(string skinId)
        {
            // Turns the callback-based loader into a UniTask. TrySetResult ignores any repeat
            // callback, and if the callback never fires, the awaiting show never resumes.
            var tcs = new UniTaskCompletionSource<SkeletonDataAsset>();

            GameSkinCacheData.Inst.LoadDataAsset(skinId, true, (v) =>
            {
                tcs.TrySetResult(v);
            });

            return tcs.Task;
        }
    }

}
