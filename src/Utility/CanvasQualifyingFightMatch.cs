/*
 * Runs the ranked three-character match screen. It has a prepare view, where the player fills
 * three slots and sends a normal or robot match request, and a ready view, where the player orders
 * those characters and confirms before the table animation plays. InitializeUI finds the named
 * child nodes and builds five modules that handle slots, groups, matching, animation and order,
 * and this class routes button clicks and events to them. Lobby events show or hide the canvas.
 * Group-match events move it from the ready view to the table animation. Shared flags are reset on
 * show and hide and decide which late server replies still change the buttons.
 */
using System.Collections.Generic;
using QUAMEDOR;
using Spine.Unity;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

namespace Utility
{
    /// <summary>
    /// Handles five event types through the OnEventTrigger overloads below, which are subscribed in
    /// RegisterEvent and removed in UnregisterEvent.
    /// </summary>
    public class CanvasQualifyingFightMatch : BaseUIController
    , Event.IEventListener<LobbyEvent>
    , Event.IEventListener<BackEvent>
    , Event.IEventListener<LobbyCharacterEvent>
    , Event.IEventListener<GroupMatchEvent>
    , Event.IEventListener<FightMatchCharacterEvent>
    {
        // 公開的角色變數，用於動畫控制
        [Header("Character")]
        public Character character;
        
        /// <summary>
        /// InitializeUI calls Initialization on this character and on character with no null check,
        /// and the animation module receives both, so both must be assigned before the canvas
        /// initializes.
        /// </summary>
        [Header("Character")]
        public Character MatchReadyCharacter;

        // Core modules
        private FightMatchMatchingModule matchingModule;
        /// <summary>
        /// These module fields stay null until InitializeModules runs, which is why OnDestroy and
        /// UnregisterEvent reach some of them through ?.
        /// </summary>
        private FightMatchAnimationModule animationModule;
        private FightMatchOrderModule orderModule;
        private FightMatchCharacterSlotModule characterSlotModule;
        private FightMatchPartGroupModule partGroupModule;

        // UI elements (按鈕相關)
        private Button btn_back;
        private Button btn_ready;
        private Button btn_match;
        private Button btn_cancel;

        // Prepare & Ready state parent GameObjects
        private GameObject MatchPrepare;
        private GameObject MatchReady;

        // 文字元素
        private Text txt_ready;
        private Text txt_Match;
        private Text txt_SelectCharacter;
        private Text txt_ChangeGroup;
        private Text txt_SelectCharacter_2;
        private Text txt_ChangeGroup_2;

        // Combined match info UI references
        private Text txt_PlayerName;
        private Image img_PlayerRankIcon;
        private Text txt_PlayerScore;
        private Text txt_OpponentName;
        private Image img_OpponentRankIcon;
        private Text txt_OpponentScore;
        private GameObject unknownRank;

        // 對手是否已配對成功
        private bool isMatchFound = false;
        // 是否以機器人配對
        private bool isRobot = false;

        // 🆕 新增：稱號與對戰特效
        // 本身稱號
        private Text txt_PlayerTitle;
        // 對手稱號
        private Text txt_OpponentTitle;
        // 對戰特效：每選位一層（自己 / 對手各 3 層）
        private const int MatchSlotCount = 3;
        /// <summary>
        /// Holds one SkeletonGraphic slot per match position on each side, sized by MatchSlotCount.
        /// The arrays are passed to MatchCosmeticView in SetCosmetic and ClearCosmetic, and their
        /// references never change.
        /// </summary>
        private readonly SkeletonGraphic[] spine_PlayerMatchEffects = new SkeletonGraphic[MatchSlotCount];
        private readonly SkeletonGraphic[] spine_OpponentMatchEffects = new SkeletonGraphic[MatchSlotCount];
        // spine_BG 的 SkeletonGraphic，作為對戰特效的來源
        private SkeletonGraphic matchEffectSource;
        // 稱號／特效節點名稱
        private const string NodePlayerTitle = "txt_PlayerTitle";
        private const string NodeOpponentTitle = "txt_OpponentTitle";
        // 對戰特效節點名稱
        private const string NodePlayerMatchEffect = "spine_PlayerMatchEffect";
        /// <summary>
        /// These node names go to ApplySlotMatchEffects along with each side's effect array.
        /// </summary>
        private const string NodeOpponentMatchEffect = "spine_OpponentMatchEffect";
        // 稱號與名字的重疊間距
        private const float TitleOverlap = 6f;

        /// <summary>
        /// Looks up each widget by node name under RootTransformCache. Each lookup uses ?., so a
        /// missing node leaves its field null here instead of throwing.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // 初始化文字元素
            txt_ready = Utilities.Select(RootTransformCache, transform, "txt_ready")?.GetComponent<Text>();
            txt_Match = Utilities.Select(RootTransformCache, transform, "txt_Match")?.GetComponent<Text>();
            txt_SelectCharacter = Utilities.Select(RootTransformCache, transform, "txt_SelectCharacter")?.GetComponent<Text>();
            txt_ChangeGroup = Utilities.Select(RootTransformCache, transform, "txt_ChangeGroup")?.GetComponent<Text>();
            txt_SelectCharacter_2 = Utilities.Select(RootTransformCache, transform, "txt_SelectCharacter_2")?.GetComponent<Text>();
            txt_ChangeGroup_2 = Utilities.Select(RootTransformCache, transform, "txt_ChangeGroup_2")?.GetComponent<Text>();

            // Initialize combined match info UI references
            txt_PlayerName = Utilities.Select(RootTransformCache, transform, "txt_PlayerName")?.GetComponent<Text>();
            img_PlayerRankIcon = Utilities.Select(RootTransformCache, transform, "img_PlayerRankIcon")?.GetComponent<Image>();
            txt_PlayerScore = Utilities.Select(RootTransformCache, transform, "txt_PlayerScore")?.GetComponent<Text>();
            txt_OpponentName = Utilities.Select(RootTransformCache, transform, "txt_OpponentName")?.GetComponent<Text>();
            img_OpponentRankIcon = Utilities.Select(RootTransformCache, transform, "txt_OpponentIcon")?.GetComponent<Image>();
            txt_OpponentScore = Utilities.Select(RootTransformCache, transform, "txt_OpponentScore")?.GetComponent<Text>();
            unknownRank = Utilities.Select(RootTransformCache, transform, "img_ unknownRank")?.gameObject;
            
            // 🆕 新增：稱號與特效
            InitializeCosmetic();

            // Initialize Prepare & Ready state parent GameObjects
            MatchPrepare = Utilities.Select(RootTransformCache, transform, "MatchPrepare");
            // These two roots are the prepare and ready views. ShowCanvas activates MatchPrepare,
            // ShowReadyCanvas swaps to MatchReady, and the cancel and timeout paths check
            // MatchReady.activeSelf to tell which view is up.
            MatchReady = Utilities.Select(RootTransformCache, transform, "MatchReady");

            // 按鈕 UI
            btn_back = Utilities.Select(RootTransformCache, transform, "btn_CloseView")?.GetComponent<Button>();
            btn_ready = Utilities.Select(RootTransformCache, transform, "btn_Ready")?.GetComponent<Button>();
            btn_match = Utilities.Select(RootTransformCache, transform, "btn_Match")?.GetComponent<Button>();
            btn_cancel = Utilities.Select(RootTransformCache, transform, "btn_Cancel")?.GetComponent<Button>();

            // 初始化模組
            InitializeModules();

            // 初始化角色
            character.Initialization();
            // Both characters are initialized after InitializeModules, which has already handed
            // them to the animation module.
            MatchReadyCharacter.Initialization();
        }

