/*
 * Drives the defeat result screen. A CanvasMainDefeatEvent carrying the player's result is the
 * only thing that fills it, while lobby, match-exit, record and hide events close it.
 * HandleShowCanvas takes one of two paths, friend/story or ranked, and each rebuilds the shared
 * award list and pushes data into the result modules held by a Character component. PlaySpine then
 * sets the buttons, plays the result voice and starts the fraction animation, whose callback
 * reveals the award panel. The back-lobby and again buttons share a leave flag that lets only the
 * first click through until the next ShowCanvas.
 */
using QUAMEDOR;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.Event;
using Utility.UI;

namespace Utility
{
    public class CanvasMainDefeat : BaseUIController,
        IEventListener<CanvasMainDefeatEvent>,
        IEventListener<RecordEvent>,
        IEventListener<FightMatchCharacterEvent>,
        IEventListener<LobbyEvent>
    {
        #region Variables

        /// <summary>
        /// Rebuilt on every show by HandleFriendOrStoryResult or HandleRankedResult. PlaySpine and
        /// OnFractionAnimationComplete then read its count to decide whether the award panel and
        /// award animation appear.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();

        /// <summary>
        /// Result-type tag passed to every module call on this screen (SetDataMain, SetData,
        /// PlayAnimation) so they all receive the same value.
        /// </summary>
        private const string ResultTypeDefeat = "defeat";

        // UI Names
        
        private const string NodeResultFraction = "ResultFraction";
        /// <summary>
        /// Child node names resolved through Utilities.Select. The three button names are looked up
        /// both in InitializeUI and in InitializeUIClickEvent, so a rename only needs changing
        /// here.
        /// </summary>
        private const string NodeResultAward = "ResultAward";
        private const string NodeBtnBackLobby = "btn_BackLobby";
        private const string NodeBtnAgain = "btn_Again";
        private const string NodeBtnResultData = "btn_ResultData";

        [SerializeField]
        private SpriteAtlas _rankSprites;

        /// <summary>
        /// Read only by GetSpriteScore, and only in Qualifying games. When it is unassigned, the
        /// score sprites sent to the fraction module are null.
        /// </summary>
        [SerializeField]
        private SpriteAtlas _scoreSprites;

        #endregion

        #region Fileds

        /// <summary>
        /// Module container on this GameObject, created or reused in InitializeUI. Every
        /// FindModule/FindModules call for the result modules goes through it, so it stays null
        /// until InitializeUI has run.
        /// </summary>
        private Character _characterDefeat;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBackLobby;
        private GameObject _btnAgain;
        private GameObject _btnResultData;
        private Text _txtAgainTitle;
        private Text _txtResultTitle;

        /// <summary> 正在離開戰鬥/回大廳時為 true；防止連點「主選單／再戰」重複觸發 </summary>
        private bool _isLeaving;

        #endregion

        #region OnEventTrigger

        /// <summary>
        /// Only LobbyEventType.OnHide is handled; all other lobby event types are ignored.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.OnHide:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// When the match screen raises OnMatchOutEffect, this screen hides as well.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Clearing _isLeaving on each show re-arms DoBackLobby and OnClickAgain, which set it on
        /// their first click and ignore every later click.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }

        /// <summary>
        /// Besides the base hide, this turns off the award panel and all three buttons and resets
        /// the award, fraction-animation and fraction modules so the next show starts fresh.
        /// _resultAward is null-checked but the button fields are not, so this relies on
        /// InitializeUI having assigned them.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            if (_resultAward != null)
            {
                _resultAward.SetActive(false);
            }
            _btnAgain.SetActive(false);
            _btnBackLobby.SetActive(false);
            _btnResultData.SetActive(false);
            // The null-conditionals let a missing Character or a missing module skip its reset
            // instead of throwing.
            _characterDefeat?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterDefeat?.FindModule<ResultFractionAnimationModule>()?.ResetModule();
            _characterDefeat?.FindModule<ResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// ShowCanvas is the only event that fills the screen; it forwards the attached Player
        /// result to HandleShowCanvas.
        /// </summary>
        public void OnEventTrigger(CanvasMainDefeatEvent events)
        {
            switch (events.Type)
            {
                case CanvasMainDefeatEventType.ShowCanvas:
                    HandleShowCanvas(events.PlayerResult);
                    break;
                case CanvasMainDefeatEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// When the result data view raises OnShowResultData, this screen hides.
        /// </summary>
        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.OnShowResultData:
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region Initialize

        /// <summary>
        /// The ResultFraction and ResultAward nodes are set as the Character's additional module
        /// objects before Initialization is called. The same nodes are then kept as panels that
        /// HideCanvas and OnFractionAnimationComplete switch on and off.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _characterDefeat = gameObject.GetOrAddComponent<Character>();

            // 初始化模組組件
            GameObject resultFractionComponent = Utilities.Select(RootTransformCache, transform, NodeResultFraction);
            GameObject resultAwardComponent = Utilities.Select(RootTransformCache, transform, NodeResultAward);
            _characterDefeat.AdditionalModuleList = new List<GameObject> { resultFractionComponent, resultAwardComponent };
            _characterDefeat.Initialization();
            _resultFraction = resultFractionComponent;
            _resultAward = resultAwardComponent;

            _btnBackLobby = Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby);
            // CloseHintFlash is attached to the back-lobby button's txt_Black child.
            CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));
            _btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
            _btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);
            // Both title texts are optional: a missing node leaves the field null, and
            // ApplyTitleLocalization then skips it.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Called on every show, so the titles are filled again from LocalizationMGR each time the
        /// screen opens.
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
        }

        #endregion

        #region Click Events

        /// <summary>
        /// Each button node is looked up again by name and gets a ClickEventWithSound whose
        /// OnClickCall routes to its handler: back lobby, play again, or result data.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby)
                .AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;

            Utilities.Select(RootTransformCache, transform, NodeBtnAgain)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;
            
            Utilities.Select(RootTransformCache, transform, NodeBtnResultData)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        #endregion

        #region Event Registration

        /// <summary>
        /// Subscribes to exactly the four event types this class implements; UnregisterEvent
        /// removes the same four.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasMainDefeatEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasMainDefeatEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        #endregion

        #region Data Initialization

        /// <summary>
        /// Starts hidden. HideCanvas also resets modules and dereferences the button fields, so
        /// this must run after InitializeUI.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            _btnBackLobby.SetActive(false);
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(false);

            HideCanvas();
        }

        #endregion

        #region Core Logic

        /// <summary>
        /// The order matters: the result handlers build _resultAwardList before PlaySpine, which
        /// reads its count to pass hasResultAward to the animation.
        /// </summary>
        private void HandleShowCanvas(Player playerResult)
        {
            ShowCanvas();
            ApplyTitleLocalization();

            // Friend PK and both story card types take the simple path. Every other game type,
            // such as Qualifying or Normal outside friend PK, is settled as ranked.
            if (GameData.Inst.IsFriendPK || CacheData.Inst.GetCardGameType() == (int)CardType.Story || CacheData.Inst.GetCardGameType() == (int)CardType.StoryGuildBoss)
            {
                // 一般模式結算
                HandleFriendOrStoryResult(playerResult);
            }
            else
            {
                // 排位賽結算
                HandleRankedResult(playerResult);
            }

            PlaySpine();
        }

        /// <summary>
        /// 處理一般對戰/劇情模式結算邏輯
        /// </summary>
        private void HandleFriendOrStoryResult(Player playerResult)
        {
            // 優先使用自己的獎勵
            List<ResultAward> storyAwards = GetStoryAwards(playerResult);
            bool hasAwards = storyAwards != null && storyAwards.Count > 0;
            // The list is a copy, so appending activity awards below never modifies the list that
            // GetStoryAwards returned.
            _resultAwardList = hasAwards ? new List<ResultAward>(storyAwards) : new List<ResultAward>();

            if (playerResult.Activitys != null)
            {
                if (playerResult.Activitys.Count > 0)
                    hasAwards = true;

                foreach (ResultActivity activity in playerResult.Activitys)
                {
                    if (activity?.Awards != null)
                    {
                        foreach (ResultAward award in activity.Awards)
                        {
                            // Each activity award is tagged with its activity ID as TypeKey, for
                            // example ActivityID 12 gives TypeKey "12". This changes the award
                            // objects inside playerResult itself.
                            award.TypeKey = $"{activity.ActivityID}";
                            _resultAwardList.Add(award);
                        }
                    }
                }
            }

            // The list is handed over even when empty; the award panel is only shown later in
            // OnFractionAnimationComplete, and only if the list has entries.
            _characterDefeat?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);

            // 設置角色數據
            var spineAsset = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;
            // Without a skin data asset the fraction modules get no data, but the award list set
            // above stays and HandleShowCanvas still calls PlaySpine.
            if (spineAsset == null) return;

            // Every ResultFractionModule receives SetDataMain here, unlike the ranked path, which
            // fills only the Enemy module.
            foreach (ResultFractionModule moduleItem in _characterDefeat.FindModules<ResultFractionModule>())
            {
                moduleItem.SetDataMain(spineAsset, ResultTypeDefeat);
            }
        }

        /// <summary> PVE 或多人 PVE 時使用伺服器 TableFinishPve 回傳的本人獎勵，否則沿用 playerResult.Awards </summary>
        private List<ResultAward> GetStoryAwards(Player playerResult)
        {
            bool isPve = CacheData.Inst.GetCardGameType() == (int)CardType.Story || CacheData.Inst.GetCardGameType() == (int)CardType.StoryGuildBoss;
            if (!isPve)
                return playerResult.Awards;

            var recordData = GameData.Inst.TableFinishPve;
            if (recordData?.Players == null)
                return playerResult.Awards;

            // The first PVE entry whose Account equals the local user's supplies the awards. If no
            // entry matches, the method falls back to playerResult.Awards, and the caller copes
            // with a null result.
            foreach (PvePlayer pveUserPlayerData in recordData.Players)
            {
                if (pveUserPlayerData.Account == GameData.Inst.UserPlayerData.Account)
                    return pveUserPlayerData.Awards;
            }

            return playerResult.Awards;
        }

        /// <summary>
        /// 處理排位賽結算邏輯
        /// </summary>
        private void HandleRankedResult(Player playerResult)
        {
            // Reset first so awards from an earlier show never carry over when this result has
            // none.
            _resultAwardList = new List<ResultAward>();

            // hasAwards becomes true if there are direct awards or any activity entry at all. An
            // activity whose Awards is null still counts, so hasAwards can be true while the list
            // ends up empty.
            bool hasAwards = playerResult.Awards != null && playerResult.Awards.Count > 0;
            if (!hasAwards)
                hasAwards = playerResult.Activitys != null && playerResult.Activitys.Count > 0;

            // rankSprite stays null in this method, so SetData always receives null for it.
            Sprite rankSprite = null;
            float scoreAddStateValue = playerResult.ScoreAddStateValue;

            if (hasAwards)
            {
                // Copied so the activity awards appended below do not modify playerResult.Awards.
                _resultAwardList = playerResult.Awards != null ? new List<ResultAward>(playerResult.Awards) : new List<ResultAward>();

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

                // No null-conditional here, unlike the friend path: a ResultAwardModule must exist
                // whenever this result has awards.
                _characterDefeat.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
            }

            var spineAsset = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;
            if (spineAsset == null) return;

            // The character's display name comes from its CharacterTable name ID, passed through
            // LocalizationMGR.
            string characterName = LocalizationMGR.Inst.GetLocalizedString(
                $"{CharacterTable.Inst.FindDataByID(playerResult.CharacterID)?.CHARACTERS_NAME_ID}");

            // All experience values default to zero when the result carries no
            // ResultCharacterExpUp.
            ExtractExpData(playerResult, out float expBonus, out int beforeLv, out int afterLv,
                out int beforeExp, out int afterExp, out int dailyCharacterExp,
                out int dailyLimitCharacterExp, out int expUpState);

            foreach (ResultFractionModule moduleItem in _characterDefeat.FindModules<ResultFractionModule>())
            {
                // 檢測正確角色(執行)
                if (moduleItem.CharacterModuleID == (int)FightCharacterType.Enemy)
                {
                    // The before and after scores each get a score sprite, which is null outside
                    // Qualifying. hasAwards tells the module whether awards or activities were
                    // present, and Refresh follows immediately so the new data is shown.
                    moduleItem.SetData(
                        playerResult.NickName,
                        GetSpriteScore(playerResult.BeforeScore),
                        GetSpriteScore(playerResult.AfterScore),
                        rankSprite,
                        playerResult.BeforeScore,
                        playerResult.AfterScore,
                        beforeExp,
                        afterExp,
                        beforeLv,
                        afterLv,
                        dailyCharacterExp,
                        dailyLimitCharacterExp,
                        false,
                        spineAsset,
                        characterName,
                        playerResult.CharacterID,
                        ResultTypeDefeat,
                        expUpState,
                        expBonus,
                        playerResult.ScoreAddState,
                        scoreAddStateValue,
                        hasAwards);

                    moduleItem.Refresh();
                }
            }
        }

        /// <summary>
        /// Every out value is set to zero first, so callers receive defined numbers even without
        /// experience data. Otherwise each value is copied field for field from
        /// ResultCharacterExpUp.
        /// </summary>
        private void ExtractExpData(
            Player playerResult,
            out float expBonus, out int beforeLv, out int afterLv,
            out int beforeExp, out int afterExp, out int dailyCharacterExp,
            out int dailyLimitCharacterExp, out int expUpState)
        {
            expBonus = 0f; beforeLv = 0; afterLv = 0; beforeExp = 0; afterExp = 0;
            dailyCharacterExp = 0; dailyLimitCharacterExp = 0; expUpState = 0;

            if (playerResult.ResultCharacterExpUp != null)
            {
                expBonus = playerResult.ResultCharacterExpUp.ExpUpStateValue;
                beforeLv = playerResult.ResultCharacterExpUp.BeforeLv;
                afterLv = playerResult.ResultCharacterExpUp.AfterLv;
                beforeExp = playerResult.ResultCharacterExpUp.BeforeExp;
                afterExp = playerResult.ResultCharacterExpUp.AfterExp;
                dailyCharacterExp = playerResult.ResultCharacterExpUp.DailyCharacterExp;
                dailyLimitCharacterExp = playerResult.ResultCharacterExpUp.DailyLimitCharacterExp;
                expUpState = playerResult.ResultCharacterExpUp.ExpUpState;
            }
        }

        /// <summary>
        /// Only the first click acts, because _isLeaving blocks repeats until the next ShowCanvas.
        /// The game is quit first, then the EnterRecord flag that PlaySpine checks is cleared, then
        /// QuitRoom is raised with QuitRoomType.Null.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving) return;
            _isLeaving = true;

            GameData.Inst.QuitGame();

            if (CacheData.Inst.EnterRecord)
            {
                CacheData.Inst.EnterRecord = false;
            }

            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        /// <summary>
        /// Uses the same once-only guard as DoBackLobby. Friend PK reopens the invite for the same
        /// enemy PlayerID. Otherwise the qualifying-round, match-character and loading screens are
        /// created one inside the previous one's callback, and the match screen opens only after
        /// the last of them.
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
                    BaseService.InviteFriendPKEvent.Trigger(
                        BaseService.InviteFriendPKEventType.ShowInvite,
                        GameData.Inst.EnemyPlayerData.PlayerID);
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
                            FightMatchCharacterEvent.Trigger(
                                FightMatchCharacterEventType.OpenFightMatchCharacter,
                                0, true, false, false, 0, false);
                        });
                    });
                });
            }
        }

        /// <summary>
        /// Not guarded by _isLeaving and does not hide this screen itself; the screen hides only
        /// when a RecordEvent OnShowResultData arrives.
        /// </summary>
        private void OnClickResultData()
        {
            // 打開結算數據
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
        }

        /// <summary>
        /// The back-lobby button is always shown. The fraction animation runs fire-and-forget
        /// through Forget, and OnFractionAnimationComplete runs once it finishes.
        /// </summary>
        private void PlaySpine()
        {
            _btnBackLobby.SetActive(true);
            
            // 錄影回顧時不顯示「再戰一場」「對戰結算數據」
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

            bool hasResultAward = _resultAwardList.Count > 0;
            _characterDefeat.FindModule<ResultFractionAnimationModule>()
                .PlayAnimation(hasResultAward, ResultTypeDefeat, OnFractionAnimationComplete).Forget();
        }

        /// <summary>
        /// Qualifying and Normal show Again except in friend PK, and always show result data. The
        /// story types hide Again and show result data unless a tutorial is running. Any other type
        /// hides Again and shows result data.
        /// </summary>
        private void SetButtonVisibilityByGameType()
        {
            switch (CacheData.Inst.GetCardGameType())
            {
                case (int)CardType.Qualifying:
                case (int)CardType.Normal:
                    bool isNotFrientPK = !GameData.Inst.IsFriendPK; 
                    _btnAgain.SetActive(isNotFrientPK);
                    _btnResultData.SetActive(true);
                    break;
                case (int)CardType.Story:
                case (int)CardType.StoryGuildBoss:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(!TutorialData.Inst.IsTutorial);
                    break;
                default:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(true);
                    break;
            }
        }

        /// <summary>
        /// Plays the "result" voice clip as 2D sound through the sound event.
        /// </summary>
        private void PlayResultSound()
        {
            SoundEvent.Trigger(
                SoundEventType.Play2D_Voice,
                SceneType.None,
                SoundStateType.Total,
                "result");
        }

        /// <summary>
        /// The award panel and its show and animation calls run only for the four listed types, and
        /// only when _resultAwardList has entries. ResultFraction is activated in every case, after
        /// that choice.
        /// </summary>
        private void OnFractionAnimationComplete()
        {
            switch (CacheData.Inst.GetCardGameType())
            {
                case (int)CardType.Qualifying:
                case (int)CardType.Normal:
                case (int)CardType.Story:
                case (int)CardType.StoryGuildBoss:
                    // 如果有獎勵就顯示，否則不顯示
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

        #endregion

        #region Sprite Getters

        /// <summary>
        /// Only Qualifying games with an assigned atlas get a sprite: the score's ScoreTable row
        /// supplies SCORE_ICON, which names the sprite in the atlas. Every other case returns null.
        /// </summary>
        private Sprite GetSpriteScore(int score)
        {
            if (CacheData.Inst.GetCardGameType() == (int)CardType.Qualifying && _scoreSprites != null)
            {
                return _scoreSprites.GetSprite(ScoreTable.Inst.FindDataByScore(score)?.SCORE_ICON ?? "");
            }
            return null;
        }

        #endregion
    }
}
