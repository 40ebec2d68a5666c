/*
 * Runs the victory result screen. Event handlers open or close it. HandleShowCanvas sends friend,
 * story and club-boss matches down one path and ranked matches down another; each path fills
 * _resultAwardList and the modules hosted on a Character component. PlaySpine then starts the
 * fraction animation, and its completion callback decides whether the award panel appears.
 * _isLeaving is reset by ShowCanvas and set by the leave buttons to block repeated clicks.
 * InitializeUI builds _daily and _gradeRewardPopup, so it must run before click wiring, HideCanvas
 * or any showing, because those dereference the nodes and helpers it creates.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Spine;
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
    /// Listens for four event types and is subscribed to them only between RegisterEvent and
    /// UnregisterEvent; every handler except the show request funnels into HideCanvas.
    /// </summary>
    public class CanvasSocietiesVictory : BaseUIController, IEventListener<CanvasSocietiesVictoryEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        #region 常數

        /// <summary>
        /// Result type string passed to both the fraction modules and the fraction animation, so
        /// setup and playback agree on the victory variant.
        /// </summary>
        private const string ResultTypeVictory = "victory";
        private const string NodeResultFraction = "ResultFraction";
        private const string NodeResultAward = "ResultAward";
        private const string NodeBtnBlankClose = "btn_BlankClose";
        private const string NodeTxtBlankClose = "txt_Black";
        /// <summary>
        /// Localization key for the tap-to-close hint text, applied in ApplyTitleLocalization.
        /// </summary>
        private const string MsgBlankClose = "825";
        private const string NodeBtnAgain = "btn_Again";
        private const string NodeBtnResultData = "btn_ResultData";

        /// <summary>
        /// In a tutorial at this step HandleShowCanvas returns before anything is shown, so no
        /// header, buttons or animation appear.
        /// </summary>
        private const int TutorialStepSkip = 0;
        /// <summary>
        /// Only at this tutorial step does leaving the screen start the nickname tutorial; other
        /// tutorial steps just quit the game.
        /// </summary>
        private const int TutorialStepNickname = 2;
        #endregion

        #region Inspector 序列化欄位

        [SerializeField]
        private SpriteAtlas _rankSprites;

        /// <summary>
        /// Score icon atlas read only by GetSpriteScore; if it is unassigned, score sprites come
        /// out null.
        /// </summary>
        [SerializeField]
        private SpriteAtlas _scoreSprites;

        /// <summary>
        /// These day/week sprites and the rank badges go straight into the SocietiesResultDaily
        /// constructor in InitializeUI.
        /// </summary>
        [SerializeField]
        private Sprite _spriteTitleBarDay;

        [SerializeField]
        private Sprite _spriteTitleBarWeek;

        [SerializeField]
        private Sprite _spriteResultWordDay;

        [SerializeField]
        private Sprite _spriteResultWordWeek;

        [SerializeField]
        private Sprite[] _spriteRankBadges;

        #endregion

        #region UI node references

        /// <summary>
        /// Added to this GameObject in InitializeUI; every FindModule/FindModules call in this
        /// class looks up result modules through it.
        /// </summary>
        private Character _characterVictory;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBlankClose;
        private GameObject _btnAgain;
        private GameObject _btnResultData;

        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtBlankClose;

        #endregion

        #region Composition

        /// <summary>
        /// Daily-settlement helper: Apply, ApplyHeader, reward board, entrance transition and rank
        /// badge state; reset on every HideCanvas.
        /// </summary>
        private SocietiesResultDaily _daily;
        /// <summary>
        /// Rank-reward popup; while it is open, DoBackLobby ignores clicks on the close area
        /// beneath it.
        /// </summary>
        private SocietiesGradeRewardPopup _gradeRewardPopup;

        #endregion

        #region 事件處理

        /// <summary>
        /// Only the close request acts; every other lobby event type is ignored.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseCanvasSocietiesVictory)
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
            // Re-arms the button handlers on each showing, since a leave action leaves the flag
            // set until the canvas is shown again.
            _isLeaving = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            // 還原本場「日計結算」暫存：觀看者再進別戰隊、或回大廳再進，不殘留舊值
            _daily?.Reset();
            // Closes the grade popup and any item info panel so neither outlives the result
            // screen.
            CloseSubPopups();

            // Buttons and the award panel start hidden; PlaySpine and OnFractionAnimationComplete
            // turn them back on for the next result.
            _resultAward.SetActive(false);
            _btnAgain.SetActive(false);
            _btnBlankClose.SetActive(false);
            _btnResultData.SetActive(false);

            // Each of the three modules is reset so a later showing restarts from a clean state;
            // the null-conditionals keep this from throwing if the Character is not yet present.
            ResultAwardModule resultAwardModule = _characterVictory?.FindModule<ResultAwardModule>();
            resultAwardModule?.ResetModule();

            ResultFractionAnimationModule resultFractionAnimationModule = _characterVictory?.FindModule<ResultFractionAnimationModule>();
            resultFractionAnimationModule?.ResetModule();

            ResultFractionModule resultFractionModule = _characterVictory?.FindModule<ResultFractionModule>();
            resultFractionModule?.ResetModule();
        }

        /// <summary>
        /// A show request goes through HandleShowCanvas, which may still decline to show the canvas
        /// (tutorial first battle).
        /// </summary>
        public void OnEventTrigger(CanvasSocietiesVictoryEvent events)
        {
            switch (events.Type)
            {
                case CanvasSocietiesVictoryEventType.ShowCanvas:
                    HandleShowCanvas(events.PlayerResult);
                    break;

                case CanvasSocietiesVictoryEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.PracticeBattle)
            {
                HideCanvas();
            }
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// The two result nodes are given to the Character as extra modules before Initialization
        /// runs; the same objects are then kept as direct references for SetActive calls.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _characterVictory = gameObject.GetOrAddComponent<Character>();
            GameObject resultFractionObj = RootTransformCache.Select(transform, NodeResultFraction);
            GameObject resultAwardObj = RootTransformCache.Select(transform, NodeResultAward);
            _characterVictory.AdditionalModuleList = new List<GameObject> { resultFractionObj, resultAwardObj };
            _characterVictory.Initialization();

            _resultFraction = resultFractionObj;
            _resultAward = resultAwardObj;

            _btnBlankClose = RootTransformCache.Select(transform, NodeBtnBlankClose);
            // Attaches the flashing hint to the close text child found under the close button.
            CloseHintFlash.Attach(_btnBlankClose.transform.Find(NodeTxtBlankClose));
            _btnAgain = RootTransformCache.Select(transform, NodeBtnAgain);
            _btnResultData = RootTransformCache.Select(transform, NodeBtnResultData);

            // Title texts are optional: a missing node leaves the field null, which
            // ApplyTitleLocalization checks. The close text uses GetComponent, so it stays null if
            // that node has no Text.
            _txtAgainTitle = RootTransformCache.Select(transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = RootTransformCache.Select(transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtBlankClose = RootTransformCache.Select(transform, NodeTxtBlankClose)?.GetComponent<Text>();

            // Must exist before InitializeUIClickEvent, which reads its RankBadgeNode.
            _daily = new SocietiesResultDaily(RootTransformCache, transform,
                _spriteTitleBarDay, _spriteTitleBarWeek,
                _spriteResultWordDay, _spriteResultWordWeek,
                true, _spriteRankBadges);

            _gradeRewardPopup = new SocietiesGradeRewardPopup(RootTransformCache, transform);
        }

        /// <summary>
        /// Called on every show so the titles follow the current language; any text that was not
        /// found is skipped.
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

            if (_txtBlankClose != null)
            {
                _txtBlankClose.text = LocalizationMGR.Inst.GetLocalizedString(MsgBlankClose);
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Each button's click component is added here, and each routes to its own handler; all
            // three handlers are guarded elsewhere by _isLeaving or other state.
            RootTransformCache.Select(transform, NodeBtnBlankClose).AddComponent<ClickEventWithSound>().OnClickCall = () => DoBackLobby();
            RootTransformCache.Select(transform, NodeBtnAgain).AddComponent<ClickEventWithSound>().OnClickCall = () => OnClickAgain();
            RootTransformCache.Select(transform, NodeBtnResultData).AddComponent<ClickEventWithSound>().OnClickCall = () => OnClickResultData();

            // 賽季段位 icon 點擊 → 查所屬段位的 Reward
            if (_daily.RankBadgeNode != null)
            {
                // The badge is wired only if the daily helper found the node; the handler also
                // checks HasRankBadge at click time.
                _daily.RankBadgeNode.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OnClickRankBadge();
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<CanvasSocietiesVictoryEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            // Mirrors RegisterEvent exactly so no event type keeps a reference to this controller.
            EventMGR.UnSubscribe<CanvasSocietiesVictoryEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // Starts with all result panels and buttons off, then runs the full HideCanvas reset
            // so the first showing begins clean.
            _btnBlankClose.SetActive(false);
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(false);
            _resultAward.SetActive(false);
            HideCanvas();
        }

        #endregion

        #region Result Handling

        /// <summary>
        /// _daily.Apply runs before branching because the friend/story path reads
        /// _daily.HideRewardCards; ApplyHeader and PlaySpine run after either path, once the award
        /// list is final.
        /// </summary>
        private void HandleShowCanvas(Player playerResult)
        {
            ApplyTitleLocalization();

            _daily.Apply();

            // True for friend PK or any PvE or club-boss type; for example, a non-friend
            // ClubDailyBoss match still takes the story path.
            bool isFriendOrStory = GameData.Inst.IsFriendPK
                || CacheData.Inst.GetCardGameType() == CardGameType.Pve
                || CacheData.Inst.GetCardGameType() == CardGameType.PveSingle
                || CacheData.Inst.GetCardGameType() == CardGameType.ClubDailyBoss
                || CacheData.Inst.GetCardGameType() == CardGameType.ClubDailyBossSingle;

            if (isFriendOrStory)
            {
                ShowCanvas();
                HandleFriendOrStoryResult(playerResult);
            }
            else
            {
                // 教程首次戰鬥 → 不顯示結算畫面
                if (TutorialData.Inst.IsTutorial && TutorialData.Inst.TutorialStep == TutorialStepSkip)
                {
                    return;
                }

                // 教程進行中不顯示結算獎勵
                if (TutorialData.Inst.IsTutorial)
                {
                    // Hides the award panel up front; OnFractionAnimationComplete also keeps it
                    // hidden during a tutorial.
                    _resultAward.SetActive(false);
                }

                ShowCanvas();
                HandleRankedResult(playerResult);
            }

            _daily.ApplyHeader();
            PlaySpine();
        }

        private void HandleFriendOrStoryResult(Player playerResult)
        {
            // The looked-up list is copied into a new list, so appending activity awards does not
            // grow the source list.
            List<ResultAward> finalAwards = GetStoryAwards(playerResult);
            bool hasAwards = finalAwards != null && finalAwards.Count > 0;
            _resultAwardList = hasAwards
                ? new List<ResultAward>(finalAwards)
                : new List<ResultAward>();

            // Activity awards are appended after the base awards, and each award object is tagged
            // with its activity ID as TypeKey, e.g. ActivityID 12 gives "12". This modifies the
            // award objects inside playerResult.
            if (playerResult.Activitys != null)
            {
                if (playerResult.Activitys.Count > 0)
                {
                    hasAwards = true;
                }

                foreach (ResultActivity activity in playerResult.Activitys)
                {
                    if (activity?.Awards != null)
                    {
                        foreach (ResultAward award in activity.Awards)
                        {
                            award.TypeKey = $"{activity.ActivityID}";
                            _resultAwardList.Add(award);
                        }
                    }
                }
            }

            // 日計：隱藏獎勵卡時，獎勵格清空
            if (_daily.HideRewardCards)
            {
                // Replaced after the merge, so the award module gets an empty list and PlaySpine
                // later sees Count 0, giving hasAward false.
                _resultAwardList = new List<ResultAward>();
            }

            ResultAwardModule resultAwardModule = _characterVictory?.FindModule<ResultAwardModule>();
            resultAwardModule?.SetAward(_resultAwardList);

            SkeletonDataAsset skinNode = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;

            // Without skin data the fraction modules are left untouched, but the award list above
            // has already been set.
            if (skinNode == null)
            {
                return;
            }

            // Every fraction module gets the skin and victory type only; this path passes no score
            // or experience data.
            foreach (ResultFractionModule module in _characterVictory.FindModules<ResultFractionModule>())
            {
                module.SetDataMain(skinNode, ResultTypeVictory);
            }
        }

        /// <summary>
        /// Club boss order: the daily self result, falling back to playerResult; its ClubDailyBoss
        /// awards if non-empty; else this account's entry in TableFinishCDB; else
        /// playerResult.Awards. PvE looks for this account in TableFinishPve; any other type
        /// returns playerResult.Awards. The result may be null, which the caller checks.
        /// </summary>
        private List<ResultAward> GetStoryAwards(Player playerResult)
        {
            if (CacheData.Inst.GetCardGameType() == CardGameType.ClubDailyBoss ||
                CacheData.Inst.GetCardGameType() == CardGameType.ClubDailyBossSingle)
            {
                Player resultPlayer = SocietiesResultDaily.GetSelfResult() ?? playerResult;
                List<ResultAward> clubBossAwards = resultPlayer?.ClubDailyBoss?.Awards;
                if (clubBossAwards != null && clubBossAwards.Count > 0)
                {
                    return clubBossAwards;
                }

                TableFinishCDB tableFinishCDB = GameData.Inst.TableFinishCDB;
                if (tableFinishCDB?.Players == null)
                {
                    return playerResult.Awards;
                }

                // Matched by account. A match returns that player's Awards even if empty, e.g. an
                // empty club-boss list plus a CDB row for this account yields that row's awards.
                foreach (CDBPlayer player in tableFinishCDB.Players)
                {
                    if (player.Account == GameData.Inst.UserPlayerData.Account)
                    {
                        return player.Awards;
                    }
                }

                return playerResult.Awards;
            }

            if (CacheData.Inst.GetCardGameType() != CardGameType.Pve && CacheData.Inst.GetCardGameType() != CardGameType.PveSingle)
            {
                return playerResult.Awards;
            }

            TableFinishPve tableFinishPve = GameData.Inst.TableFinishPve;

            if (tableFinishPve?.Players == null)
            {
                return playerResult.Awards;
            }

            foreach (PvePlayer myPlayer in tableFinishPve.Players)
            {
                if (myPlayer.Account == GameData.Inst.UserPlayerData.Account)
                {
                    return myPlayer.Awards;
                }
            }

            return playerResult.Awards;
        }

        /// <summary>
        /// hasAwards is true when either the base awards or the activity list is non-empty. Only
        /// then is the list rebuilt and pushed to the award module; otherwise it stays empty and
        /// the module keeps its reset state.
        /// </summary>
        private void HandleRankedResult(Player playerResult)
        {
            _resultAwardList = new List<ResultAward>();
            bool hasAwards = playerResult.Awards != null && playerResult.Awards.Count > 0;
            if (!hasAwards)
            {
                hasAwards = playerResult.Activitys != null && playerResult.Activitys.Count > 0;
            }

            Sprite spriteNextRank = null;
            // Score bonus value from the player result, passed separately from the experience
            // bonus that ExtractExpData reads.
            float expBonus = playerResult.ScoreAddStateValue;

            if (hasAwards)
            {
                _resultAwardList = playerResult.Awards != null
                    ? new List<ResultAward>(playerResult.Awards)
                    : new List<ResultAward>();

                if (playerResult.Activitys != null && playerResult.Activitys.Count > 0)
                {
                    foreach (ResultActivity activity in playerResult.Activitys)
                    {
                        if (activity?.Awards != null)
                        {
                            foreach (ResultAward award in activity.Awards)
                            {
                                award.TypeKey = $"{activity.ActivityID}";
                                _resultAwardList.Add(award);
                            }
                        }
                    }
                }

                ResultAwardModule resultAwardModule = _characterVictory?.FindModule<ResultAwardModule>();
                resultAwardModule?.SetAward(_resultAwardList);
            }

            SkeletonDataAsset skinNode = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;

            if (skinNode == null)
            {
                return;
            }

            // Character display name comes from looking up the character row by ID and localizing
            // its name ID.
            string characterName = LocalizationMGR.Inst.GetLocalizedString($"{CharacterTable.Inst.FindDataByID(playerResult.CharacterID)?.CHARACTERS_NAME_ID}");

            ExtractExpData(playerResult, out float expBonusUsed, out int beforeLv, out int afterLv,
                out int beforeExp, out int afterExp, out int dailyCharacterExp, out int dailyLimitCharacterExp, out int expUpState);

            foreach (ResultFractionModule module in _characterVictory.FindModules<ResultFractionModule>())
            {
                // Only the module with ID 1 receives the full score/exp data and is refreshed; any
                // other fraction module is skipped on this path.
                if (module.CharacterModuleID == 1)
                {
                    module.SetData(playerResult.NickName, GetSpriteScore(playerResult.BeforeScore),
                        GetSpriteScore(playerResult.AfterScore), spriteNextRank, playerResult.BeforeScore,
                        playerResult.AfterScore, beforeLv, afterLv, beforeExp, afterExp,
                        dailyCharacterExp, dailyLimitCharacterExp, true, skinNode, characterName,
                        playerResult.CharacterID, ResultTypeVictory, expUpState, expBonusUsed,
                        playerResult.ScoreAddState, expBonus, hasAwards);
                    module.Refresh();
                }
            }
        }

        /// <summary>
        /// Every output is zeroed first, so a result without ResultCharacterExpUp reports level 0,
        /// experience 0 and state 0 instead of leaving values unset.
        /// </summary>
        private void ExtractExpData(Player playerResult, out float expBonus, out int beforeLv, out int afterLv,
            out int beforeExp, out int afterExp, out int dailyCharacterExp, out int dailyLimitCharacterExp, out int expUpState)
        {
            expBonus = 0;
            beforeLv = 0;
            afterLv = 0;
            beforeExp = 0;
            afterExp = 0;
            dailyCharacterExp = 0;
            dailyLimitCharacterExp = 0;
            expUpState = 0;

            if (playerResult.ResultCharacterExpUp == null)
            {
                return;
            }

            expBonus = playerResult.ResultCharacterExpUp.ExpUpStateValue;
            beforeLv = playerResult.ResultCharacterExpUp.BeforeLv;
            afterLv = playerResult.ResultCharacterExpUp.AfterLv;
            beforeExp = playerResult.ResultCharacterExpUp.BeforeExp;
            afterExp = playerResult.ResultCharacterExpUp.AfterExp;
            dailyCharacterExp = playerResult.ResultCharacterExpUp.DailyCharacterExp;
            dailyLimitCharacterExp = playerResult.ResultCharacterExpUp.DailyLimitCharacterExp;
            expUpState = playerResult.ResultCharacterExpUp.ExpUpState;
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// The _isLeaving guard stops a second click from quitting twice. Friend PK reopens the
        /// invite to the same enemy player ID. Otherwise each callback creates the next UI in turn:
        /// qualifying round, match character, then loading, and only then opens fight matching.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving)
            {
                return;
            }

            _isLeaving = true;
            GameData.Inst.QuitGame();

            if (GameData.Inst.IsFriendPK)
            {
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID);
                });
            }
            else
            {
                BaseCreate.Inst.CloneQualifyingRoundMatchCharacter(() =>
                {
                    BaseCreate.Inst.CloneFightMatchCharacter(() =>
                    {
                        BaseCreate.Inst.CloneFightLoading(() =>
                        {
                            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter, 0, true);
                        });
                    });
                });
            }
        }

        /// <summary>
        /// Clicks are ignored while leaving or while the grade popup is open. After QuitGame, a
        /// tutorial goes to the tutorial exit and everything else clears the record flag and raises
        /// QuitRoom.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving)
            {
                return;
            }

            // 賽季段位 Reward popup 開啟中 → 點到底下的黑色點選區不當成回館
            if (_gradeRewardPopup != null && _gradeRewardPopup.IsOpened)
            {
                return;
            }

            _isLeaving = true;
            GameData.Inst.QuitGame();

            if (TutorialData.Inst.IsTutorial)
            {
                HandleTutorialBackLobby();
            }
            else
            {
                if (CacheData.Inst.EnterRecord)
                {
                    CacheData.Inst.EnterRecord = false;
                }
                GameEvent.Trigger(GameEventType.QuitRoom);
            }
        }

        /// <summary>
        /// Outside the nickname step nothing more happens here beyond the QuitGame already done by
        /// the caller.
        /// </summary>
        private void HandleTutorialBackLobby()
        {
            if (TutorialData.Inst.TutorialStep == TutorialStepNickname)
            {
                TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname);
                return;
            }
        }

        /// <summary>
        /// Raised by the result data button, which SetButtonVisibilityForSpine hides in tutorials,
        /// records and PvE.
        /// </summary>
        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
        }

        // 點戰隊段位 icon → 顯示該段位的 SocietiesGradeRewardPopup
        private void OnClickRankBadge()
        {
            // Does nothing while leaving or when no badge is shown; otherwise it opens the popup
            // for the current club day boss and the rank held by _daily.
            if (_isLeaving || _daily == null || !_daily.HasRankBadge)
            {
                return;
            }

            _gradeRewardPopup?.Show(GameData.Inst.ClubDayBossID, _daily.Rank);
        }

        // 切戰隊／換場時關掉跟著結算畫面的明細與獎勵 popup
        private void CloseSubPopups()
        {
            _gradeRewardPopup?.Hide();
            ItemEvent.Trigger(ItemEventType.CloseItemInfo);
        }

        #endregion

        #region Spine & Audio

        /// <summary>
        /// The close button is shown and daily input enabled before the animation starts, so the
        /// player can close or tap the badge mid-animation. hasAward mirrors the final award list
        /// count.
        /// </summary>
        private void PlaySpine()
        {
            bool hasAward = false;
            _btnBlankClose.SetActive(true);
            _daily.EnableInput(transform);
            SetButtonVisibilityForSpine();
            PlayResultSound();

            if (_resultAwardList.Count > 0)
            {
                hasAward = true;
            }

            ResultFractionAnimationModule resultFractionAnimationModule = _characterVictory.FindModule<ResultFractionAnimationModule>();

            // 日計結算：我方進戰隊時不重播 Player 翻牌，改由「日計結算 → Player 結算」進場轉場
            resultFractionAnimationModule.EntranceOverride = _daily.IsClubBoss ? (Action<RectTransform, CanvasGroup>)_daily.PlayEntrance : null;

            // EntranceOverride is set to null for non-club-boss results so a previous club-boss
            // transition does not carry over. The task is fire-and-forget, and
            // OnFractionAnimationComplete runs when it finishes.
            resultFractionAnimationModule.PlayAnimation(hasAward, ResultTypeVictory, OnFractionAnimationComplete).Forget();
        }

        /// <summary>
        /// Precedence is tutorial, then record viewing, then game type. For example, Ranked during
        /// friend PK hides Again but shows Result Data; unknown types fall to the default and show
        /// Result Data.
        /// </summary>
        private void SetButtonVisibilityForSpine()
        {
            if (TutorialData.Inst.IsTutorial)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
                return;
            }

            if (CacheData.Inst.EnterRecord)
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
                return;
            }

            switch (CacheData.Inst.GetCardGameType())
            {
                case CardGameType.Ranked:
                case CardGameType.QualifyingRound:
                    _btnAgain.SetActive(!GameData.Inst.IsFriendPK);
                    _btnResultData.SetActive(true);
                    break;

                case CardGameType.Pve:
                case CardGameType.PveSingle:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(false);
                    break;

                case CardGameType.ClubDailyBoss:
                case CardGameType.ClubDailyBossSingle:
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
            // Plays the result sound effect through the event system as a fight-scene SFX.
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Fight, SoundStateType.SFX, "result");
        }

        #endregion

        /// <summary>
        /// A tutorial keeps the award panel hidden and returns before the fraction node is
        /// activated. Club boss shows the award panel and daily board even with an empty list;
        /// ranked and PvE show it only when awards exist.
        /// </summary>
        private void OnFractionAnimationComplete()
        {
            if (TutorialData.Inst.IsTutorial)
            {
                _resultAward.SetActive(false);
                return;
            }

            // Read once, then every case is decided from this single value.
            int cardGameType = CacheData.Inst.GetCardGameType();

            switch (cardGameType)
            {
                case CardGameType.ClubDailyBoss:
                case CardGameType.ClubDailyBossSingle:
                    _resultAward.SetActive(true);
                    _characterVictory.FindModule<ResultAwardModule>().ShowModule();
                    _characterVictory.FindModule<ResultAwardAnimationModule>().PlayAnimation();
                    _daily.ShowRewardArea(); // 顯示日計結算看板
                    _daily.EnableInput(transform);
                    break;

                case CardGameType.Ranked:
                case CardGameType.QualifyingRound:
                case CardGameType.Pve:
                case CardGameType.PveSingle:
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

            // Reached for every non-tutorial type, so the fraction panel is on after any completed
            // animation.
            _resultFraction.SetActive(true);
        }

        #region Helper Methods

        /// <summary>
        /// Icons are resolved only for Ranked with an assigned atlas, by looking up the score's row
        /// in ScoreTable; QualifyingRound or a missing atlas yields null sprites.
        /// </summary>
        private Sprite GetSpriteScore(int score)
        {
            if (CacheData.Inst.GetCardGameType() == CardGameType.Ranked && _scoreSprites != null)
            {
                return _scoreSprites.GetSprite(ScoreTable.Inst.FindDataByScore(score)?.SCORE_ICON ?? "");
            }

            return null;
        }

        /// <summary>
        /// Set by the leave buttons and cleared only in ShowCanvas.
        /// </summary>
        private bool _isLeaving;

        /// <summary>
        /// Starts empty so PlaySpine's Count check works before any result handler runs; each
        /// handler replaces the list rather than clearing it.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();

        #endregion
    }
}