        private void InitializeModules()
        {
            // 初始化角色卡槽模組
            characterSlotModule = new FightMatchCharacterSlotModule();
            // The slot module is built first because the group module takes it in its constructor.
            // The OnSelectionChanged callback that follows links the two, so each slot change is
            // saved into the current group.
            characterSlotModule.InitializeUI(RootTransformCache, transform);
            
            // 初始化角色包模組
            partGroupModule = new FightMatchPartGroupModule(characterSlotModule);
            partGroupModule.InitializeUI(RootTransformCache, transform);
            
            // 🆕 新增：設置角色選擇改變時的回調，自動保存到當前包
            characterSlotModule.OnSelectionChanged = () => partGroupModule.SaveCurrentPartCharacters();
            
            // 初始化配對模組
            matchingModule = new FightMatchMatchingModule();
            matchingModule.InitializeUI(RootTransformCache, transform);
            
            // 初始化動畫模組
            animationModule = new FightMatchAnimationModule();
            // The animation module gets both inspector characters, the one for the prepare layers
            // and MatchReadyCharacter.
            animationModule.InitializeUI(RootTransformCache, transform, character, MatchReadyCharacter);

            // 初始化順序管理模組
            orderModule = new FightMatchOrderModule();
            orderModule.InitializeUI(RootTransformCache, transform);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // --- Button Click Listeners ---
            btn_match.onClick.RemoveAllListeners();
            // RemoveAllListeners keeps repeated initialization from stacking OnClickMatch. The
            // other buttons instead assign OnClickCall on a ClickEventWithSound component, and
            // that assignment replaces any earlier handler. The match click sound is played inside
            // OnClickMatch.
            btn_match.onClick.AddListener(OnClickMatch);

            // Back button with sound
            btn_back.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBack;

            // Ready button with sound
            btn_ready.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickReady;
            
            // Cancel button with sound
            btn_cancel.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickCancel;
            
            // 初始化模組的按鈕事件
            orderModule.InitializeClickEvents();
            partGroupModule.InitializeClickEvents();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            // Each Subscribe here needs a matching UnSubscribe in UnregisterEvent. A new event
            // type also needs its own IEventListener interface and OnEventTrigger overload.
            Event.EventMGR.Subscribe<LobbyEvent>(this);
            Event.EventMGR.Subscribe<BackEvent>(this);
            Event.EventMGR.Subscribe<LobbyCharacterEvent>(this);
            Event.EventMGR.Subscribe<GroupMatchEvent>(this);
            Event.EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            // 清理模組的事件訂閱
            characterSlotModule?.UnregisterSelectCharacterUI();

            Event.EventMGR.UnSubscribe<LobbyEvent>(this);
            Event.EventMGR.UnSubscribe<BackEvent>(this);
            Event.EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            Event.EventMGR.UnSubscribe<GroupMatchEvent>(this);
            Event.EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }

