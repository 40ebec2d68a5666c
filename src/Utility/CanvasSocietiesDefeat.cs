/*
 * Shows the defeat result screen for several card game modes and is driven entirely by events. A
 * CanvasSocietiesDefeatEvent ShowCanvas routes to HandleShowCanvas, which takes either the
 * friend/PVE/club-practice path or the ranked path to fill _resultAwardList and the ResultFraction
 * modules on a Character component. PlaySpine then turns on buttons and starts the fraction
 * animation, whose completion callback reveals the award panel according to game mode. Lobby
 * entry, match-out, victory-record and explicit hide events all funnel into HideCanvas, which
 * resets the daily panel, popups, buttons and modules. _isLeaving lets only one leaving action run
 * per showing.
 */
using System;
using System.Collections.Generic;
using BaseService;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Subscribes to all four listener interfaces in RegisterEvent and drops them in
    /// UnregisterEvent.
    /// </summary>
    public class CanvasSocietiesDefeat : BaseUIController, IEventListener<CanvasSocietiesDefeatEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Result type key handed both to the fraction modules and to the fraction animation.
        /// </summary>
        private const string ResultTypeDefeat = "defeat";
        private const string NodeResultFraction = "ResultFraction";
        private const string NodeResultAward = "ResultAward";
        private const string NodeBtnBlankClose = "btn_BlankClose";
        private const string NodeTxtBlankClose = "txt_Black";
        /// <summary>
        /// Localization key for the tap-to-close hint text, applied on every showing.
        /// </summary>
        private const string MsgBlankClose = "825";
        private const string NodeBtnAgain = "btn_Again";
        private const string NodeBtnResultData = "btn_ResultData";

        #region 參數

        [SerializeField] private SpriteAtlas _rankSprites;
        /// <summary>
        /// Read only by GetSpriteScore. When it is unassigned, no score sprite is produced.
        /// </summary>
        [SerializeField] private SpriteAtlas _scoreSprites;
        /// <summary>
        /// This sprite and the ones below it are used only by being passed into the
        /// SocietiesResultDaily constructor.
        /// </summary>
        [SerializeField] private Sprite _spriteTitleBarDay;
        [SerializeField] private Sprite _spriteTitleBarWeek;
        [SerializeField] private Sprite _spriteResultWordDay;
        [SerializeField] private Sprite _spriteResultWordWeek;
        [SerializeField] private Sprite[] _spriteRankBadges;

        #endregion

        #region 變數

        /// <summary>
        /// Rebuilt on every showing by one of the two result paths. Its Count later decides whether
        /// the award animation plays.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        /// <summary>
        /// Character found or added on this GameObject in InitializeUI. Every FindModule lookup in
        /// this class searches it.
        /// </summary>
        private Character _characterDefeat;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBlankClose;
        private GameObject _btnAgain;
        private GameObject _btnResultData;

        #region UI綁定參數

        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtBlankClose;

        #endregion

        #region 社團排行榜結算

        /// <summary>
        /// Daily panel helper shared by show, hide, input and animation steps. It is created once
        /// in InitializeUI.
        /// </summary>
        private SocietiesResultDaily _daily;
        private SocietiesGradeRewardPopup _gradeRewardPopup;

        /// <summary>
        /// Set by the first leave or replay click and cleared only by ShowCanvas. Repeated taps
        /// during the transition are ignored.
        /// </summary>
        private bool _isLeaving;

        #endregion

        #endregion

        #region Event

        #region IEventListener<LobbyEvent>

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.OnEnterLobby:
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region IEventListener<FightMatchCharacterEvent>

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    HideCanvas();
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Clearing _isLeaving here re-enables the leave buttons for each new showing.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }

        /// <summary>
        /// Dereferences the node fields without null checks, so it must run only after InitializeUI
        /// has assigned them. InitializeData relies on that order.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();

            _daily?.Reset();
            // Closes the grade reward popup and any item info before the buttons go away, so no
            // popup outlives the screen.
            CloseSubPopups();

            _resultAward.SetActive(false);
            _btnAgain.SetActive(false);
            _btnBlankClose.SetActive(false);
            _btnResultData.SetActive(false);

            // Resets the award, animation and fraction modules so the next showing starts from a
            // blank state.
            _characterDefeat?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterDefeat?.FindModule<ResultFractionAnimationModule>()?.ResetModule();
            _characterDefeat?.FindModule<ResultFractionModule>()?.ResetModule();
        }

        #region IEventListener<CanvasSocietiesDefeatEvent>

        /// <summary>
        /// ShowCanvas carries the player's result into HandleShowCanvas. HideCanvas needs no
        /// payload.
        /// </summary>
        public void OnEventTrigger(CanvasSocietiesDefeatEvent events)
        {
            switch (events.Type)
            {
                case CanvasSocietiesDefeatEventType.ShowCanvas:
                    HandleShowCanvas(events.PlayerResult);
                    break;
                case CanvasSocietiesDefeatEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region IEventListener<RecordEvent>

        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.OnVictoryRecord:
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #endregion

        #region UI

        /// <summary>
        /// Gives the Character the two result nodes before its Initialization call, so those nodes
        /// are already set when it initializes.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _characterDefeat = gameObject.GetOrAddComponent<Character>();
            var resultFraction = Utilities.Select(RootTransformCache, transform, NodeResultFraction);
            var resultAward = Utilities.Select(RootTransformCache, transform, NodeResultAward);
            _characterDefeat.AdditionalModuleList = new List<GameObject> { resultFraction, resultAward };
            _characterDefeat.Initialization();
            _resultFraction = resultFraction;
            _resultAward = resultAward;
            _btnBlankClose = Utilities.Select(RootTransformCache, transform, NodeBtnBlankClose);
            // Attaches the flashing hint to the close text child under the blank-close button.
            CloseHintFlash.Attach(_btnBlankClose.transform.Find(NodeTxtBlankClose));
            _btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
            _btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);

            // Either title may stay null when its node is absent. ApplyTitleLocalization checks
            // for that.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtBlankClose = Utilities.Select(RootTransformCache, transform, NodeTxtBlankClose)?.GetComponent<Text>();

            // Both helpers share this canvas's transform cache so they can find their own nodes.
            _daily = new SocietiesResultDaily(RootTransformCache, transform, _spriteTitleBarDay, _spriteTitleBarWeek, _spriteResultWordDay, _spriteResultWordWeek, false, _spriteRankBadges);
            _gradeRewardPopup = new SocietiesGradeRewardPopup(RootTransformCache, transform);
        }

        /// <summary>
        /// Called on every showing rather than once, so the titles follow the currently selected
        /// language.
        /// </summary>
        private void ApplyTitleLocalization()
        {
            if (_txtAgainTitle != null) _txtAgainTitle.text = LocalizationMGR.Inst.GetLocalizedString("8209");
            if (_txtResultTitle != null) _txtResultTitle.text = LocalizationMGR.Inst.GetLocalizedString("8210");
            if (_txtBlankClose != null) _txtBlankClose.text = LocalizationMGR.Inst.GetLocalizedString(MsgBlankClose);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // The full-screen blank button acts as "back to lobby".
            Utilities.Select(RootTransformCache, transform, NodeBtnBlankClose).AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, NodeBtnAgain).AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, NodeBtnResultData).AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
            // The badge click is wired only when the daily helper found a badge node.
            // OnClickRankBadge still checks HasRankBadge at click time.
            if (_daily.RankBadgeNode != null)
            {
                _daily.RankBadgeNode.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickRankBadge;
            }
        }

        #endregion

        #region Register

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasSocietiesDefeatEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasSocietiesDefeatEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts with all three buttons off, then runs the full HideCanvas reset so the canvas
        /// begins hidden.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            _btnBlankClose.SetActive(false);
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(false);
            HideCanvas();
        }

        #endregion

        #region 私有函式

        /// <summary>
        /// Fixed order: show and localize, let the daily panel apply its state, fill result data,
        /// set the daily header, then start animations. PlaySpine reads _resultAwardList, so
        /// filling must come first.
        /// </summary>
        private void HandleShowCanvas(Player playerResult)
        {
            ShowCanvas();
            ApplyTitleLocalization();
            _daily.Apply();

            // Friend PK and the four PVE/club-practice modes share one path. Every other mode is
            // treated as ranked.
            var result = GameData.Inst.IsFriendPK
                      || CacheData.Inst.GetCardGameType() == CardGameModeType.PveActivity
                      || CacheData.Inst.GetCardGameType() == CardGameModeType.PveActivityHalf6
                      || CacheData.Inst.GetCardGameType() == CardGameModeType.ClubPracticeBoss
                      || CacheData.Inst.GetCardGameType() == CardGameModeType.ClubPractice;
            if (result)
            {
                HandleFriendOrStoryResult(playerResult);
            }
            else
            {
                HandleRankedResult(playerResult);
            }

            _daily.ApplyHeader();
            PlaySpine();
        }

        /// <summary>
        /// Builds the award list from GetStoryAwards plus every activity's awards. Example: two
        /// story awards and one activity with three awards give five entries. The three activity
        /// awards are tagged in place with TypeKey set to that activity's ID as a string.
        /// </summary>
        private void HandleFriendOrStoryResult(Player playerResult)
        {
            var awards = GetStoryAwards(playerResult);
            var hasAward = awards != null && awards.Count > 0;

            // Copies into a new list so that appending activity awards does not change the
            // collection GetStoryAwards returned.
            _resultAwardList = hasAward ? new List<ResultAward>(awards) : new List<ResultAward>();
            if (playerResult.Activitys != null)
            {
                foreach (var activity in playerResult.Activitys)
                {
                    if (activity?.Awards != null)
                    {
                        foreach (var award in activity.Awards)
                        {
                            award.TypeKey = $"{activity.ActivityID}";
                            _resultAwardList.Add(award);
                        }
                    }
                }
            }

            // When the daily panel hides reward cards, the list is emptied. Non-club modes then
            // skip the award animation, but club modes still show the award module on completion.
            if (_daily.HideRewardCards)
            {
                _resultAwardList = new List<ResultAward>();
            }

            _characterDefeat?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);

            var skinInfo = GameSkinCacheData.Inst.GetSkinInfo(true);
            var playerTableCharacter = skinInfo?.Character_DataAsset;
            // With no character data asset, the fraction modules get no data. The caller still
            // goes on to PlaySpine.
            if (playerTableCharacter == null) return;
            // Unlike the ranked path, every ResultFractionModule receives data here, not only the
            // module with ID 1.
            foreach (var module in _characterDefeat.FindModules<ResultFractionModule>())
            {
                module.SetDataMain(playerTableCharacter, ResultTypeDefeat);
            }
        }

        /// <summary>
        /// Picks the award source by mode. For club practice modes: the self result's ClubDailyBoss
        /// awards if that list is non-empty, else the TableFinishCDB entry for the user's account,
        /// else playerResult.Awards. For PVE modes, the same lookup is made in TableFinishPve. Any
        /// other mode uses playerResult.Awards directly. The result may be null.
        /// </summary>
        private List<ResultAward> GetStoryAwards(Player playerResult)
        {
            if (CacheData.Inst.GetCardGameType() == CardGameModeType.ClubPracticeBoss
                || CacheData.Inst.GetCardGameType() == CardGameModeType.ClubPractice)
            {
                // Falls back to the passed-in result when the daily helper has no self result.
                var selfResult = SocietiesResultDaily.GetSelfResult() ?? playerResult;
                var clubAwards = selfResult?.ClubDailyBoss != null ? selfResult.ClubDailyBoss.Awards : null;
                var hasClubAwards = clubAwards != null && clubAwards.Count > 0;
                if (hasClubAwards)
                {
                    return clubAwards;
                }

                var tableInfoCDB = GameData.Inst.TableFinishCDB;
                var cursorPlayerCDB = tableInfoCDB?.Players;
                if (cursorPlayerCDB == null)
                {
                    return playerResult.Awards;
                }

                foreach (var cdbPlayer in cursorPlayerCDB)
                {
                    // The first player whose Account matches the logged-in user wins. A matching
                    // entry's Awards is returned even if it is empty.
                    if (cdbPlayer.Account == GameData.Inst.UserPlayerData.Account)
                    {
                        return cdbPlayer.Awards;
                    }
                }

                return playerResult.Awards;
            }

            var isStoryPK = CacheData.Inst.GetCardGameType() == CardGameModeType.PveActivity
                         || CacheData.Inst.GetCardGameType() == CardGameModeType.PveActivityHalf6;

            if (!isStoryPK)
            {
                return playerResult.Awards;
            }

            var tableInfoPVE = GameData.Inst.TableFinishPve;
            var cursorPlayerPVE = tableInfoPVE?.Players;
            if (cursorPlayerPVE == null)
            {
                return playerResult.Awards;
            }

            foreach (var pvePlayer in cursorPlayerPVE)
            {
                if (pvePlayer.Account == GameData.Inst.UserPlayerData.Account)
                {
                    return pvePlayer.Awards;
                }
            }

            return playerResult.Awards;
        }

        /// <summary>
        /// Fills the awards and then only the fraction module with CharacterModuleID 1. hasAward is
        /// true when either Awards or Activitys is non-empty. Example: Awards null and one activity
        /// with null Awards gives hasAward true, an empty list passed to SetAward, and true passed
        /// to SetData.
        /// </summary>
        private void HandleRankedResult(Player playerResult)
        {
            _resultAwardList = new List<ResultAward>();
            var hasAward = playerResult.Awards != null && playerResult.Awards.Count > 0;
            if (!hasAward)
            {
                hasAward = playerResult.Activitys != null && playerResult.Activitys.Count > 0;
            }

            Sprite levelSprite = null;
            // Score bonus value, forwarded unchanged to SetData as levelBuff.
            var levelBuff = playerResult.ScoreAddStateValue;

            if (hasAward)
            {
                _resultAwardList = playerResult.Awards != null ? new List<ResultAward>(playerResult.Awards) : new List<ResultAward>();
                if (playerResult.Activitys != null && playerResult.Activitys.Count > 0)
                {
                    foreach (var activity in playerResult.Activitys)
                    {
                        if (activity?.Awards != null)
                        {
                            foreach (var award in activity.Awards)
                            {
                                award.TypeKey = $"{activity.ActivityID}";
                                _resultAwardList.Add(award);
                            }
                        }
                    }
                }

                _characterDefeat.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
            }

            var skinInfo = GameSkinCacheData.Inst.GetSkinInfo(true);
            var playerTableCharacter = skinInfo?.Character_DataAsset;
            if (playerTableCharacter == null) return;

            // Looks up the name ID of the result's CharacterID in CharacterTable and uses it as a
            // localization key for the displayed name.
            var displayPlayerName = LocalizationMGR.Inst.GetLocalizedString($"{CharacterTable.Inst.FindDataByID(playerResult.CharacterID)?.CHARACTERS_NAME_ID}");

            // Unpacks the experience block into locals. All of them are zero when the block is
            // missing.
            ExtractExpData(playerResult,
                out var expBonus,
                out var beforeLv, out var afterLv,
                out var beforeExp, out var afterExp,
                out var dailyCharacterExp, out var dailyLimitCharacterExp,
                out var expUpState);

            foreach (var module in _characterDefeat.FindModules<ResultFractionModule>())
            {
                if (module.CharacterModuleID != 1) continue;
                // Before and after scores are each turned into a sprite through GetSpriteScore,
                // which returns null outside DuelCode30.
                module.SetData(playerResult.NickName, GetSpriteScore(playerResult.BeforeScore), GetSpriteScore(playerResult.AfterScore), levelSprite, playerResult.BeforeScore, playerResult.AfterScore,
                    beforeLv, afterLv, beforeExp, afterExp, dailyCharacterExp, dailyLimitCharacterExp, false,
                    playerTableCharacter, displayPlayerName, playerResult.CharacterID, ResultTypeDefeat, expUpState, expBonus, playerResult.ScoreAddState, levelBuff, hasAward);

                // Refresh runs right after SetData so the module redraws with the new values.
                module.Refresh();
            }
        }

        /// <summary>
        /// Every out value is set to zero first, so an absent ResultCharacterExpUp yields level 0,
        /// exp 0 and bonus 0 instead of leaving outputs unassigned.
        /// </summary>
        private void ExtractExpData(Player playerResult, out float expBonus,
            out int beforeLv, out int afterLv, out int beforeExp, out int afterExp, out int dailyCharacterExp, out int dailyLimitCharacterExp, out int expUpState)
        {
            expBonus = 0f;
            beforeLv = 0; afterLv = 0; beforeExp = 0; afterExp = 0;
            dailyCharacterExp = 0; dailyLimitCharacterExp = 0; expUpState = 0;
            if (playerResult.ResultCharacterExpUp == null) return;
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
        /// Ignored while leaving or while the grade reward popup is open. The first tap with the
        /// popup open therefore does not leave.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving) return;
            if (_gradeRewardPopup != null && _gradeRewardPopup.IsOpened) return;

            _isLeaving = true;
            GameData.Inst.QuitGame();
            // Clears the came-from-record flag so the next result screen shows its normal buttons
            // again.
            if (CacheData.Inst.EnterRecord)
            {
                CacheData.Inst.EnterRecord = false;
            }
            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        /// <summary>
        /// Replay. Friend PK opens the invite UI aimed at the previous opponent's PlayerID.
        /// Otherwise three screens are created in sequence, each inside the previous creation's
        /// callback, and the match screen is opened only after the last one exists.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;

            GameData.Inst.QuitGame();

            if (GameData.Inst.IsFriendPK)
            {
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    InviteFriendPKEvent.Trigger(InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID);
                });
                return;
            }

            BaseCreate.Inst.CloneQualifyingRoundMatchCharacter(() =>
            {
                BaseCreate.Inst.CloneFightMatchCharacter(() =>
                {
                    BaseCreate.Inst.CloneFightLoading(() =>
                    {
                        FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter);
                    });
                });
            });
        }

        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
        }

        /// <summary>
        /// Ignored while leaving or when the daily panel has no rank badge. Otherwise it opens the
        /// grade reward popup for the current club day boss and the daily rank.
        /// </summary>
        private void OnClickRankBadge()
        {
            if (_isLeaving || _daily == null || !_daily.HasRankBadge) return;
            _gradeRewardPopup?.Show(GameData.Inst.ClubDayBossID, _daily.Rank);
        }

        /// <summary>
        /// Shared by HideCanvas. It also broadcasts a request to close any open item info panel.
        /// </summary>
        private void CloseSubPopups()
        {
            _gradeRewardPopup?.Hide();
            ItemEvent.Trigger(ItemEventType.CloseItemInfo);
        }

        /// <summary>
        /// Besides starting the animation, this enables the close button and daily input, and sets
        /// the replay and data buttons. When the screen came from a record, both buttons stay off
        /// regardless of mode.
        /// </summary>
        private void PlaySpine()
        {
            _btnBlankClose.SetActive(true);
            _daily.EnableInput(transform);
            if (!CacheData.Inst.EnterRecord)
            {
                SetButtonVisibilityByGameType();
            }
            else
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
            }
            PlayResultSound();

            var hasAward = _resultAwardList.Count > 0;
            var animModule = _characterDefeat.FindModule<ResultFractionAnimationModule>();
            // The entrance override is cleared for non-club-boss results so an override from an
            // earlier club boss showing does not carry over.
            if (_daily.IsClubBoss)
            {
                animModule.EntranceOverride = _daily.PlayEntrance;
            }
            else
            {
                animModule.EntranceOverride = null;
            }
            // The animation runs fire-and-forget. Its completion is handled only through
            // OnFractionAnimationComplete.
            animModule.PlayAnimation(hasAward, ResultTypeDefeat, OnFractionAnimationComplete).Forget();
        }

        /// <summary>
        /// DuelCode30/10 show replay unless it is friend PK, plus result data. PVE modes show
        /// neither. Club practice and every other mode show only result data.
        /// </summary>
        private void SetButtonVisibilityByGameType()
        {
            switch (CacheData.Inst.GetCardGameType())
            {
                case CardGameModeType.DuelCode30:
                case CardGameModeType.DuelCode10:
                    _btnAgain.SetActive(!GameData.Inst.IsFriendPK);
                    _btnResultData.SetActive(true);
                    break;
                case CardGameModeType.PveActivity:
                case CardGameModeType.PveActivityHalf6:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(false);
                    break;
                case CardGameModeType.ClubPracticeBoss:
                case CardGameModeType.ClubPractice:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(true);
                    break;
                default:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(true);
                    break;
            }
        }

        private void PlayResultSound()
        {
            SoundEvent.Trigger(SoundEventType.PlayVoice, SceneType.Arena, SoundStateType.GameResult, "result");
        }

        /// <summary>
        /// Club practice modes always reveal the award module and the daily reward area. DuelCode
        /// and PVE modes reveal awards only when the list is non-empty. Other modes keep the award
        /// node hidden. The fraction node is activated last in every case.
        /// </summary>
        private void OnFractionAnimationComplete()
        {
            switch (CacheData.Inst.GetCardGameType())
            {
                case CardGameModeType.ClubPracticeBoss:
                case CardGameModeType.ClubPractice:
                    _resultAward.SetActive(true);
                    _characterDefeat.FindModule<ResultAwardModule>().ShowModule();
                    _characterDefeat.FindModule<ResultAwardAnimationModule>().PlayAnimation();
                    _daily.ShowRewardArea();
                    _daily.EnableInput(transform);
                    break;
                case CardGameModeType.DuelCode30:
                case CardGameModeType.DuelCode10:
                case CardGameModeType.PveActivity:
                case CardGameModeType.PveActivityHalf6:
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
                    break;
                default:
                    _resultAward.SetActive(false);
                    break;
            }

            _resultFraction.SetActive(true);
        }

        /// <summary>
        /// Produces a sprite only in DuelCode30 with an assigned atlas. It looks up the icon name
        /// of the ScoreTable row for the score and otherwise returns null.
        /// </summary>
        private Sprite GetSpriteScore(int score)
        {
            if (CacheData.Inst.GetCardGameType() == CardGameModeType.DuelCode30 && _scoreSprites != null)
            {
                return _scoreSprites.GetSprite(ScoreTable.Inst.FindDataByScore(score)?.SCORE_ICON ?? "");
            }
            return null;
        }

        #endregion
    }
}
