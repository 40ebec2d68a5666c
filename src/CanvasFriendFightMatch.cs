/*
 * Runs the friend-fight preparation screen in two layouts: a one-character 2P mode and a
 * three-character 3V3 mode. The layout is picked from the cached card game type each time the
 * screen or the ready view opens. Lobby, group-match, friend-list and character events arrive
 * through the subscribed listeners and become button, text and node visibility changes, while slot
 * selection, ready order, matching countdown and animations are handed to four module objects
 * built during UI initialization. Control moves from the prepare view, where the match button
 * checks decks and sends the set request, to the ready view, where the ready button sends the
 * chosen order, then to the VS sequence. The handlers share the _is2PMode, _hasUserReady and
 * _isTableStarted flags, and one cancellable countdown writes the remaining seconds into the timer
 * text.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Event;
using QUAMEDOR;
using Lobby;
using Utility.Extensions;
using Utilities = Utility.Other.Utilities;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;namespace Utility
{
    /// <summary> 好友對戰準備畫面（2P 單人／3V3） </summary>
    public class CanvasFriendFightMatch : BaseUIController, IEventListener<LobbyEvent>, IEventListener<LobbyCharacterEvent>, IEventListener<GroupMatchEvent>,
        IEventListener<FightMatchCharacterEvent>, IEventListener<FriendListEvent>
    {
        /// <summary>
        /// Character handed to the animation module in InitializeModules and then initialized at
        /// the end of InitializeUI, after that module has received it.
        /// </summary>
        [Header("Character")]
        [FormerlySerializedAs("character")]

        [SerializeField] private Character _character;

        /// <summary>
        /// Second character passed to the animation module alongside _character; it is initialized
        /// right after _character at the end of InitializeUI.
        /// </summary>
        [FormerlySerializedAs("MatchReadyCharacter")]
        [SerializeField] private Character _matchReadyCharacter;

        /// <summary>
        /// Owns the ready-phase countdown and the matching message box; HideCanvas and the VS
        /// sequence stop its countdown, and OnDestroy calls its Cleanup.
        /// </summary>
        private FightMatchMatchingModule _matchingModule;
        /// <summary>
        /// Runs the screen's tweens and movements; HideCanvas and OnDestroy kill all of its
        /// DOTweens.
        /// </summary>
        private FriendFightAnimationModule _animationModule;

        /// <summary>
        /// Keeps ClickOrder, the slot indices in the order the player clicked them, plus the
        /// hit-light lists that feed the 3V3 entrance animation.
        /// </summary>
        private FightMatchOrderModule _orderModule;

        /// <summary>
        /// Holds SelectedCharacterIDs indexed by slot, where index 1 is the middle slot that 2P
        /// mode uses alone, and answers skill and skin lookups per character ID.
        /// </summary>
        private FightMatchCharacterSlotModule _characterSlotModule;

        #region UI Components

        /// <summary>
        /// Resolved by node name in InitializeUI; the click handlers and show/hide paths call into
        /// these without null checks, so the prefab must provide all four.
        /// </summary>
        private Button _btnBack;
        private Button _btnReady;
        private Button _btnMatch;
        private Button _btnCancel;

        /// <summary>
        /// Roots of the two views: ShowCanvas turns prepare on and ready off, while both ready-view
        /// entry points do the opposite.
        /// </summary>
        private GameObject _matchPrepare;
        private GameObject _matchReady;

        /// <summary>
        /// Name labels; both are written through LegacyTextSingleLine.Set with 28 as the last
        /// argument, and InitializeCosmetic builds the title texts next to them.
        /// </summary>
        private Text _txtPlayerName;
        private Text _txtOpponentName;

        /// <summary>
        /// If this node is missing, StartTimerCountdown returns before creating a token, so no
        /// countdown runs at all.
        /// </summary>
        private Text _txtTimer;

        private Text _txtMatch;
        private Text _txtReady;
        private Text _txtSelectTitle;

        /// <summary>
        /// Every Text named txt_SelectCharacter under this canvas, inactive ones included, given
        /// the roster title on each ShowCanvas.
        /// </summary>
        private readonly List<Text> _txtSelectCharacters = new List<Text>();

        // 稱號／配對特效
        private Text _txtPlayerTitle;

        /// <summary>
        /// Title texts returned by MatchCosmeticView.EnsureTitle in InitializeCosmetic;
        /// ClearCosmetic resets both to title ID 0 and SetCosmetic fills them only when titles are
        /// requested.
        /// </summary>
        private Text _txtOpponentTitle;

        /// <summary>
        /// Spine source handed to every ApplySlotMatchEffects call for both sides; stays null if
        /// the spine_BG node is absent.
        /// </summary>
        private SkeletonGraphic _matchEffectSource;

        /// <summary>
        /// One slot per 3V3 character on each side, filled by ApplySlotMatchEffects and hidden by
        /// ClearCosmetic on show and hide.
        /// </summary>
        private readonly SkeletonGraphic[] _spinePlayerMatchEffects = new SkeletonGraphic[MATCH_3V3_CHARACTER_COUNT];
        private readonly SkeletonGraphic[] _spineOpponentMatchEffects = new SkeletonGraphic[MATCH_3V3_CHARACTER_COUNT];

        /// <summary>
        /// Finish markers for each side; when one side's ready event arrives, the other marker's
        /// activeSelf is read back as that side's current state, so these nodes double as the
        /// stored ready state.
        /// </summary>
        private GameObject _isFinishRoot;

        private Text _isFinishText;

        private GameObject _opponentIsFinishRoot;

        private Text _opponentIsFinishText;

        /// <summary> 取消倒數用 CTS </summary>
        private CancellationTokenSource _timerCts;

        /// <summary>
        /// Set after a ready request is sent and cleared on show, on entering the ready view and on
        /// a rejected ready; ReadyRejected only acts while it is true, and the table animation only
        /// overwrites the slot selection while it is false.
        /// </summary>
        private bool _hasUserReady;

        /// <summary> TableAnimation 是否已觸發過 VS 動畫 </summary>
        private bool _isTableStarted;

        /// <summary> true 表示目前使用 2P 單人模式畫面（依 CardGameType 決定） </summary>
        private bool _is2PMode;

        /// <summary> 2P 模式下自己選的角色 ID </summary>
        private int _selected2PCharacterID;

        /// <summary> 2P 模式下對手的角色 ID（UserReadyFightOpponent 時設定） </summary>
        private int _opponent2PCharacterID;

        #region 通用 Loop 節點（2P 單人／3V3 共用，依 CardGameType 切換顯示）

        /// <summary>
        /// The middle loop is active in both modes; the first and third are active only in 3V3, as
        /// set by ApplyModeVisibility.
        /// </summary>
        private GameObject _1pLoop;
        private GameObject _2pLoop;
        private GameObject _3pLoop;

        #endregion

        #region PlayerMatch 頭像節點（3V3 三格）

        /// <summary>
        /// Player-side avatar slots; the first and third are shown only in 3V3, and the middle one
        /// holds the player question mark and mask nodes.
        /// </summary>
        private GameObject _1pPlayerMatch;
        private GameObject _2pPlayerMatch;
        private GameObject _3pPlayerMatch;

        /// <summary>
        /// Character-side slots with the same visibility rule; the middle one holds the order and
        /// question mark nodes.
        /// </summary>
        private GameObject _1pCharacterMatch;
        private GameObject _2pCharacterMatch;
        private GameObject _3pCharacterMatch;

        /// <summary>
        /// Looked up under _2pCharacterMatch in InitializeUI and left null when that node is
        /// missing; every use checks for null.
        /// </summary>
        private GameObject _2pCharacterOrder;
        private GameObject _2pQuestionMark;

        /// <summary> 自己 PlayerMatch 側的 ??? 節點 </summary>
        private GameObject _2pPlayerQuestionMark;

        #endregion

        #region 準備設定布局切換用節點（3V3 ↔ 2P 單人）

        /// <summary> 自己 PlayerMatch 側的遮罩 </summary>
        private GameObject _mask2pMatch;

        /// <summary> 遮罩上的按鈕 </summary>
        private Button _mask2pMatchBtn;

        /// <summary> 遮罩按鈕的放大／縮小效果 </summary>
        private ButtonScaleEffect _mask2pMatchBtnScale;

        #endregion

        #endregion

        #region 節點名稱常數

        /// <summary>
        /// Node names resolved through Utilities.Select against RootTransformCache; a name that no
        /// longer matches a prefab node leaves the corresponding field null.
        /// </summary>
        private const string NODE_PLAYER_NAME = "txt_PlayerName";
        private const string NODE_OPPONENT_NAME = "txt_OpponentName";
        private const string NODE_TIMER = "txt_Timer";
        private const string NODE_IS_FINISH = "txt_IsFinish";
        private const string NODE_OPPONENT_IS_FINISH = "txt_OpponentIsFinish";

        private const string NODE_MATCH_PREPARE = "MatchPrepare";
        private const string NODE_MATCH_READY = "MatchReady";

        private const string NODE_BTN_BACK = "btn_Back";
        private const string NODE_BTN_READY = "btn_Ready";
        private const string NODE_BTN_MATCH = "btn_Match";
        private const string NODE_BTN_CANCEL = "btn_Cancel";

        // 通用 Loop 節點（2P 單人／3V3 共用，依 CardGameType 切換顯示）
        private const string NODE_1P_LOOP = "1p_loop";
        private const string NODE_2P_LOOP = "2p_loop";
        private const string NODE_3P_LOOP = "3p_loop";

        // PlayerMatch 頭像節點（3V3 三格）
        private const string NODE_1P_PLAYER_MATCH = "1p_PlayerMatch";
        private const string NODE_2P_PLAYER_MATCH = "2p_PlayerMatch";
        private const string NODE_3P_PLAYER_MATCH = "3p_PlayerMatch";

        private const string NODE_1P_CHARACTER_MATCH = "1p_CharacterMatch";
        private const string NODE_2P_CHARACTER_MATCH = "2p_CharacterMatch";
        private const string NODE_3P_CHARACTER_MATCH = "3p_CharacterMatch";

        private const string NODE_2P_CHARACTER_ORDER = "2pCharacterOrder";
        /// <summary>
        /// Contains a full-width letter and is used under two parents, so it must match the prefab
        /// node names character for character.
        /// </summary>
        private const string NODE_QUESTION_MARK = "questionＭark";

        // 準備設定布局切換用節點（3V3 ↔ 2P 單人）
        private const string NODE_MASK_2P_MATCH = "mask_2pMatch";

        private const string NODE_TXT_MATCH = "txt_Match";
        private const string NODE_TXT_READY = "txt_ready";

        // 角色選擇窗標題
        private const string NODE_TXT_TITLE = "txt_Title";
        private const string NODE_TXT_SELECT_CHARACTER = "txt_SelectCharacter";

        // 稱號／配對特效
        private const string NODE_SPINE_BG = "spine_BG";
        private const string NODE_PLAYER_TITLE = "txt_PlayerTitle";
        private const string NODE_OPPONENT_TITLE = "txt_OpponentTitle";

        // 配對特效
        private const string NODE_PLAYER_MATCH_EFFECT = "spine_PlayerMatchEffect";

        private const string NODE_OPPONENT_MATCH_EFFECT = "spine_OpponentMatchEffect";
        private const int MATCH_SLOT_COUNT = 3;
        /// <summary>
        /// Passed as the last argument of EnsureTitle for both the player and opponent title texts.
        /// </summary>
        private const float TITLE_OVERLAP = 6f;

        #endregion

        #region 對手佔位文字

        /// <summary>
        /// Shown by UpdateOpponentInfo whenever isMatched is false, whatever name was passed.
        /// </summary>
        private const string PLACEHOLDER_OPPONENT_UNKNOWN = "???";

        #endregion

        #region Localization Keys

        /// <summary>
        /// Localization keys are resolved through LocalizationMGR each time a label or tip is
        /// shown, so a language change takes effect on the next use.
        /// </summary>
        private const string LocalKeyNotEnoughCharacters = "530";

        // 技能件數不足8件，請重新編輯
        private const string LocKeyDeckNotFull = "4";

        // 配對設定失敗
        private const string LocKeyMatchSetFail = "33056";

        /// <summary>
        /// The same resolved string fills both the player's and the opponent's finish text.
        /// </summary>
        private const string ReadyFinishKey = "8024";
        private const string LocKeyMatchConfirm = "71";
        private const string LocKeyReady = "8217";

        #endregion

        /// <summary>
        /// Written when the remaining seconds reach zero or below; the countdown loop stops right
        /// after.
        /// </summary>
        private const string TimerFinalText = "0";

        /// <summary> 1 秒延遲時間（毫秒） </summary>
        private const int DELAY_1_SECOND_MS = 1000;

        /// <summary> VS 動畫後等待過場延遲幀數 </summary>
        private const int TRANSITION_DELAY_FRAMES = 10;

        /// <summary> 3v3 模式角色數量 </summary>
        private const int MATCH_3V3_CHARACTER_COUNT = 3;

        /// <summary> 一個角色牌組內的技能格數（未滿 8 格或含空格視為未配置） </summary>
        private const int BATTLE_DECK_SKILL_COUNT = 8;

        /// <summary> 2P 單人模式使用的中間格索引 </summary>
        private const int MIDDLE_SLOT_INDEX = 1; // 中間

        /// <summary> VS 動畫共用 Module ID </summary>
        private const int MODULE_ID_VS_CONTAINER = 6;

        /// <summary> MatchReady 進場 Module ID </summary>
        private const int MODULE_ID_MATCH_READY_LAYER = 8;

        // 角色選擇窗標題
        private const string LocKeyRoster = "8202";

        #region Public Methods - 公開方法

        /// <summary>
        /// 顯示好友 PK 準備畫面（先鎖模式與 Loop 可見性，再還原已選角色）。
        /// </summary>
        public override void ShowCanvas()
        {
            // 準備畫面按鈕文字依語系刷新
            if (_txtMatch != null)
                _txtMatch.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyMatchConfirm);
            if (_txtReady != null)
                _txtReady.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyReady);

            // 角色選擇窗標題
            string selectTitle = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyRoster);
            if (_txtSelectTitle != null)
                _txtSelectTitle.text = selectTitle;

            // 選角卡片上的「角色選擇」標題
            foreach (var txt in _txtSelectCharacters)
                if (txt != null)
                    txt.text = selectTitle;

            // Labels are filled before base.ShowCanvas; the session reset below follows it.
            base.ShowCanvas();

            _animationModule.SetupShowCanvasMovements();

            // Per-session state is cleared so a previous session's ready flag, table flag or 2P
            // character IDs cannot leak into this one.
            _hasUserReady = false;
            _isTableStarted = false;

            _selected2PCharacterID = 0;
            _opponent2PCharacterID = 0;

            // Cancels a countdown left from an earlier session before its text is blanked.
            StopTimerCountdown();
            if (_txtTimer != null) _txtTimer.text = string.Empty;

            if (_matchPrepare != null) _matchPrepare.SetActive(true);
            if (_matchReady != null) _matchReady.SetActive(false);

            // Must run before the _is2PMode checks below, because this is where _is2PMode is
            // recomputed from the card game type.
            ApplyModeVisibility();

            UpdatePlayerInfo();
            // Releases the lock that OnClickMatch2P sets; in 2P the slot module is reset for the
            // one-slot layout before saved selections are restored into it.
            _characterSlotModule.SetSelectionLocked(false);
            if (_is2PMode)
                _characterSlotModule.ResetFor2POpen();
            _characterSlotModule.RestoreSelectedCharacters();
            _animationModule.ResetMatchLayersPosition();
            _characterSlotModule.OpenSelectCharacterUI();

            // Order displays only matter in 3V3, where the ready button sends slots in click
            // order.
            if (!_is2PMode)
            {
                _orderModule.ResetPlayerOrderDisplay();
                _orderModule.ResetCharacterOrderDisplay();
            }

            Apply2POrderUIVisibility();

            // Back stays hidden and the opponent shows the placeholder until matching data
            // arrives; cosmetics and both finish markers are cleared.
            _btnBack.gameObject.SetActive(false);
            UpdateOpponentInfo(false);
            ClearCosmetic();

            SetReadyFinishText(false, false);
        }

        /// <summary>
        /// 隱藏畫面並停止倒數與動畫。
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            ClearCosmetic();
            StopTimerCountdown();

            _animationModule.KillAllDOTweens();
            _animationModule.SetVsStartActive(false);
            // Match is re-shown here because OnClickMatch and OnClickReady hide it, so the next
            // ShowCanvas starts with it visible.
            _btnMatch.gameObject.SetActive(true);

            // Slot masks, the matching countdown and all hit lights are turned off, then character
            // movements are reset for the next open.
            _characterSlotModule.HideAllSlotMasks();
            _matchingModule.StopCountdown();
            _orderModule.HideAllPlayerHitLights();

            _animationModule.ResetCharacterMovements();
        }

        #region 顯示 UI 方式

        /// <summary>
        /// 更新玩家資訊（自己）。
        /// </summary>
        public void UpdatePlayerInfo()
        {
            // Leaves the label unchanged when no self info is cached yet.
            if (Singleton<CacheData>.Inst.SelfInfo == null) return;

            LegacyTextSingleLine.Set(_txtPlayerName, Singleton<CacheData>.Inst.SelfInfo.NickName, 28);
        }

        /// <summary>
        /// 更新對手資訊。
        /// </summary>
        /// <param name="isMatched">是否已完成配對。</param>
        /// <param name="opponentName">對手暱稱；未配對時顯示 <see cref="PLACEHOLDER_OPPONENT_UNKNOWN"/>。</param>
        public void UpdateOpponentInfo(bool isMatched, string opponentName = "")
        {
            // A matched call with the default empty name writes an empty label rather than the
            // placeholder.
            LegacyTextSingleLine.Set(_txtOpponentName, isMatched ? opponentName : PLACEHOLDER_OPPONENT_UNKNOWN, 28);
        }

        /// <summary>
        /// 套用後端回傳的配對截止時間與總時長。
        /// </summary>
        /// <param name="timeup">截止時間戳（毫秒）。</param>
        /// <param name="timeDuration">總時長（秒）。</param>
        public void ApplyMatchTimer(long timeup, int timeDuration)
        {
            // Example: timeup 25,500 ms at Unix second 15 shows 25 − 15 − 1 = 9; a timeup of 0 or
            // less counts down from timeDuration locally instead.
            StartTimerCountdown(timeup, timeDuration);
        }

        /// <summary>
        /// 處理準備頁選角／刪除角色事件。
        /// </summary>
        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            // Selection events are ignored while the screen is hidden.
            if (!IsCanvasShown) return;

            switch (events.Type)
            {
                // 玩家在準備頁選中角色
                case LobbyCharacterEventType.SelectCharacterForMatch:
                    _characterSlotModule.OnCharacterSelected(events.CharacterID);
                    // In 2P the single choice lives in the middle slot, so after every select the
                    // cached ID is re-read from SelectedCharacterIDs[1]; 0 there makes
                    // OnClickMatch2P refuse to match.
                    if (_is2PMode) _selected2PCharacterID = _characterSlotModule.SelectedCharacterIDs[MIDDLE_SLOT_INDEX];
                    break;

                // 玩家在準備頁刪除角色
                case LobbyCharacterEventType.DeleteCharactersForMatch:
                    _characterSlotModule.OnCharactersDelete(events.CharacterID);
                    // A delete can empty the middle slot, which sets the cached 2P ID back to 0.
                    if (_is2PMode) _selected2PCharacterID = _characterSlotModule.SelectedCharacterIDs[MIDDLE_SLOT_INDEX];
                    break;
            }
        }

        /// <summary>
        /// 開啟戰鬥角色畫面或過場時隱藏本畫面。
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Both event types hide the screen whether or not it is shown; the 2P ready path below
            // raises the first of them itself.
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OpenFightMatchCharacter:
                case FightMatchCharacterEventType.OnShowTransition:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// 處理好友對戰準備相關事件（等待倒數、準備、配對失敗、對手退出等）。
        /// </summary>
        /// <param name="events">好友清單相關事件。</param>
        public void OnEventTrigger(FriendListEvent events)
        {
            switch (events.Type)
            {
                // Any event type not listed below is ignored.
                default: return;

                // 等待對手設定配對：更新倒數
                case FriendListEventType.TableWaitMatchSet:
                    // Not gated on IsCanvasShown; each event replaces any running countdown with
                    // one based on the new timeup and duration.
                    StartTimerCountdown(events.Timeup, events.TimeDuration);
                    break;

                // 雙方皆已設定配對：3V3 顯示 MatchReady，2P 直接建立角色並開啟戰鬥角色畫面
                case FriendListEventType.UserReadyFight:
                    StopTimerCountdown();

                    // In 3V3 the ready view opens only while GameData.TableResultList is empty;
                    // otherwise only the timer is stopped.
                    if (!_is2PMode)
                    {
                        if (Singleton<GameData>.Inst.TableResultList.Count == 0)
                            ShowReadyCanvas().Forget();
                    }
                    else
                    {
                        // 2P clones in sequence, qualifying-round characters first and fight-match
                        // characters in the callback, then raises OpenFightMatchCharacter, which
                        // this class answers by hiding itself.
                        Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(() =>
                        {
                            Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
                            {
                                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter, 0, false, false, false, 0, false, 0f, null);
                            });
                        });
                    }

                    break;

                case FriendListEventType.UserReadyFightSelf:
                    // Marks the player finished and keeps the opponent marker as currently shown,
                    // read back from its activeSelf.
                    SetReadyFinishText(true, _opponentIsFinishRoot != null && _opponentIsFinishRoot.activeSelf);
                    break;

                // 對手 ready：2P 模式記下對手角色 ID，MatchReady 已顯示時直接載入對手圖片
                case FriendListEventType.UserReadyFightOpponent:
                    if (_is2PMode)
                    {
                        // The ID is stored even when the ready view is closed, so
                        // Load2PReadyImages can use it later; it is loaded now only if that view
                        // is active and the ID is nonzero.
                        _opponent2PCharacterID = events.CharacterID;
                        if (_matchReady != null && _matchReady.activeSelf && _opponent2PCharacterID != 0)
                            _characterSlotModule.Load2PMatchImage(_opponent2PCharacterID, false, null);
                    }
                    // Marks the opponent finished in both modes while keeping the player's marker
                    // as shown.
                    SetReadyFinishText(_isFinishRoot != null && _isFinishRoot.activeSelf, true);
                    break;

                // 配對設定失敗：還原按鈕與選角並提示
                case FriendListEventType.MatchSetFail:
                    // A failure arriving after the screen was hidden is dropped.
                    if (!IsCanvasShown)
                        return;

                    // Undoes OnClickMatch: prepare-view buttons return and the selection lock from
                    // OnClickMatch2P is released before the tip fades in.
                    RestoreMatchButtons();
                    _characterSlotModule.SetSelectionLocked(false);
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyMatchSetFail));
                    break;

                // 對手退出配對：收起準備畫面回到大廳。
                case FriendListEventType.UserQuitFight:
                    if (!IsCanvasShown)
                        return;

                    // Hides first, then goes to the lobby; NowPosition is switched only when the
                    // service state is already Lobby.
                    HideCanvas();
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null, 0, 0f, null, true);
                    if (Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.Lobby)
                        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                    break;
            }
        }

        /// <summary>
        /// 處理三人準備畫面相關事件（顯示準備、確認、開場動畫、回絕、隱藏）。
        /// </summary>
        /// <param name="events">三人模式相關事件。</param>
        public void OnEventTrigger(GroupMatchEvent events)
        {
            switch (events.Type)
            {
                // MatchReady（準備對戰畫面）顯示
                case GroupMatchEventType.ShowReadyCanvas:
                    // Opens the ready view without the VS sequence; unlike ShowReadyCanvas it also
                    // starts the tip fade loop and sets up order buttons and the ready countdown.
                    if (!IsCanvasShown)
                        break;

                    // Both flags are cleared so a ready sent for an earlier room cannot block
                    // ReadyRejected or suppress the table-animation selection update.
                    _hasUserReady = false;
                    _isTableStarted = false;

                    _animationModule.SetVsStartActive(false);

                    _matchingModule.CloseMatchingMessageBox();

                    if (_matchReady != null) _matchReady.SetActive(true);
                    _animationModule.StartTxtTipFadeLoop();

                    if (_matchPrepare != null) _matchPrepare.SetActive(false);

                    _btnReady.gameObject.SetActive(true);

                    _orderModule.SetReadyButtonInitialState();

                    // Without room data the view stays open with no images, order animation or
                    // countdown.
                    if (events.RoomGroupMatch == null)
                        break;

                    // Images load with opponent name updates but without order display; the
                    // matching module then counts down from the room's ReadyTimeup and
                    // ReadyDuration.
                    HandleSetMatchCharacterImages(events.RoomGroupMatch.Players, false, true, null);
                    _orderModule.HideAllPlayerHitLights();
                    _animationModule.PlayerSetMatchOrderAnimation();
                    _orderModule.SetReadyMatchOrderBtnStatus(true);
                    _matchingModule.StartCountdown(events.RoomGroupMatch.ReadyTimeup, events.RoomGroupMatch.ReadyDuration);
                    break;

                case GroupMatchEventType.OnReady:
                    if (!IsCanvasShown)
                        break;

                    // Tip and cancel are hidden and the ready layer moves out with
                    // MODULE_ID_MATCH_READY_LAYER.
                    _animationModule.HideTip();
                    _btnCancel.gameObject.SetActive(false);
                    _animationModule.DoOutMovementForMatchReady(MODULE_ID_MATCH_READY_LAYER);
                    break;

                case GroupMatchEventType.StartTableAnimation:
                    if (!IsCanvasShown)
                        break;

                    // Set before the async sequence starts so a ReadyRejected arriving during the
                    // animation is ignored.
                    _isTableStarted = true;
                    HandleStartTableAnimationAsync(events).Forget();
                    break;

                case GroupMatchEventType.ReadyRejected:
                    // 伺服器回絕此次 ready，還原 ready 鈕狀態以便使用者重送。
                    if (!IsCanvasShown || !_hasUserReady || _isTableStarted || _matchReady == null || !_matchReady.activeSelf)
                        break;

                    // Reached only with a pending ready, no started table animation and a visible
                    // ready view; clearing the flag re-arms the ready button and order buttons for
                    // another send.
                    _hasUserReady = false;
                    _btnReady.gameObject.SetActive(true);
                    _orderModule.SetReadyMatchOrderBtnStatus(true);
                    break;

                case GroupMatchEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// 處理大廳事件，當目標等於 <c>LobbyTarget.FriendFightMatch</c> 時顯示本畫面。
        /// </summary>
        /// <param name="events">大廳事件。</param>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.HideCanvas:
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    // Any GoTo target other than this screen hides it, so navigating elsewhere
                    // always closes the preparation screen.
                    if (events.LobbyTarget == LobbyTarget.FriendFightMatch)
                    {
                        // Shows first, then records the position and ends the waiting indicator.
                        ShowCanvas();
                        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.FriendFightMatch);
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                        break;
                    }

                    HideCanvas();
                    break;
            }
        }

        #endregion

        #endregion

        #region Initialization - 初始化

        /// <summary>
        /// 初始化 UI 元件
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Text and node lookups leave the field null when the node is missing; the code that
            // uses these fields checks them first.
            var matchObj = Utilities.Select(RootTransformCache, transform, NODE_TXT_MATCH);
            if (matchObj != null) _txtMatch = matchObj.GetComponent<Text>();
            var readyObj = Utilities.Select(RootTransformCache, transform, NODE_TXT_READY);
            if (readyObj != null) _txtReady = readyObj.GetComponent<Text>();

            // 角色選擇窗標題
            var titleObj = Utilities.Select(RootTransformCache, transform, NODE_TXT_TITLE);
            if (titleObj != null) _txtSelectTitle = titleObj.GetComponent<Text>();

            // 各選角卡片上的「角色選擇」標題
            _txtSelectCharacters.Clear();
            foreach (var txt in GetComponentsInChildren<Text>(true))
                if (txt.name == NODE_TXT_SELECT_CHARACTER)
                    _txtSelectCharacters.Add(txt);

            GameObject playerObj = Utilities.Select(RootTransformCache, transform, NODE_PLAYER_NAME);
            if (playerObj != null) _txtPlayerName = playerObj.GetComponent<Text>();

            // Both name texts must exist before InitializeCosmetic, which builds the title texts
            // relative to them.
            GameObject opponentObj = Utilities.Select(RootTransformCache, transform, NODE_OPPONENT_NAME);
            if (opponentObj != null) _txtOpponentName = opponentObj.GetComponent<Text>();

            // 稱號／配對特效
            InitializeCosmetic();

            GameObject timerObj = Utilities.Select(RootTransformCache, transform, NODE_TIMER);
            if (timerObj != null) _txtTimer = timerObj.GetComponent<Text>();

            // The finish roots are kept as GameObjects because their activeSelf is read as ready
            // state, and the Text on each is taken from the same node.
            _isFinishRoot = Utilities.Select(RootTransformCache, transform, NODE_IS_FINISH);
            if (_isFinishRoot != null) _isFinishText = _isFinishRoot.GetComponent<Text>();

            _opponentIsFinishRoot = Utilities.Select(RootTransformCache, transform, NODE_OPPONENT_IS_FINISH);
            if (_opponentIsFinishRoot != null) _opponentIsFinishText = _opponentIsFinishRoot.GetComponent<Text>();

            // UI 畫面
            _matchPrepare = Utilities.Select(RootTransformCache, transform, NODE_MATCH_PREPARE);
            _matchReady = Utilities.Select(RootTransformCache, transform, NODE_MATCH_READY);

            // 按鈕
            var btnBack = Utilities.Select(RootTransformCache, transform, NODE_BTN_BACK);
            var btnReady = Utilities.Select(RootTransformCache, transform, NODE_BTN_READY);
            var btnMatch = Utilities.Select(RootTransformCache, transform, NODE_BTN_MATCH);
            var btnCancel = Utilities.Select(RootTransformCache, transform, NODE_BTN_CANCEL);

            if (btnBack != null) _btnBack = btnBack.GetComponent<Button>();
            if (btnReady != null) _btnReady = btnReady.GetComponent<Button>();
            if (btnMatch != null) _btnMatch = btnMatch.GetComponent<Button>();
            if (btnCancel != null) _btnCancel = btnCancel.GetComponent<Button>();

            // 通用 Loop 節點（2P 單人／3V3 共用）
            _1pLoop = Utilities.Select(RootTransformCache, transform, NODE_1P_LOOP);
            _2pLoop = Utilities.Select(RootTransformCache, transform, NODE_2P_LOOP);
            _3pLoop = Utilities.Select(RootTransformCache, transform, NODE_3P_LOOP);

            // PlayerMatch 頭像節點（3V3 三格）
            _1pPlayerMatch = Utilities.Select(RootTransformCache, transform, NODE_1P_PLAYER_MATCH);
            _2pPlayerMatch = Utilities.Select(RootTransformCache, transform, NODE_2P_PLAYER_MATCH);
            _3pPlayerMatch = Utilities.Select(RootTransformCache, transform, NODE_3P_PLAYER_MATCH);

            _1pCharacterMatch = Utilities.Select(RootTransformCache, transform, NODE_1P_CHARACTER_MATCH);
            _2pCharacterMatch = Utilities.Select(RootTransformCache, transform, NODE_2P_CHARACTER_MATCH);
            _3pCharacterMatch = Utilities.Select(RootTransformCache, transform, NODE_3P_CHARACTER_MATCH);

            // Order and question-mark nodes are searched only under the middle character node; the
            // player-side question mark and mask only under the middle player node.
            if (_2pCharacterMatch != null)
            {
                _2pCharacterOrder = Utilities.Select(RootTransformCache, _2pCharacterMatch.transform, NODE_2P_CHARACTER_ORDER);
                _2pQuestionMark = Utilities.Select(RootTransformCache, _2pCharacterMatch.transform, NODE_QUESTION_MARK);
            }

            // 準備設定布局切換用節點（3V3 ↔ 2P 單人）
            if (_2pPlayerMatch != null)
            {
                _2pPlayerQuestionMark = Utilities.Select(RootTransformCache, _2pPlayerMatch.transform, NODE_QUESTION_MARK);
                _mask2pMatch = Utilities.Select(RootTransformCache, _2pPlayerMatch.transform, NODE_MASK_2P_MATCH);
            }

            // Button and scale effect come from the mask node; Apply2POrderUIVisibility toggles
            // both by mode.
            if (_mask2pMatch != null)
            {
                _mask2pMatchBtn = _mask2pMatch.GetComponent<Button>();
                _mask2pMatchBtnScale = _mask2pMatch.GetComponent<ButtonScaleEffect>();
            }

            // Modules are built after all nodes are resolved, and the two characters are
            // initialized only after the animation module has received them.
            InitializeModules();

            _character.Initialization();
            _matchReadyCharacter.Initialization();
        }

        /// <summary>
        /// 初始化 UI 點擊事件
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Clearing listeners before adding keeps a single OnClickMatch listener if this runs
            // more than once.
            _btnMatch.onClick.RemoveAllListeners();
            _btnMatch.onClick.AddListener(OnClickMatch);

            // GetOrAddComponent reuses an existing component and the assignment replaces its
            // callback, so repeated setup does not stack handlers.
            _btnBack.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBack; // 點擊返回
            _btnReady.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickReady; // 點擊準備就緒
            _btnCancel.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickCancel; // 點擊取消

            _orderModule.InitializeClickEvents(); // 初始化出場順序按鈕點擊事件
        }

        /// <summary>
        /// 註冊事件
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // One subscription per OnEventTrigger overload; UnregisterEvent removes the same five.
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
            EventMGR.Subscribe<GroupMatchEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<FriendListEvent>(this);
        }

        /// <summary>
        /// 取消註冊事件
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            // The null-conditional tolerates a slot module that was never created.
            _characterSlotModule?.UnregisterSelectCharacterUI();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            EventMGR.UnSubscribe<GroupMatchEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<FriendListEvent>(this);
        }

        /// <summary>
        /// 清理資源
        /// </summary>
        protected override void OnDestroy()
        {
            // The countdown and tweens are stopped before base.OnDestroy, and the matching module
            // is cleaned up after it.
            StopTimerCountdown();

            _animationModule?.KillAllDOTweens();
            base.OnDestroy();

            _matchingModule?.Cleanup();
        }

        #endregion

        #region 按鈕點擊事件

        /// <summary>
        /// 點擊返回按鈕
        /// </summary>
        private void OnClickBack()
        {
            // Leaves the friend match: clears IsFriendPK, sends UserQuit with an empty string,
            // then goes to the lobby with the same position rule as UserQuitFight.
            HideCanvas();
            Singleton<GameData>.Inst.IsFriendPK = false;
            Singleton<ClientSend>.Inst.UserQuit("");

            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null, 0, 0f, null, true);
            if (Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.Lobby)
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
        }

        /// <summary>
        /// 點擊準備就緒按鈕
        /// </summary>
        // 3v3：依 _orderModule.ClickOrder 順序送出角色 ID；未選滿 3 個順序直接擋掉並重開 ready 鈕
        private void OnClickReady()
        {
            // Back, ready and match are hidden before any check; in 3V3 an incomplete order
            // re-shows only the ready button.
            _btnBack.gameObject.SetActive(false);
            _btnReady.gameObject.SetActive(false);
            _btnMatch.gameObject.SetActive(false);

            if (_is2PMode)
            {
                // 2P sends the skills of the character cached from the middle slot, tagged "user".
                Singleton<ClientSend>.Inst.UserReady("user", _characterSlotModule.GetCharacterSkills(_selected2PCharacterID));
            }
            else
            {
                // All three slots must have been clicked into the order before anything is sent.
                if (_orderModule.ClickOrder.Count != MATCH_3V3_CHARACTER_COUNT)
                {
                    _btnReady.gameObject.SetActive(true);
                    return;
                }

                // Order buttons are disabled once the request goes out; ReadyRejected and the
                // ready-view entry re-enable them.
                _orderModule.SetReadyMatchOrderBtnStatus(false);

                // Example: ClickOrder {2, 0, 1} with SelectedCharacterIDs {11, 22, 33} sends {33,
                // 11, 22}; slot indices outside the array are skipped.
                List<int> orderedCharacterIDs = new List<int>();
                for (int i = 0; i < _orderModule.ClickOrder.Count; i++)
                {
                    int slotIndex = _orderModule.ClickOrder[i];
                    if (slotIndex >= 0 && slotIndex < _characterSlotModule.SelectedCharacterIDs.Length)
                        orderedCharacterIDs.Add(_characterSlotModule.SelectedCharacterIDs[slotIndex]);
                }

                Singleton<ClientSend>.Inst.UserReadyGroup("readyGroup", orderedCharacterIDs);
            }

            // Reached in both modes only after a request was sent, which arms the ReadyRejected
            // handler.
            _hasUserReady = true;
        }

        /// <summary>
        /// 點擊取消按鈕
        /// </summary>
        private void OnClickCancel()
        {
            // Returns to the pre-match button state, then asks the server to cancel the group
            // match.
            _btnMatch.gameObject.SetActive(true);
            _btnReady.gameObject.SetActive(false);

            Singleton<ClientSend>.Inst.UserGroupMatchCancel("groupMatchCancel");
        }

        /// <summary>
        /// 點擊配對按鈕
        /// </summary>
        private void OnClickMatch()
        {
            // All four buttons are hidden up front, so every failure path in OnClickMatch2P and
            // OnClickMatch3v3 re-shows the buttons it needs.
            _btnBack.gameObject.SetActive(false);
            _btnMatch.gameObject.SetActive(false);
            _btnReady.gameObject.SetActive(false);
            _btnCancel.gameObject.SetActive(false);

            SoundEvent.Trigger(SoundEventType.PlayEffect, SceneType.PreGame, SoundStateType.PlayStartSE, "battle_button01");

            if (_is2PMode)
            {
                OnClickMatch2P();
                return;
            }

            OnClickMatch3v3(_characterSlotModule.SelectedCharacterIDs);
        }

        /// <summary>
        /// 2P 模式配對邏輯：送出單角色與其技能。
        /// </summary>
        private void OnClickMatch2P()
        {
            // An empty middle slot brings back the match button and shows the
            // not-enough-characters tip.
            if (_selected2PCharacterID == 0)
            {
                _btnMatch.gameObject.SetActive(true);
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalKeyNotEnoughCharacters));
                return;
            }

            // An incomplete deck restores back, match and ready to the prepare-view state before
            // the deck tip.
            if (IsDeckNotFull(_selected2PCharacterID))
            {
                RestoreMatchButtons();
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyDeckNotFull));
                return;
            }

            // The lock holds until MatchSetFail or the next ShowCanvas releases it.
            _characterSlotModule.SetSelectionLocked(true);

            Singleton<ClientSend>.Inst.UserNormalMatchSet(_selected2PCharacterID, _characterSlotModule.GetCharacterSkills(_selected2PCharacterID));
        }

        /// <summary>
        /// 3v3 模式配對邏輯。
        /// 流程：
        /// 1. 三格皆需選角，否則提示角色不足。
        /// 2. 任一角色牌組未滿 8 格時提示「技能件數不足8件，請重新編輯」，不送伺服器。
        /// 3. 依角色、技能與造型組出三筆資料後送出。
        /// </summary>
        private void OnClickMatch3v3(int[] ids)
        {
            // Indices 0 to 2 are read directly, so ids needs at least three entries; any empty
            // slot stops here with the roster tip.
            if (ids[0] == 0 || ids[1] == 0 || ids[2] == 0)
            {
                _btnMatch.gameObject.SetActive(true);
                _btnReady.gameObject.SetActive(false);
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalKeyNotEnoughCharacters));
                return;
            }

            for (int i = 0; i < ids.Length; i++)
            {
                // Checks each selected character's deck; the first incomplete one restores the
                // buttons and stops before anything is sent.
                if (ids[i] != 0 && IsDeckNotFull(ids[i]))
                {
                    RestoreMatchButtons();
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyDeckNotFull));
                    return;
                }
            }

            List<SelectsInfo> selections = new List<SelectsInfo>();
            for (int i = 0; i < ids.Length; i++)
            {
                int id = ids[i];
                if (id == 0)
                    continue;

                // Each entry pairs a character with its current skill list and skin from the slot
                // module.
                selections.Add(new SelectsInfo
                {
                    CharacterID = id,
                    SkillIDs = _characterSlotModule.GetCharacterSkills(id),
                    SkinID = _characterSlotModule.GetCharacterSkin(id)
                });
            }

            // The request goes out only when exactly three entries were built.
            if (selections.Count == MATCH_3V3_CHARACTER_COUNT)
                Singleton<ClientSend>.Inst.UserGroupMatchSet("key", selections);
        }

        /// <summary>
        /// 角色牌組是否未滿（不足 8 格或含空格）。
        /// </summary>
        private bool IsDeckNotFull(int characterID)
        {
            // Example: eight skills with a 0 among them return true, seven skills return true on
            // the count, and a null list also returns true.
            List<int> skills = _characterSlotModule.GetCharacterSkills(characterID);
            if (skills == null || skills.Count < BATTLE_DECK_SKILL_COUNT)
                return true;

            for (int i = 0; i < skills.Count; i++)
            {
                if (skills[i] == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 還原配對前的按鈕狀態。
        /// </summary>
        private void RestoreMatchButtons()
        {
            // Back and match on, ready off: the prepare-view state used after a failed or rejected
            // match.
            _btnBack.gameObject.SetActive(true);
            _btnMatch.gameObject.SetActive(true);
            _btnReady.gameObject.SetActive(false);
        }

        #endregion

        #region Initialization - 初始化模組

        /// <summary>
        /// 初始化模組
        /// </summary>
        private void InitializeModules()
        {
            // Each module resolves its own nodes from the same root cache and transform, and the
            // animation module also receives both characters.
            _characterSlotModule = new FightMatchCharacterSlotModule();
            _characterSlotModule.InitializeUI(RootTransformCache, transform);

            _matchingModule = new FightMatchMatchingModule();
            _matchingModule.InitializeUI(RootTransformCache, transform);

            _animationModule = new FriendFightAnimationModule();
            _animationModule.InitializeUI(RootTransformCache, transform, _character, _matchReadyCharacter);

            _orderModule = new FightMatchOrderModule();
            _orderModule.InitializeUI(RootTransformCache, transform);
        }

        #endregion

        /// <summary>處理開場動畫：播放 VS 動畫並設定雙方角色圖片。</summary>
        private async UniTaskVoid HandleStartTableAnimationAsync(GroupMatchEvent events)
        {
            // In 3V3, when no ready was sent, the slot selection is replaced from the
            // table-animation players before the layout reads SelectedCharacterIDs for the order
            // display.
            await PlayVsSequenceAsync(afterHideTip: () =>
            {
                if (!_hasUserReady && events.TableAnimation != null && events.TableAnimation.Players != null && !_is2PMode)
                    _characterSlotModule.UpdateSelectedCharacterIDsFromTableAnimation(events.TableAnimation.Players);
            },
            applyMatchLayout: () =>
            {
                // Images load with order display only in 3V3 and without touching opponent info;
                // once both sides load, DoMovementForMatchReadyExcept runs with the ready-layer
                // module ID.
                HandleSetMatchCharacterImages(
                        events.TableAnimation?.Players,
                        isSetOrder: !_is2PMode,
                        isUpdateOpponentInfo: false,
                        onComplete: () => { _animationModule.DoMovementForMatchReadyExcept(MODULE_ID_MATCH_READY_LAYER); });
            });
        }

        /// <summary>播放 VS 進場動畫，等待數幀後播放 Loop 資訊動畫。</summary>
        private async UniTask PlayVsSequenceAsync(System.Action afterHideTip, System.Action applyMatchLayout)
        {
            // Step order: outgoing movements, stop and clear the matching countdown, hide the tip,
            // run afterHideTip, then start the VS animation and its sound.
            _animationModule.DoOutMovementForCharacter(MODULE_ID_VS_CONTAINER);
            _animationModule.DoOutMovementForMatchReady(MODULE_ID_MATCH_READY_LAYER);

            _matchingModule.StopCountdown();
            _matchingModule.ClearTimeText();
            _animationModule.HideTip();

            afterHideTip?.Invoke();

            _animationModule.PlayVsStartAnimation();
            SoundEvent.Trigger(SoundEventType.PlayEffect, SceneType.PreGame, SoundStateType.PlayStartSE, "VS_transition01");

            // The entrance animation uses the order module's hit-light lists, which exist only in
            // the 3V3 layout.
            if (!_is2PMode)
            {
                _animationModule.SetMatchEntranceAnimation(
                    _orderModule.CharacterHitLightList,
                    _orderModule.PlayerHitLightList
                );
            }

            // Ready and, in 3V3, the order buttons are disabled so nothing can be sent while the
            // VS sequence plays.
            _btnReady.gameObject.SetActive(false);

            if (!_is2PMode)
                _orderModule.SetReadyMatchOrderBtnStatus(false);

            // The layout is applied before the frame delay so the loop info animation starts on
            // updated slots.
            applyMatchLayout?.Invoke();

            // Waits TRANSITION_DELAY_FRAMES frames before the loop info animation plays.
            await UniTask.DelayFrame(TRANSITION_DELAY_FRAMES);
            _animationModule.PrepareAndPlayLoopInfoAnimation();
        }

        /// <summary>顯示 MatchReady 畫面並接續播放 VS 動畫。</summary>
        private async UniTaskVoid ShowReadyCanvas()
        {
            // Shares the reset of the group-event entry, but also re-applies the mode layout and,
            // in 2P, loads any character IDs already known.
            _hasUserReady = false;
            _isTableStarted = false;

            _animationModule.SetVsStartActive(false);
            _matchingModule.CloseMatchingMessageBox();

            if (_matchReady != null) _matchReady.SetActive(true);
            // Re-evaluating the mode here recomputes _is2PMode from the current card game type
            // before the 2P check below reads it.
            ApplyModeVisibility();

            // 2P 模式：載入已知的雙方角色圖片
            if (_is2PMode)
                Load2PReadyImages();

            if (_matchPrepare != null) _matchPrepare.SetActive(false);

            _btnReady.gameObject.SetActive(true);

            // Order buttons are only prepared in 3V3, where the ready button sends an order.
            if (!_is2PMode)
                _orderModule.SetReadyButtonInitialState();

            _animationModule.HideTip();
            _btnCancel.gameObject.SetActive(false);

            _animationModule.DoOutMovementForMatchReady(MODULE_ID_MATCH_READY_LAYER);

            // Waits TRANSITION_DELAY_FRAMES after the ready layer moves out; the VS sequence then
            // waits the same number again before its loop animation.
            await UniTask.DelayFrame(TRANSITION_DELAY_FRAMES);
            await PlayVsSequenceAsync(null, () => { _animationModule.DoMovementForMatchReadyExcept(MODULE_ID_MATCH_READY_LAYER); });
        }

        /// <summary>
        /// 設定完成文字：isSelfFinish 控制自己端，isOpponentFinish 控制對手端。
        /// </summary>
        private void SetReadyFinishText(bool isSelfFinish, bool isOpponentFinish)
        {
            // Both sides share one localized string; a hidden marker also gets its text emptied.
            var msgFinish = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(ReadyFinishKey);

            if (_isFinishRoot != null)
            {
                _isFinishRoot.SetActive(isSelfFinish);
                if (_isFinishText != null) _isFinishText.text = isSelfFinish ? msgFinish : string.Empty;
            }

            if (_opponentIsFinishRoot != null)
            {
                _opponentIsFinishRoot.SetActive(isOpponentFinish);
                if (_opponentIsFinishText != null) _opponentIsFinishText.text = isOpponentFinish ? msgFinish : string.Empty;
            }
        }

        /// <summary> 按當前牌組類型切換 Loop 與頭像節點的可見性（2P=true / 3V3=false）。 </summary>
        private void ApplyModeVisibility()
        {
            // Card game type 0 selects 2P; every other value selects 3V3.
            _is2PMode = Singleton<CacheData>.Inst.GetCardGameType() == 0;
            // The null-conditional covers a slot module that was never created.
            _characterSlotModule?.SetSingleMiddleSlotMode(_is2PMode);

            bool is3v3 = !_is2PMode;
            if (_1pLoop != null) _1pLoop.SetActive(is3v3);
            if (_2pLoop != null) _2pLoop.SetActive(true); // 中間格兩種模式都顯示
            if (_3pLoop != null) _3pLoop.SetActive(is3v3);

            // Same rule as the loops: first and third slots only in 3V3, the middle one always
            // visible.
            if (_1pPlayerMatch != null) _1pPlayerMatch.SetActive(is3v3);
            if (_2pPlayerMatch != null) _2pPlayerMatch.SetActive(true);
            if (_3pPlayerMatch != null) _3pPlayerMatch.SetActive(is3v3);

            if (_1pCharacterMatch != null) _1pCharacterMatch.SetActive(is3v3);
            if (_2pCharacterMatch != null) _2pCharacterMatch.SetActive(true);
            if (_3pCharacterMatch != null) _3pCharacterMatch.SetActive(is3v3);

            Apply2POrderUIVisibility();
        }

        /// <summary> 2pCharacterOrder／??? 與 mask_2pMatch 可見性／enable 切換（3V3 時顯示順序並啟用遮罩按鈕）。 </summary>
        private void Apply2POrderUIVisibility()
        {
            // Every choice here depends on _is2PMode, so it must run after ApplyModeVisibility has
            // set it.
            bool show = !_is2PMode;
            if (_2pCharacterOrder != null) _2pCharacterOrder.SetActive(show); // 2P 隱藏
            if (_2pQuestionMark != null) _2pQuestionMark.SetActive(false);    // 永遠隱藏
            if (_2pPlayerQuestionMark != null) _2pPlayerQuestionMark.SetActive(show); // 自己 PlayerMatch 側 ???：2P 隱藏
            if (_mask2pMatch != null)
            {
                _mask2pMatch.SetActive(true); // mask_2pMatch：永遠顯示

                // 遮罩按鈕與放大／縮小效果：僅 3V3 啟用
                if (_mask2pMatchBtn != null) _mask2pMatchBtn.interactable = show;
                if (_mask2pMatchBtnScale != null) _mask2pMatchBtnScale.enabled = show;
            }
        }

        #region 數據處理

        /// <summary>
        /// 處理設定對戰角色圖片
        /// </summary>
        /// <param name="players">玩家資訊列表（含自己與對手）。</param>
        /// <param name="isSetOrder">是否依角色 ID 設定玩家出場順序。</param>
        /// <param name="isUpdateOpponentInfo">是否更新對手顯示資訊。</param>
        /// <param name="onComplete">兩方角色圖片載入完成後呼叫。</param>
        private void HandleSetMatchCharacterImages(List<RoomGroupPlayerInfo> players, bool isSetOrder = false, bool isUpdateOpponentInfo = false, System.Action onComplete = null)
        {
            // Does nothing without a player list or cached self info.
            if (players == null) return;
            if (Singleton<CacheData>.Inst.SelfInfo == null) return;

            string selfAccount = Singleton<CacheData>.Inst.SelfInfo.Account;

            // 依 Account 找出自己與對手。
            RoomGroupPlayerInfo self = null;
            RoomGroupPlayerInfo opponent = null;
            // Players are matched by account, and every other entry counts as the opponent: with
            // more than two, the last one wins and each updates the name label.
            foreach (var p in players)
            {
                if (p.Account == selfAccount)
                    self = p;
                else
                {
                    opponent = p;
                    if (isUpdateOpponentInfo)
                        UpdateOpponentInfo(true, p.NickName);
                }
            }

            // Both sides must be found, or no images, cosmetics or order are set.
            if (self == null || opponent == null) return;

            List<int> selfCharacterIDs = self.CharacterID;
            List<int> selfSkinIDs = self.SkinID;
            List<int> selfMatchEffectIDs = self.MatchEffectID;
            List<int> opponentCharacterIDs = opponent.CharacterID;
            List<int> opponentSkinIDs = opponent.SkinID;
            List<int> opponentMatchEffectIDs = opponent.MatchEffectID;

            // 2P 模式：只使用中間格
            if (_is2PMode)
            {
                // Example: self.CharacterID {42, 7, 9} becomes {0, 42}, so only the middle slot
                // shows a character.
                selfCharacterIDs = BuildSingleMiddleSlotList(self.CharacterID);
                selfSkinIDs = BuildSingleMiddleSlotList(self.SkinID);
                selfMatchEffectIDs = BuildSingleMiddleSlotList(self.MatchEffectID);
                opponentCharacterIDs = BuildSingleMiddleSlotList(opponent.CharacterID);
                opponentSkinIDs = BuildSingleMiddleSlotList(opponent.SkinID);
                opponentMatchEffectIDs = BuildSingleMiddleSlotList(opponent.MatchEffectID);
            }

            // Cosmetics use the same per-slot lists as the images, and titles update only when
            // opponent info is updated.
            SetCosmetic(self, opponent, isUpdateOpponentInfo,
                selfCharacterIDs, selfMatchEffectIDs, opponentCharacterIDs, opponentMatchEffectIDs);

            // The player's images load first; the opponent's load in its callback, and onComplete
            // runs only after the opponent load finishes.
            _characterSlotModule.LoadAndSetCharacterImages(
                selfCharacterIDs,
                selfSkinIDs,
                true,
                () =>
                {
                    _characterSlotModule.LoadAndSetCharacterImages(
                        opponentCharacterIDs,
                        opponentSkinIDs,
                        false,
                        onComplete);
                });

            // The order display uses the full CharacterID lists, not the middle-slot lists, and
            // only the player side gets SelectedCharacterIDs.
            if (isSetOrder)
            {
                _orderModule.DisplayPlayerOrderFromCharacterIDs(self.CharacterID, true, _characterSlotModule.SelectedCharacterIDs);
                _orderModule.DisplayPlayerOrderFromCharacterIDs(opponent.CharacterID, false, null);
            }
        }

        /// <summary>
        /// 初始化稱號文字與配對特效來源。
        /// </summary>
        private void InitializeCosmetic()
        {
            // Title texts are attached to the name labels, so the name lookups must run first.
            _txtPlayerTitle = MatchCosmeticView.EnsureTitle(_txtPlayerName, NODE_PLAYER_TITLE, true, TITLE_OVERLAP);
            _txtOpponentTitle = MatchCosmeticView.EnsureTitle(_txtOpponentName, NODE_OPPONENT_TITLE, true, TITLE_OVERLAP);

            // The effect source stays null when spine_BG is missing or lacks a SkeletonGraphic.
            GameObject src = Utilities.Select(RootTransformCache, transform, NODE_SPINE_BG);
            if (src != null) _matchEffectSource = src.GetComponent<SkeletonGraphic>();
        }

        /// <summary>
        /// 套用玩家稱號與配對特效；任一環節錯誤不會中斷配對。
        /// </summary>
        private void SetCosmetic(RoomGroupPlayerInfo self, RoomGroupPlayerInfo opponent, bool isUpdateTitle,
            List<int> selfCharacterIDs, List<int> selfMatchEffectIDs, List<int> opponentCharacterIDs, List<int> opponentMatchEffectIDs)
        {
            // Exceptions are caught and logged, so a cosmetic failure does not stop the image and
            // order loading that follow in HandleSetMatchCharacterImages.
            try
            {
                if (isUpdateTitle)
                {
                    MatchCosmeticView.SetTitle(_txtPlayerTitle, SeasonCosmeticPlaceholder.ResolveTitleID(self.TitleID, self.Account));
                    MatchCosmeticView.SetTitle(_txtOpponentTitle, SeasonCosmeticPlaceholder.ResolveTitleID(opponent.TitleID, opponent.Account));
                }

                // The effect for slot i is placed using the slot image returned by
                // GetMatchSlotImage for that side and index.
                MatchCosmeticView.ApplySlotMatchEffects(_spinePlayerMatchEffects, i => _characterSlotModule.GetMatchSlotImage(true, i),
                    _matchEffectSource, selfCharacterIDs, selfMatchEffectIDs, self.Account, NODE_PLAYER_MATCH_EFFECT);
                MatchCosmeticView.ApplySlotMatchEffects(_spineOpponentMatchEffects, i => _characterSlotModule.GetMatchSlotImage(false, i),
                    _matchEffectSource, opponentCharacterIDs, opponentMatchEffectIDs, opponent.Account, NODE_OPPONENT_MATCH_EFFECT);
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError(string.Format("[#4020] 好友 PK 準備頁稱號／配對特效設定失敗：{0}", ex));
            }
        }

        /// <summary>
        /// 清除稱號／特效資訊
        /// </summary>
        private void ClearCosmetic()
        {
            // Title ID 0 is what is passed to clear a title; the effect arrays for both sides are
            // hidden.
            MatchCosmeticView.SetTitle(_txtPlayerTitle, 0);
            MatchCosmeticView.SetTitle(_txtOpponentTitle, 0);
            MatchCosmeticView.HideMatchEffects(_spinePlayerMatchEffects);
            MatchCosmeticView.HideMatchEffects(_spineOpponentMatchEffects);
        }

        /// <summary>
        /// 建立只有中間格有值的列表（取來源第一筆）。
        /// </summary>
        private List<int> BuildSingleMiddleSlotList(List<int> source)
        {
            // A two-entry list with the middle value at index 1; a null or empty source returns
            // {0, 0}.
            List<int> result = new List<int> { 0, 0 };
            if (source == null || source.Count == 0)
                return result;

            result[MIDDLE_SLOT_INDEX] = source[0];
            return result;
        }

        /// <summary>
        /// 2P 模式載入已知的雙方角色圖片。
        /// </summary>
        private void Load2PReadyImages()
        {
            // IDs still 0 are skipped, so a side whose character is not yet known keeps its
            // current image.
            if (_selected2PCharacterID != 0)
                _characterSlotModule.Load2PMatchImage(_selected2PCharacterID, true, null);
            if (_opponent2PCharacterID != 0)
                _characterSlotModule.Load2PMatchImage(_opponent2PCharacterID, false, null);
        }

        #endregion

        #region Timer Countdown - 倒數計時

        /// <summary>
        /// 啟用倒數顯示。
        /// </summary>
        private void StartTimerCountdown(long timeup, int timeDuration)
        {
            // At most one countdown runs: the previous one is cancelled and disposed before a new
            // token is made.
            StopTimerCountdown();
            if (_txtTimer == null) return;

            _timerCts = new CancellationTokenSource();
            DoTimerCountdown(timeup, timeDuration, _timerCts.Token).Forget();
        }

        /// <summary>
        /// 停止倒數
        /// </summary>
        private void StopTimerCountdown()
        {
            // Can be called when nothing runs; nulling the field makes a second call a no-op.
            _timerCts?.Cancel();
            _timerCts?.Dispose();
            _timerCts = null;
        }

        /// <summary>
        /// 倒數：每秒以伺服器結束時間戳 <paramref name="timeup" />（毫秒）換算秒數後扣掉目前 Unix 秒數再扣 1，得到剩餘秒數。
        /// <para><paramref name="timeup" /> 為 0 以下時改用本機倒數：從 <paramref name="timeDuration" /> 逐秒遞減；剩餘秒數歸零時顯示 <c>TimerFinalText</c>。</para>
        /// </summary>
        private async UniTaskVoid DoTimerCountdown(long timeup, int timeDuration, CancellationToken ct)
        {
            // The timer text is activated once, and the loop then rewrites it every second.
            _txtTimer.gameObject.SetActive(true);

            while (true)
            {
                long remainingSeconds;
                // Local mode example: timeDuration 3 shows 3, 2, 1, then TimerFinalText on the
                // fourth pass.
                if (timeup <= 0)
                {
                    int current = timeDuration;
                    timeDuration--;
                    remainingSeconds = current;
                }
                else
                {
                    // Server mode recomputes from the clock on every pass, so delay drift does not
                    // build up; example: timeup 25,500 ms at second 15 shows 9.
                    remainingSeconds = timeup / 1000 - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1;
                }

                if (remainingSeconds <= 0)
                {
                    _txtTimer.text = TimerFinalText;
                    break;
                }

                _txtTimer.text = remainingSeconds.ToString();

                // The delay follows Unity time scale because ignoreTimeScale is false;
                // cancellation returns true instead of throwing and ends the loop with the last
                // number left shown.
                bool cancelled = await UniTask.Delay(DELAY_1_SECOND_MS, false, PlayerLoopTiming.Update, ct).SuppressCancellationThrow();
                if (cancelled) break;
            }
        }

        #endregion
    }
}