        protected override void OnDestroy()
        {
            // Kill all DOTweens before destroying the object
            animationModule?.KillAllDOTweens();

            base.OnDestroy();
            
            // Cleanup modules
            matchingModule?.Cleanup();
        }

        // --- Public Interface Methods ---
        public override void ShowCanvas()
        {
            // The labels are localized before base.ShowCanvas runs. The rest resets the screen to
            // the prepare view: it clears the flags and any pending cancel, loads and restores the
            // current group's characters, clears the order displays, sets the opponent to unknown
            // and clears the cosmetics.
            txt_ready.text = LocalizationMGR.Inst.GetLocalizedString("8217");
            txt_Match.text = LocalizationMGR.Inst.GetLocalizedString("8201");
            txt_SelectCharacter.text = LocalizationMGR.Inst.GetLocalizedString("8202");
            txt_ChangeGroup.text = LocalizationMGR.Inst.GetLocalizedString("8203");
            txt_SelectCharacter_2.text = LocalizationMGR.Inst.GetLocalizedString("8202");
            txt_ChangeGroup_2.text = LocalizationMGR.Inst.GetLocalizedString("8203");
            base.ShowCanvas();

            // Setup show canvas movements
            animationModule.SetupShowCanvasMovements();

            // ReadyRejected checks both of these flags, so they must start false.
            // ClearCancelPending also bumps cancelRequestID, so a timeout left over from an
            // earlier showing returns without touching the buttons.
            hasUserReady = false;
            isTableStarted = false;
            ClearCancelPending();

            // 🆕 新增：載入當前包的角色選擇
            partGroupModule.LoadCurrentPartCharacters();

            // Switch to Prepare state
            MatchPrepare.SetActive(true);
            MatchReady.SetActive(false);

            // 進入便開啟顯示包 1 的角色選擇
            partGroupModule.ShowSelectCharacterTab(); // 自動開啟顯示包 1 的角色選擇

            // 更新玩家信息
            UpdatePlayerInfo();
            
            // 恢復上次隊伍角色及技能
            characterSlotModule.RestoreSelectedCharacters();

            // Reset match layers position
            animationModule.ResetMatchLayersPosition();

            // 恢復按鈕狀態，確保包1是選中狀態
            partGroupModule.UpdatePartButtonVisuals();

            // 開啟角色選擇介面
            characterSlotModule.OpenSelectCharacterUI();

            // Clear player order
            orderModule.ResetPlayerOrderDisplay();
            // The order displays are cleared together with the opponent info that follows, so the
            // prepare view shows no data from a previous round.
            orderModule.ResetCharacterOrderDisplay();
            
            // 初始化對手狀態
            UpdateOpponentInfo(false);

            // 🆕 新增：清空稱號與對戰特效
            ClearCosmetic();
        }

        /// <summary>
        /// Undoes what the match flow changed: cosmetics, the cancel wait, the robot flag, tweens,
        /// VS start, slot masks, the matching box and hit lights. It also turns the back and match
        /// buttons back on, while ready and cancel keep whatever state they had.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();

            // 🆕 新增：清空稱號與特效
            ClearCosmetic();
            ClearCancelPending();

            // isRobot only lasts until the canvas hides. A new SetRobot event must arrive before
            // the next match request for the robot path to be used.
            isRobot = false;

            // Kill all DOTweens before resetting
            animationModule.KillAllDOTweens();

            // Hide VsStart
            animationModule.SetVsStartActive(false);

            btn_back.gameObject.SetActive(true);
            btn_match.gameObject.SetActive(true);
            
            // Hide all slot masks
            characterSlotModule.HideAllSlotMasks();

            // Hide matching message box
            matchingModule.Cleanup();

            // Hide player hit lights
            orderModule.HideAllPlayerHitLights();

