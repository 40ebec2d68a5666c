/*
 * Shows the victory result screen after a match and lets the player rematch, return to the lobby
 * or open the score details. A CanvasVictoryEvent carrying a Player result starts the flow.
 * HandleShowCanvas picks the friend/story branch or the ranked branch by game type, fills
 * _resultAwardList and configures the ResultFractionModule instances hosted on a Character
 * component. PlaySpine then sets the buttons, plays the result sound and starts the fraction
 * animation, whose completion callback decides whether the award panel appears. InitializeUI must
 * fill the node fields before HideCanvas, InitializeData or any handler runs, since those
 * dereference them without checks. The three event structs at the end each reuse one static
 * instance to send notifications through EventMGR.
 */
using Spine.Unity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using Cysharp.Threading.Tasks;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.Event;
using Utility.Other;
using Utility;
using Utility.UI;

namespace QUAMEDOR
{
    /// <summary>
    /// Subscribed to four event types in RegisterEvent. Lobby HideCanvas, Record HideCanvas and the
    /// fight-match OnMatchOutEffect events all just hide this canvas, and the CanvasVictoryEvent
    /// also carries the show request.
    /// </summary>
    public class CanvasVictory : BaseUIController,
        IEventListener<CanvasVictoryEvent>,
        IEventListener<RecordEvent>,
        IEventListener<FightMatchCharacterEvent>,
        IEventListener<LobbyEvent>
    {
        #region Constants

        /// <summary>
        /// Passed as the result type to SetDataMain, SetData and the fraction animation, so every
        /// module on this screen is driven in victory mode.
        /// </summary>
        private const string ResultTypeVictory = "victory";
        /// <summary>
        /// These node names are resolved with Utilities.Select against the cached hierarchy, so
        /// they must match the object names in the prefab exactly.
        /// </summary>
        private const string NodeResultFraction = "ResultFraction";
        private const string NodeResultAward = "ResultAward";
        /// <summary>
        /// Looked up twice, once in InitializeUI to keep a reference and again in
        /// InitializeUIClickEvent to attach the click handler.
        /// </summary>
        private const string NodeBtnBackLobby = "btn_BackLobby";
        private const string NodeBtnAgain = "btn_Again";
        private const string NodeBtnResultData = "btn_ResultData";

        /// <summary>
        /// Compared against TutorialData.TutorialStep. At step 0, HandleShowCanvas returns early in
        /// non-friend, non-story modes. At step 2, returning to the lobby starts the nickname
        /// tutorial.
        /// </summary>
        private const int TutorialStepSkip = 0;
        private const int TutorialStepNickname = 2;

        /// <summary>
        /// Compared with CacheData.GetCardGameType(). GameTypeFriend is separate from the
        /// GameData.IsFriendPK flag: a game of type 1 without that flag goes through the ranked
        /// branch.
        /// </summary>
        private const int GameTypeRankedMatch = 0;
        private const int GameTypeFriend = 1;
        private const int GameTypeStory = 4;
        private const int GameTypeStoryElite = 41;
        private const int GameTypeSocietiesFight = 6;
        private const int GameTypeSocietiesRaid = 9;

        #endregion

        #region Serialized Fields

        [SerializeField] private SpriteAtlas _rankSprites;
        /// <summary>
        /// Read only by GetSpriteScore, and only for ranked games. It may be left unassigned, in
        /// which case the score sprites are null.
        /// </summary>
        [SerializeField] private SpriteAtlas _scoreSprites;

        #endregion

        #region Private Fields

        /// <summary>
        /// Host of the result modules (fraction, fraction animation, award, award animation) found
        /// through FindModule/FindModules after Initialization.
        /// </summary>
        private Character _characterVictory;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBackLobby;
        private GameObject _btnAgain;
        private GameObject _btnResultData;
        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtDailyLimit;
        /// <summary>
        /// Guards against a second leave action. ShowCanvas clears it, and the first of
        /// OnClickAgain or DoBackLobby to run sets it until the next show.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Rebuilt on every shown result. PlaySpine and OnFractionAnimationComplete read its Count
        /// to decide whether award text and the award panel appear.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();

        #endregion

        #region Event Handlers

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.HideCanvas)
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
        /// Clearing the flag here re-enables both leave buttons each time a new result is
        /// displayed.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();

