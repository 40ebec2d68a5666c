/*
 * Drives the victory results screen, opened and closed through events on the event bus. A show
 * request takes one of two paths: friend PK or card game type 4/41, or the ranked path. Each path
 * builds the award list from the base awards plus every activity's awards, then passes that list
 * and the skin's skeleton data to modules on a Character component set up in InitializeUI.
 * PlaySpine then sets the buttons and plays the fraction animation, whose completion decides
 * whether the award panel appears. Leaving for the lobby may first play pending get-character
 * reveals, with a version counter that stops stale callbacks and timeouts.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasMainVictory : BaseUIController, IEventListener<CanvasMainVictoryEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>, IEventListener<GetCharacterEvent>
    {
        /// <summary>
        /// Result-type key passed both to the fraction modules and to the fraction animation.
        /// </summary>
        private const string ResultTypeVictory = "victory";
        private const string NodeResultFraction = "ResultFraction";
        private const string NodeResultAward = "ResultAward";
        private const string NodeBtnBackLobby = "btn_BackLobby";
        private const string NodeBtnAgain = "btn_Again";
        private const string NodeBtnResultData = "btn_ResultData";
        /// <summary>
        /// At this tutorial step a victory show request returns before anything is displayed.
        /// </summary>
        private const int TutorialStepSkip = 0;
        /// <summary>
        /// At this tutorial step, going back to the lobby starts the nickname part of the tutorial.
        /// </summary>
        private const int TutorialStepNickname = 2;

        [SerializeField] private UnityEngine.U2D.SpriteAtlas _rankSprites;
        /// <summary>
        /// Looked up by the score table's SCORE_ICON name in GetSpriteScore, and only when the card
        /// game type is 0.
        /// </summary>
        [SerializeField] private UnityEngine.U2D.SpriteAtlas _scoreSprites;

        /// <summary>
        /// Hosts the result modules; it is created in InitializeUI, so every FindModule call
        /// depends on that having run.
        /// </summary>
        private Character _characterVictory;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBackLobby;
        private GameObject _btnAgain;
        private GameObject _btnResultData;
        /// <summary>
        /// Rebuilt on every show; its count decides whether the award panel and its animation are
        /// played after the fraction animation.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        /// <summary>
        /// Set by the first Again or BackLobby click so later clicks do nothing; only ShowCanvas
        /// clears it.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Milliseconds (10 s) to wait for the get-character view to open before restoring the ids
        /// and leaving anyway.
        /// </summary>
        private const int GetCharacterOpenTimeoutMs = 10000;
        /// <summary>
        /// True while a lobby exit waits for the get-character view; a GetCharacterEvent Finish
        /// only leaves while this is set.
        /// </summary>
        private bool _leaveAfterGetCharacter;
        /// <summary>
        /// Set when the get-character callback reports it played, which makes the timeout stand
        /// down.
        /// </summary>
        private bool _getCharacterOpened;
        /// <summary>
        /// Bumped by each wait start, hide and leave; callbacks capture it and return if it
        /// changed. Example: a wait starts at 5, the canvas is hidden (6), and the timeout sees 5
        /// != 6 and does nothing.
        /// </summary>
        private int _leaveWaitVersion;

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.OpenLobby)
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
        /// Clearing _isLeaving here re-arms the buttons for the new result.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }

        /// <summary>
        /// Acts only as the end of a pending leave; a Finish with no leave waiting is ignored.
        /// </summary>
        public void OnEventTrigger(GetCharacterEvent events)
        {
            if (events.Type != GetCharacterEventType.Finish || !_leaveAfterGetCharacter)
            {
                return;
            }
            LeaveToLobby();
        }

        /// <summary>
        /// Also cancels any pending leave: clearing the flag and bumping the version make both the
        /// get-character callback and the timeout return. The button and panel fields must already
        /// be set by InitializeUI.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            _leaveAfterGetCharacter = false;
            _leaveWaitVersion++;
            _resultAward.SetActive(false);
            _btnAgain.SetActive(false);
            _btnBackLobby.SetActive(false);
            _btnResultData.SetActive(false);

            // Module resets let the next show start from a clean state; the null-conditionals skip
            // modules that are absent.
            _characterVictory?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterVictory?.FindModule<ResultFractionAnimationModule>()?.ResetModule();
            _characterVictory?.FindModule<ResultFractionModule>()?.ResetModule();
        }

        public void OnEventTrigger(CanvasMainVictoryEvent events)
        {
            switch (events.Type)
            {
                case CanvasMainVictoryEventType.ShowCanvas:
                    HandleShowCanvas(events.PlayerResult);
                    break;
                case CanvasMainVictoryEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.NextOutCam)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// The two result panels are given to the Character before Initialization runs, and the
        /// module lookups elsewhere in this class search that Character.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _characterVictory = gameObject.GetOrAddComponent<Character>();
            var resultFraction = Utilities.Select(RootTransformCache, transform, NodeResultFraction);
            var resultAward = Utilities.Select(RootTransformCache, transform, NodeResultAward);
            _characterVictory.AdditionalModuleList = new List<GameObject> { resultFraction, resultAward };
            _characterVictory.Initialization();

            _resultFraction = resultFraction;
            _resultAward = resultAward;
            _btnBackLobby = Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby);
            // Attaches the hint flash to the back button's txt_Black child.
            CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));
            _btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
            _btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);
            // The title texts stay null when their node is missing, and ApplyTitleLocalization
            // then skips them.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Runs on every show request, so the titles use the language that is current when the
        /// screen opens.
        /// </summary>
        private void ApplyTitleLocalization()
        {
            if (_txtAgainTitle != null)
                _txtAgainTitle.text = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("8209");
            if (_txtResultTitle != null)
                _txtResultTitle.text = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("8210");
        }

        /// <summary>
        /// Each button gets a new ClickEventWithSound routed to DoBackLobby, OnClickAgain or
        /// OnClickResultData.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby).AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, NodeBtnAgain).AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, NodeBtnResultData).AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasMainVictoryEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<GetCharacterEvent>(this);
        }

        /// <summary>
        /// Mirrors RegisterEvent for all five event types.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasMainVictoryEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<GetCharacterEvent>(this);
        }

        /// <summary>
        /// The screen starts hidden, with its buttons and award panel off, until a ShowCanvas event
        /// arrives.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            _btnBackLobby.SetActive(false);
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(false);
            _resultAward.SetActive(false);
            HideCanvas();
        }

        /// <summary>
        /// Localizes the titles, shows the canvas with one of two result paths, and then starts
        /// PlaySpine.
        /// </summary>
        private void HandleShowCanvas(Player playerResult)
        {
            ApplyTitleLocalization();
            if (Singleton<GameData>.Inst.IsFriendPK || Singleton<CacheData>.Inst.GetCardGameType() == 4 || Singleton<CacheData>.Inst.GetCardGameType() == 41)
            {
                ShowCanvas();
                HandleFriendOrStoryResult(playerResult);
            }
            else
            {
                // At tutorial step 0 this returns before ShowCanvas and PlaySpine, so nothing
                // appears.
                if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<TutorialData>.Inst.TutorialStep == TutorialStepSkip)
                    return;

                // The tutorial keeps the award panel off; OnFractionAnimationComplete also keeps
                // it off.
                if (Singleton<TutorialData>.Inst.IsTutorial)
                    _resultAward.SetActive(false);

                ShowCanvas();
                HandleRankedResult(playerResult);
            }
            PlaySpine();
        }

        /// <summary>
        /// Starts from GetStoryAwards, then appends every non-null activity's awards, with each
        /// TypeKey set to its activity ID. Example: activity 12 with two awards adds two entries
        /// with TypeKey "12". Unlike the ranked path, the award module gets the list even when it
        /// is empty.
        /// </summary>
        private void HandleFriendOrStoryResult(Player playerResult)
        {
            var storyAwards = GetStoryAwards(playerResult);
            var useStoryWrapAwards = storyAwards != null && storyAwards.Count > 0;
            // Copies the source list so that appending activity awards does not grow it.
            _resultAwardList = useStoryWrapAwards
                ? new List<ResultAward>(storyAwards)
                : new List<ResultAward>();
            if (playerResult.Activitys != null)
            {
                foreach (var activity in playerResult.Activitys)
                {
                    if (activity?.Awards != null)
                        foreach (var award in activity.Awards)
                        {
                            // Writes the TypeKey onto the award object itself, not onto a copy.
                            award.TypeKey = $"{activity.ActivityID}";
                            _resultAwardList.Add(award);
                        }
                }
            }
            _characterVictory?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);

            var skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true)?.Character_DataAsset;
            // With no skeleton data the fraction modules stay unset, but the awards were already
            // set and PlaySpine still runs afterwards.
            if (skeletonDataAsset == null) return;

            foreach (var resultFractionModule in _characterVictory.FindModules<ResultFractionModule>())
            {
                resultFractionModule.SetDataMain(skeletonDataAsset, ResultTypeVictory);
            }
        }

        /// <summary>
        /// For card types other than 4/41, returns playerResult.Awards. Otherwise returns the
        /// awards of the TableFinishPve player whose Account matches the user's. It falls back to
        /// playerResult.Awards when there is no table, no players or no match. The result may be
        /// null, which callers check.
        /// </summary>
        private List<ResultAward> GetStoryAwards(Player playerResult)
        {
            if (Singleton<CacheData>.Inst.GetCardGameType() != 4 && Singleton<CacheData>.Inst.GetCardGameType() != 41)
                return playerResult.Awards;

            var tableFinishPve = Singleton<GameData>.Inst.TableFinishPve;
            if (tableFinishPve?.Players == null)
                return playerResult.Awards;

            foreach (var pvePlayer in tableFinishPve.Players)
            {
                if (pvePlayer.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
                    return pvePlayer.Awards;
            }

            return playerResult.Awards;
        }

        /// <summary>
        /// The useStoryWrapAwards flag is true when there is any base award or any activity. Only
        /// then does the award module receive a list. Example: Awards null and one activity with 3
        /// awards gives true and a list of 3.
        /// </summary>
        private void HandleRankedResult(Player playerResult)
        {
            _resultAwardList = new List<ResultAward>();
            var useStoryWrapAwards = (playerResult.Awards != null && playerResult.Awards.Count > 0)
                || (playerResult.Activitys != null && playerResult.Activitys.Count > 0);

            Sprite scoreSprite = null;
            var seasonPassScore = playerResult.ScoreAddStateValue;

            if (useStoryWrapAwards)
            {
                _resultAwardList = playerResult.Awards != null
                    ? new List<ResultAward>(playerResult.Awards)
                    : new List<ResultAward>();
                if (playerResult.Activitys != null && playerResult.Activitys.Count > 0)
                {
                    foreach (var activity in playerResult.Activitys)
                    {
                        if (activity?.Awards != null)
                            foreach (var award in activity.Awards)
                            {
                                award.TypeKey = $"{activity.ActivityID}";
                                _resultAwardList.Add(award);
                            }
                    }
                }
                _characterVictory?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);
            }

            var skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true)?.Character_DataAsset;
            if (skeletonDataAsset == null) return;

            // Looks up CHARACTERS_NAME_ID for the player's character and localizes it.
            var characterName = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(
                $"{Singleton<CharacterTable>.Inst.FindDataByID(playerResult.CharacterID)?.CHARACTERS_NAME_ID}");

            // Every exp value is 0 when the result carries no exp data.
            ExtractExpData(playerResult, out var expBonus,
                out var beforeLv, out var afterLv,
                out var beforeExp, out var afterExp,
                out var dailyCharacterExp, out var dailyLimitCharacterExp,
                out var expUpState);

            // Only the module whose CharacterModuleID is 1 receives the full data and is
            // refreshed; any others keep their reset state.
            foreach (var mo in _characterVictory.FindModules<ResultFractionModule>())
            {
                if (mo.CharacterModuleID == 1)
                {
                    // The before and after score sprites come from GetSpriteScore, so both are
                    // null unless the card game type is 0.
                    mo.SetData(playerResult.NickName,
                        GetSpriteScore(playerResult.BeforeScore),
                        GetSpriteScore(playerResult.AfterScore),
                        scoreSprite,
                        playerResult.BeforeScore, playerResult.AfterScore,
                        beforeLv, afterLv,
                        beforeExp, afterExp,
                        dailyCharacterExp, dailyLimitCharacterExp,
                        true,
                        skeletonDataAsset, characterName,
                        playerResult.CharacterID, ResultTypeVictory,
                        expUpState, expBonus,
                        playerResult.ScoreAddState, seasonPassScore, useStoryWrapAwards);
                    mo.Refresh();
                }
            }
        }

        /// <summary>
        /// Zeroes every out value first, so callers get defined values when ResultCharacterExpUp is
        /// null.
        /// </summary>
        private void ExtractExpData(Player playerResult,
            out float expBonus,
            out int beforeLv, out int afterLv,
            out int beforeExp, out int afterExp,
            out int dailyCharacterExp, out int dailyLimitCharacterExp,
            out int expUpState)
        {
            expBonus = 0;
            beforeLv = 0; afterLv = 0;
            beforeExp = 0; afterExp = 0;
            dailyCharacterExp = 0; dailyLimitCharacterExp = 0;
            expUpState = 0;

            if (playerResult.ResultCharacterExpUp == null)
                return;

            expBonus = playerResult.ResultCharacterExpUp.ExpUpStateValue;
            beforeLv = playerResult.ResultCharacterExpUp.BeforeLv;
            afterLv = playerResult.ResultCharacterExpUp.AfterLv;
            beforeExp = playerResult.ResultCharacterExpUp.BeforeExp;
            afterExp = playerResult.ResultCharacterExpUp.AfterExp;
            dailyCharacterExp = playerResult.ResultCharacterExpUp.DailyCharacterExp;
            dailyLimitCharacterExp = playerResult.ResultCharacterExpUp.DailyLimitCharacterExp;
            expUpState = playerResult.ResultCharacterExpUp.ExpUpState;
        }

        /// <summary>
        /// Replays: friend PK reopens the invite flow with the enemy's PlayerID. Otherwise three
        /// clone steps run one after another, each in the previous one's callback, ending with
        /// OpenFightMatchCharacter. _isLeaving stays set, so repeat clicks are ignored.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            // QuitGame runs before either branch.
            Singleton<GameData>.Inst.QuitGame();
            if (Singleton<GameData>.Inst.IsFriendPK)
            {
                Singleton<BaseCreate>.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, Singleton<GameData>.Inst.EnemyPlayerData.PlayerID);
                });
                return;
            }
            Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(() =>
            {
                Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
                {
                    Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                    {
                        FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter);
                    });
                });
            });
        }

        /// <summary>
        /// When a get-character reveal starts, the leave is deferred to its Finish event, its
        /// callback or its timeout.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            if (TryPlayPendingGetCharacterBeforeLeave())
            {
                return;
            }
            LeaveToLobby();
        }

        /// <summary>
        /// Takes the pending ids once by copying and clearing them, then starts a wait stamped with
        /// a new version. If the view played, the Finish event leaves. If it did not play and the
        /// wait is current, the ids are restored and the screen leaves. If the timeout passes
        /// without the view opening, it does the same. Returns true whenever a wait started.
        /// </summary>
        private bool TryPlayPendingGetCharacterBeforeLeave()
        {
            var pendingIds = Singleton<CacheData>.Inst.PendingBattleGetCharacterIds;
            if (pendingIds == null || pendingIds.Count == 0)
            {
                return false;
            }

            var playIds = new List<int>(pendingIds);
            pendingIds.Clear();
            _leaveAfterGetCharacter = true;
            _getCharacterOpened = false;
            var version = ++_leaveWaitVersion;

            Singleton<UICreationService>.Inst.OpenGetCharacterIfWanted(playIds, () =>
            {
                // Tells the caller whether this wait is still the current one, which stops being
                // true after any hide, leave or newer wait.
                return version == _leaveWaitVersion && _leaveAfterGetCharacter;
            }, (played) =>
            {
                if (played)
                {
                    _getCharacterOpened = true;
                    return;
                }

                if (version != _leaveWaitVersion || !_leaveAfterGetCharacter)
                {
                    return;
                }

                // Restores the ids before leaving so that reveals which never played are not lost.
                RequeuePendingGetCharacter(playIds);
                LeaveToLobby();
            });

            // The timeout runs detached; its version check makes it a no-op once anything else
            // ends the wait.
            LeaveIfGetCharacterNotOpened(version, playIds).Forget();
            return true;
        }

        /// <summary>
        /// The delay is cancelled when this component is destroyed. After it, this leaves only if
        /// the wait is still current and the view never opened.
        /// </summary>
        private async UniTaskVoid LeaveIfGetCharacterNotOpened(int version, List<int> playIds)
        {
            await UniTask.Delay(GetCharacterOpenTimeoutMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (version != _leaveWaitVersion || !_leaveAfterGetCharacter || _getCharacterOpened)
            {
                return;
            }

            RequeuePendingGetCharacter(playIds);
            LeaveToLobby();
        }

        /// <summary>
        /// Adds back only ids that are not already pending, so ids queued meanwhile are not
        /// duplicated. Example: pending [7] plus [3, 7] gives [7, 3].
        /// </summary>
        private static void RequeuePendingGetCharacter(List<int> playIds)
        {
            var pendingIds = Singleton<CacheData>.Inst.PendingBattleGetCharacterIds;
            foreach (var characterId in playIds)
            {
                if (!pendingIds.Contains(characterId))
                {
                    pendingIds.Add(characterId);
                }
            }
        }

        /// <summary>
        /// Ends any wait first, so a late callback or timeout cannot run QuitGame a second time. In
        /// the tutorial only the tutorial step handling runs and QuitRoom is not triggered.
        /// </summary>
        private void LeaveToLobby()
        {
            _leaveAfterGetCharacter = false;
            _leaveWaitVersion++;
            Singleton<GameData>.Inst.QuitGame();
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                HandleTutorialBackLobby();
                return;
            }
            if (Singleton<CacheData>.Inst.EnterRecord)
            {
                Singleton<CacheData>.Inst.EnterRecord = false;
            }
            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        /// <summary>
        /// Only the nickname step triggers anything; any other tutorial step leaves with no further
        /// action.
        /// </summary>
        private void HandleTutorialBackLobby()
        {
            if (Singleton<TutorialData>.Inst.TutorialStep == TutorialStepNickname)
                TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname);
        }

        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
        }

        /// <summary>
        /// The back button is always shown. Whether awards exist is fixed before the animation
        /// starts, and the animation's completion calls OnFractionAnimationComplete.
        /// </summary>
        private void PlaySpine()
        {
            _btnBackLobby.SetActive(true);
            SetButtonVisibilityForSpine();
            PlayResultSound();

            var hasAward = _resultAwardList.Count > 0;
            _characterVictory.FindModule<ResultFractionAnimationModule>().PlayAnimation(
                hasAward, ResultTypeVictory, OnFractionAnimationComplete).Forget();
        }

        /// <summary>
        /// Tutorial and record modes hide both extra buttons, and the tutorial also lifts the
        /// block. Otherwise ResultData always shows, and Again shows only for card types 0/1
        /// outside friend PK.
        /// </summary>
        private void SetButtonVisibilityForSpine()
        {
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
            }
            else if (Singleton<CacheData>.Inst.EnterRecord)
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
            }
            else
            {
                switch (Singleton<CacheData>.Inst.GetCardGameType())
                {
                    case 0:
                    case 1:
                        _btnAgain.SetActive(!Singleton<GameData>.Inst.IsFriendPK);
                        _btnResultData.SetActive(true);
                        break;
                    case 4:
                    case 41:
                        _btnAgain.SetActive(false);
                        _btnResultData.SetActive(true);
                        break;
                    default:
                        _btnAgain.SetActive(false);
                        _btnResultData.SetActive(true);
                        break;
                }
            }
        }

        private void PlayResultSound()
        {
            SoundEvent.Trigger(SoundEventType.StartPlaySound, SceneType.Result, SoundStateType.Victory, "result");
        }

        /// <summary>
        /// In the tutorial this returns before _resultFraction is activated. For types 0, 1, 4 and
        /// 41 the award panel and its animation play only if awards exist, and every other type
        /// keeps the panel off.
        /// </summary>
        private void OnFractionAnimationComplete()
        {
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                _resultAward.SetActive(false);
                return;
            }

            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                case 0:
                case 1:
                case 4:
                case 41:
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

            _resultFraction.SetActive(true);
        }

        /// <summary>
        /// Maps a score to its icon through the score table. A missing row falls back to an empty
        /// name.
        /// </summary>
        private Sprite GetSpriteScore(int score)
        {
            if (Singleton<CacheData>.Inst.GetCardGameType() == 0 && _scoreSprites != null)
                return _scoreSprites.GetSprite(Singleton<ScoreTable>.Inst.FindDataByScore(score)?.SCORE_ICON ?? "");
            return null;
        }

    }
}