            // Reset character movements
            animationModule.ResetCharacterMovements();
        }

        /// <summary>
        /// Fills in the player's name, score and rank icon from CacheData. When SelfInfo is null
        /// nothing changes, and the score and icon are written only when img_PlayerRankIcon was
        /// found.
        /// </summary>
        public void UpdatePlayerInfo()
        {
            // 直接使用快取資料，快取在遊戲啟動時已經有資料
            // 確認資料有效
            if (CacheData.Inst.SelfInfo == null)
            {
                return;
            }

            // 玩家名稱
            // 統一處理玩家名稱：採用單行 + 自動縮放（上限28）
            LegacyTextSingleLine.Set(txt_PlayerName, CacheData.Inst.SelfInfo.NickName, 28);

            // 玩家段位
            if (img_PlayerRankIcon != null)
            {
                // The score comes from the CardGameListInfo entry whose MatchType is 5. When there
                // is no such entry, ?. and ?? give 0, so the text shows 0 and the rank is looked
                // up for score 0 in the current season.
                int rankScore = CacheData.Inst.CardGameListInfo.List.Find(x => x.MatchType == 5)?.GameScore ?? 0;
                txt_PlayerScore.text = rankScore.ToString();
                
                RankClass rankData = RankTable.Inst.FindDataByScore(RankTable.Inst.GetCurrentSeasonID(), rankScore);
                // The icon is replaced only when both a rank row with a RANK_ICON and its sprite
                // exist; otherwise the previous sprite stays.
                if (rankData != null && !string.IsNullOrEmpty(rankData.RANK_ICON))
                {
                    Sprite rankIcon = ResourceService.Inst.GetRankIcon(rankData.RANK_ICON);
                    if (rankIcon != null)
                    {
                        img_PlayerRankIcon.sprite = rankIcon;
                    }
                }
            }
        }

        #region Opponent Info Methods
        /// <summary>
        /// 更新對手顯示狀態
        /// </summary>
        /// <param name="isMatched">是否已配對成功</param>
        /// <param name="opponentName">對手名稱（配對成功時使用）</param>
        /// <param name="opponentScore">對手積分（配對成功時使用）</param>
        public void UpdateOpponentInfo(bool isMatched, string opponentName = "", int opponentScore = 0)
        {
            isMatchFound = isMatched;
            
            if (!isMatched)
            {
                // 未配對狀態
                unknownRank.SetActive(true);
                // The score placeholder is written only when the name text exists, since both
                // writes sit inside this one check.
                if (txt_OpponentName != null)
                {
                    LegacyTextSingleLine.Set(txt_OpponentName, "???", 28);
                    txt_OpponentScore.text = "???";
                }
                
                // 對手段位
                if (img_OpponentRankIcon != null)
                {
                    // The question-mark sprite is loaded by its fixed key. If it isn't found, the
                    // previous opponent icon stays.
                    Sprite questionIcon = ResourceService.Inst.GetRankIcon("rank_icon_question");
                    if (questionIcon != null)
                    {
                        img_OpponentRankIcon.sprite = questionIcon;
                    }
                }
            }
            else
            {
                // 配對成功狀態
                if (txt_OpponentName != null && opponentName != "")
                {
                    // This is reached only with a non-empty name. The unknown-rank marker is
                    // hidden together with the name update, so an empty name keeps the marker and
                    // the old name.
                    unknownRank.SetActive(false);
                    // 統一處理對手名稱：採用單行 + 自動縮放（上限28）
                    LegacyTextSingleLine.Set(txt_OpponentName, opponentName, 28);
                }
                if (img_OpponentRankIcon != null)
                {
                    // The opponent's rank is looked up in the current season by their score, as
                    // for the player. The score text is written only after the icon sprite
                    // resolves, so without an icon it keeps its earlier text, such as ???.
                    RankClass rankData = RankTable.Inst.FindDataByScore(RankTable.Inst.GetCurrentSeasonID(), opponentScore);
                    if (rankData != null && !string.IsNullOrEmpty(rankData.RANK_ICON))
                    {
                        Sprite rankIcon = ResourceService.Inst.GetRankIcon(rankData.RANK_ICON);
                        if (rankIcon != null)
                        {
                            img_OpponentRankIcon.sprite = rankIcon;
                            txt_OpponentScore.text = opponentScore.ToString();
                        }
                    }
                }

            }
        }
        #endregion

        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            // Slot events are ignored while the canvas is hidden, so the slots only change while
            // this canvas is shown.
            if (IsShow == false) { return; }
            switch (events.Type)
            {
                case LobbyCharacterEventType.SelectCharacterForMatch:
                    characterSlotModule.OnCharacterSelected(events.CharacterID);
                    break;

                case LobbyCharacterEventType.DeleteCharactersForMatch:
                    characterSlotModule.OnCharactersDelete(events.CharacterID);
                    break;
            }
        }

        /// <summary>
        /// Unlike the lobby character events, the close request isn't gated by IsShow, so
        /// HideCanvas runs even when the canvas is already hidden.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.CloseCanvasQualifyingFightMatch:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                // BackFromDeck is received but triggers nothing here.
                case BackEventType.BackFromDeck:

                    break;
            }
        }

        /// <summary>
        /// This is async void so the StartTableAnimation case can wait frames; the other cases
        /// finish synchronously. Cases that change the views check IsShow. HideCanvas and SetRobot
        /// act regardless, and the two cancel replies act only while a cancel is pending.
        /// </summary>
        public async void OnEventTrigger(GroupMatchEvent events)
        {
            switch (events.Type)
            {
                case GroupMatchEventType.ShowReadyCanvas:
                    if (IsShow)
                    {
                        // Entering the ready view ends any cancel wait. ClearCancelPending bumps
                        // cancelRequestID, so the pending timeout returns instead of restoring the
                        // prepare buttons.
                        hasUserReady = false;
                        isTableStarted = false;
                        ClearCancelPending();

                        // Hide VsStart for Ready state
                        animationModule.SetVsStartActive(false);

                        matchingModule.CloseMatchingMessageBox();

                        // Switch to Ready state
                        MatchReady.SetActive(true);
                        animationModule.StartTxtTipFadeLoop(); // 啟動提示文字淡出效果
                        MatchPrepare.SetActive(false);

                        btn_ready.gameObject.SetActive(true);
                        orderModule.SetReadyButtonInitialState();

                        // Without RoomGroupMatch the ready view opens with no images, order or
                        // countdown. With it, images are loaded with isUpdateOpponentInfo true, so
                        // the opponent's name, rank, score and both titles are set at this stage.
                        if (events.RoomGroupMatch != null)
                        {
                            // 顯示匹配後的角色圖片和玩家資訊
                            HandleSetMatchCharacterImages(events.RoomGroupMatch.Players, false, true);
                            orderModule.HideAllPlayerHitLights();
                            animationModule.PlayerSetMatchOrderAnimation();
                            orderModule.SetReadyMatchOrderBtnStatus(true);
                            // The countdown runs from the server's ReadyTimeup and ReadyDuration
                            // values.
                            matchingModule.StartCountdown(events.RoomGroupMatch.ReadyTimeup, events.RoomGroupMatch.ReadyDuration);
                        }
                    }
                    break;

                case GroupMatchEventType.OnReady:
                    if (IsShow)
                    {
                        animationModule.HideTip(); // 隱藏提示文字
                        // After OnReady the cancel button is hidden, so the match can't be
                        // cancelled from this view any more.
                        btn_cancel.gameObject.SetActive(false);

                        animationModule.DoOutMovementForMatchReady(8);
                    }
                    break;

                case GroupMatchEventType.StartTableAnimation:
                    if (IsShow)
                    {
                        // isTableStarted stops a later ReadyRejected from re-showing the ready
                        // button. isRobot is reset, so the next match request uses the normal path
                        // unless SetRobot arrives again.
                        isTableStarted = true;
                        isRobot = false;
                        animationModule.DoOutMovementForCharacter(6);

                        animationModule.DoOutMovementForMatchReady(8);
                        // Hide timer
                        matchingModule.StopCountdown();
                        matchingModule.ClearTimeText();
                        
                        // 開始對戰時隱藏提示文字
                        animationModule.HideTip();

                        // 未按 Ready 時，配對結果中的隨機角色作為最終選擇
                        if (!hasUserReady && events.TableAnimation != null && events.TableAnimation.Players != null)
                        {
                            // SelectedCharacterIDs is overwritten here before the order display
                            // below reads it, so the player's side shows the server's picks.
                            characterSlotModule.UpdateSelectedCharacterIDsFromTableAnimation(events.TableAnimation.Players);
                        }

                        animationModule.PlayVsStartAnimation();

                        SoundEvent.Trigger(SoundEventType.SFXPlay, SceneType.Lobby, SoundStateType.Lobby_Fight, "VS_transition01");

                        // The entrance animation receives the order module's hit-light lists, so
                        // it animates the same lights the order module manages.
                        animationModule.SetMatchEntranceAnimation(orderModule.CharacterHitLightList, orderModule.PlayerHitLightList);

                        btn_ready.gameObject.SetActive(false);
                        // The image call that follows passes isSetOrder true and
                        // isUpdateOpponentInfo false. It fills the order displays from the table
                        // data but leaves the titles set on the ready view, and its callback runs
                        // after both sides' images have loaded.
                        orderModule.SetReadyMatchOrderBtnStatus(false);
                        // 開始角色入場動畫
                        HandleSetMatchCharacterImages(events.TableAnimation.Players, true, false, () =>
                        {
                            // 播放第二層位移動畫
                            animationModule.DoMovementForMatchReadyExcept(8);
                        }); // 播放完畢後播放第二層位移動畫

                        // 延遲數幀讓佈局系統自動計算和更新寬度
                        await UniTask.DelayFrame(10);

                        // 使用新的方法處理 self 和 opponent 的 loopInfo 動畫
                        animationModule.PrepareAndPlayLoopInfoAnimation();
                    }
                    break;

                case GroupMatchEventType.HideCanvas:
                    HideCanvas();
                    break;

                case GroupMatchEventType.SetRobot:
                    // This only stores the flag; OnClickMatch reads it to choose the robot
                    // request.
                    isRobot = events.Robot;
                    break;

                case GroupMatchEventType.OnMatchCancel:
                    // A cancel reply counts only while this canvas is waiting for one. Replies
                    // after a timeout or after ClearCancelPending are ignored.
                    if (isCancelPending)
                    {
                        ClearCancelPending();
                        // The buttons come back only while the prepare view is still active.
                        if (IsShow && !MatchReady.activeSelf)
                        {
                            RestoreMatchButtons();
                        }
                        // ResumeAfterMatchAbort runs whenever a pending cancel is resolved,
                        // whether or not the canvas is shown; the timeout path in
                        // WaitCancelReplyAsync does the same.
                        Lobby.SocietiesRoom.ResumeAfterMatchAbort();
                    }
                    break;

                case GroupMatchEventType.MatchCancelRejected:
                    if (isCancelPending)
                    {
                        ClearCancelPending();
                        if (IsShow && !MatchReady.activeSelf)
                        {
                            // A rejected cancel reopens the matching box with OnClickCancel, so
                            // the player can try again. isCancelPending is already false at this
                            // point, so that next click isn't swallowed.
                            matchingModule.ShowMatchingMessageBox(OnClickCancel);
                        }
                    }
                    break;

                case GroupMatchEventType.ReadyRejected:
                    // A rejection is undone only in the ready view, after the player pressed Ready
                    // and before the table started. The ready and order buttons come back for
                    // another try.
                    if (IsShow && hasUserReady && !isTableStarted && MatchReady.activeSelf)
                    {
                        hasUserReady = false;
                        btn_ready.gameObject.SetActive(true);
                        orderModule.SetReadyMatchOrderBtnStatus(true);
                    }
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.Init:
                    HideCanvas();
                    break;

                case LobbyEventType.GoTo:
                    // 只處理指向QualifyingFightMatch的事件
                    if (events.LobbyTarget == LobbyTarget.QualifyingFightMatch)
                    {
                        ShowCanvas();
                        CacheData.Inst.SetNowPosition(NowPosition.QualifyingFightMatch);
                    }
                    else
                    {
                        // 不是QualifyingFightMatch，確保隱藏
                        HideCanvas();
                    }
                    break;
            }
        }

        void OnClickBack()
        {
            HideCanvas();
            GameEvent.Trigger(GameEventType.QuitRoom);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
        }

        /// <summary>
        /// hasUserReady is set by OnClickReady and cleared on show, on ShowReadyCanvas and on
        /// ReadyRejected. StartTableAnimation reads it to decide whether the server's table data
        /// replaces the player's selection.
        /// </summary>
        bool hasUserReady = false;
        /// <summary>
        /// isTableStarted is set by StartTableAnimation and guards ReadyRejected.
        /// </summary>
        bool isTableStarted = false;

        // 取消配對後等待伺服器回應的狀態（OnClickCancel 起算，伺服器回應或逾時解除）
        private bool isCancelPending = false;
        /// <summary>
        /// After this many milliseconds with no reply, a cancel is treated as done and the prepare
        /// buttons are restored.
        /// </summary>
        private const int CancelReplyTimeoutMs = 5000;
        private int cancelRequestID = 0; // 每次取消遞增，避免舊 delay 誤判

        #region Button Events
        /// <summary>
        /// Needs exactly MatchSlotCount entries in ClickOrder. With fewer clicks nothing happens
        /// and every button keeps its state.
        /// </summary>
        void OnClickReady()
        {
            if (orderModule.ClickOrder.Count == MatchSlotCount)
            {
                btn_back.gameObject.SetActive(false);
                btn_ready.gameObject.SetActive(false);
                btn_match.gameObject.SetActive(false);

                // 根據ClickOrder構建角色ID列表，按照玩家點擊的順序
                List<int> skillsCharacterIDsInfo = new List<int>();
                orderModule.SetReadyMatchOrderBtnStatus(false);
                
                // ClickOrder holds indexes into SelectedCharacterIDs in click order. For example,
                // ClickOrder [2,0,1] with SelectedCharacterIDs [11,22,33] sends [33,11,22]. An
                // index outside the array is skipped, which would send a shorter list.
                for (int i = 0; i < orderModule.ClickOrder.Count; i++)
                {
                    int characterOrder = orderModule.ClickOrder[i];
                    
                    // 確保 characterOrder 在有效範圍內
                    if (characterOrder >= 0 && characterOrder < characterSlotModule.SelectedCharacterIDs.Length)
                    {
                        int characterID = characterSlotModule.SelectedCharacterIDs[characterOrder];
                        skillsCharacterIDsInfo.Add(characterID);
                    }
                }
                
                // 發送準備請求
                hasUserReady = true;
                // hasUserReady is set before sending, so a ReadyRejected reply can bring the ready
                // button back.
                ClientSend.Inst.UserReadyGroup("readyGroup", skillsCharacterIDsInfo);
            }
        }

        /// <summary>
        /// Called by btn_cancel and by the matching message box. It hides the navigation buttons,
        /// sends one cancel request and starts a timeout tagged with a new cancelRequestID.
        /// Whichever comes first, a server reply or the timeout, clears the wait.
        /// </summary>
        void OnClickCancel()
        {
            // 取消期間再被觸發只送一次
            if (isCancelPending)
            {
                return;
            }

            isCancelPending = true;
            btn_back.gameObject.SetActive(false);
            btn_match.gameObject.SetActive(false);
            btn_ready.gameObject.SetActive(false);

            // 通知伺服器取消配對
            ClientSend.Inst.UserGroupMatchCancel("groupMatchCancel");

            // 等伺服器回應（取消成功或被拒絕）解除等待；逾時也解除
            int requestID = ++cancelRequestID;
            // Forget starts the wait without awaiting it, so the click handler returns at once.
            WaitCancelReplyAsync(requestID).Forget();
        }

        /// <summary>
        /// Also increments cancelRequestID, which invalidates any running WaitCancelReplyAsync. For
        /// example, a click makes the ID 1 and the waiter holds 1. An OnMatchCancel reply then
        /// calls this method and the ID becomes 2, so when the delay ends, 1 != 2 and the waiter
        /// returns.
        /// </summary>
        private void ClearCancelPending()
        {
            isCancelPending = false;
            cancelRequestID++;
        }

        /// <summary>
        /// Waits CancelReplyTimeoutMs on the Update loop, bound to the token from
        /// SafeGetDestroyToken.
        /// </summary>
        private async UniTaskVoid WaitCancelReplyAsync(int requestID)
        {
            // SuppressCancellationThrow returns true when the token cancels the delay, instead of
            // throwing. So if the canvas is destroyed during the wait, this method returns
            // quietly.
            bool completed = await UniTask.Delay(CancelReplyTimeoutMs, false, PlayerLoopTiming.Update, SafeGetDestroyToken()).SuppressCancellationThrow();
            // It also returns when a newer click or ClearCancelPending has changed the ID, or the
            // wait was already cleared. Only a timeout for the current, still-pending request
            // restores the buttons and resumes the room.
            if (completed || requestID != cancelRequestID || !isCancelPending)
            {
                return;
            }

            isCancelPending = false;
            if (IsShow && !MatchReady.activeSelf)
            {
                RestoreMatchButtons();
            }
            Lobby.SocietiesRoom.ResumeAfterMatchAbort();
        }

        /// <summary>
        /// Puts the prepare view back: back and match visible, ready hidden, cancel left unchanged.
        /// </summary>
        private void RestoreMatchButtons()
        {
            btn_back.gameObject.SetActive(true);
            btn_match.gameObject.SetActive(true);
            btn_ready.gameObject.SetActive(false);
        }

        void OnClickMatch()
        {
            // Every button is hidden before the request is built, so a second click can't send
            // another request. Each failure path below shows back and match again.
            btn_back.gameObject.SetActive(false);
            btn_match.gameObject.SetActive(false);
            btn_ready.gameObject.SetActive(false);
            btn_cancel.gameObject.SetActive(false);

            SoundEvent.Trigger(SoundEventType.SFXPlay, SceneType.Lobby, SoundStateType.Lobby_Fight, "battle_button01");

            //檢查是否角色都有選取
            int[] selectedIds = characterSlotModule.SelectedCharacterIDs;

            // A zero ID marks an empty slot, so all three slots must be filled. Indexes 0 to 2 are
            // read directly, which requires SelectedCharacterIDs to hold at least three entries.
            if (selectedIds[0] != 0 && selectedIds[1] != 0 && selectedIds[2] != 0)
            {
                List<QUAMEDOR.SelectsInfo> selectedCharactersInfo = new List<QUAMEDOR.SelectsInfo>();
                
                // Build selectedCharactersInfo based on SelectedCharacterIDs
                for (int i = 0; i < selectedIds.Length; i++)
                {
                    int characterID = selectedIds[i];
                    if (characterID != 0) // 如果该位置有角色
                    {
                        // 根据角色ID获取技能和皮肤信息
                        List<int> skills = characterSlotModule.GetCharacterSkills(characterID);
                        // Each filled slot sends its character with the skills and skin the slot
                        // module holds for that character ID.
                        int skinID = characterSlotModule.GetCharacterSkin(characterID);
                        
                        var selectInfo = new QUAMEDOR.SelectsInfo
                        {
                            CharacterID = characterID,
                            SkillIDs = skills,
                            SkinID = skinID
                        };
                        
                        selectedCharactersInfo.Add(selectInfo);
                    }
                }
                
                if(selectedCharactersInfo.Count == MatchSlotCount)
                {
                    // The matching box opens before the request is sent and gets OnClickCancel as
                    // its cancel action. isRobot picks the robot request, and both requests pass
                    // the BattleTip value from LocalConfig.
                    matchingModule.ShowMatchingMessageBox(OnClickCancel);
                    if(isRobot)
                    {
                        ClientSend.Inst.RobotRoomGroupMatch("groupMatch", selectedCharactersInfo, LocalConfig.Inst.GetData().BattleTip);
                    }
                    else
                    {
                        ClientSend.Inst.RoomGroupMatch("groupMatch", selectedCharactersInfo, LocalConfig.Inst.GetData().BattleTip);
                    }
                }
                else
                {
                    btn_back.gameObject.SetActive(true);
                    btn_match.gameObject.SetActive(true);
                    btn_ready.gameObject.SetActive(false);

                    // Shows the same warning tip as the outer else; key 530 is formatted to a
                    // string for the lookup.
                    string warningMessage = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", 530));
                    TipEvent.Trigger(TipEventType.Fade, warningMessage);
                }
            }
            else
            {
                RestoreMatchButtons();
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", 530)));
            }
        }
        #endregion

        // Handle set match character images
        private void HandleSetMatchCharacterImages(List<RoomGroupPlayerInfo> players, bool isSetOrder = false, bool isUpdateOpponentInfo = false, System.Action onComplete = null)
        {
            // Matches the self player by Account against CacheData and treats any other account as
            // the opponent. With more than one other player, the last one wins and
            // UpdateOpponentInfo runs for each. Nothing below runs unless both were found.
            if (players == null)
                return;

            string selfAccount = CacheData.Inst.SelfInfo.Account;

            RoomGroupPlayerInfo selfPlayerInfo = null;
            RoomGroupPlayerInfo opponentPlayerInfo = null;

            foreach (var player in players)
            {
                if (player.Account == selfAccount)
                {
                    selfPlayerInfo = player;
                }
                else
                {
                    opponentPlayerInfo = player;
                    // 更新對手資訊
                    if (isUpdateOpponentInfo)
                        UpdateOpponentInfo(true, opponentPlayerInfo.NickName, opponentPlayerInfo.Score);
                }
            }

            if (selfPlayerInfo == null || opponentPlayerInfo == null)
                return;

            // 🆕 新增：設定稱號與對戰特效
            SetCosmetic(selfPlayerInfo, opponentPlayerInfo, isUpdateOpponentInfo);

            // 設定圖片（先 self -> 再 opponent）
            characterSlotModule.LoadAndSetCharacterImages(
                selfPlayerInfo.CharacterID,
                selfPlayerInfo.SkinID,
                true,
                () =>
                {
                    // The opponent's images start only from the self callback, so loading is
                    // sequential and onComplete fires after both sides are set.
                    characterSlotModule.LoadAndSetCharacterImages(
                        opponentPlayerInfo.CharacterID,
                        opponentPlayerInfo.SkinID,
                        false,
                        onComplete
                    );
                }
            );

            // 設定順序
            if (isSetOrder)
            {
                // Only the self side passes SelectedCharacterIDs, which StartTableAnimation may
                // have just overwritten from the table data.
                orderModule.DisplayPlayerOrderFromCharacterIDs(selfPlayerInfo.CharacterID, true, characterSlotModule.SelectedCharacterIDs);
                orderModule.DisplayPlayerOrderFromCharacterIDs(opponentPlayerInfo.CharacterID, false);
            }
        }

        // 🆕 新增：初始化本身／對手稱號節點與對戰特效來源
        private void InitializeCosmetic()
        {
            // Runs inside InitializeUI after the name texts are found, since EnsureTitle receives
            // txt_PlayerName and txt_OpponentName together with TitleOverlap.
            txt_PlayerTitle = MatchCosmeticView.EnsureTitle(txt_PlayerName, NodePlayerTitle, true, TitleOverlap);
            txt_OpponentTitle = MatchCosmeticView.EnsureTitle(txt_OpponentName, NodeOpponentTitle, true, TitleOverlap);

            // 對戰特效來源：使用 spine_BG 的 SkeletonGraphic
            GameObject bg = Utilities.Select(RootTransformCache, transform, "spine_BG");
            // If spine_BG is missing, matchEffectSource stays null and is passed on as null in
            // SetCosmetic.
            if (bg != null) matchEffectSource = bg.GetComponent<SkeletonGraphic>();
        }

        // 設定本身與對手稱號及對戰特效，失敗時記錄錯誤但不中斷
        private void SetCosmetic(RoomGroupPlayerInfo self, RoomGroupPlayerInfo opponent, bool isUpdateTitle)
        {
            // Any exception is logged and swallowed, so a cosmetic problem can't stop the image
            // loading and order display that follow in HandleSetMatchCharacterImages.
            try
            {
                // 名字後的稱號，只在需要更新時設定
                if (isUpdateTitle)
                {
                    // isUpdateTitle is true from ShowReadyCanvas and false from
                    // StartTableAnimation. Titles set on the ready view therefore stay through the
                    // table animation, while the match effects are applied again each time.
                    MatchCosmeticView.SetTitle(txt_PlayerTitle, SeasonCosmeticPlaceholder.ResolveTitleID(self.TitleID, self.Account));
                    MatchCosmeticView.SetTitle(txt_OpponentTitle, SeasonCosmeticPlaceholder.ResolveTitleID(opponent.TitleID, opponent.Account));
                }

                // 對戰特效（自己/對手各最多 3 層）：每選位依角色套用對戰特效
                MatchCosmeticView.ApplySlotMatchEffects(spine_PlayerMatchEffects,
                    (i) => characterSlotModule.GetMatchSlotImage(true, i),
                    matchEffectSource, self.CharacterID, self.MatchEffectID, self.Account, NodePlayerMatchEffect);

                // The opponent's effects use the same spine_BG source as the player's, with slot
                // images fetched per index from the slot module's opponent side.
                MatchCosmeticView.ApplySlotMatchEffects(spine_OpponentMatchEffects,
                    (i) => characterSlotModule.GetMatchSlotImage(false, i),
                    matchEffectSource, opponent.CharacterID, opponent.MatchEffectID, opponent.Account, NodeOpponentMatchEffect);
            }
            catch (System.Exception ex) { Debug.LogError($"[#4020] 排位準備頁稱號／配對特效設定失敗：{ex}"); }
        }

        // 清空稱號與對戰特效（ShowCanvas / HideCanvas 呼叫）
        private void ClearCosmetic()
        {
            // Runs on both show and hide, so no title or match effect from the last match carries
            // into the next one.
            MatchCosmeticView.SetTitle(txt_PlayerTitle, 0);
            MatchCosmeticView.SetTitle(txt_OpponentTitle, 0);
            MatchCosmeticView.HideMatchEffects(spine_PlayerMatchEffects);
            MatchCosmeticView.HideMatchEffects(spine_OpponentMatchEffects);
        }
    }
}