            _isLeaving = false;
        }

        /// <summary>
        /// Turns off the award panel and all three buttons, and resets the three result modules so
        /// the next show starts clean. The fraction node itself is not deactivated here.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();

            _resultAward.SetActive(false);
            _btnAgain.SetActive(false);
            _btnBackLobby.SetActive(false);
            _btnResultData.SetActive(false);

            // The null-conditional calls let this run even when the Character or a given module is
            // absent.
            _characterVictory?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterVictory?.FindModule<ResultFractionAnimationModule>()?.ResetModule();
            _characterVictory?.FindModule<ResultFractionModule>()?.ResetModule();
        }

        public void OnEventTrigger(CanvasVictoryEvent events)
        {
            // Only ShowCanvas and HideCanvas are handled; other event types are ignored.
            switch (events.Type)
            {
                case CanvasVictoryEventType.ShowCanvas:
                    HandleShowCanvas(events.PlayerResult);
                    break;
                case CanvasVictoryEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.HideCanvas)
            {
                HideCanvas();
            }
        }

        #endregion

        #region Lifecycle

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // GetOrAddComponent reuses a Character already on this object instead of adding a
            // second one.
            _characterVictory = gameObject.GetOrAddComponent<Character>();

            // Despite their names, these two variables hold the ResultFraction and ResultAward
            // nodes respectively.
            var txtGoldenDivision = Utilities.Select(RootTransformCache, transform, NodeResultFraction);
            var txtSilverDivision = Utilities.Select(RootTransformCache, transform, NodeResultAward);

            // The two nodes are handed to the Character as extra module sources before
            // Initialization is called. Later lookups for fraction and award modules rely on them.
            _characterVictory.AdditionalModuleList = new List<GameObject> { txtGoldenDivision, txtSilverDivision };
            _characterVictory.Initialization();
            _resultFraction = txtGoldenDivision;
            _resultAward = txtSilverDivision;

            _btnBackLobby = Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby);
            // Attaches the flash effect to the txt_Black child of the back-lobby button.
            CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));
            _btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
            _btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);
            // The null-conditional leaves a title field null when its node is missing, and
            // ApplyTitleLocalization skips null fields.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtDailyLimit = Utilities.Select(RootTransformCache, transform, "txt_DailyLimit")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Runs at the start of every HandleShowCanvas, so the titles reflect the current language
        /// each time the screen is shown.
        /// </summary>
        private void ApplyTitleLocalization()
        {
            if (_txtAgainTitle != null) _txtAgainTitle.text = LocalizationMGR.Inst.GetLocalizedString("8209");
            if (_txtResultTitle != null) _txtResultTitle.text = LocalizationMGR.Inst.GetLocalizedString("8210");
            if (_txtDailyLimit != null) _txtDailyLimit.text = LocalizationMGR.Inst.GetLocalizedString("176");
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Wires back-lobby to DoBackLobby, again to OnClickAgain and result-data to
            // OnClickResultData through a sound-playing click component.
            Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby).AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, NodeBtnAgain).AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, NodeBtnResultData).AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<CanvasVictoryEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Mirrors RegisterEvent one for one, so no subscription outlives this controller.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<CanvasVictoryEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Hides the buttons and award panel, then HideCanvas repeats those deactivations and also
        /// resets the modules and the canvas itself.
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

        #endregion

        #region Private Methods - Result Handling

        /// <summary>
        /// 處理顯示結果畫面
        /// </summary>
        private void HandleShowCanvas(Player playerResult)
        {
            ApplyTitleLocalization();
            // Friend PK, or game type 4, 41, 6 or 9, takes the shared friend/story path.
            // Everything else, including type 1 without IsFriendPK, goes through the tutorial
            // checks and then the ranked path. For example, type 6 with IsFriendPK false still
            // takes the first branch.
            if (Singleton<GameData>.Inst.IsFriendPK
                || Singleton<CacheData>.Inst.GetCardGameType() == GameTypeStory
                || Singleton<CacheData>.Inst.GetCardGameType() == GameTypeStoryElite
                || Singleton<CacheData>.Inst.GetCardGameType() == GameTypeSocietiesFight
                || Singleton<CacheData>.Inst.GetCardGameType() == GameTypeSocietiesRaid)
            {
                // 好友對戰和故事模式共用邏輯
                ShowCanvas();
                // ShowCanvas runs first, so _isLeaving is cleared before the result data is
                // applied.
                HandleFriendOrStoryResult(playerResult);
            }
            else
            {
                // 教學中尚未開始教學對戰：跳過
                if (Singleton<TutorialData>.Inst.IsTutorial &&
                    Singleton<TutorialData>.Inst.TutorialStep == TutorialStepSkip)
                {
                    // Returning here skips ShowCanvas and PlaySpine entirely. Nothing is
                    // displayed, and _resultAwardList keeps the previous result's contents.
                    return;
                }
                // 教學中：教學對戰結束，隱藏 ResultAward
                if (Singleton<TutorialData>.Inst.IsTutorial)
                {
                    // Reached in tutorial at any step other than 0; the award panel is hidden
                    // before the canvas appears.
                    _resultAward.SetActive(false);
                }

                ShowCanvas();
                HandleRankedResult(playerResult);
            }

            // Runs for both branches and drives the buttons, sound and animation.
            PlaySpine();
        }

        /// <summary>
        /// 處理好友對戰和故事模式的結果
        /// </summary>
        private void HandleFriendOrStoryResult(Player playerResult)
        {
            // The incoming Awards list is copied into a new list, so appending activity awards
            // does not grow playerResult.Awards. The ResultAward objects themselves are shared.
            var hasAwards = playerResult.Awards != null && playerResult.Awards.Count > 0;

            _resultAwardList = hasAwards
                ? new List<ResultAward>(playerResult.Awards)
                : new List<ResultAward>();

            if (playerResult.Activitys != null)
            {
                if (playerResult.Activitys.Count > 0)
                {
                    hasAwards = true;
                }

                foreach (var activity in playerResult.Activitys)
                {
                    if (activity?.Awards != null)
                    {
                        foreach (var award in activity.Awards)
                        {
                            // Writes the activity ID into the award object itself. This changes
                            // the award instance inside playerResult's activity list, not just the
                            // copy held here.
                            award.TypeKey = $"{activity.ActivityID}";
                            _resultAwardList.Add(award);
                        }
                    }
                }
            }

            // 取得皮膚資料
            var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
            var dataMainSkeletonDataAsset = skinInfo?.Character_DataAsset;

            // This path passes only the skeleton asset and result type, to every
            // ResultFractionModule. It never calls SetAward and gives no score or exp data, unlike
            // the ranked path.
            foreach (ResultFractionModule resultFractionModule in _characterVictory.FindModules<ResultFractionModule>())
            {
                resultFractionModule.SetDataMain(dataMainSkeletonDataAsset, ResultTypeVictory);
            }
        }

        /// <summary>
        /// 處理積分賽的結果
        /// </summary>
        private void HandleRankedResult(Player playerResult)
        {
            // hasAwards is true when either the main award list or the activity list is non-empty.
            // An activity with no awards still counts. Example: Awards null and one activity with
            // null Awards gives hasAwards true but an empty list. SetAward then receives an empty
            // list, and the panel stays hidden later because Count is 0.
            _resultAwardList = new List<ResultAward>();

            // 檢查是否有獎勵
            var hasAwards = playerResult.Awards != null && playerResult.Awards.Count > 0;
            if (!hasAwards)
            {
                hasAwards = playerResult.Activitys != null && playerResult.Activitys.Count > 0;
            }

            // Never assigned in this method, so the rank sprite passed to SetData is always null.
            Sprite spriteRank = null;
            var expectScoreAdd = playerResult.ScoreAddStateValue;

            if (hasAwards)
            {
                _resultAwardList = playerResult.Awards != null
                    ? new List<ResultAward>(playerResult.Awards)
                    : new List<ResultAward>();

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

                // SetAward is only reached when hasAwards is true, and it receives the merged list
                // of main and activity awards.
                _characterVictory?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);
            }

            var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
            var dataMainSkeletonDataAsset = skinInfo?.Character_DataAsset;
            // A missing character row only logs a warning. The name becomes empty and the rest of
            // the setup continues.
            var characterData = Singleton<CharacterTable>.Inst.FindDataByID(playerResult.CharacterID);
            if (characterData == null)
            {
                Debug.LogWarning($"[CanvasVictory] CharacterTable 查無 CharacterID={playerResult.CharacterID}" +
                    $"（Account={playerResult.Account} GameType={Singleton<CacheData>.Inst.GetCardGameType()}），角色名以空字串帶過");
            }
            var characterName = characterData != null
                ? LocalizationMGR.Inst.GetLocalizedString($"{characterData.CHARACTERS_NAME_ID}")
                : string.Empty;

            // All exp values come back as 0 when the result has no ResultCharacterExpUp.
            ExtractExpData(playerResult, out var expBonus,
                out var beforeLv, out var afterLv,
                out var beforeExp, out var afterExp,
                out var dailyCharacterExp, out var dailyLimitCharacterExp,
                out var expUpState);

            foreach (ResultFractionModule resultFractionModule in _characterVictory.FindModules<ResultFractionModule>())
            {
                // Only modules with CharacterModuleID 1 receive the player's data and are
                // refreshed; other fraction modules are left as they were.
                if (resultFractionModule.CharacterModuleID != 1) continue;
                resultFractionModule.SetData(
                    playerResult.NickName,
                    GetSpriteScore(playerResult.BeforeScore),
                    GetSpriteScore(playerResult.AfterScore),
                    spriteRank,
                    playerResult.BeforeScore,
                    playerResult.AfterScore,
                    beforeLv, afterLv,
                    beforeExp, afterExp,
                    dailyCharacterExp, dailyLimitCharacterExp,
                    true,
                    dataMainSkeletonDataAsset,
                    characterName,
                    playerResult.CharacterID,
                    ResultTypeVictory,
                    expUpState,
                    expBonus,
                    playerResult.ScoreAddState,
                    expectScoreAdd,
                    hasAwards);
                // Refresh follows SetData so the module redraws with the values just set.
                resultFractionModule.Refresh();
            }
        }

        /// <summary>
        /// 從 playerResult 提取經驗相關資料
        /// </summary>
        private void ExtractExpData(Player playerResult, out float expBonus,
            out int beforeLv, out int afterLv,
            out int beforeExp, out int afterExp,
            out int dailyCharacterExp, out int dailyLimitCharacterExp,
            out int expUpState)
        {
            // Every out parameter is given a default first because C# requires them all to be
            // assigned before the early return.
            expBonus = 0f;
            beforeLv = 0;
            afterLv = 0;
            beforeExp = 0;
            afterExp = 0;
            dailyCharacterExp = 0;
            dailyLimitCharacterExp = 0;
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

        #endregion

        #region Private Methods - Button Actions

        /// <summary>
        /// 點擊再戰一次
        /// </summary>
        private void OnClickAgain()
        {
            // 若玩家連點「再戰一次」與「返回大廳」，_isLeaving 防止兩條 clone 鏈
            // 同時被啟動導致 Desktop/Desktop(Clone) 同時存在。
            if (_isLeaving) return;
            // Set before QuitGame and the clone chain so a second click during this work is
            // ignored.
            _isLeaving = true;

            // 離開遊戲
            Singleton<GameData>.Inst.QuitGame();

            if (Singleton<GameData>.Inst.IsFriendPK)
            {
                // 好友對戰再戰一次
                Singleton<BaseCreate>.Inst.CloneInviteFriendPK(
                    () => BaseService.InviteFriendPKEvent.Trigger(
                        BaseService.InviteFriendPKEventType.ShowInvite,
                        Singleton<GameData>.Inst.EnemyPlayerData.PlayerID
                    )
                );
            }
            else
            {
                // 重新配對
                Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(
                    () => Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(
                        () => Singleton<BaseCreate>.Inst.CloneFightLoading(
                            () => FightMatchCharacterEvent.Trigger(
                                FightMatchCharacterEventType.OpenFightMatchCharacter,
                                0,
                                true,
                                false,
                                false,
                                0,
                                false
                            )
                        )
                    )
                );
            }
        }

        /// <summary>
        /// 點擊返回大廳
        /// </summary>
        private void DoBackLobby()
        {
            // 封鎖快速連續觸發導致 OnClickAgain 和 DoBackLobby 兩條 clone 鏈
            // 同時啟動、造成 Desktop/Desktop(Clone) 同時存在。
            if (_isLeaving) return;
            _isLeaving = true;

            // 離開遊戲
            Singleton<GameData>.Inst.QuitGame();

            // In tutorial no QuitRoom event is sent; only HandleTutorialBackLobby runs.
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                HandleTutorialBackLobby();
            }
            else
            {
                // Clears the record-entry flag before leaving the room.
                if (Singleton<CacheData>.Inst.EnterRecord)
                {
                    Singleton<CacheData>.Inst.EnterRecord = false;
                }

                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
        }

        /// <summary>
        /// 處理教學時點擊返回大廳
        /// </summary>
        private void HandleTutorialBackLobby()
        {
            // Only step 2 triggers anything. At other tutorial steps, returning after QuitGame
            // does nothing more here.
            if (Singleton<TutorialData>.Inst.TutorialStep == TutorialStepNickname)
            {
                TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname);
            }
        }

        /// <summary>
        /// 點擊計分數
        /// </summary>
        private void OnClickResultData()
        {
            // Opens the score details with a null payload; this screen passes no data of its own.
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvas, null);
        }

        #endregion

        #region Private Methods - Animation & Display

        /// <summary>
        /// 播放 Spine 動畫
        /// </summary>
        private void PlaySpine()
        {
            // The back-lobby button is shown for every result that reaches PlaySpine, before the
            // other button rules.
            _btnBackLobby.SetActive(true);
            GameEvent.Trigger(GameEventType.ResultButtonShow, QuitRoomType.Null);

            var showResultDataButton = false;

            // Looks for the first entry with MatchType 0 and stops there. Its GameScore decides
            // the button: 65 shows the result-data button, while 70 or more does not. Entries
            // after the first match are never checked.
            var dataList = Singleton<CacheData>.Inst.CardGameListInfo?.List;
            if (dataList == null)
            {
                Debug.LogWarning("[CanvasVictory] CardGameListInfo 尚未取得（本 session 未經大廳），積分賽判斷略過");
            }
            else
            {
                foreach (var cardGameInfo in dataList)
                {
                    if (cardGameInfo.MatchType == 0)
                    {
                        if (cardGameInfo.GameScore < 70)
                        {
                            showResultDataButton = true;
                        }

                        break;
                    }
                }
            }

            // When this holds, Again is hidden and result-data shown, and
            // SetButtonVisibilityForSpine is skipped entirely. Tutorial and record sessions are
            // excluded, so they always reach that method.
            if (showResultDataButton && !Singleton<TutorialData>.Inst.IsTutorial && !Singleton<CacheData>.Inst.EnterRecord)
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(true);
            }
            else
            {
                // Tutorial and record results always come here, so their button rules and the
                // tutorial HideBlock event apply.
                SetButtonVisibilityForSpine();
            }

            // 播放結果音效
            PlayResultSound();

            // 播放積分動畫
            var isShowAwardText = _resultAwardList.Count > 0;
            // The award text flag follows the list built for this result. Forget discards the
            // animation task, and OnFractionAnimationComplete runs when the module calls back.
            _characterVictory.FindModule<ResultFractionAnimationModule>().PlayAnimation(isShowAwardText, ResultTypeVictory, OnFractionAnimationComplete).Forget();
        }

        /// <summary>
        /// 根據遊戲模式設置按鈕顯示
        /// </summary>
        private void SetButtonVisibilityForSpine()
        {
            // Checks run in order: tutorial, then record, then game type. Example: type 0 with
            // IsFriendPK true hides Again but shows result-data. Types 6 and 9 fall to the default
            // case.
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
                return;
            }

            if (Singleton<CacheData>.Inst.EnterRecord)
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
                return;
            }

            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                case GameTypeRankedMatch:
                case GameTypeFriend:
                    _btnAgain.SetActive(!Singleton<GameData>.Inst.IsFriendPK);
                    _btnResultData.SetActive(true);
                    break;
                case GameTypeStory:
                case GameTypeStoryElite:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(false);
                    break;
                default:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(true);
                    break;
            }
        }

        /// <summary>
        /// 播放結果音效
        /// </summary>
        private void PlayResultSound()
        {
            SoundEvent.Trigger(
                SoundEventType.PlaySound,
                SceneType.Desktop,
                SoundStateType.Game,
                "result"
            );
        }

        /// <summary>
        /// 動畫完成回調
        /// </summary>
        private void OnFractionAnimationComplete()
        {
            // 教學對戰：不顯示 ResultAward
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                // Returning here skips the ResultFractionDone event and the activation of the
                // fraction node below.
                _resultAward.SetActive(false);
                return;
            }

            // Sent on every non-tutorial completion, before the award decision.
            GameEvent.Trigger(GameEventType.ResultFractionDone, QuitRoomType.Null);
            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                case GameTypeRankedMatch:
                case GameTypeFriend:
                    // 有獎勵時顯示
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
                    // 其他模式：不顯示獎勵區塊
                    _resultAward.SetActive(false);
                    break;
            }

            // 總是顯示積分區塊
            _resultFraction.SetActive(true);
        }

        /// <summary>
        /// Returns a score icon only for ranked games and when the atlas is assigned. A score with
        /// no ScoreTable row falls back to an empty sprite name instead of a null dereference.
        /// </summary>
        private Sprite GetSpriteScore(int score)
        {
            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                case GameTypeRankedMatch:
                    return _scoreSprites != null ? _scoreSprites.GetSprite(Singleton<ScoreTable>.Inst.FindDataByScore(score)?.SCORE_ICON ?? "") : null;
                default:
                    return null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Notification payload for this screen. CanvasVictory reads only Type and PlayerResult; Awards
    /// is carried but not used by the handler shown.
    /// </summary>
    public struct CanvasVictoryEvent
    {
        #region Public Fields

        public CanvasVictoryEventType Type;
        public Player PlayerResult;
        public List<ResultAward> Awards;

        #endregion

        #region Static Fields

        /// <summary>
        /// One static instance is reused for every Trigger call, so each call overwrites the
        /// previous values before sending.
        /// </summary>
        private static CanvasVictoryEvent _event;

        #endregion

        #region Static Methods

        /// <summary>
        /// 触发事件通知
        /// </summary>
        public static void Trigger(
            CanvasVictoryEventType type,
            Player playerResult = null,
            List<ResultAward> awards = null)
        {
            // All three fields are assigned on each call, so omitted optional arguments reset them
            // to null rather than leaving stale values.
            _event.Type = type;
            _event.PlayerResult = playerResult;
            _event.Awards = awards;

            EventMGR.SendNotify(_event);
        }

        #endregion
    }

    public struct CanvasSocietiesDefeatEvent
    {
        #region Public Fields

        public CanvasSocietiesDefeatEventType Type;
        public Player PlayerResult;
        public List<ResultAward> Awards;

        #endregion

        #region Static Fields

        /// <summary>
        /// Shared static instance like the others. Trigger never assigns Awards, so that field
        /// stays at its default.
        /// </summary>
        private static CanvasSocietiesDefeatEvent _event;

        #endregion

        #region Static Methods

        public static void Trigger(
            CanvasSocietiesDefeatEventType type,
            Player playerResult = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;

            EventMGR.SendNotify(_event);
        }

        #endregion
    }

    public struct CanvasSocietiesVictoryEvent
    {
        #region Public Fields

        public CanvasSocietiesVictoryEventType Type;
        public Player PlayerResult;
        public List<ResultAward> Awards;

        #endregion

        #region Static Fields

        /// <summary>
        /// Reused static instance; Trigger assigns all three fields on each call, as in
        /// CanvasVictoryEvent.
        /// </summary>
        private static CanvasSocietiesVictoryEvent _event;

        #endregion

        #region Static Methods

        public static void Trigger(
            CanvasSocietiesVictoryEventType type,
            Player playerResult = null,
            List<ResultAward> awards = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            _event.Awards = awards;

            EventMGR.SendNotify(_event);
        }

        #endregion
    }
}
