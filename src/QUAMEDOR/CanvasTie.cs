/*
 * Drives the tie result screen. A CanvasTieEvent with ShowCanvas shows the canvas, sets the
 * localized titles, fills the score and award modules from the Player result, and then plays the
 * score animation. HideCanvas, lobby destruction, match-out and record-entry events hide the
 * screen and reset its modules. InitializeUI builds a Character component that holds the
 * ResultFraction and ResultAward panels, and later steps reach them through FindModule, so
 * InitializeUI must run before any show event. _resultAwardList is shared state: the mode handlers
 * rebuild it, and PlaySpine and OnFractionAnimComplete read its count.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Event;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;

namespace QUAMEDOR
{
    /// <summary>
    /// Subscribes to four event streams in RegisterEvent. The lobby, match and record listeners
    /// each react to a single event type by hiding the canvas.
    /// </summary>
    public class CanvasTie : BaseUIController, IEventListener<CanvasTieEvent>,
        IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
    {
        #region Fields & Variables

        [SerializeField] private SpriteAtlas _rankSprites;
        /// <summary>
        /// GetSpriteScore looks up icon names from ScoreTable in this atlas; when it is unassigned,
        /// every score sprite is passed on as null.
        /// </summary>
        [SerializeField] private SpriteAtlas _scoreSprites;

        private Character _characterTie;
        /// <summary>
        /// The same panel objects are also registered as additional modules of _characterTie, and
        /// are held here so they can be toggled directly.
        /// </summary>
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBackLobby;
        private GameObject _btnAgain;
        private GameObject _btnResultData;
        private Text _txtAgainTitle;       // 「再戰一次」按鈕上方字（本地化 8209）
        private Text _txtResultTitle;      // 「對戰結果」按鈕上方字（本地化 8210）
        private Text _txtDailyLimit;       // 「每日累積」
        /// <summary>
        /// Rebuilt by the mode handler on every show. Its count picks the animation variant and
        /// decides whether the award panel appears for card game types 0 and 1.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        private bool _isLeaving;           // 防止「回大廳」鍵連點重入

        /// <summary>
        /// Tag passed to the fraction modules and the fraction animation so they know they are on
        /// the tie screen.
        /// </summary>
        private const string ResultTypeStr = "tie";
        /// <summary>
        /// Compared with each ResultFractionModule's CharacterModuleID; in normal mode only the
        /// module whose ID equals 1 receives per-player data.
        /// </summary>
        private const int AwardsFractionModuleID = 1;
        private const int NoAwardsFractionModuleID = 2;

        #endregion

        #region Event Listeners

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.DestroyLobby)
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

        #endregion

        #region Initialization & Life Cycle

        /// <summary>
        /// 顯示畫布時的額外處理。
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;    // 進場/重進時解除「回大廳」重入防護
        }

        /// <summary>
        /// 隱藏畫布時的額外處理。
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            if (_resultAward != null)
                _resultAward.SetActive(false);

            // The three buttons are dereferenced without a null check, so InitializeUI must have
            // found them before the first call, which InitializeData makes.
            _btnAgain.SetActive(false);
            _btnBackLobby.SetActive(false);
            _btnResultData.SetActive(false);

            #region 重置 Module

            /// Module 重置資料
            _characterTie?.FindModule<ResultAwardModule>()?.ResetModule();

            /// Module 重置動畫
            _characterTie?.FindModule<ResultFractionAnimationModule>()?.ResetModule();

            /// Module 重置動態模組
            _characterTie?.FindModule<ResultFractionModule>()?.ResetModule();

            #endregion
        }

        #endregion

        #region 接收事件

        /// <summary>
        /// 接收結果畫面顯示事件。
        /// </summary>
        public void OnEventTrigger(CanvasTieEvent events)
        {
            switch (events.Type)
            {
                // ShowCanvas runs first so that _isLeaving is cleared before anything else.
                // PlaySpine runs last because it reads the _resultAwardList that the chosen
                // handler has just filled.
                case CanvasTieEventType.ShowCanvas:
                    ShowCanvas();
                    ApplyTitleLocalization();
                    // Friend PK and the listed card game types only set the main skeleton on the
                    // fraction modules; every other mode gets full score, experience and award
                    // data.
                    if (IsFriendPKOrStoryMode())
                        HandleFriendPKOrStoryMode(events.PlayerResult);
                    else
                        HandleNormalMode(events.PlayerResult);
                    PlaySpine();
                    break;

                case CanvasTieEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// 接收（觀戰）返回事件。
        /// </summary>
        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.OnEnterThirdParty)
            {
                HideCanvas();
            }
        }

        #endregion

        #region UI

        #region Base

        protected override void InitializeUI()
        {
            base.InitializeUI();

            #region 角色結果動畫
            // Reuses any Character already on this object instead of adding a second one.
            _characterTie = gameObject.GetOrAddComponent<Character>();

            /// 動態模組 (分數動畫與獎勵是有沒有領獎動態更改，或者有沒有領獎動畫更改)
            GameObject scoreModuleObject = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            GameObject awardModuleObject = Utilities.Select(RootTransformCache, transform, "ResultAward");

            // The module list is replaced with a fresh list holding the fraction and award panels,
            // and is set before Initialization is called.
            _characterTie.AdditionalModuleList = new List<GameObject>();
            _characterTie.AdditionalModuleList.Add(scoreModuleObject);
            _characterTie.AdditionalModuleList.Add(awardModuleObject);

            _characterTie.Initialization();
            #endregion

            #region 背景 & 按鈕

            // The same two nodes are looked up again and kept as plain GameObjects for direct
            // SetActive toggling.
            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");


            _btnBackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));    // 回大廳：閃爍提示（常駐）
            _btnAgain = Utilities.Select(RootTransformCache, transform, "btn_Again");

            /// 按鈕: 查看結果數據
            _btnResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");

            // The title texts are optional. A missing node leaves the field null, and
            // ApplyTitleLocalization skips it.
            _txtAgainTitle  = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtDailyLimit  = Utilities.Select(RootTransformCache, transform, "txt_DailyLimit")?.GetOrAddComponent<Text>();
            #endregion
        }

        /// <summary>
        /// 套用 CanvasTie 三個按鈕字（本地化 ID）：
        /// 再戰一次=8209、對戰結果=8210、每日累積=176。
        /// </summary>
        private void ApplyTitleLocalization()
        {
            // Runs on every ShowCanvas, so the strings are looked up again for each result shown.
            if (_txtAgainTitle  != null) _txtAgainTitle.text  = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8209");
            if (_txtResultTitle != null) _txtResultTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8210");
            if (_txtDailyLimit  != null) _txtDailyLimit.text  = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("176");
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // AddComponent adds a new component each time it is called, so running this setup
            // twice would leave two click components on each button.
            Utilities.Select(RootTransformCache, transform, "btn_BackLobby")
                .AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, "btn_Again")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, "btn_ResultData")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        #endregion

        #region Events

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // These subscriptions mirror UnregisterEvent one for one; keep both lists in step when
            // adding a listener interface.
            EventMGR.Subscribe<CanvasTieEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasTieEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        #endregion

        #region Data

        protected override void InitializeData()
        {
            base.InitializeData();
            // The buttons are hidden and HideCanvas is run so the screen starts hidden, with reset
            // modules, until a ShowCanvas event arrives.
            _btnBackLobby.SetActive(false);
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(false);
            HideCanvas();
        }

        #endregion

        #endregion

        #region Result Processing Helpers

        /// <summary>
        /// 判斷是否為好友 PK 或故事模式。
        /// </summary>
        private bool IsFriendPKOrStoryMode()
        {
            // Returns true when GameData marks a friend PK or the cached card game type is 4, 41,
            // 6 or 9. GetCardGameType is called again for each comparison.
            return Singleton<GameData>.Inst.IsFriendPK
                || Singleton<CacheData>.Inst.GetCardGameType() == 4
                || Singleton<CacheData>.Inst.GetCardGameType() == 41
                || Singleton<CacheData>.Inst.GetCardGameType() == 6
                || Singleton<CacheData>.Inst.GetCardGameType() == 9;
        }

        /// <summary>
        /// 處理好友 PK 或故事模式的結果畫面。
        /// </summary>
        private void HandleFriendPKOrStoryMode(Player player)
        {
            // hasAwards starts from the player's own awards and turns true if any activity entry
            // exists, even one with null Awards. For example, 0 own awards and one activity
            // without awards gives true with an empty list.
            bool hasAwards = player.Awards != null && player.Awards.Count > 0;
            _resultAwardList = hasAwards
                ? new List<ResultAward>(player.Awards)
                : new List<ResultAward>();

            if (player.Activitys != null)
            {
                if (player.Activitys.Count > 0)
                    hasAwards = true;

                foreach (ResultActivity activity in player.Activitys)
                {
                    if (activity?.Awards == null)
                        continue;

                    foreach (ResultAward award in activity.Awards)
                    {
                        // Each activity award is tagged with its ActivityID as TypeKey, which
                        // changes the award object itself. It is then appended after the player's
                        // own awards.
                        award.TypeKey = $"{activity.ActivityID}";
                        _resultAwardList.Add(award);
                    }
                }
            }

            // Only the current skin's skeleton data, or null when there is no skin info, is handed
            // on to the fraction modules.
            SkeletonDataAsset characterSkillInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true)?.Character_DataAsset;
            SetFractionModuleMain(hasAwards, characterSkillInfo);
        }

        /// <summary>
        /// 處理一般遊戲模式的結果畫面。
        /// </summary>
        private void HandleNormalMode(Player player)
        {
            // Reset first so a previous match's awards never carry over when this result has none.
            _resultAwardList = new List<ResultAward>();

            // hasAwards is true when the player has its own awards or any activity entry at all;
            // the activity entries are only checked when there are no own awards.
            bool hasAwards = player.Awards != null && player.Awards.Count > 0;
            if (!hasAwards)
                hasAwards = player.Activitys != null && player.Activitys.Count > 0;

            float scoreAddStateValue = player.ScoreAddStateValue;
            // Every experience value falls back to 0 when ResultCharacterExpUp is missing, so the
            // fraction module still receives a full argument set.
            float characterExpUpStateValue = player.ResultCharacterExpUp?.ExpUpStateValue ?? 0;
            int characterBeforeLv = player.ResultCharacterExpUp?.BeforeLv ?? 0;
            int characterAfterLv = player.ResultCharacterExpUp?.AfterLv ?? 0;
            int characterBeforeExp = player.ResultCharacterExpUp?.BeforeExp ?? 0;
            int characterAfterExp = player.ResultCharacterExpUp?.AfterExp ?? 0;
            int dailyCharacterExp = player.ResultCharacterExpUp?.DailyCharacterExp ?? 0;
            int dailyLimitCharacterExp = player.ResultCharacterExpUp?.DailyLimitCharacterExp ?? 0;
            int characterExpUpState = player.ResultCharacterExpUp?.ExpUpState ?? 0;

            if (hasAwards)
            {
                _resultAwardList = player.Awards != null
                    ? new List<ResultAward>(player.Awards)
                    : new List<ResultAward>();
                if (player.Activitys != null && player.Activitys.Count > 0)
                {
                    foreach (ResultActivity activity in player.Activitys)
                    {
                        if (activity?.Awards == null) continue;
                        foreach (ResultAward award in activity.Awards)
                        {
                            award.TypeKey = $"{activity.ActivityID}";
                            _resultAwardList.Add(award);
                        }
                    }
                }
                // Award data reaches the award module only when hasAwards is true. The award panel
                // itself is shown later, in OnFractionAnimComplete.
                _characterTie.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
            }

            SkeletonDataAsset characterSkillInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true)?.Character_DataAsset;
            CharacterClass characterInfo = Singleton<CharacterTable>.Inst.FindDataByID(player.CharacterID);
            // A missing character row is logged, and the name falls back to an empty string
            // instead of stopping the result screen.
            if (characterInfo == null)
                Debug.LogWarning($"[CanvasTie] CharacterTable 查無 CharacterID={player.CharacterID}" +
                                 $"（Account={player.Account} GameType={Singleton<CacheData>.Inst.GetCardGameType()}），角色名以空字串帶過");
            string characterName = characterInfo != null
                ? MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{characterInfo.CHARACTERS_NAME_ID}")
                : string.Empty;

            // Only the module whose CharacterModuleID equals AwardsFractionModuleID gets SetData
            // and Refresh; any other fraction module is left untouched here.
            var resultModules = _characterTie.FindModules<ResultFractionModule>();
            foreach (ResultFractionModule resultFractionModule in resultModules)
            {
                if (resultFractionModule.CharacterModuleID == AwardsFractionModuleID)
                {
                    // Both score sprites come from GetSpriteScore, so they are null outside card
                    // game type 0 or without an atlas.
                    resultFractionModule.SetData(player.NickName,
                        GetSpriteScore(player.BeforeScore),
                        GetSpriteScore(player.AfterScore),
                        null,
                        player.BeforeScore, player.AfterScore,
                        characterBeforeLv, characterAfterLv,
                        characterBeforeExp, characterAfterExp,
                        dailyCharacterExp, dailyLimitCharacterExp,
                        false, characterSkillInfo, characterName, player.CharacterID, ResultTypeStr,
                        characterExpUpState, characterExpUpStateValue, player.ScoreAddState, scoreAddStateValue, hasAwards);
                    resultFractionModule.Refresh();
                }
            }
        }
        #endregion

        private void SetFractionModuleMain(bool isAwards, SkeletonDataAsset characterSkillInfo)
        {
            // Applies the same skeleton and tie tag to every fraction module found on the
            // character.
            foreach (var resultFractionModule in _characterTie.FindModules<ResultFractionModule>())
            {
                resultFractionModule.SetDataMain(characterSkillInfo, ResultTypeStr);
            }
        }

        #region Play Animation

        private void PlaySpine()
        {
            // The lobby button is always shown and ResultButtonShow is always raised, before the
            // mode checks decide the other two buttons.
            _btnBackLobby.SetActive(true);
            GameEvent.Trigger(GameEventType.ResultButtonShow);

            /// 遊戲模式 - 積分賽 & 是否有上積分榜
            bool hasScore = false;
            List<CardGameInfo> cardGameList = Singleton<CacheData>.Inst.CardGameListInfo?.List;
            if (cardGameList == null)
            {
                Debug.LogWarning("[CanvasTie] CardGameListInfo 尚未取得（本 session 未經大廳），積分賽判斷略過");
            }
            else
            {
                // Only the first entry with MatchType 0 is examined, and the loop stops there
                // either way. For example, a MatchType 1 entry followed by a MatchType 0 entry
                // with GameScore 50 sets hasScore; a first MatchType 0 entry scoring 80 leaves it
                // false even if a later one scores 50.
                foreach (CardGameInfo cardGameInfo in cardGameList)
                {
                    if (cardGameInfo.MatchType != 0)
                        continue;
                    if (cardGameInfo.GameScore < 70)
                    {
                        hasScore = true;
                        break;
                    }

                    break;
                }
            }

            // When that check passes, the result-data button is shown and SetButtonVisibility is
            // skipped; a record always goes to SetButtonVisibility and its EnterRecord check.
            if (hasScore && !Singleton<CacheData>.Inst.EnterRecord)
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(true);
            }
            else
            {
                SetButtonVisibility();
            }

            // The result sound effect plays on every show, whatever the mode.
            SoundEvent.Trigger(SoundEventType.SE, SceneType.Instance, SoundStateType.InGame, "result", false);

            /// 決定分數動畫狀態
            bool hasAwards = _resultAwardList.Count > 0;
            // The animation variant depends on whether any award was collected; Forget starts the
            // UniTask without awaiting it, and OnFractionAnimComplete runs when it ends.
            _characterTie.FindModule<ResultFractionAnimationModule>()
                .PlayAnimation(hasAwards, ResultTypeStr, OnFractionAnimComplete).Forget();
        }
        #endregion

        /// <summary>依遊戲模式決定「再戰一次」與「對戰結果」按鈕的顯示。</summary>
        private void SetButtonVisibility()
        {
            // Viewing a record hides both optional buttons, whatever the card game type.
            if (Singleton<CacheData>.Inst.EnterRecord)
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
                return;
            }

            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                // Types 0 and 1 show retry except in friend PK, plus result data. Types 4 and 41
                // hide both buttons. Any other type shows only result data.
                case 0:
                case 1:
                    _btnAgain.SetActive(!Singleton<GameData>.Inst.IsFriendPK);
                    _btnResultData.SetActive(true);
                    break;
                case 4:
                case 41:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(false);
                    break;
                default:
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(true);
                    break;
            }
        }

        /// <summary>分數動畫播完後的處理。</summary>
        private void OnFractionAnimComplete()
        {
            // Only card game types 0 and 1 can show the award panel and its animation, and only
            // when _resultAwardList is non-empty. The fraction panel is activated in every case
            // after the switch.
            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                case 0:
                case 1: // 一般模式：按有無獎勵決定是否顯示獎勵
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
                    break;
                default: // 其他模式：不顯示獎勵
                    _resultAward.SetActive(false);
                    break;
            }

            _resultFraction.SetActive(true);
        }

        #region Button Events

        private void DoBackLobby()
        {
            if (_isLeaving)                            // 防重入：連點不再觸發第二次送出
                return;
            _isLeaving = true;

            // QuitGame runs before the record flag is cleared and QuitRoom is raised. _isLeaving
            // stays set until the next ShowCanvas.
            Singleton<GameData>.Inst.QuitGame();
            Singleton<CacheData>.Inst.EnterRecord = false;   // 清除觀戰標記
            GameEvent.Trigger(GameEventType.QuitRoom);
        }

        private void OnClickResultData()
        {
            // Does not touch _isLeaving, so this button keeps working after the lobby or retry
            // flow has started.
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvas);
        }

        private void OnClickAgain()
        {
            if (_isLeaving)                            // 防重入：連點不再觸發第二次流程
                return;
            _isLeaving = true;

            // After leaving the game, friend PK reopens an invite to the same opponent's PlayerID.
            // Other modes create the qualifying, match and loading screens in nested callbacks,
            // each after the previous one is created, and only then open the match screen.
            Singleton<GameData>.Inst.QuitGame();

            if (Singleton<GameData>.Inst.IsFriendPK)
            {
                Singleton<BaseCreate>.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite,
                        Singleton<GameData>.Inst.EnemyPlayerData.PlayerID);
                });
            }
            else
            {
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
        }
        #endregion

        /// <summary>一般模式取得分數 Sprite；其餘遊戲模式回 null</summary>
        private Sprite GetSpriteScore(int score)
        {
            // Only card game type 0 with an assigned atlas returns a sprite, found through the
            // ScoreTable row for the score; every other case returns null.
            if (Singleton<CacheData>.Inst.GetCardGameType() == 0 && _scoreSprites != null)
            {
                var record = Singleton<ScoreTable>.Inst.FindDataByScore(score);
                return _scoreSprites.GetSprite(record?.SCORE_ICON ?? "");
            }
            return null;
        }
    }
}
