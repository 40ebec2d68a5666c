/*
 * Drives the friend PK invitation panel for both sides of an invitation. The inviter opens it
 * through an InviteFriendPKEvent, picks 1V1 or 3V3, and sends the invite from the confirm button;
 * a FriendListEvent then starts the waiting countdown. The invitee opens it through
 * ShowFriendInvite (or skips it through AcceptFriendInviteDirectly), sees the inviter's mode
 * locked in, and accepts, rejects or lets the auto-reject countdown run out. Both sides share the
 * card game type kept in CacheData: it is saved before being changed and put back on cancel or
 * failure. Lobby, logout and match-transition events all close the panel and clear the
 * pending-accept flag, and TableWaitMatchSet hands over to the friend fight match view.
 */
using System;
using System.Threading;
using BaseService;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace BaseService
{
    /// <summary>
    /// 背景物件邀請 PK 面板。關 / 拒絕 / 取消等待都呼叫這支（取消時不發 DoNotReady）。
    /// </summary>
    public class CanvasInviteFriendPK : BaseUIController,
        IEventListener<InviteFriendPKEvent>,
        IEventListener<Lobby.FriendListEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<FightMatchCharacterEvent>,
        IEventListener<BaseServiceEvent>
    {
        private Text _txtTimer;
        private Text _txtTimerWaiting;
        private GameObject _btnCancel;
        private GameObject _btn3V3;
        private GameObject _btn1V1;
        private GameObject _pKSelectMode;
        private GameObject _waitingFrame;
        private GameObject _btnCancelWait;
        private Image _imgSpinner;
        private GameObject _btnConfirm;
        private GameObject _btnReady;
        private GameObject _imgSelected1V1;
        private GameObject _imgSelected3V3;
        private GameObject _txtReadyRoot;
        private Button _btn1V1Button;
        private Button _btn3V3Button;
        private Button _btnConfirmButton;
        private Image _btnConfirmImage;
        private GameObject _imgConfirmOff;
        private GameObject _imgConfirmOn;
        private Text _txtHostRole;
        private Text _txtGuestName;
        private Text _txtHostName;

        /// <summary>
        /// Invitation last shown or accepted on the invitee side. OnAccept, OnReject and
        /// SyncInvitedModeSelection do nothing while it is null. It is never reset to null here, so
        /// it keeps the last invitation until a new one replaces it.
        /// </summary>
        private FriendFightInviteNotifyInfo _currentInfo;
        /// <summary>
        /// Target of the outgoing invite. OnConfirm sends it, and ResolveGuestNickNameWhenInviting
        /// uses it to find the guest's nickname.
        /// </summary>
        private int _invitePlayerID;
        /// <summary>
        /// True while the panel serves the invitee (ShowFriendInvite, AcceptFriendInviteDirectly)
        /// and false for the inviter (ShowInvite). It decides whether the close button rejects or
        /// cancels, how mode highlights are drawn, and whether hiding restores the card game type.
        /// </summary>
        private bool _isInvitedMode;
        /// <summary>
        /// Set by OnAccept and cleared by ClearAwaitingAccept. Only while it is set does a failed
        /// FriendFightAnswerComplete go to OnAcceptFailed.
        /// </summary>
        private bool _isAwaitingAcceptResult;
        /// <summary>
        /// Card game type held just before OnAccept switches it to the invitation's MatchType;
        /// OnAcceptFailed writes it back.
        /// </summary>
        private int _cardGameTypeBeforeAccept;
        /// <summary>
        /// Inviter's card game type saved by ShowInvite. It is written back at most once, guarded
        /// by _hasCardGameTypeBeforeInvite.
        /// </summary>
        private int _cardGameTypeBeforeInvite;
        private bool _hasCardGameTypeBeforeInvite;
        /// <summary>
        /// Mode flag shared by both sides. For the inviter it is the chosen mode; for the invitee
        /// it is derived from MatchType. It picks the highlight and the MatchType sent.
        /// </summary>
        private bool _is3V3Selected;
        /// <summary>
        /// Inviter-only: stays false until a mode button is pressed. While false, no highlight is
        /// shown and OnConfirm returns without sending.
        /// </summary>
        private bool _inviteModeChosen;
        private Color _btn1V1OriginalColor;
        private Color _btn3V3OriginalColor;
        /// <summary>
        /// Invitee auto-reject countdown (StartCountdown). It is kept apart from _waitingTimerCts
        /// so each loop can be cancelled on its own.
        /// </summary>
        private CancellationTokenSource _timerCts;
        /// <summary>
        /// Inviter's waiting-for-answer countdown (StartWaitingCountdown), cancelled by
        /// StopWaiting.
        /// </summary>
        private CancellationTokenSource _waitingTimerCts;
        private static readonly Color DisabledColor = new Color(0.6f, 0.6f, 0.6f, 1f);

        private const string NODE_BTN_CANCEL = "btn_CloseView";
        private const string NODE_BTN_3V3 = "btn_3V3";
        private const string NODE_BTN_1V1 = "btn_1V1";
        private const string NODE_PK_SELECT_MODE = "PKSelectMode";
        private const string NODE_WAITING_FRAME = "WaitingFrame";
        private const string NODE_TXT_WAIT_TIMER = "txt_waitTimer";
        private const string NODE_BTN_CANCEL_WAIT = "btn_CancelWait";
        private const string NODE_IMG_SPINNER = "img_Spinner";
        private const string NODE_BTN_CONFIRM = "btn_Confirm";
        private const string NODE_IMG_CONFIRM_OFF = "img_ConfirmOff";
        private const string NODE_BTN_READY = "btn_Ready";
        private const string NODE_TXT_TIMER = "txt_Timer";
        private const string NODE_IMG_SELECTED_1V1 = "img_Selected";
        private const string NODE_IMG_SELECTED_3V3 = "img_Selected3V3";
        private const string NODE_TXT_READY = "txt_Ready";
        private const string NODE_TXT_GUEST_NAME = "txt_GuestName";
        private const string NODE_TXT_HOST_NAME = "txt_HostName";
        private const string WaitTimerKey = "8322";
        private const string AutoRejectTimerKey = "8262";
        private const string AcceptFailedTitleKey = "8219";
        private const string AcceptFailedContentKey = "843";
        private const int HideDelayMs = 300;
        private const int CountdownIntervalMs = 1000;
        private const float SpinnerDuration = 1f;
        private const float SpinnerAngle = -360f;
        /// <summary>
        /// MatchType value that SyncInvitedModeSelection treats as 3V3 and OnConfirm sends for 3V3.
        /// Any other MatchType is shown as 1V1.
        /// </summary>
        private const int GroupMatchType = 5;

        private Text txt_InviteFriendPKTitle;
        private Text txt_cancel;
        private Text txt_Match;

        private static string LABEL_HOST_SUFFIX => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8091");
        /// <summary>
        /// Expression-bodied, so FallbackText.Get runs again on every read. Each
        /// ApplyLocalizedPKLabels call therefore picks up the text for the current language.
        /// </summary>
        private static string TxtSoloSub => FallbackText.Get("8448", "雙方各選 1 名學員", "双方各选 1 名学员", "Each side picks 1 student");
        private static string TxtTeamSub => FallbackText.Get("8449", "雙方各選 3 名學員", "双方各选 3 名学员", "Each side picks 3 students");

        // ==================== Event Handlers ====================

        /// <summary>離開桌子 / 回大廳（等待中的隊友也會收到）→ 清掉殘留的待接受狀態與背景邀請面板。</summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            // Only TriggerLogOut is handled. Unlike the HideInvite and UserQuitFight paths, the
            // saved card game type is not restored here.
            if (events.Type == LobbyEventType.TriggerLogOut)
            {
                ClearAwaitingAccept();
                HideInvite();
            }
        }

        public void OnEventTrigger(InviteFriendPKEvent events)
        {
            switch (events.Type)
            {
                case InviteFriendPKEventType.ShowInvite:
                    // ShowInvite assigns the same id again, so both orders end with the event's
                    // PlayerID stored.
                    _invitePlayerID = events.PlayerID;
                    ShowInvite(events.PlayerID);
                    break;

                case InviteFriendPKEventType.HideInvite:
                    // Only the inviter changed the card game type through ShowInvite, so only that
                    // side puts it back before hiding.
                    if (!_isInvitedMode)
                    {
                        RestoreCardGameTypeBeforeInvite();
                    }
                    HideInvite();
                    break;
            }
        }

        public void OnEventTrigger(BaseServiceEvent events)
        {
            if (events.Type == BaseServiceEventType.TriggerLogOut)
            {
                ClearAwaitingAccept();
                // HideInvite calls StopWaiting too; calling it again here just cancels an
                // already-null token source and kills no tweens.
                StopWaiting();
                HideInvite();
            }
        }

        public void OnEventTrigger(Lobby.FriendListEvent events)
        {
            switch (events.Type)
            {
                case Lobby.FriendListEventType.FriendFightInviteComplete:
                    // Keeps the mode panel visible while the inviter waits. OnConfirm has already
                    // disabled the mode buttons, so they show the choice but take no input.
                    _pKSelectMode.SetActive(true);
                    ShowWaiting(events.Timeup);
                    break;

                case Lobby.FriendListEventType.FriendFightAnswerComplete:
                    StopWaiting();
                    // A failed answer is treated as an accept failure only if this client actually
                    // accepted. A FriendFightAnswerComplete that arrives otherwise only stops the
                    // waiting countdown.
                    if (_isAwaitingAcceptResult && !events.IsOk)
                    {
                        ClearAwaitingAccept();
                        OnAcceptFailed();
                    }
                    break;

                case Lobby.FriendListEventType.TableWaitMatchSet:
                    // 自己從 pending → 真實 pending（不論發起方或接受方）都會收到 → 清旗標。
                    ClearAwaitingAccept();
                    {
                        // Timeup and TimeDuration are copied into locals so the callback passed to
                        // OpenFriendFightMatch applies these values to CanvasFriendFightMatch. The
                        // GetService result is null-checked with ?., so the timer is skipped if
                        // that service is missing.
                        long matchTimeup = events.Timeup;
                        int matchTimeDuration = events.TimeDuration;
                        // The invite panel and its countdowns are torn down before the match view
                        // is requested.
                        HideInvite();
                        StopWaiting();

                        Singleton<UICreationService>.Inst.OpenFriendFightMatch(() =>
                        {
                            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.FriendFightMatch);
                            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasFriendFightMatch>()
                                ?.ApplyMatchTimer(matchTimeup, matchTimeDuration);
                        });
                    }
                    break;

                // 有人取消（UserQuitFight）視為「取消邀請」。
                case Lobby.FriendListEventType.UserQuitFight:
                    ClearAwaitingAccept();
                    if (!_isInvitedMode)
                    {
                        RestoreCardGameTypeBeforeInvite();
                    }
                    HideInvite();
                    // Sends EndWaiting with the same false argument that OnAccept used for
                    // StartWaiting, so an accept still waiting on a reply does not stay up after
                    // the other side quits.
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    break;
            }
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OnShowTransition)
            {
                // Drops the saved pre-invite card game type without restoring it. Once the match
                // transition starts, any later HideInvite or UserQuitFight path no longer reverts
                // the type chosen for this fight.
                _hasCardGameTypeBeforeInvite = false;
                ClearAwaitingAccept();
                StopWaiting();
                HideInvite();
            }
        }
        // ==================== UI / Event 初始化 ====================

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // These three labels are fetched with GetComponent<Text>() and no null check, while
            // the nodes at the end of the method use ?. and may be missing.
            txt_InviteFriendPKTitle = Utilities.Select(RootTransformCache, transform, "txt_InviteFriendPKTitle").GetComponent<Text>();
            txt_cancel = Utilities.Select(RootTransformCache, transform, "txt_cancel").GetComponent<Text>();
            txt_Match = Utilities.Select(RootTransformCache, transform, "txt_Match").GetComponent<Text>();

            _btnCancel = Utilities.Select(RootTransformCache, transform, NODE_BTN_CANCEL);
            _btn3V3 = Utilities.Select(RootTransformCache, transform, NODE_BTN_3V3);
            _btn1V1 = Utilities.Select(RootTransformCache, transform, NODE_BTN_1V1);
            _pKSelectMode = Utilities.Select(RootTransformCache, transform, NODE_PK_SELECT_MODE);
            _waitingFrame = Utilities.Select(RootTransformCache, transform, NODE_WAITING_FRAME);
            // Looked up under _waitingFrame, so _waitingFrame must already be resolved on the line
            // above.
            _txtTimerWaiting = Utilities.Select(RootTransformCache, _waitingFrame.transform, NODE_TXT_WAIT_TIMER).GetOrAddComponent<Text>();
            _btnCancelWait = Utilities.Select(RootTransformCache, transform, NODE_BTN_CANCEL_WAIT);
            _imgSpinner = Utilities.Select(RootTransformCache, transform, NODE_IMG_SPINNER).GetOrAddComponent<Image>();
            _btnConfirm = Utilities.Select(RootTransformCache, transform, NODE_BTN_CONFIRM);
            _btnReady = Utilities.Select(RootTransformCache, transform, NODE_BTN_READY);
            _txtTimer = Utilities.Select(RootTransformCache, transform, NODE_TXT_TIMER).GetOrAddComponent<Text>();
            _imgSelected1V1 = Utilities.Select(RootTransformCache, transform, NODE_IMG_SELECTED_1V1);
            _imgSelected3V3 = Utilities.Select(RootTransformCache, transform, NODE_IMG_SELECTED_3V3);
            _txtReadyRoot = Utilities.Select(RootTransformCache, transform, NODE_TXT_READY);
            // The Button and Image components come from GameObjects resolved above.
            // SetModeButtonsInteractable and SetConfirmButtonInteractable skip any that are null.
            _btn1V1Button = _btn1V1.GetComponent<Button>();
            _btn3V3Button = _btn3V3.GetComponent<Button>();
            _btnConfirmButton = _btnConfirm.GetComponent<Button>();
            _btnConfirmImage = _btnConfirm.GetComponent<Image>();
            // Both confirm images are children of the confirm button. SetConfirmButtonInteractable
            // shows exactly one of them, matching the interactable state.
            _imgConfirmOff = Utilities.Select(RootTransformCache, _btnConfirm.transform, NODE_IMG_CONFIRM_OFF);
            _imgConfirmOn = Utilities.Select(RootTransformCache, _btnConfirm.transform, "img_ConfirmOn");
            _txtHostRole = Utilities.Select(RootTransformCache, transform, "txt_HostRole")?.GetOrAddComponent<Text>();
            _txtGuestName = Utilities.Select(RootTransformCache, transform, NODE_TXT_GUEST_NAME)?.GetOrAddComponent<Text>();
            _txtHostName = Utilities.Select(RootTransformCache, transform, NODE_TXT_HOST_NAME)?.GetOrAddComponent<Text>();
        }

        /// <summary>
        /// Called from ShowInvite and ShowFriendInvite, so every label is refreshed each time the
        /// panel opens rather than once at setup. Paths are relative node paths given to
        /// GetCachedComponent, and a path that resolves to no Text is skipped by SetLabel.
        /// </summary>
        private void ApplyLocalizedPKLabels()
        {
            if (txt_InviteFriendPKTitle != null)
                txt_InviteFriendPKTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8247");
            if (txt_cancel != null)
                txt_cancel.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8008");
            if (txt_Match != null)
                txt_Match.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8218");

            SetLocalizedLabel("img_PKTitle/txt_Title", "8146");
            SetLocalizedLabel("memberTitle/txt_membertitle", "8147");
            SetLocalizedLabel("panel_HostInfo/txt_Status", "8148");
            SetLocalizedLabel("panel_GuestInfo/txt_30pt_ffffff_Bold", "8149");
            SetLocalizedLabel("panel_GuestInfo/txt_GuestReady/txt_Ready", "8150");
            SetLocalizedLabel("ModeTitle/txt_modetitle", "8151");
            SetLocalizedLabel("btn_1V1/txt_Desc", "8152");
            SetLocalizedLabel("btn_3V3/txt_Desc", "8153");
            SetLabel("btn_1V1/txt_Sub", TxtSoloSub);
            SetLabel("btn_3V3/txt_Sub", TxtTeamSub);

            if (_txtHostRole != null)
            {
                _txtHostRole.text = LABEL_HOST_SUFFIX;
            }
            
            // Both selection badges use the same key, so the 1V1 and 3V3 selected titles always
            // read the same.
            SetLocalizedLabel("btn_1V1/img_Selected/txt_SelectTitle", "8204");
            SetLocalizedLabel("btn_3V3/img_Selected3V3/txt_SelectTitle3v3", "8204");
            SetLocalizedLabel("img_frame/txt_title", "8327");
            SetLocalizedLabel("WaitingFrame/txt_Tip", "8328");
        }

        private void SetLocalizedLabel(string path, string key)
        {
            SetLabel(path, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key));
        }

        private void SetLabel(string path, string text)
        {
            // If the cached lookup gives null, the label is left unchanged instead of throwing.
            Text target = GetCachedComponent<Text>(path);
            if (target != null)
                target.text = text;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // The close button serves both roles; OnCancelOrReject uses _isInvitedMode to choose
            // between rejecting and cancelling.
            _btnCancel.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCancelOrReject;
            _btn3V3.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSelect3V3;
            _btn1V1.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSelect1V1;
            _btnCancelWait.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCancelWait;
            _btnConfirm.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnConfirm;
            // The ready button is the invitee's accept. AcceptFriendInviteDirectly reaches the
            // same OnAccept without the panel being shown.
            _btnReady.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnAccept;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            // 關閉策略：取消 / 拒絕都走 HideInvite（不發 DoNotReady）
            EventMGR.Subscribe<InviteFriendPKEvent>(this);
            EventMGR.Subscribe<Lobby.FriendListEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            // 進入學員配對後視窗整個消失
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            // 註銷後殘留旗標會讓重新登入時 Lobby 設定卡以為是「正在回復中」而被隱藏 → 一併清掉
            EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            // Mirrors RegisterEvent one for one, so every event type subscribed there is released
            // here.
            EventMGR.UnSubscribe<InviteFriendPKEvent>(this);
            EventMGR.UnSubscribe<Lobby.FriendListEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // Starts with the waiting frame, ready button and timer hidden and the canvas off.
            // ShowInvite or ShowFriendInvite later switch on the parts each role needs.
            _waitingFrame.SetActive(false);
            _btnReady.SetActive(false);
            _txtTimer.gameObject.SetActive(false);
            _txtReadyRoot.SetActive(true);  // 主動邀請者能看到模式按鈕，顯示「請勾選模式」

            TargetCanvasEnabled(CanvasGroup, false);
        }

        // ==================== 視窗控制 ====================

        private void ShowInvite(int playerID)
        {
            // Marks the panel as the inviter's and saves the current card game type, so cancel
            // paths can put it back.
            _isInvitedMode = false;
            _invitePlayerID = playerID;
            _cardGameTypeBeforeInvite = Singleton<CacheData>.Inst.GetCardGameType();
            _hasCardGameTypeBeforeInvite = true;
            ApplyLocalizedPKLabels();
            // Host is always this player and guest is the invite target. ShowFriendInvite swaps
            // the two roles.
            SetHostGuestNickNames(
                SafeNick(Singleton<CacheData>.Inst.SelfInfo?.NickName),
                ResolveGuestNickNameWhenInviting(playerID));

            _pKSelectMode.SetActive(true);
            _btnConfirm.SetActive(true);
            _btnReady.SetActive(false);
            _txtReadyRoot.SetActive(true);
            _txtTimer.gameObject.SetActive(false);

            // Mode choice is reset on every open, so the confirm button stays disabled until a
            // mode button sets _inviteModeChosen.
            _inviteModeChosen = false;
            _is3V3Selected = false;
            UpdateModeSelection();
            SetModeButtonsInteractable(true);
            SetConfirmButtonInteractable(false);

            TargetCanvasEnabled(CanvasGroup, true);
        }

        public void ShowFriendInvite(FriendFightInviteNotifyInfo info)
        {
            // Set before ApplyLocalizedPKLabels and SyncInvitedModeSelection, since
            // UpdateModeSelection uses it to highlight the invitation's mode unconditionally.
            _isInvitedMode = true;
            ApplyLocalizedPKLabels();
            if (info != null)
            {
                _currentInfo = info;
                SetHostGuestNickNames(
                    SafeNick(info.InviterPlayerNickname),
                    SafeNick(Singleton<CacheData>.Inst.SelfInfo?.NickName));
            }
            else
            {
                // With no invitation the nicknames are blanked. _currentInfo is not changed, so
                // the code below still runs on whatever it already held.
                SetHostGuestNickNames(string.Empty, string.Empty);
            }

            _pKSelectMode.SetActive(true);
            _btnConfirm.SetActive(false);
            _btnReady.SetActive(true);
            _txtTimer.gameObject.SetActive(true);
            _txtReadyRoot.SetActive(false);

            // The invitee cannot change the mode. The buttons only show the inviter's choice, set
            // from MatchType just below.
            SetModeButtonsInteractable(false);
            SyncInvitedModeSelection();

            TargetCanvasEnabled(CanvasGroup, true);

            if (_currentInfo != null)
            {
                // Started last, after the panel is visible, so the first tick writes into a timer
                // text that is already active.
                StartCountdown(_currentInfo.Timeup).Forget();
            }
        }

        /// <summary>推播 / 大廳右上懸浮圖示點擊，略過 HostInfo：直接自動送接受。</summary>
        public void AcceptFriendInviteDirectly(FriendFightInviteNotifyInfo info)
        {
            if (info == null)
            {
                return;
            }
            // Sets invitee state without opening the panel or refreshing labels. OnAccept then
            // sends the answer and runs HideInvite, so the panel is never shown on this path.
            _isInvitedMode = true;
            _currentInfo = info;
            
            SyncInvitedModeSelection();
            OnAccept();
        }

        private void SyncInvitedModeSelection()
        {
            if (_currentInfo == null)
            {
                return;
            }
            // Example: a MatchType of 5 selects 3V3, while 0 or any other value selects 1V1.
            _is3V3Selected = _currentInfo.MatchType == GroupMatchType;
            UpdateModeSelection();
        }

        private void HideInvite()
        {
            // Both countdowns are stopped here, so no timer loop goes on updating text after the
            // panel is closed.
            CancelCountdown();
            StopWaiting();
            _btnCancelWait.SetActive(false);
            TargetCanvasEnabled(CanvasGroup, false);
        }

        // ==================== 等待接受畫面 ====================

        private void ShowWaiting(long timeup)
        {
            // Only the countdown is started here; _waitingFrame and the spinner are not switched
            // on in this method.
            StartWaitingCountdown(timeup).Forget();
        }

        private void StopWaiting()
        {
            CancelWaitingCountdown();
            // Kills any DOTween tweens on the spinner so none keep running while the waiting frame
            // is hidden.
            _imgSpinner.rectTransform.DOKill();
            _waitingFrame.SetActive(false);
        }

        private async UniTaskVoid StartWaitingCountdown(long timeup)
        {
            // Any earlier waiting loop is cancelled first, so only one loop writes _txtTimer at a
            // time.
            CancelWaitingCountdown();
            _waitingTimerCts = new CancellationTokenSource();
            var token = _waitingTimerCts.Token;

            _txtTimer.gameObject.SetActive(true);
            _txtReadyRoot.SetActive(false);

            while (true)
            {
                // The server time is divided by 1000, so the comparison is in whole Unix seconds
                // despite the variable's name. One extra second is taken off. Example: if
                // timeup/1000 is now + 30, the text shows 29, and the loop ends once timeup/1000
                // is within 1 second of now.
                long timeLeftMs = timeup / 1000L;
                long remainSeconds = timeLeftMs - DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1L;
                if (remainSeconds <= 0)
                {
                    _txtTimer.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(WaitTimerKey, 0);
                    // On expiry the inviter's panel just closes; no cancel or quit is sent from
                    // this loop.
                    HideInvite();
                    break;
                }

                _txtTimer.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(WaitTimerKey, remainSeconds);
                // Cancellation is turned into a true result rather than an exception, so
                // StopWaiting ends the loop quietly. Each tick works out the time again from the
                // clock instead of counting down, so delays do not build up drift.
                var canceled = await UniTask.Delay(CountdownIntervalMs, cancellationToken: token).SuppressCancellationThrow();
                if (canceled)
                {
                    break;
                }
            }
        }

        private void CancelWaitingCountdown()
        {
            _waitingTimerCts?.Cancel();
            // Cancelled before Dispose and then set to null, so later ?. calls do nothing and the
            // next start builds a new source.
            _waitingTimerCts?.Dispose();
            _waitingTimerCts = null;
        }

        // ==================== 倒數與自動拒絕 ====================

        private async UniTaskVoid StartCountdown(long timeup)
        {
            // Restarting cancels the previous invitation's countdown, so only one auto-reject loop
            // runs at a time.
            CancelCountdown();
            _timerCts = new CancellationTokenSource();
            var token = _timerCts.Token;

            while (true)
            {
                // Same whole-second calculation as the waiting countdown, including the one-second
                // margin. Text at or below zero triggers auto-reject.
                long timeLeftMs = timeup / 1000L;
                long remainSeconds = timeLeftMs - DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1L;
                if (remainSeconds <= 0)
                {
                    _txtTimer.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(AutoRejectTimerKey, 0);
                    // Auto-reject only closes the panel and returns to the lobby. This loop sends
                    // no FriendFightAnswer itself.
                    HideInvite();
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
                    break;
                }

                _txtTimer.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(AutoRejectTimerKey, remainSeconds);
                var canceled = await UniTask.Delay(CountdownIntervalMs, cancellationToken: token).SuppressCancellationThrow();
                if (canceled)
                {
                    break;
                }
            }
        }

        private void CancelCountdown()
        {
            _timerCts?.Cancel();
            _timerCts?.Dispose();
            _timerCts = null;
        }

        // ==================== 按鈕動作 ====================

        private void OnAccept()
        {
            if (_currentInfo == null)
            {
                return;
            }

            // Saved before SetCardGameType so OnAcceptFailed can put the previous type back if the
            // server refuses.
            _cardGameTypeBeforeAccept = Singleton<CacheData>.Inst.GetCardGameType();
            Singleton<CacheData>.Inst.SetCardGameType(_currentInfo.MatchType);

            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            // OnReject passes true where this passes false; that argument is the only difference
            // between the two answer calls here.
            Singleton<ClientSend>.Inst.FriendFightAnswer(_currentInfo.TableID, _currentInfo.Password, false, false);
            HideInvite();

            // Set after the request is sent, so a FriendFightAnswerComplete with IsOk false can
            // later route to OnAcceptFailed.
            _isAwaitingAcceptResult = true;
            // 進入「等待隊友接受」狀態：同帳號的第二隻手機此時會收到推播 → 關閉推播，避免重複視窗。
            Singleton<CacheData>.Inst.PendingFriendFightObs = true;
        }

        /// <summary>清除「等待對方接受」旗標（取消 / 失敗 / 退出時呼叫）。</summary>
        private void ClearAwaitingAccept()
        {
            _isAwaitingAcceptResult = false;
            // Also clears the shared CacheData flag that OnAccept set, so both the local and the
            // shared pending state are reset together.
            Singleton<CacheData>.Inst.PendingFriendFightObs = false;
        }

        private void OnAcceptFailed()
        {
            // Undoes what OnAccept changed: friend-fight mode off, the previous card game type
            // back, and a return to the lobby before the message box is shown.
            Singleton<CacheData>.Inst.IsFriendFight = false;
            Singleton<CacheData>.Inst.SetCardGameType(_cardGameTypeBeforeAccept);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);

            // If no CanvasMessageBox service is registered, the ?. skips the message and the rest
            // of the cleanup still takes effect.
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()?.ShowOKWindowResult(
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(AcceptFailedTitleKey),
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(AcceptFailedContentKey),
                    false)
                .Forget();
        }

        private void OnReject()
        {
            if (_currentInfo == null)
            {
                return;
            }

            // Reject is sent only when an invitation is known. Otherwise the early return above
            // leaves the panel open.
            Singleton<ClientSend>.Inst.FriendFightAnswer(_currentInfo.TableID, _currentInfo.Password, true, false);
            HideInvite();
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
        }

        private void OnCancelOrReject()
        {
            if (_isInvitedMode)
            {
                OnReject();
                return;
            }

            // Inviter cancel. The card game type is restored and the panel hidden in every case,
            // but the server is told only when an invite was actually sent.
            RestoreCardGameTypeBeforeInvite();
            HideInvite();
            // OnConfirm hides the confirm button when it sends the invite, so an inactive button
            // means an invite is pending and a UserQuit is needed. Before confirming, closing is
            // purely local.
            if (!_btnConfirm.activeSelf)
            {
                Singleton<ClientSend>.Inst.UserQuit("");
            }
        }

        private void OnCancelWait()
        {
            // Unlike OnCancelOrReject, this always sends UserQuit, since the waiting state follows
            // a sent invite.
            RestoreCardGameTypeBeforeInvite();
            Singleton<ClientSend>.Inst.UserQuit("");
            HideInvite();
        }

        private void RestoreCardGameTypeBeforeInvite()
        {
            if (!_hasCardGameTypeBeforeInvite)
            {
                return;
            }

            // The flag is cleared before writing back, so repeated cancel or hide events restore
            // the saved type only once.
            _hasCardGameTypeBeforeInvite = false;
            Singleton<CacheData>.Inst.SetCardGameType(_cardGameTypeBeforeInvite);
        }

        private void OnSelect3V3()
        {
            _inviteModeChosen = true;
            _is3V3Selected = true;
            UpdateModeSelection();
            // Choosing either mode enables confirm. Pressing again only swaps _is3V3Selected and
            // the highlight.
            SetConfirmButtonInteractable(true);
        }

        private void OnSelect1V1()
        {
            _inviteModeChosen = true;
            _is3V3Selected = false;
            UpdateModeSelection();
            SetConfirmButtonInteractable(true);
        }

        /// <summary>邀請端點確定鈕才會送邀請；MatchType 零：個人戰(PK 1V1)；MatchType 五：組隊戰(PK 3V3)。</summary>
        private void OnConfirm()
        {
            // Guards against sending an invite before any mode was picked, even if confirm somehow
            // fires while disabled.
            if (!_inviteModeChosen)
                return;

            // Everything is locked and the confirm button hidden before sending; that hidden
            // button is the state OnCancelOrReject later checks.
            SetModeButtonsInteractable(false);
            SetConfirmButtonInteractable(false);
            _btnConfirm.SetActive(false);
            if (_is3V3Selected)
            {
                Singleton<ClientSend>.Inst.FriendFightInvite(_invitePlayerID, GroupMatchType);
            }
            else
            {
                Singleton<ClientSend>.Inst.FriendFightInvite(_invitePlayerID, 0);
            }
        }

        private void SetConfirmButtonInteractable(bool interactable)
        {
            // The Button state, image raycast and on/off images are all set from the same value,
            // so look and click behaviour stay matched.
            if (_btnConfirmButton != null)
                _btnConfirmButton.interactable = interactable;

            if (_btnConfirmImage != null)
                _btnConfirmImage.raycastTarget = interactable;

            if (_imgConfirmOff != null)
                _imgConfirmOff.SetActive(!interactable);

            if (_imgConfirmOn != null)
                _imgConfirmOn.SetActive(interactable);
        }

        private void SetModeButtonsInteractable(bool interactable)
        {
            if (_btn1V1Button != null)
            {
                _btn1V1Button.interactable = interactable;
                // Raycasts are turned off along with interactable, so a disabled mode button also
                // stops catching clicks. GetOrAddComponent adds an Image if none exists.
                _btn1V1.GetOrAddComponent<Image>().raycastTarget = interactable;
            }

            if (_btn3V3Button != null)
            {
                _btn3V3Button.interactable = interactable;
                _btn3V3.GetOrAddComponent<Image>().raycastTarget = interactable;
            }
        }

        private void UpdateModeSelection()
        {
            // The invitee always sees one highlight, taken from the inviter's MatchType. The
            // inviter sees none until a mode is chosen.
            if (_isInvitedMode)
            {
                if (_imgSelected1V1 != null)
                    _imgSelected1V1.SetActive(!_is3V3Selected);
                if (_imgSelected3V3 != null)
                    _imgSelected3V3.SetActive(_is3V3Selected);
                return;
            }

            if (_imgSelected1V1 != null)
                _imgSelected1V1.SetActive(_inviteModeChosen && !_is3V3Selected);
            if (_imgSelected3V3 != null)
                _imgSelected3V3.SetActive(_inviteModeChosen && _is3V3Selected);
        }

        private void SetHostGuestNickNames(string hostNick, string guestNick)
        {
            if (_txtHostName != null)
            {
                _txtHostName.text = hostNick;
            }

            if (_txtGuestName != null)
            {
                _txtGuestName.text = guestNick;
            }
        }

        private static string SafeNick(string nick)
        {
            // Turns null into an empty string, so the name labels never receive null.
            return string.IsNullOrEmpty(nick) ? string.Empty : nick;
        }

        private static string ResolveGuestNickNameWhenInviting(int playerId)
        {
            // An id of 0 means no target, so no lookup is made.
            if (playerId == 0)
            {
                return string.Empty;
            }

            string nick = null;
            // Friend list is tried first and chat partners only when it yields nothing, so a
            // friend nickname takes priority. Either service may be missing, and then the name is
            // empty.
            if (MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService(out Lobby.CanvasFriendList friendList) && friendList != null)
            {
                nick = friendList.TryGetFriendNickNameByPlayerId(playerId);
            }

            if (string.IsNullOrEmpty(nick)
                && MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService(out Lobby.CanvasChat chat)
                && chat != null)
            {
                nick = chat.TryGetPartnerNickNameByPlayerId(playerId);
            }
            return SafeNick(nick);
        }
    }
}
