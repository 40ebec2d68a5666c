/*
 * Runs the defeat result screen: a CanvasDefeatEvent carrying a Player result opens it, and lobby,
 * match-out, record carousel or hide events close it. InitializeUI builds a Character on this
 * object with the fraction and award nodes as extra modules, then caches the buttons and title
 * texts. HandleShowCanvas picks a friend-or-story path or a ranked path to fill _resultAwardList
 * and the fraction module data. PlaySpine then sets the buttons, plays the sound and starts the
 * fraction animation, whose callback decides whether the award panel appears. _resultAwardList is
 * written by the mode handler and read later by PlaySpine and the callback, and _isLeaving blocks
 * a second leave or replay click until the next ShowCanvas.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using CardInfo = Utility.CardGameInfo;
using GameMode = Utility.Singleton.Singleton<Utility.GameData>;
using Player = Utility.Player;
using ResultAward = Utility.ResultAward;
using Character = Utility.Character;
using Utilities = Utility.Other.Utilities;
using CharacterTable = Utility.Singleton.Singleton<Utility.CharacterTable>;
using ScoreTable = Utility.Singleton.Singleton<Utility.ScoreTable>;
using LocalizationMGR = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>;
using BaseCreate = Utility.Singleton.Singleton<Utility.BaseCreate>;
using SoundEvent = Utility.SoundEvent;
using SoundStateType = Utility.SoundStateType;
using ClipInfo = Utility.ClipInfo;
using EventMGR = Utility.Event.EventMGR;
using ResultFractionAnimationModule = Utility.ResultFractionAnimationModule;
using FightMatchCharacterEvent = Utility.FightMatchCharacterEvent;
using FightMatchCharacterEventType = Utility.FightMatchCharacterEventType;
using RecordEvent = Utility.RecordEvent;
using CacheData = Utility.Singleton.Singleton<Utility.CacheData>;
using GameSkinCacheData = Utility.Singleton.Singleton<Utility.GameSkinCacheData>;

// 命名空間：QUAMEDOR
// 功能：結果介面(失敗)
namespace QUAMEDOR
{
    /// <summary>
    /// Listens to four event types; RegisterEvent subscribes to all four and UnregisterEvent
    /// removes the same four.
    /// </summary>
    public class CanvasDefeat : BaseUIController,
        Utility.Event.IEventListener<CanvasDefeatEvent>,
        Utility.Event.IEventListener<Utility.RecordEvent>,
        Utility.Event.IEventListener<Utility.FightMatchCharacterEvent>,
        Utility.Event.IEventListener<Utility.LobbyEvent>
    {
        #region 常數
        /// <summary>
        /// Passed as the result-type argument to SetDataMain, SetData and PlayAnimation on the
        /// Character's modules.
        /// </summary>
        private const string ResultTypeDefeat = "defeat"; // 失敗結算型態
        // 結算節點名稱
        private const string NodeResultFraction = "ResultFraction"; // 結算積分節點名稱
        private const string NodeResultAward = "ResultAward"; // 結算獎勵節點名稱
        // 按鈕節點名稱
        private const string NodeBtnBackLobby = "btn_BackLobby"; // 返回按鈕節點名稱
        /// <summary>
        /// Each button node name is resolved twice, in InitializeUI to cache the object and in
        /// InitializeUIClickEvent to attach the click handler, so it must match the hierarchy for
        /// both.
        /// </summary>
        private const string NodeBtnAgain = "btn_Again"; // 再來一局按鈕節點名稱
        private const string NodeBtnResultData = "btn_ResultData"; // 查看數據按鈕節點名稱
        #endregion

        #region 序列化欄位
        [SerializeField]
        private UnityEngine.U2D.SpriteAtlas _rankSprites; // 排行圖集
        /// <summary>
        /// Read only by GetSpriteScore; if it is unassigned in the inspector, every score sprite
        /// comes back null.
        /// </summary>
        [SerializeField]
        private UnityEngine.U2D.SpriteAtlas _scoreSprites; // 積分圖集
        #endregion

        #region 私有欄位
        /// <summary>
        /// Created or reused in InitializeUI; every award, fraction and animation module lookup
        /// goes through it, and HideCanvas uses null-conditional calls so it still works while this
        /// is null.
        /// </summary>
        private Character _characterDefeat; // 角色失敗結算
        // UI 元件快取
        private GameObject _resultFraction; // 結算積分物件
        /// <summary>
        /// Turned off on hide and turned on only in OnFractionAnimationComplete, for card game type
        /// 0 or 1 with a non-empty award list.
        /// </summary>
        private GameObject _resultAward; // 結算獎勵物件
        private GameObject _btnBackLobby; // 返回按鈕
        private GameObject _btnAgain; // 再來一局按鈕
        private GameObject _btnResultData; // 查看結果數據按鈕
        // 多語系標題文字
        private UnityEngine.UI.Text _txtAgainTitle; // 再來一局按鈕標題
        /// <summary>
        /// These stay null when their node is missing, because the lookup result is
        /// null-propagated; ApplyTitleLocalization skips null ones.
        /// </summary>
        private UnityEngine.UI.Text _txtResultTitle; // 結算標題
        private UnityEngine.UI.Text _txtDailyLimit;  // 每日上限
        // 狀態控制
        private bool _isLeaving; // 關卡退出冷卻
        #endregion

        #region 事件處理
        /// <summary>
        /// 大廳事件處理：強制隱藏(結算殘留)
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            // Other lobby event types are ignored.
            if (events.Type == LobbyEventType.CanvasDisable)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// 比賽事件處理：返回大廳過場期間強制隱藏(結算殘留)
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Only the match-out effect hides the screen; other match character events pass
            // through.
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// 覆寫 ShowCanvas：重置 _isLeaving 旗標以允許下一次操作
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // DoBackLobby and OnClickAgain set the flag, and nothing else shown clears it, so each
            // display allows one leave or replay action.
            _isLeaving = false; // 重置退出冷卻,允許下一次操作
        }
        #endregion

        #region 父類別接口實作
        /// <summary>
        /// 覆寫隱藏介面
        /// </summary>
        public override void HideCanvas()
        {
            // Hiding puts the award panel, buttons and result modules back to their start state,
            // and PlaySpine turns buttons on again on the next show.
            base.HideCanvas();

            // 積分/排行獎勵模組視覺重設
            if (_resultAward != null) _resultAward.SetActive(false);

            // 按鈕重設
            _btnAgain.SetActive(false);
            _btnBackLobby.SetActive(false);
            _btnResultData.SetActive(false);

            // 角色視覺模組重設(空值安全 + 泛型)
            _characterDefeat?.FindModule<ResultAwardModule>()?.ResetModule();
            // Each of the three resets is skipped if the Character or that module is missing.
            _characterDefeat?.FindModule<ResultFractionAnimationModule>()?.ResetModule();
            _characterDefeat?.FindModule<ResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// 事件同步處理
        /// </summary>
        public void OnEventTrigger(CanvasDefeatEvent events)
        {
            // Event types other than these two are ignored.
            switch (events.Type)
            {
                case CanvasDefeatEventType.ShowCanvas:
                    // PlayerResult is whatever was passed to CanvasDefeatEvent.Trigger, which
                    // defaults to null.
                    HandleShowCanvas(events.PlayerResult);
                    break;
                case CanvasDefeatEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// 處理 Record 事件：隱藏 CanvasDefeat
        /// </summary>
        public void OnEventTrigger(RecordEvent events)
        {
            // Only the OvertoryCarouselShow record event hides the screen.
            if (events.Type == RecordEventType.OvertoryCarouselShow)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// 初始化 UI
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // 建構 Character
            _characterDefeat = gameObject.GetOrAddComponent<Character>();

            // Both module roots are looked up before the Character is initialized, because they
            // must already be in its AdditionalModuleList; they are stored in fields only
            // afterwards.
            GameObject resultFractionObj = Utilities.Select(RootTransformCache, transform, NodeResultFraction);
            GameObject resultAwardObj = Utilities.Select(RootTransformCache, transform, NodeResultAward);

            // 在 Initialization() 之前先把模組物件加入 AdditionalModuleList
            _characterDefeat.AdditionalModuleList = new List<GameObject> { resultFractionObj, resultAwardObj };

            _characterDefeat.Initialization();

            _resultFraction = resultFractionObj;
            _resultAward = resultAwardObj;
            _btnBackLobby = Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby);

            // 返回大廳按鈕的關閉提示閃爍
            CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));

            _btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
            _btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);

            // GetOrAddComponent adds a Text if the node exists but has none.
            _txtAgainTitle = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtDailyLimit = Utilities.Select(RootTransformCache, transform, "txt_DailyLimit")?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// 套用多語系標題文字
        /// </summary>
        private void ApplyTitleLocalization()
        {
            // Runs on every show rather than once at initialization, so the titles are fetched
            // from the localization manager each time the screen opens.
            if (_txtAgainTitle != null) _txtAgainTitle.text = LocalizationMGR.Inst.GetLocalizedString("8209");       // 再來一局
            if (_txtResultTitle != null) _txtResultTitle.text = LocalizationMGR.Inst.GetLocalizedString("8210");    // 結算
            if (_txtDailyLimit != null) _txtDailyLimit.text = LocalizationMGR.Inst.GetLocalizedString("176");       // 每日上限
        }

        /// <summary>
        /// 初始化 UI 點擊事件
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Each button gets a sound-playing click component whose OnClickCall goes to
            // DoBackLobby, OnClickAgain or OnClickResultData.
            Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby).AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, NodeBtnAgain).AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, NodeBtnResultData).AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        /// <summary>
        /// 註冊事件
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // These four subscriptions must stay paired with the four UnSubscribe calls below, or
            // the screen keeps receiving events after unregistering.
            EventMGR.Subscribe<CanvasDefeatEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 取消註冊事件
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasDefeatEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 初始化資料
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // 選項按鈕恢復預設關閉狀態
            _btnBackLobby.SetActive(false);
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(false);
            HideCanvas();
        }
        #endregion

        #region 內部邏輯
        /// <summary>
        /// 處理顯示介面事件
        /// </summary>
        private void HandleShowCanvas(Player playerResult)
        {
            // ShowCanvas runs first so _isLeaving is cleared before any button can appear; the
            // mode handler must fill _resultAwardList before PlaySpine reads its count.
            ShowCanvas();
            ApplyTitleLocalization();

            // 依據模式分流處理
            if (GameMode.Inst.IsFriendPK || CacheData.Inst.GetCardGameType() == 4 || CacheData.Inst.GetCardGameType() == 41 || CacheData.Inst.GetCardGameType() == 6 || CacheData.Inst.GetCardGameType() == 9)
            {
                HandleFriendOrStoryResult(playerResult);
            }
            else
            {
                HandleRankedResult(playerResult);
            }

            // 啟用 Spine
            PlaySpine();
        }

        /// <summary>
        /// 處理 PK 與劇情模式結算邏輯
        /// </summary>
        private void HandleFriendOrStoryResult(Player playerResult)
        {
            // Regular awards are copied into a new list, so later appends do not change
            // playerResult.Awards.
            bool hasRegularAwards = playerResult.Awards != null && playerResult.Awards.Count > 0;

            _resultAwardList = hasRegularAwards
                ? new List<ResultAward>(playerResult.Awards)
                : new List<ResultAward>();

            if (playerResult.Activitys != null)
            {
                if (playerResult.Activitys.Count > 0) hasRegularAwards = true;
                foreach (var activity in playerResult.Activitys)
                {
                    if (activity?.Awards != null)
                    {
                        foreach (var award in activity.Awards)
                        {
                            // Assigning TypeKey inside foreach means ResultAward is a reference
                            // type, so this tags the award objects held by playerResult itself; an
                            // activity with ID 12 and two awards adds two entries tagged "12".
                            award.TypeKey = $"{activity.ActivityID}";
                            _resultAwardList.Add(award);
                        }
                    }
                }
            }

            // skinData is null when no skin info is returned, and that null is still passed on.
            var skinData = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;

            // 抓出所有積分模組實例並逐一套用
            var fractionModules = _characterDefeat.FindModules<ResultFractionModule>();
            // Unlike the ranked path, every fraction module found gets SetDataMain, with no check
            // on its module ID.
            foreach (var mod in fractionModules)
            {
                mod.SetDataMain(skinData, ResultTypeDefeat);
            }
        }

        /// <summary>
        /// 處理排行榜結算邏輯
        /// </summary>
        private void HandleRankedResult(Player playerResult)
        {
            // hasRegularAwards is true if either the regular awards or the activity list is
            // non-empty; an activity list with one entry whose Awards is null still sets it true
            // while the award list stays empty.
            _resultAwardList = new List<ResultAward>();
            bool hasRegularAwards = playerResult.Awards != null && playerResult.Awards.Count > 0;
            if (!hasRegularAwards)
            {
                hasRegularAwards = playerResult.Activitys != null && playerResult.Activitys.Count > 0;
            }
            Sprite rankSprite = null;
            float expBonus;

            int beforeLv, afterLv, beforeExp, afterExp;
            int dailyCharacterExp, dailyLimitCharacterExp, expUpState;
            // Without ResultCharacterExpUp every level, exp and bonus value arrives here as zero.
            ExtractExpData(playerResult, out expBonus, out beforeLv, out afterLv, out beforeExp, out afterExp, out dailyCharacterExp, out dailyLimitCharacterExp, out expUpState);

            if (hasRegularAwards)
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
                // SetAward is called only when hasRegularAwards is true, possibly with an empty
                // list as in the case traced above.
                _characterDefeat.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
            }

            var skinData = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;
            var charData = CharacterTable.Inst.FindDataByID(playerResult.CharacterID);
            // A missing table entry is logged and the name falls back to an empty string instead
            // of stopping the result display.
            if (charData == null)
            {
                UnityEngine.Debug.LogWarning("[CanvasDefeat] CharacterTable 查無 CharacterID=" + playerResult.CharacterID
                    + $"（Account={playerResult.Account} GameType={CacheData.Inst.GetCardGameType()}），角色名以空字串帶過");
            }
            string charName = charData != null ? LocalizationMGR.Inst.GetLocalizedString($"{charData.CHARACTERS_NAME_ID}") : string.Empty;

            var fractionModules = _characterDefeat.FindModules<ResultFractionModule>();
            foreach (var mod in fractionModules)
            {
                // Only the fraction module whose CharacterModuleID is 1 receives data and Refresh;
                // any others found are left unchanged.
                if (mod.CharacterModuleID == 1) // 積分模組 ID
                {
                    // Both score sprites go through GetSpriteScore, so they are null unless the
                    // card game type is 0.
                    mod.SetData(playerResult.NickName, GetSpriteScore(playerResult.BeforeScore), GetSpriteScore(playerResult.AfterScore), rankSprite, playerResult.BeforeScore, playerResult.AfterScore, beforeLv, afterLv, beforeExp, afterExp, dailyCharacterExp, dailyLimitCharacterExp, false, skinData, charName, playerResult.CharacterID, ResultTypeDefeat, expUpState, expBonus, playerResult.ScoreAddState, playerResult.ScoreAddStateValue, hasRegularAwards);
                    mod.Refresh();
                }
            }
        }

        /// <summary>
        /// 從結算資料提取經驗值參數
        /// </summary>
        private void ExtractExpData(Player playerResult, out float expBonus, out int beforeLv, out int afterLv, out int beforeExp, out int afterExp, out int dailyCharacterExp, out int dailyLimitCharacterExp, out int expUpState)
        {
            // All outputs are set to zero first, so callers get defined values even when
            // playerResult has no ResultCharacterExpUp.
            expBonus = 0f;
            beforeLv = 0;
            afterLv = 0;
            beforeExp = 0;
            afterExp = 0;
            dailyCharacterExp = 0;
            dailyLimitCharacterExp = 0;
            expUpState = 0;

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
        /// 執行返回大廳邏輯
        /// </summary>
        private void DoBackLobby()
        {
            // Setting the flag before any other work ignores a second click that arrives while the
            // quit is in progress.
            if (_isLeaving) return; // 冷卻防重入
            _isLeaving = true;

            // 遊戲資料重置
            GameMode.Inst.QuitGame();

            // 清理 Record 進入旗標
            if (CacheData.Inst.EnterRecord)
            {
                // Clearing EnterRecord before QuitRoom is triggered means listeners of that event
                // already see the flag off.
                CacheData.Inst.EnterRecord = false;
            }

            // 發送關閉遊戲房間事件
            GameEvent.Trigger(GameEventType.QuitRoom);
        }

        /// <summary>
        /// 執行再來一局邏輯
        /// </summary>
        private void OnClickAgain()
        {
            // Shares _isLeaving with DoBackLobby, so after either action the other one does
            // nothing until the next ShowCanvas.
            if (_isLeaving) return;

            _isLeaving = true;

            GameMode.Inst.QuitGame();

            if (GameMode.Inst.IsFriendPK)
            {
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    // EnemyPlayerData is read inside the callback, after QuitGame has already run.
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, GameMode.Inst.EnemyPlayerData.PlayerID);
                });
            }
            else
            {
                // Each clone call's completion callback starts the next one, so the qualifying,
                // fight match and loading objects are created in that order before
                // OpenFightMatchCharacter fires.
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
        /// 觸發查看結果數據事件
        /// </summary>
        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvas);
        }

        /// <summary>
        /// 啟動 Spine 動畫
        /// </summary>
        private void PlaySpine()
        {
            // The back-to-lobby button is shown in every case; only the other two depend on record
            // mode, cards and game type.
            _btnBackLobby.SetActive(true);

            // 通知 Record 模組結算按鈕已顯示
            GameEvent.Trigger(GameEventType.ResultButtonShow);

            // Entering from a record hides both replay and data buttons.
            if (!CacheData.Inst.EnterRecord)
            {
                // 積分賽檢查
                bool isScoreRank = false;
                var cards = CacheData.Inst.CardGameListInfo?.List;
                if (cards == null)
                {
                    // With no card list, isScoreRank stays false and the game-type rules decide
                    // the buttons.
                    UnityEngine.Debug.LogWarning("[CanvasDefeat] CardGameListInfo 尚未取得（本 session 未經大廳），積分賽判斷略過");
                }
                else
                {
                    // Only the first card with MatchType 0 is examined: a GameScore of 55 sets
                    // isScoreRank, showing data but not replay, while 70 or more falls through to
                    // the game-type rules.
                    foreach (var card in cards)
                    {
                        if (card.MatchType == 0)
                        {
                            if (card.GameScore >= 70) break;
                            isScoreRank = true;
                            break;
                        }
                    }
                }

                if (isScoreRank)
                {
                    _btnAgain.SetActive(false);
                    _btnResultData.SetActive(true);
                }
                else
                {
                    SetButtonVisibilityByGameType();
                }
            }
            else
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
            }

            // 播放入場音效
            PlayResultSound();

            // 依結算獎勵決定是否啟用尾段獎勵，再啟動積分動畫
            bool hasAwards = _resultAwardList.Count > 0;
            // The award count is captured now and passed to the animation;
            // OnFractionAnimationComplete runs when it finishes.
            _characterDefeat.FindModule<ResultFractionAnimationModule>()
                .PlayAnimation(hasAwards, ResultTypeDefeat, OnFractionAnimationComplete).Forget();
        }

        /// <summary>
        /// 依遊戲模式設定按鈕顯示狀態
        /// </summary>
        private void SetButtonVisibilityByGameType()
        {
            // For example type 1 without friend PK shows both buttons, type 41 hides both, and
            // type 6 shows only the data button.
            switch (CacheData.Inst.GetCardGameType())
            {
                case 0: // PK 模式
                case 1:
                    // 好友 PK 時隱藏再來一局
                    _btnAgain.SetActive(!GameMode.Inst.IsFriendPK);
                    _btnResultData.SetActive(true);
                    break;
                case 41:
                case 4:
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
        /// 播放結算音效
        /// </summary>
        private void PlayResultSound()
        {
            // Plays once each time PlaySpine runs, right after the buttons are set and before the
            // fraction animation starts.
            SoundEvent.Trigger(Utility.SoundEventType.PlayOneShot, SceneType.Result, SoundStateType.ResultShow, "result");
        }

        /// <summary>
        /// 積分動畫完成後的回調
        /// </summary>
        private void OnFractionAnimationComplete()
        {
            // 檢查是否有需要顯示的獎勵
            switch (CacheData.Inst.GetCardGameType())
            {
                case 0: // PK 模式
                case 1:
                    // Type 0 with two awards shows the award panel, its module and its animation,
                    // while type 6 with awards still leaves the panel off.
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

            // The fraction panel is turned on last, after the award panel has been decided.
            _resultFraction.SetActive(true);
        }

        /// <summary>
        /// 取得積分圖片精靈
        /// </summary>
        private Sprite GetSpriteScore(int score)
        {
            // Outside card game type 0, or with no atlas, this returns null without touching the
            // score table.
            if (CacheData.Inst.GetCardGameType() == 0 && _scoreSprites != null) // 此方法僅 PK 模式適用
            {
                var sd = ScoreTable.Inst.FindDataByScore(score);
                // When no score row matches, an empty icon name is requested instead of a null
                // one.
                return _scoreSprites.GetSprite(sd?.SCORE_ICON ?? "");
            }
            return null;
        }
        #endregion

        #region 宣告欄位

        /// <summary>
        /// 獎勵列表
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        #endregion
    }

    /// <summary>
    /// 結算介面(失敗) - 事件定義
    /// </summary>
    public struct CanvasDefeatEvent
    {
        /// <summary>
        /// 事件類型
        /// </summary>
        public CanvasDefeatEventType Type; // 欄位：事件類型

        /// <summary>
        /// 玩家結算資訊
        /// </summary>
        public Player PlayerResult; // 欄位：玩家結算資訊

        /// <summary>
        /// 獎勵列表
        /// </summary>
        public List<ResultAward> Awards; // 欄位：獎勵列表

        #region 靜態事件池 (Static Event Pooling)
        /// <summary>
        /// One shared instance is reused for every notify; Trigger overwrites only Type and
        /// PlayerResult, so Awards keeps whatever it last held.
        /// </summary>
        private static CanvasDefeatEvent _event;
        #endregion // 分組：靜態事件池 (Static Event Pooling)

        /// <summary>
        /// 發送結算介面事件
        /// </summary>
        /// <param name="type">事件類型</param>
        /// <param name="playerResult">玩家結算資訊</param>
        public static void Trigger(CanvasDefeatEventType type, Player playerResult = null)
        {
            // PlayerResult is optional so hide requests can be sent without a player.
            _event.Type = type;
            _event.PlayerResult = playerResult;
            EventMGR.SendNotify(_event);
        }
    }
}
