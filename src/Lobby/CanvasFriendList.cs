/*
 * Drives the lobby's friend panel, which has four tabs sharing one canvas: friends, incoming and
 * outgoing requests, blacklist entries, and invite rewards. Show switches between them by storing
 * the tag, turning every tab off, then lighting the chosen one. Data arrives through event
 * subscriptions: FriendListEvent rebuilds the FriendInfo lists and redraws the visible tab, while
 * InviteEvent and AwardEvent feed the invite view and a batching step that folds a burst of
 * each-reward notifies into one prize popup. User actions go out as ClientSend requests and come
 * back as further events. A static table of pending accepts adds unconfirmed accepts to the
 * projected friend count, so repeated accepts cannot exceed MaxFriendCount.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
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

namespace Lobby
{
    /// <summary>
    /// Implements eight listener interfaces. Each OnEventTrigger overload is reached only for types
    /// that RegisterEvent subscribes, so the interface list and the subscribe list must stay in
    /// step. InitializeUIClickEvent and Reset dereference views that InitializeUI looks up, so
    /// InitializeUI has to run first.
    /// </summary>
    public class CanvasFriendList : BaseUIController, IEventListener<CanvasFriendEvent>, IEventListener<FriendListEvent>,
        IEventListener<LobbyEvent>, IEventListener<BackEvent>, IEventListener<FriendDetailEvent>, IEventListener<ChatEvent>,
        IEventListener<InviteEvent>, IEventListener<AwardEvent>
    {
        /// <summary>
        /// Source argument sent with every InviteInfo request from this panel: when the canvas
        /// opens, when the invite tab opens, and after each notify while that tab is showing.
        /// </summary>
        private const string CACHE_SOURCE = "CacheData";

        // Each-reward notifies can arrive in a burst, so batch those within a short window into a single popup.
        private const float EACH_AWARD_SETTLE_TIMEOUT = 3f;
        /// <summary>
        /// InfoUpdate replies still expected for the current batch. Each armed notify adds one and
        /// each InfoUpdate received while batching removes one. The popup waits until this reaches
        /// zero or the batch times out.
        /// </summary>
        private int _eachAwardPendingInfo;
        /// <summary>
        /// ValidIncreased notifies counted in the current batch. Zero means no batch is open. It
        /// also caps how many rewards the popup may show.
        /// </summary>
        private int _eachAwardNotifyCount;
        /// <summary>
        /// ReceivedCount snapshot taken at the first notify of a batch. -1 means no snapshot was
        /// possible because there was no cached info or reward, and such a batch ends with nothing
        /// owed.
        /// </summary>
        private int _eachAwardBaseReceived = -1;
        /// <summary>
        /// realtimeSinceStartup of the latest notify. Each new notify resets it, so the settle
        /// deadline moves forward.
        /// </summary>
        private float _eachAwardArmTime;

        // If the popup is deferred, hold the invite refresh after the popup is closed.
        private bool _inviteRefreshAfterAward;

        /// <summary>
        /// Latest FriendListInfo from SetFriendListInfo, from which the friend, incoming and
        /// outgoing lists are rebuilt.
        /// </summary>
        private FriendListInfo _selfFriendInfo;
        private InputField _inputFriendAccount;
        private GameObject _addFriend;

        /// <summary>
        /// Tab currently shown. Most refresh paths, the manage toggles and the lift and add-all
        /// buttons check it before acting.
        /// </summary>
        private FriendTag _nowTag;
        /// <summary>
        /// Set when an accept is sent from this panel, either as a single row Confirm or through
        /// accept-all. A successful ConfirmedComplete then moves the tag to the friend list. Every
        /// ConfirmedComplete clears it.
        /// </summary>
        private bool _isConfirmFromPage;
        private const float TabRiseDuration = 0.15f;
        /// <summary>
        /// One running size tween per tab rect. Keeping it lets the next sprite swap kill the
        /// previous tween, so two tweens never write sizeDelta at once.
        /// </summary>
        private readonly Dictionary<RectTransform, Tween> _tabRiseTweens = new Dictionary<RectTransform, Tween>();
        [SerializeField] private Sprite spriteOff;
        [SerializeField] private Sprite spriteON;
        [SerializeField] private Sprite spriteReviewON;
        private GameObject _imgTabSurfaceGray;
        /// <summary>
        /// Rows bound to the views. Reset creates all four lists empty, so the count checks in
        /// Show, ResetUI and ShowHit never see null.
        /// </summary>
        private List<FriendInfo> _friendLists;
        private List<FriendInfo> _applyings;
        private List<FriendInfo> _myApplyings;
        private List<FriendInfo> _reviews;
        /// <summary>
        /// Row whose details were last opened. It is passed to the player info view when result
        /// statistics arrive.
        /// </summary>
        private FriendInfo _curFriendInfo;
        private Text _txtManageReview;
        private Text _txtManageOffReview;
        private Text txt_SearchTitle;
        private Text txt_liftTitle;
        private Text txt_accept_all_title;
        private Text txt_delete_title;
        private Text txt_send_invite_title;
        private Text txt_invitetitle;
        private Text txt_pop_up_title_search_successful;
        private Text txt_ranking_cancel_title;
        private Text txt_friendTitle;
        private Text _txtManage;
        private Text _txtManageOff;
        private GameObject _imgManageOn;
        private GameObject _imgManageOnReview;

        private Text _txtOnline;
        private Text _txtOffline;
        /// <summary>
        /// Minimum horizontal gap between the friend-count text's right edge and the green point.
        /// FitOnlineOfflineRow only shifts the row right, never left.
        /// </summary>
        private const float FriendCountRowGap = 20f;
        private const float OnlineOfflineGap = 10f;
        /// <summary>
        /// Smallest size LegacyTextSingleLine may shrink the add-friend placeholder to.
        /// </summary>
        private const int AddFriendPlaceholderMinFontSize = 22;
        /// <summary>
        /// Space kept clear at the input field's right edge, which the placeholder text must not
        /// reach.
        /// </summary>
        private const float AddFriendPlaceholderRightPadding = 60f;
        /// <summary>
        /// Designed placeholder size, captured once in InitializeUI. Each ShowCanvas fit starts
        /// from this size rather than from the last shrunk one. Zero means none was captured, and
        /// the current font size is used instead.
        /// </summary>
        private int _addFriendPlaceholderFontSize;
        private Text _txtFriendCount;
        private RectTransform _rtGreenPoint;
        private RectTransform _rtGrayPoint;
        /// <summary>
        /// Designed anchored X of the green point, online label, gray point and offline label,
        /// captured in InitializeUI. Shifts are always added to these bases, so repeated fits do
        /// not accumulate.
        /// </summary>
        private float _greenPointBaseX;
        private float _onlineBaseX;
        private float _grayPointBaseX;
        private float _offlineBaseX;
        private Text _txtFriendList;
        private Text _txtApplying;
        private Text _txtReview;
        private Text _txtNoData;
        private Text _txtNoDataDesc;
        private GameObject _imgEmptyFriend;
        private GameObject _imgEmptyApplying;
        private GameObject _imgEmptyReview;
        /// <summary>
        /// Designed Y of the no-data text. SetNoData offsets from this value every time, so moves
        /// never stack.
        /// </summary>
        private float _noDataBaseY;
        /// <summary>
        /// Downward offsets for the no-data text on the applying and review tabs. The friend list
        /// tab uses the base Y unchanged.
        /// </summary>
        private const float NoDataOffsetApplying = 189f;
        private const float NoDataOffsetReview = 112f;

        // Gap between the invite title's rendered width and the divide graphic that follows it.
        private const float InviteTitleDivideGap = 25f;
        /// <summary>
        /// Divider beside the invite title. InitializeUI stores its designed left and right edges;
        /// the right edge stays fixed and the left edge is pushed past the title text.
        /// </summary>
        private RectTransform _rtInviteTitleDivide;
        private float _inviteDivideLeft;
        private float _inviteDivideRight;
        private Image _imgFriendList;
        private Image _imgApplying;
        private Image _imgReview;
        private GameObject _imgTabLineFriendList;
        private GameObject _imgTabLineApplying;
        private GameObject _imgTabLineReview;
        private GameObject _imgTabLineInvite;
        private Image _imgFriendListHint;
        private Image _imgApplyingHint;
        private Image _imgReviewHint;
        private GameObject _btnInviteGo;
        private Text _txtInvite;
        private Image _imgInvite;
        private Image _imgInviteHint;
        private InviteView _inviteView;
        private FriendListView _friendListView;
        private ApplyingView _applyingView;
        private ReviewView _reviewView;
        private FriendListPlayerInfoView _playerInfoView;
        private Character _character;
        private GameObject _btnManageReviewGo;
        private GameObject _btnDeleteSelectGo;
        private Button _btnDeleteSelect;
        private GameObject _imgDeleteSelectOn;
        private GameObject _imgDeleteSelectOff;
        private GameObject _btnAddAllGo;
        private Button _btnAddAll;
        private Image _imgAddAllBtn;
        private GameObject _btnLiftAllGo;
        private Button _btnLiftAll;
        private GameObject _imgLiftAllOn;
        private GameObject _imgLiftAllOff;
        /// <summary>
        /// Multi-select flags for the friend list and review tabs. Each one drives its scroll's
        /// manage mode, the delete or lift button, and the swap between the manage and exit labels.
        /// </summary>
        private bool _isManageMode;
        private bool _isManageReviewMode;
        private GameObject _imgAddAllOff;
        private GameObject _imgAddAllOn;
        /// <summary>
        /// Client-side friend cap. It is compared against the projected count, which is cached
        /// friends plus accepts not yet confirmed.
        /// </summary>
        public const int MaxFriendCount = 50;
        /// <summary>
        /// Age in seconds after which PruneLostAccepts drops an unconfirmed pending accept.
        /// </summary>
        private const float PendingAcceptExpireSeconds = 15f;

        /// <summary>
        /// Like the other localized text properties below, this looks the key up on every read, so
        /// each assignment uses the current language's string.
        /// </summary>
        private static string TxtInviteDefault => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("9051");

        /// <summary>
        /// Looks up the invite tab button, label, tab image and red-dot hint, and hands the help
        /// popup to the invite view. InitializeUI calls this before the click wiring reads
        /// _btnInviteGo.
        /// </summary>
        private void InitializeInviteUI()
        {
            _btnInviteGo = RootTransformCache.Select(transform, "btn_Invite");
            _txtInvite = RootTransformCache.Select(transform, "txt_Invite").GetOrAddComponent<Text>();
            _imgInvite = RootTransformCache.Select(transform, "img_Invite").GetOrAddComponent<Image>();
            _imgInviteHint = RootTransformCache.Select(transform, "img_InviteHint")
                .GetOrAddComponent<Image>();
            _inviteView = RootTransformCache.Select(transform, "InviteView").GetOrAddComponent<InviteView>();
            _inviteView.Initialize(RootTransformCache.Select(transform, "InviteHelpPopup"));
        }

        /// <summary>
        /// Switches to the invite tab and first renders the already cached invite info, so the tab
        /// has content while the fresh request is pending. Any half-built reward batch is discarded
        /// before the request. That clears the deferred-render flag, so the reply's InfoUpdate
        /// renders directly.
        /// </summary>
        private void OnInvite()
        {
            Show(FriendTag.Invite);
            _inviteView.gameObject.SetActive(true);
            _inviteView.Refresh(CacheData.Inst.InviteInfo);
            _inviteView.ScrollToTop();
            ResetEachAwardPopup();
            ClientSend.Inst.InviteInfo(CACHE_SOURCE);
        }

        /// <summary>
        /// Fits the invite tab label on one line by hand. Best-fit is turned off and overflow
        /// allowed, so preferredWidth reports the unwrapped width. The size then steps down one
        /// point at a time from the maximum until the text fits the slot or reaches the minimum.
        /// For example, with max 30 and min 20, text that first fits at 26 ends at 26. If even 20
        /// is too wide, it stays at 20 and overflows.
        /// </summary>
        private void ApplyInviteTabText()
        {
            _txtInvite.text = TxtInviteDefault;
            int maxSize = _txtInvite.resizeTextMaxSize;
            // Clamping min to max means that a minimum set above the maximum leaves the loop
            // nothing to do, and the text stays at the maximum.
            int minSize = Mathf.Min(_txtInvite.resizeTextMinSize, maxSize);
            _txtInvite.resizeTextForBestFit = false;
            _txtInvite.horizontalOverflow = HorizontalWrapMode.Overflow;
            _txtInvite.fontSize = maxSize;
            float slotWidth = _txtInvite.rectTransform.rect.width;
            while (_txtInvite.fontSize > minSize && _txtInvite.preferredWidth > slotWidth)
            {
                _txtInvite.fontSize--;
            }
        }

        /// <summary>
        /// Only ever shows the invite button; nothing in this file hides it again.
        /// </summary>
        private void RefreshInviteTab()
        {
            if (!_btnInviteGo.activeSelf)
            {
                _btnInviteGo.SetActive(true);
            }
        }

        /// <summary>
        /// The dot mirrors InviteRedPoint, so it has to be refreshed after MarkSeen for the dot to
        /// clear.
        /// </summary>
        private void RefreshInviteHint()
        {
            _imgInviteHint.gameObject.SetActive(InviteRedPoint.IsRedPoint());
        }

        /// <summary>
        /// InfoUpdate and Notify both refresh the hint whether or not the tab is open. Only the
        /// invite view itself is limited to when the invite tab is visible.
        /// </summary>
        public void OnEventTrigger(InviteEvent events)
        {
            switch (events.Type)
            {
                case InviteEventType.InfoUpdate:
                    RefreshInviteTab();
                    if (IsShow && _nowTag == FriendTag.Invite)
                    {
                        // Data arriving while the invite tab is visible counts as seen, so the red
                        // point is cleared before RefreshInviteHint runs below.
                        InviteRedPoint.MarkSeen();
                        // The render is skipped while an each-reward batch is collecting or while
                        // a popup it started is still open. The AwardEvent Closed handler redraws
                        // later.
                        if (!HoldInviteRefreshForEachAward())
                        {
                            _inviteView.Refresh(CacheData.Inst.InviteInfo);
                        }
                    }

                    RefreshInviteHint();
                    break;
                case InviteEventType.BindFailed:
                    _inviteView.ShowBindError(events.ErrorKey);
                    break;
                case InviteEventType.RedeemFailed:
                    _inviteView.OnRedeemFailed();
                    break;
                case InviteEventType.Notify:
                    // Notifies that arrive while the tab is hidden only update the hint. No batch
                    // is armed for them, so they never produce a popup.
                    if (IsShow && _nowTag == FriendTag.Invite)
                    {
                        // each-reward notifies arrive one per count, so batch them with a settle timeout
                        if (events.NotifyType == InviteNotifyType.ValidIncreased)
                        {
                            ArmEachAwardPopup();
                        }

                        // Every notify requests fresh info. For ValidIncreased, each request is
                        // later matched by one decrement of the pending counter when its
                        // InfoUpdate arrives.
                        ClientSend.Inst.InviteInfo(CACHE_SOURCE);
                    }

                    RefreshInviteHint();
                    break;
            }
        }

        /// <summary>
        /// Completes a deferred render. When a popup started by the batch closes, the cached invite
        /// info is drawn, but only if the invite tab is still showing.
        /// </summary>
        public void OnEventTrigger(AwardEvent events)
        {
            if (events.Type == AwardEventType.Closed && _inviteRefreshAfterAward)
            {
                _inviteRefreshAfterAward = false;
                if (IsShow && _nowTag == FriendTag.Invite)
                {
                    _inviteView.Refresh(CacheData.Inst.InviteInfo);
                }
            }
        }

        // the authoritative ReceivedCount may already reflect rewards claimed before the first notify, so
        // snapshot a baseline the first time and count how many actually arrived against it
        private void ArmEachAwardPopup()
        {
            // Only the first notify of a batch takes the baseline; later ones extend both counters
            // and restart the settle clock. Example: the baseline is 5 and three notifies arrive,
            // so the notify count and the pending count are both 3.
            if (_eachAwardNotifyCount == 0)
            {
                _eachAwardBaseReceived = CacheData.Inst.InviteInfo?.EachReward?.ReceivedCount ?? -1;
            }

            _eachAwardNotifyCount++;
            _eachAwardPendingInfo++;
            // Each notify restarts the settle window, so the timeout is measured from the latest
            // notify, not the first.
            _eachAwardArmTime = Time.realtimeSinceStartup;
        }

        // recompute the owed count from the cached info once the batch settles and play exactly one popup
        private bool HoldInviteRefreshForEachAward()
        {
            // Returns true when the caller must not render now. With no batch open, rendering is
            // held only while an earlier popup is still waiting to close.
            if (_eachAwardNotifyCount == 0)
            {
                return _inviteRefreshAfterAward;
            }

            // Each InfoUpdate consumes one expected reply. Rendering stays held until the last
            // reply arrives or the timeout passes.
            _eachAwardPendingInfo--;
            // Timed out means more than EACH_AWARD_SETTLE_TIMEOUT seconds since the latest notify.
            // This lets a batch finish even when fewer replies arrive than notifies.
            bool timedOut = Time.realtimeSinceStartup - _eachAwardArmTime > EACH_AWARD_SETTLE_TIMEOUT;
            if (_eachAwardPendingInfo > 0 && !timedOut)
            {
                return true;
            }

            var reward = CacheData.Inst.InviteInfo?.EachReward;
            // Owed is the rise in ReceivedCount since the baseline, capped by the number of
            // notifies counted. Example: baseline 5, cached count now 9, and three notifies give
            // min(4, 3) = 3. With no baseline (-1) or no reward data, owed stays 0.
            int owed = 0;
            if (reward != null && _eachAwardBaseReceived >= 0)
            {
                owed = Mathf.Min(reward.ReceivedCount - _eachAwardBaseReceived, _eachAwardNotifyCount);
            }

            // The batch is cleared before the decision. That also clears the deferred-render flag,
            // so when no popup plays the caller falls through to a normal render.
            ResetEachAwardPopup();
            // A positive owed implies reward is non-null, because owed is only assigned inside the
            // null check. When nothing is owed, the canvas is hidden, or PlayPrizeDisplayOnly
            // returns false, the method returns false and the caller renders immediately.
            if (owed <= 0 || !IsShow || !InviteAwardPlayer.PlayPrizeDisplayOnly(reward.PrizeID, owed))
            {
                return false;
            }

            // A popup is now showing, so the render waits for its AwardEvent Closed.
            _inviteRefreshAfterAward = true;
            return true;
        }

        /// <summary>
        /// Drops any batch in progress and any pending post-popup render. Called when the invite
        /// tab opens and when the canvas hides.
        /// </summary>
        private void ResetEachAwardPopup()
        {
            _eachAwardPendingInfo = 0;
            _eachAwardNotifyCount = 0;
            _eachAwardBaseReceived = -1;
            _inviteRefreshAfterAward = false;
        }

        /// <summary>
        /// Toggles multi-select on the friend list tab only. The delete button is reset to its
        /// no-selection state; a later SelectStateChanged callback from the scroll enables it.
        /// </summary>
        private void OnManage()
        {
            if (_nowTag != FriendTag.FriendList)
            {
                return;
            }

            _isManageMode = !_isManageMode;
            _friendListView.LoopVerticalScroll.SetManageMode(_isManageMode);
            UpdateDeleteSelectButton(false);
            RefreshFriendManageLabels();
        }

        /// <summary>
        /// Same toggle for the review tab. The lift button starts in its no-selection state until
        /// the review scroll reports a selection.
        /// </summary>
        private void OnManageReview()
        {
            if (_nowTag != FriendTag.Review)
            {
                return;
            }

            _isManageReviewMode = !_isManageReviewMode;
            _reviewView.LoopVerticalScroll.SetManageMode(_isManageReviewMode);
            UpdateLiftAllButton(false);
            RefreshReviewManageLabels();
        }

        /// <summary>
        /// Leaves both manage modes. Called on every ShowCanvas and from Show for any tab other
        /// than the friend list. The null-conditional calls tolerate a view or scroll that is not
        /// set.
        /// </summary>
        private void ResetManageMode()
        {
            _isManageMode = false;
            _friendListView?.LoopVerticalScroll?.SetManageMode(false);
            UpdateDeleteSelectButton(false);
            RefreshFriendManageLabels();
            ResetManageReviewMode();
        }

        private void ResetManageReviewMode()
        {
            _isManageReviewMode = false;
            _reviewView?.LoopVerticalScroll?.SetManageMode(false);
            UpdateLiftAllButton(false);
            RefreshReviewManageLabels();
        }

        /// <summary>
        /// Shows the manage label outside manage mode, and the exit label plus the highlight inside
        /// it. Each element is optional and skipped when missing.
        /// </summary>
        private void RefreshFriendManageLabels()
        {
            if (_txtManage != null)
            {
                _txtManage.gameObject.SetActive(!_isManageMode);
            }

            if (_txtManageOff != null)
            {
                _txtManageOff.gameObject.SetActive(_isManageMode);
            }

            if (_imgManageOn != null)
            {
                _imgManageOn.SetActive(_isManageMode);
            }
        }

        private void RefreshReviewManageLabels()
        {
            if (_txtManageReview != null)
            {
                _txtManageReview.gameObject.SetActive(!_isManageReviewMode);
            }

            if (_txtManageOffReview != null)
            {
                _txtManageOffReview.gameObject.SetActive(_isManageReviewMode);
            }

            if (_imgManageOnReview != null)
            {
                _imgManageOnReview.SetActive(_isManageReviewMode);
            }
        }

        /// <summary>
        /// Callback from the friend scroll. Selection changes outside manage mode keep the delete
        /// button hidden and disabled.
        /// </summary>
        private void OnFriendSelectStateChanged(bool hasSelected)
        {
            if (!_isManageMode)
            {
                UpdateDeleteSelectButton(false);
                return;
            }

            UpdateDeleteSelectButton(hasSelected);
        }

        /// <summary>
        /// The delete button is visible throughout manage mode but clickable only when rows are
        /// selected, and its on/off images follow the same state. It does not check the tab:
        /// leaving the friend list goes through Show, which clears manage mode and so hides it.
        /// </summary>
        private void UpdateDeleteSelectButton(bool hasSelected)
        {
            if (_btnDeleteSelectGo != null)
            {
                _btnDeleteSelectGo.SetActive(_isManageMode);
            }

            if (_btnDeleteSelect != null)
            {
                _btnDeleteSelect.interactable = _isManageMode && hasSelected;
            }

            RefreshDeleteSelectButtonImages(hasSelected);
        }

        private void RefreshDeleteSelectButtonImages(bool hasSelected)
        {
            bool showBtn = _isManageMode;
            if (_imgDeleteSelectOn != null)
            {
                _imgDeleteSelectOn.SetActive(showBtn && hasSelected);
            }

            if (_imgDeleteSelectOff != null)
            {
                _imgDeleteSelectOff.SetActive(showBtn && !hasSelected);
            }
        }

        /// <summary>
        /// Callback from the review scroll. Outside review manage mode, the lift button stays
        /// hidden.
        /// </summary>
        private void OnReviewSelectStateChanged(bool hasSelected)
        {
            if (!_isManageReviewMode)
            {
                UpdateLiftAllButton(false);
                return;
            }

            UpdateLiftAllButton(hasSelected);
        }

        /// <summary>
        /// Unlike the delete button, visibility here also requires the review tab to be current, so
        /// the call from ShowAdd hides it on every other tab.
        /// </summary>
        private void UpdateLiftAllButton(bool hasSelected)
        {
            bool showBtn = _nowTag == FriendTag.Review && _isManageReviewMode;
            if (_btnLiftAllGo != null)
            {
                _btnLiftAllGo.SetActive(showBtn);
            }

            if (_btnLiftAll != null)
            {
                _btnLiftAll.interactable = showBtn && hasSelected;
            }

            RefreshLiftAllButtonImages(showBtn, hasSelected);
        }

        private void RefreshLiftAllButtonImages(bool showBtn, bool hasSelected)
        {
            if (_imgLiftAllOn != null)
            {
                _imgLiftAllOn.SetActive(showBtn && hasSelected);
            }

            if (_imgLiftAllOff != null)
            {
                _imgLiftAllOff.SetActive(showBtn && !hasSelected);
            }
        }

        /// <summary>
        /// Shown only on the applying tab and clickable only when incoming requests exist. The
        /// raycast target and the on/off images follow the request count alone, so they update even
        /// while the button is hidden.
        /// </summary>
        private void UpdateAddAllButton()
        {
            bool showBtn = _nowTag == FriendTag.Applying;
            bool hasAccounts = _applyings != null && _applyings.Count > 0;
            if (_btnAddAllGo != null)
            {
                _btnAddAllGo.SetActive(showBtn);
            }

            if (_btnAddAll != null)
            {
                _btnAddAll.interactable = showBtn && hasAccounts;
            }

            if (_imgAddAllBtn != null)
            {
                _imgAddAllBtn.raycastTarget = hasAccounts;
            }

            if (_imgAddAllOn != null)
            {
                _imgAddAllOn.SetActive(hasAccounts);
            }

            if (_imgAddAllOff != null)
            {
                _imgAddAllOff.SetActive(!hasAccounts);
            }
        }

        /// <summary>
        /// Accepts incoming requests in list order until the projected friend count reaches the
        /// cap. Rows without an account, and accounts with an accept already pending, are skipped.
        /// Once the list is full the loop stops and one full-list tip is shown. Example: 48
        /// friends, none pending, five requests: two accepts go out, and the third check sees 50
        /// and stops.
        /// </summary>
        private void OnAddAll()
        {
            if (_applyings == null || _applyings.Count == 0)
            {
                return;
            }

            bool hitLimit = false;
            for (int i = 0; i < _applyings.Count; i++)
            {
                FriendInfo applyingInfo = _applyings[i];
                if (applyingInfo == null || string.IsNullOrEmpty(applyingInfo.Account))
                {
                    continue;
                }

                if (IsAcceptPending(applyingInfo.Account))
                {
                    continue;
                }

                if (IsFriendListFull)
                {
                    hitLimit = true;
                    break;
                }

                if (TrySendAccept(applyingInfo.Account))
                {
                    // Any successful send marks the confirm as page-originated, so a successful
                    // ConfirmedComplete moves the tag to the friend list.
                    _isConfirmFromPage = true;
                }
            }

            if (hitLimit)
            {
                ShowFriendListFullTipAsync().Forget();
            }

            // Disabled right after sending. The next UpdateAddAllButton, for example on
            // SetFriendListInfo, sets it again from the request count.
            if (_btnAddAll != null)
            {
                _btnAddAll.interactable = false;
            }
        }

        /// <summary>
        /// Confirms with the selected count, then sends one BlacklistDelete per selected account.
        /// The review rows are rebuilt when BlackListUpdate arrives, not here.
        /// </summary>
        private async UniTaskVoid OnLiftAll()
        {
            List<FriendInfo> selectedList = _reviewView.LoopVerticalScroll.GetSelectedInfos();
            if (selectedList == null || selectedList.Count == 0)
            {
                return;
            }

            int selectedCount = selectedList.Count;
            string content = LocalizationMGR.FormatNamed(ContentLiftAll, new object[] { selectedCount });
            MessageBox.BoxResult result = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowSubmitWindowResult("", content, "", "", true, false, false, true, "8109", false, true);
            // Any result other than Confirm returns without sending and without clearing the
            // selection.
            if (result != MessageBox.BoxResult.Confirm)
            {
                return;
            }

            for (int i = 0; i < selectedList.Count; i++)
            {
                // Rows without an account are skipped instead of sent.
                if (!string.IsNullOrEmpty(selectedList[i].Account))
                {
                    ClientSend.Inst.BlacklistDelete(selectedList[i].Account);
                }
            }

            _reviewView.LoopVerticalScroll.ClearSelection();
            UpdateLiftAllButton(false);
        }


        /// <summary>
        /// Same flow for friends: confirm with the count, then one FriendDelete per account. The
        /// friend rows refresh when DeleteComplete triggers FriendListRefresher.
        /// </summary>
        private async UniTaskVoid OnDeleteSelect()
        {
            List<FriendInfo> selectedList = _friendListView.LoopVerticalScroll.GetSelectedInfos();
            if (selectedList == null || selectedList.Count == 0)
            {
                return;
            }

            int selectedCount = selectedList.Count;
            string content = LocalizationMGR.FormatNamed(ContentDeleteFriend, new object[] { selectedCount });
            MessageBox.BoxResult result = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowSubmitWindowResult("", content, "", "", true, false, false, true, "8220", false, true);
            if (result != MessageBox.BoxResult.Confirm)
            {
                return;
            }

            for (int i = 0; i < selectedList.Count; i++)
            {
                if (!string.IsNullOrEmpty(selectedList[i].Account))
                {
                    ClientSend.Inst.FriendDelete(selectedList[i].Account);
                }
            }

            _friendListView.LoopVerticalScroll.ClearSelection();
            UpdateDeleteSelectButton(false);
        }

        /// <summary>
        /// Searches by account ID or by nickname. Input matching the ID pattern, for example
        /// 1234-5678-9012-3456, is sent as an account. Otherwise, a name that passes validation,
        /// including one that returns SensitiveWord, is sent as a nickname. Searching for yourself
        /// shows a tip instead. In all these cases the field is cleared. Input that fits neither
        /// form shows the format error and keeps its text.
        /// </summary>
        private void OnAddFriend()
        {
            string input = _inputFriendAccount.text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            if (_idRegex.IsMatch(input))
            {
                if (input == CacheData.Inst.SelfInfo.Account)
                {
                    TipEvent.Trigger(TipEventType.Fade, TxtSelf);
                    _inputFriendAccount.text = "";
                    return;
                }

                // The reply comes back as FriendDetailEvent, which shows a search result only
                // while the applying view is active.
                ClientSend.Inst.FriendDetail(input, "", 0);
                _inputFriendAccount.text = "";
                return;
            }

            if (IsSearchableNickname(input))
            {
                if (input == CacheData.Inst.SelfInfo.NickName)
                {
                    TipEvent.Trigger(TipEventType.Fade, TxtSelf);
                    _inputFriendAccount.text = "";
                    return;
                }

                ClientSend.Inst.FriendDetail("", input, 0);
                _inputFriendAccount.text = "";
                return;
            }
            
            TipEvent.Trigger(TipEventType.Fade, FormatErrorMessage);
        }

        /// <summary>
        /// Validation results other than Valid and SensitiveWord reject the input as a nickname.
        /// </summary>
        private static bool IsSearchableNickname(string input)
        {
            NameValidationResult result = NameValidator.Inst.ValidateName(input);
            return result == NameValidationResult.Valid ||
                   result == NameValidationResult.SensitiveWord;
        }

        /// <summary>
        /// Remembers the row whose details were opened, so SetResultStatistics can pair the
        /// statistics with it.
        /// </summary>
        private void OnDetail(FriendInfo info)
        {
            _curFriendInfo = info;
        }

        private void OnDelete(FriendInfo info)
        {
            ClientSend.Inst.FriendDelete(info.Account);
        }

        private void OnCancelReview(FriendInfo info)
        {
            TipEvent.Trigger(TipEventType.Fade, TxtCancelReview);
        }

        /// <summary>
        /// A cancel on one of your own outgoing requests does nothing here. On an incoming request
        /// it only shows a tip.
        /// </summary>
        private void OnCancelApplying(FriendInfo info)
        {
            if (info != null && info.IsMyApplying)
            {
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, TxtCancelApplying);
        }

        /// <summary>
        /// Show runs first: it resets every tab and shows the no-data text when the list is empty.
        /// Then the rows are bound and the online/offline row is refitted.
        /// </summary>
        private void OnFriendList()
        {
            Show(FriendTag.FriendList);
            if (_friendLists.Count > 0)
            {
                _txtNoData.gameObject.SetActive(false);
            }

            _friendListView.gameObject.SetActive(true);
            _friendListView.Set(_friendLists);
            FitOnlineOfflineRow();
        }

        /// <summary>
        /// Clears any old search result, then binds incoming and outgoing requests together. The
        /// no-data check counts both lists.
        /// </summary>
        private void OnApplying()
        {
            Show(FriendTag.Applying);
            _applyingView.gameObject.SetActive(true);
            _applyingView.HideSearchResult();
            _applyingView.Set(_applyings, _myApplyings);
        }

        private void OnReview()
        {
            Show(FriendTag.Review);
            _reviewView.gameObject.SetActive(true);
            _reviewView.Set(_reviews);
        }

        /// <summary>
        /// Central tab switch, and the order matters. The tag is stored first because every later
        /// step reads it. ResetUI then turns every tab off before ShowHit, ShowNoData and ShowBtn
        /// light the chosen one. Choosing any tab other than the friend list leaves both manage
        /// modes, even when review is reselected.
        /// </summary>
        private void Show(FriendTag friendTag)
        {
            _nowTag = friendTag;
            if (friendTag != FriendTag.FriendList)
            {
                ResetManageMode();
            }

            ResetUI();
            ShowHit();
            ShowNoData();
            ShowBtn();
            ShowAdd();
        }

        /// <summary>
        /// The add-friend search is available only on the applying tab.
        /// </summary>
        private void ShowAdd()
        {
            _addFriend.SetActive(_nowTag == FriendTag.Applying);
            UpdateAddAllButton();
            UpdateLiftAllButton(false);
        }

        /// <summary>
        /// This step only shows the no-data text; ResetUI has already hidden it. The invite tab has
        /// no case, so the no-data text never appears there.
        /// </summary>
        private void ShowNoData()
        {
            switch (_nowTag)
            {
                case FriendTag.FriendList:
                    if (_friendLists.Count == 0)
                    {
                        _txtNoData.gameObject.SetActive(true);
                        SetNoData(FriendTag.FriendList);
                    }

                    break;
                case FriendTag.Applying:
                    if (ApplyingRowCount == 0)
                    {
                        _txtNoData.gameObject.SetActive(true);
                        SetNoData(FriendTag.Applying);
                    }

                    break;
                case FriendTag.Review:
                    if (_reviews.Count == 0)
                    {
                        _txtNoData.gameObject.SetActive(true);
                        SetNoData(FriendTag.Review);
                    }

                    break;
            }
        }

        /// <summary>
        /// Sets the title, the description, the matching empty picture and a per-tab downward
        /// offset. Example: with a base Y of 0, the applying tab places the text at -189 and the
        /// review tab at -112. Any other tag gets the friend list texts and no offset.
        /// </summary>
        private void SetNoData(FriendTag tag)
        {
            float offset = 0f;
            switch (tag)
            {
                case FriendTag.Applying:
                    _txtNoData.text = TxtNoDataApplying;
                    _txtNoDataDesc.text = TxtNoDataDescApplying;
                    offset = NoDataOffsetApplying;
                    break;
                case FriendTag.Review:
                    _txtNoData.text = TxtNoDataReview;
                    _txtNoDataDesc.text = TxtNoDataDescReview;
                    offset = NoDataOffsetReview;
                    break;
                default:
                    _txtNoData.text = TxtNoDataFriendList;
                    _txtNoDataDesc.text = TxtNoDataDescFriendList;
                    break;
            }

            _imgEmptyFriend.SetActive(tag == FriendTag.FriendList);
            _imgEmptyApplying.SetActive(tag == FriendTag.Applying);
            _imgEmptyReview.SetActive(tag == FriendTag.Review);

            var rt = _txtNoData.rectTransform;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, _noDataBaseY - offset);
        }

        // Swap the sprite and tween the rect from its current size to the new sprite's native size.
        private void SetTabSprite(Image img, Sprite sprite)
        {
            RectTransform rt = img.rectTransform;
            Vector2 keepSize = rt.sizeDelta;
            img.sprite = sprite;
            // SetNativeSize is used only to learn the target size. The old size is restored
            // immediately so the tween grows from it.
            img.SetNativeSize();
            Vector2 targetSize = rt.sizeDelta;
            rt.sizeDelta = keepSize;

            // Killing this rect's previous tween keeps it from overwriting the new size
            // mid-animation.
            if (_tabRiseTweens.TryGetValue(rt, out Tween oldTween))
            {
                oldTween.Kill();
            }

            // SetLink ties the tween to the tab object, so DOTween kills it when that object is
            // destroyed.
            _tabRiseTweens[rt] = rt.DOSizeDelta(targetSize, TabRiseDuration)
                .SetEase(Ease.OutQuad)
                .SetLink(img.gameObject);
        }

        /// <summary>
        /// The review tab uses its own selected sprite and also shows the gray tab surface. The
        /// other tabs use spriteON.
        /// </summary>
        private void ShowBtn()
        {
            _imgTabSurfaceGray.SetActive(_nowTag == FriendTag.Review);
            ShowTabLines();
            switch (_nowTag)
            {
                case FriendTag.FriendList:
                    SetTabSprite(_imgFriendList, spriteON);
                    _txtFriendList.color = TabSelectedColor;
                    break;
                case FriendTag.Applying:
                    SetTabSprite(_imgApplying, spriteON);
                    _txtApplying.color = TabSelectedColor;
                    break;
                case FriendTag.Review:
                    SetTabSprite(_imgReview, spriteReviewON);
                    _txtReview.color = TabSelectedColor;
                    break;
                case FriendTag.Invite:
                    SetTabSprite(_imgInvite, spriteON);
                    _txtInvite.color = TabSelectedColor;
                    break;
            }
        }

        /// <summary>
        /// Every tab except the selected one shows its separator line.
        /// </summary>
        private void ShowTabLines()
        {
            _imgTabLineFriendList.SetActive(_nowTag != FriendTag.FriendList);
            _imgTabLineApplying.SetActive(_nowTag != FriendTag.Applying);
            _imgTabLineReview.SetActive(_nowTag != FriendTag.Review);
            _imgTabLineInvite.SetActive(_nowTag != FriendTag.Invite);
        }

        /// <summary>
        /// Applies the chosen tab's hint rule. The applying hint follows the incoming request
        /// count. Opening the invite tab marks invite rewards as seen and then refreshes that dot.
        /// </summary>
        private void ShowHit()
        {
            switch (_nowTag)
            {
                case FriendTag.FriendList:
                    if (_friendLists.Count > 0)
                    {
                        _imgFriendListHint.gameObject.SetActive(false);
                    }

                    break;
                case FriendTag.Applying:
                    _imgApplyingHint.gameObject.SetActive(_applyings.Count > 0);
                    break;
                case FriendTag.Review:
                    if (_reviews.Count > 0)
                    {
                        _imgReviewHint.gameObject.SetActive(false);
                    }

                    break;
                case FriendTag.Invite:
                    InviteRedPoint.MarkSeen();
                    RefreshInviteHint();
                    break;
            }
        }

        private void ShowFriendList()
        {
            OnFriendList();
        }

        /// <summary>
        /// Rebinds the applying tab after new data without calling Show, so the current tab, manage
        /// state and search result stay as they are. No-data visibility is set both ways because
        /// ResetUI does not run on this path.
        /// </summary>
        private void ShowToBeConfirmedList()
        {
            bool empty = ApplyingRowCount == 0;
            _txtNoData.gameObject.SetActive(empty);
            if (empty)
            {
                SetNoData(FriendTag.Applying);
            }

            _applyingView.Set(_applyings, _myApplyings);
        }

        /// <summary>
        /// Same in-place rebind for the review tab, used after BlackListUpdate.
        /// </summary>
        private void ShowBackList()
        {
            bool empty = _reviews.Count == 0;
            _txtNoData.gameObject.SetActive(empty);
            if (empty)
            {
                SetNoData(FriendTag.Review);
            }

            _reviewView.Set(_reviews);
        }

        private static string TxtApplyingDefault => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8107");
        private static string TxtFriendListDefault => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8108");
        private static string TxtReviewDefault => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8109");
        private static string TxtTitleDefault => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8110");
        private static string TxtNoDataFriendList => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8111");
        private static string TxtNoDataApplying => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8112");
        private static string TxtNoDataReview => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8113");
        /// <summary>
        /// FallbackText.Get receives the key plus three built-in strings, in traditional Chinese,
        /// simplified Chinese and English, to choose from.
        /// </summary>
        private static string TxtNoDataDescFriendList => FallbackText.Get("8440",
            "到「添加好友」尋找新的學院夥伴。",
            "到「添加好友」寻找新的学院伙伴。",
            "Find your academy friends in Add Friend.");
        private static string TxtNoDataDescApplying => FallbackText.Get("8441",
            "新的好友邀請會顯示在這裡。",
            "新的好友邀请会显示在这里。",
            "New friend requests will appear here.");
        private static string TxtNoDataDescReview => FallbackText.Get("8442",
            "目前沒有封鎖的玩家。",
            "目前没有封锁的玩家。",
            "You have no blocked players.");
        private static string FormatErrorMessage => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8114");
        private static string TxtManageDefault => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8115");
        private static string TxtManageExit => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8116");
        /// <summary>
        /// Online and offline templates, filled by FormatNamed with a single count argument.
        /// </summary>
        private static string TxtOnlineFormat => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8117");
        private static string TxtOfflineFormat => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8118");
        private static string TxtSelf => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8119");
        private static string TxtCancelReview => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8120");
        private static string TxtCancelApplying => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8121");
        private static string ContentLiftAll => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8123");
        private static string ContentDeleteFriend => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8124");

        private static string TxtSearchTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8188");
        private static string TxtDeleteTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8221");
        private static string TxtLiftAllTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8227");
        private static string TxtAcceptAllTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8187");
        private static string TxtSendInviteTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8228");
        private static string TxtFriendInviteTitle => FallbackText.Get("8443", "好友通知", "好友通知", "FRIEND REQUESTS");
        private static string TxtSearchSuccessTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8229");
        private static string TxtCancelTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("14");
        private static string TxtAddFriendPlaceholder => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8145");

        /// <summary>
        /// Fits the placeholder on one line inside the field. The available width runs from the
        /// placeholder's left edge, in the input's local space, to the input's right edge minus the
        /// padding. Example: a left edge of -150 and an input xMax of 200 give 200 - 60 - (-150) =
        /// 290 units, and the text may shrink from the captured size down to 22.
        /// </summary>
        private void ApplyAddFriendPlaceholder()
        {
            // Returns without change when there is no input field or its placeholder is not a
            // legacy Text.
            if (_inputFriendAccount == null || !(_inputFriendAccount.placeholder is Text placeholder))
            {
                return;
            }

            RectTransform host = (RectTransform)_inputFriendAccount.transform;
            RectTransform rt = placeholder.rectTransform;
            float left = rt.localPosition.x + rt.rect.xMin;
            float availWidth = host.rect.xMax - AddFriendPlaceholderRightPadding - left;

            int baseSize = _addFriendPlaceholderFontSize > 0 ? _addFriendPlaceholderFontSize : placeholder.fontSize;
            LegacyTextSingleLine.Set(placeholder, TxtAddFriendPlaceholder, baseSize,
                AddFriendPlaceholderMinFontSize, availWidth);
        }

        /// <summary>
        /// Same copy as ConvertToFriendInfo, but flagged as the player's own outgoing request.
        /// OnCancelApplying uses that flag to ignore cancels.
        /// </summary>
        private static FriendInfo ConvertToMyApplyingInfo(FriendPlayerInfo item)
        {
            FriendInfo info = ConvertToFriendInfo(item);
            info.IsMyApplying = true;
            return info;
        }

        /// <summary>
        /// Copies display and status fields into a new row. IsFightting maps to IsFight, and the
        /// online and offline times carry over. CreateTime and IsMyApplying keep their defaults.
        /// </summary>
        private static FriendInfo ConvertToFriendInfo(FriendPlayerInfo item)
        {
            return new FriendInfo
            {
                PlayerID = item.PlayerID,
                Account = item.Account,
                AvatarUrl = item.AvatarUrl,
                Icon = item.Icon,
                IconFrame = item.IconFrame,
                NickName = item.NickName,
                GuildName = item.GuildName,
                IsOnline = item.IsOnline,
                IsFight = item.IsFightting,
                OnLineTime = item.OnlineTime,
                OffLineTime = item.OfflineTime
            };
        }

        /// <summary>
        /// Pushes the divider's left edge past the rendered title while its right edge stays fixed.
        /// The left edge is the larger of the designed left and the title's right edge plus the
        /// gap, capped at the right edge so the width never goes negative. Example: designed edges
        /// -100 and 300 with the title ending at 40 give a left edge of 65, a width of 235 and a
        /// centre of 182.5.
        /// </summary>
        private void FitInviteTitleDivide()
        {
            if (_rtInviteTitleDivide == null)
            {
                return;
            }

            RectTransform rt = txt_invitetitle.rectTransform;
            // Text left edge is anchored X minus width times pivot. For example, X 0, width 200
            // and pivot 0.5 give -100.
            float textLeft = rt.anchoredPosition.x - rt.sizeDelta.x * rt.pivot.x;
            float dividerLeft =
                Mathf.Max(_inviteDivideLeft, textLeft + txt_invitetitle.preferredWidth + InviteTitleDivideGap);
            dividerLeft = Mathf.Min(dividerLeft, _inviteDivideRight);
            _rtInviteTitleDivide.sizeDelta = new Vector2(_inviteDivideRight - dividerLeft, _rtInviteTitleDivide.sizeDelta.y);
            _rtInviteTitleDivide.anchoredPosition = new Vector2((dividerLeft + _inviteDivideRight) / 2f,
                _rtInviteTitleDivide.anchoredPosition.y);
        }

        /// <summary>
        /// Rows this panel has built. It stays zero until the first SetFriendListInfo.
        /// </summary>
        public int FriendCount => _friendLists?.Count ?? 0;

        /// <summary>
        /// Reads the server-cached list directly, so it works even before this panel has data. It
        /// is zero when any link in the chain is null.
        /// </summary>
        public static int CachedFriendCount => CacheData.Inst?.FriendListInfo?.FriendList?.Count ?? 0;

        /// <summary>
        /// Cached friends plus accepts still in flight, after lost ones are pruned. Example: 47
        /// cached and two pending give 49, so one more accept is allowed.
        /// </summary>
        public static int ProjectedFriendCount
        {
            get
            {
                PruneLostAccepts();
                return CachedFriendCount + _pendingAccepts.Count;
            }
        }

        /// <summary>
        /// True at exactly MaxFriendCount, not only above it.
        /// </summary>
        public static bool IsFriendListFull => ProjectedFriendCount >= MaxFriendCount;

        /// <summary>
        /// Prunes first, so an accept that expired or crossed a reconnect no longer blocks a retry.
        /// </summary>
        public static bool IsAcceptPending(string account)
        {
            if (string.IsNullOrEmpty(account))
            {
                return false;
            }

            PruneLostAccepts();
            return _pendingAccepts.ContainsKey(account);
        }

        /// <summary>
        /// Refuses empty accounts, accounts already pending and a full list. A pending entry is
        /// recorded only when FriendConfirmed reports the send went out. The entry keeps the send
        /// time and the current socket for pruning.
        /// </summary>
        public static bool TrySendAccept(string account)
        {
            if (string.IsNullOrEmpty(account) || IsAcceptPending(account) || IsFriendListFull)
            {
                return false;
            }

            if (!ClientSend.Inst.FriendConfirmed(account, true))
            {
                return false;
            }

            _pendingAccepts[account] = new PendingAccept
            {
                SentAt = Time.realtimeSinceStartup,
                Connection = CurrentConnection
            };
            return true;
        }

        /// <summary>
        /// Removes the entry whether or not it was confirmed.
        /// </summary>
        public static void ReleasePendingAccept(string account)
        {
            if (!string.IsNullOrEmpty(account))
            {
                _pendingAccepts.Remove(account);
            }
        }

        /// <summary>
        /// Confirmed entries are exempt from pruning, so they keep counting toward the cap until
        /// ReconcilePendingAccepts or ReleasePendingAccept removes them.
        /// </summary>
        public static void MarkAcceptConfirmed(string account)
        {
            if (!string.IsNullOrEmpty(account) && _pendingAccepts.TryGetValue(account, out PendingAccept pending))
            {
                pending.IsConfirmed = true;
            }
        }

        // confirmed-accepts drop out of the to-be-confirmed list when the data rebuilds
        public static void ReconcilePendingAccepts(FriendListInfo info)
        {
            // Drops every pending entry, confirmed or not, whose account is no longer in the
            // to-be-confirmed list, or all entries when that list is null. Accounts still listed
            // keep their entries and keep counting.
            if (_pendingAccepts.Count == 0 || info == null)
            {
                return;
            }

            RemovePendingWhere((account, _) => info.ToBeConfirmendList == null ||
                !info.ToBeConfirmendList.Exists(p => p != null && p.Account == account));
        }

        /// <summary>
        /// Empties the table, which is static and so shared by every caller.
        /// </summary>
        public static void ClearPendingAccepts()
        {
            _pendingAccepts.Clear();
        }

        /// <summary>
        /// The current websocket object, compared by reference in PruneLostAccepts. It is null when
        /// the service singleton is absent.
        /// </summary>
        private static object CurrentConnection => MonoSingleton<WebSocketService>.Inst != null
            ? (object)MonoSingleton<WebSocketService>.Inst.websocket
            : null;

        // a send that never confirmed is assumed lost once it crosses a reconnect or outlives the window
        private static void PruneLostAccepts()
        {
            if (_pendingAccepts.Count == 0)
            {
                return;
            }

            // Example: at realtime 100 s the cutoff is 85 s. An unconfirmed entry sent at 80 s is
            // removed; one sent at 90 s stays unless the socket has changed since it was sent.
            float expireBefore = Time.realtimeSinceStartup - PendingAcceptExpireSeconds;
            object connection = CurrentConnection;
            RemovePendingWhere((_, pending) => !pending.IsConfirmed &&
                (pending.SentAt < expireBefore || pending.Connection != connection));
        }

        /// <summary>
        /// Matching keys are collected into the buffer first, because removing from a Dictionary
        /// while enumerating it throws. The buffer is cleared before and after use.
        /// </summary>
        private static void RemovePendingWhere(System.Func<string, PendingAccept, bool> predicate)
        {
            _pendingRemoveBuffer.Clear();
            foreach (KeyValuePair<string, PendingAccept> pair in _pendingAccepts)
            {
                if (predicate(pair.Key, pair.Value))
                {
                    _pendingRemoveBuffer.Add(pair.Key);
                }
            }

            for (int i = 0; i < _pendingRemoveBuffer.Count; i++)
            {
                _pendingAccepts.Remove(_pendingRemoveBuffer[i]);
            }

            _pendingRemoveBuffer.Clear();
        }

        /// <summary>
        /// Shows one OK box, waits for any reply, then closes it. Returns silently when the service
        /// locator has no message box.
        /// </summary>
        public static async UniTaskVoid ShowFriendListFullTipAsync()
        {
            CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null)
            {
                return;
            }

            // The count shown is the projected one, so pending accepts are included.
            string content = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat("8061",
                new object[] { ProjectedFriendCount, MaxFriendCount });
            MessageBox box = messageBox.ShowOKWindow("", content, false, true, "8107", true);

            await box.GetReplyAsync();
            messageBox.Close(box);
        }

        /// <summary>
        /// Rows on the applying tab: incoming plus outgoing requests, with a null list counted as
        /// empty.
        /// </summary>
        private int ApplyingRowCount => (_applyings?.Count ?? 0) + (_myApplyings?.Count ?? 0);

        /// <summary>
        /// False when no list has been built yet.
        /// </summary>
        public bool IsFriend(string account)
        {
            return _friendLists?.Exists(f => f.Account == account) ?? false;
        }

        /// <summary>
        /// Texts are reassigned on every show, so each open uses the current language's strings.
        /// The divider is fitted right after its title text is set. After base.ShowCanvas, this
        /// requests fresh invite info, fits the placeholder and the count row, resets manage modes,
        /// and always opens the friend list tab.
        /// </summary>
        public override void ShowCanvas()
        {
            txt_friendTitle.text = TxtTitleDefault;
            _txtManageReview.text = TxtManageDefault;
            _txtManageOffReview.text = TxtManageExit;
            txt_SearchTitle.text = TxtSearchTitle;
            _txtManage.text = TxtManageDefault;
            _txtManageOff.text = TxtManageExit;
            txt_delete_title.text = TxtDeleteTitle;
            txt_liftTitle.text = TxtLiftAllTitle;
            txt_accept_all_title.text = TxtAcceptAllTitle;
            txt_send_invite_title.text = TxtSendInviteTitle;
            txt_invitetitle.text = TxtFriendInviteTitle;
            FitInviteTitleDivide();
            txt_pop_up_title_search_successful.text = TxtSearchSuccessTitle;
            txt_ranking_cancel_title.text = TxtCancelTitle;
            base.ShowCanvas();
            _applyingView.HideSearchResult();
            _txtApplying.text = TxtApplyingDefault;
            _txtFriendList.text = TxtFriendListDefault;
            _txtReview.text = TxtReviewDefault;
            ApplyInviteTabText();
            RefreshInviteTab();
            ClientSend.Inst.InviteInfo(CACHE_SOURCE);
            ApplyAddFriendPlaceholder();
            UpdateOnlineOfflineCount();
            ResetManageMode();
            OnFriendList();
        }

        /// <summary>
        /// Any half-collected reward batch is dropped on hide, so the next open starts with no held
        /// render or stale baseline.
        /// </summary>
        public override void HideCanvas()
        {
            if (_applyingView != null)
            {
                _applyingView.HideSearchResult();
            }

            ResetEachAwardPopup();
            base.HideCanvas();
        }

        /// <summary>
        /// Sets the row that SetResultStatistics will pair with its statistics.
        /// </summary>
        public void SetCurrentFriendInfo(FriendInfo info)
        {
            _curFriendInfo = info;
        }

        /// <summary>
        /// Linear search over the built friend rows. Returns null for player id 0, before any list
        /// is built, or when no row matches.
        /// </summary>
        public string TryGetFriendNickNameByPlayerId(int playerId)
        {
            if (_friendLists == null || playerId == 0)
            {
                return null;
            }

            for (int i = 0; i < _friendLists.Count; i++)
            {
                if (_friendLists[i].PlayerID == playerId)
                {
                    return _friendLists[i].NickName;
                }
            }

            return null;
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseFriendList)
            {
                OnClose();
            }
        }

        /// <summary>
        /// GoTo with the friend target records the lobby position and then opens the canvas. GoTo
        /// anywhere else, and CanvasHide, both hide this canvas.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.CanvasHide:
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    if (events.LobbyTarget == LobbyTarget.Friend)
                    {
                        CacheData.Inst.SetNowPosition(NowPosition.FriendList);
                        ShowCanvas();
                    }
                    else
                    {
                        HideCanvas();
                    }

                    break;
            }
        }

        public void OnEventTrigger(CanvasFriendEvent events)
        {
        }

        /// <summary>
        /// Redraws the friend scroll's rows when unread chat changes. The tab and the lists are
        /// left as they are.
        /// </summary>
        public void OnEventTrigger(ChatEvent events)
        {
            if (events.Type == ChatEventType.ChatUnread)
            {
                if (_friendListView != null && _friendListView.LoopVerticalScroll != null)
                {
                    _friendListView.LoopVerticalScroll.RefreshData();
                }
            }
        }

        /// <summary>
        /// Search results are shown only while the applying view is active, built from the account,
        /// nickname and icon alone.
        /// </summary>
        public void OnEventTrigger(FriendDetailEvent events)
        {
            if (events.Type == FriendDetailEventType.SetFriendDetailInfo && _applyingView.gameObject.activeSelf)
            {
                FriendInfo friendInfo = new FriendInfo
                {
                    Account = events.DetailInfo.Account,
                    NickName = events.DetailInfo.NickName,
                    Icon = events.DetailInfo.Icon
                };
                _applyingView.ShowSearchResult(friendInfo);
            }
        }

        public void OnEventTrigger(FriendListEvent events)
        {
            switch (events.Type)
            {
                case FriendListEventType.SetFriendListInfo:
                    _selfFriendInfo = events.FriendListInfo;
                    // Each list is rebuilt from scratch and a null server list becomes empty, so
                    // the view and count code never sees null.
                    _friendLists = _selfFriendInfo.FriendList?.ConvertAll(ConvertToFriendInfo) ?? new List<FriendInfo>();
                    _applyings = _selfFriendInfo.ToBeConfirmendList?.ConvertAll(ConvertToFriendInfo) ?? new List<FriendInfo>();
                    _myApplyings = _selfFriendInfo.ApplyingList?.ConvertAll(ConvertToMyApplyingInfo) ?? new List<FriendInfo>();
                    UpdateOnlineOfflineCount();
                    UpdateAddAllButton();
                    // The applying hint is updated even when another tab is showing.
                    _imgApplyingHint.gameObject.SetActive(_applyings.Count > 0);
                    // Only the friend list and applying tabs redraw here; the review and invite
                    // tabs keep their content.
                    switch (_nowTag)
                    {
                        case FriendTag.FriendList:
                            // Goes through Show, so tab visuals and hints are reset just as on a
                            // tap.
                            ShowFriendList();
                            break;
                        case FriendTag.Applying:
                            ShowToBeConfirmedList();
                            break;
                    }

                    break;
                case FriendListEventType.AddComplete:
                    _inputFriendAccount.text = "";
                    if (_applyingView.gameObject.activeSelf)
                    {
                        _applyingView.ShowAddComplete();
                    }

                    break;
                case FriendListEventType.DeleteComplete:
                    FriendListRefresher.Request();
                    break;
                case FriendListEventType.ApplyCancelComplete:
                    FriendListRefresher.Request();
                    break;
                case FriendListEventType.ConfirmedComplete:
                    // After a page-originated accept succeeds, the tag becomes the friend list but
                    // nothing is redrawn here. The next SetFriendListInfo renders that tab.
                    if (events.IsOk && _isConfirmFromPage)
                    {
                        _nowTag = FriendTag.FriendList;
                    }

                    _isConfirmFromPage = false;
                    break;
                case FriendListEventType.BlackListUpdate:
                    // Rebuilt from the cached blacklist rather than from the event data, keeping
                    // account, icon, nickname and creation time.
                    _reviews.Clear();
                    foreach (BlacklistPlayerInfo item in CacheData.Inst.BlackList)
                    {
                        _reviews.Add(new FriendInfo
                        {
                            Account = item.Account,
                            Icon = item.Icon,
                            NickName = item.NickName,
                            CreateTime = item.CreateTime
                        });
                    }

                    // The lift button returns to its no-selection look. If the review tab is
                    // current, its rows are then rebound.
                    UpdateLiftAllButton(false);
                    if (_nowTag == FriendTag.Review)
                    {
                        ShowBackList();
                    }

                    break;
                case FriendListEventType.SetResultStatistics:
                    // Opens the player info view with the statistics and the row remembered by
                    // OnDetail or SetCurrentFriendInfo.
                    _playerInfoView.gameObject.SetActive(true);
                    _playerInfoView.Set(_curFriendInfo, events.ResultStatisticsInfo);
                    break;
            }
        }

        /// <summary>
        /// Resolves every named child once. Most lookups use GetOrAddComponent, but the friend
        /// count, the two points and their row use GetComponent, so those objects must already
        /// carry the component.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _txtManageReview =
                RootTransformCache.Select(transform, "txt_ManageReview").GetOrAddComponent<Text>();
            _txtManageOffReview =
                RootTransformCache.Select(transform, "txt_ManageOffReview").GetOrAddComponent<Text>();
            _imgManageOnReview = RootTransformCache.Select(transform, "img_ManageOnReview");
            txt_SearchTitle = RootTransformCache.Select(transform, "txt_SearchTitle").GetOrAddComponent<Text>();
            txt_liftTitle = RootTransformCache.Select(transform, "txt_liftTitle").GetOrAddComponent<Text>();
            txt_accept_all_title =
                RootTransformCache.Select(transform, "txt_accept_all_title").GetOrAddComponent<Text>();
            txt_delete_title = RootTransformCache.Select(transform, "txt_delete_title").GetOrAddComponent<Text>();
            txt_send_invite_title =
                RootTransformCache.Select(transform, "txt_send_invite_title").GetOrAddComponent<Text>();
            txt_invitetitle = RootTransformCache.Select(transform, "txt_invitetitle").GetOrAddComponent<Text>();
            // The divider is found as a sibling of the invite title, and its designed edges are
            // stored as centre ± half width. Example: centre 100 and width 400 give edges -100 and
            // 300.
            _rtInviteTitleDivide =
                txt_invitetitle.transform.parent.Find("img_divide") as RectTransform;
            if (_rtInviteTitleDivide != null)
            {
                float halfWidth = _rtInviteTitleDivide.sizeDelta.x / 2f;
                _inviteDivideLeft = _rtInviteTitleDivide.anchoredPosition.x - halfWidth;
                _inviteDivideRight = _rtInviteTitleDivide.anchoredPosition.x + halfWidth;
            }

            txt_pop_up_title_search_successful =
                RootTransformCache.Select(transform, "txt_pop_up_title_search_successful")
                    .GetOrAddComponent<Text>();
            txt_ranking_cancel_title =
                RootTransformCache.Select(transform, "txt_ranking_cancel_title").GetOrAddComponent<Text>();
            _txtManage = RootTransformCache.Select(transform, "txt_Manage").GetOrAddComponent<Text>();
            _txtManageOff = RootTransformCache.Select(transform, "txt_ManageOff").GetOrAddComponent<Text>();
            _imgManageOn = RootTransformCache.Select(transform, "img_ManageOn");
            txt_friendTitle = RootTransformCache.Select(transform, "txt_friendTitle").GetOrAddComponent<Text>();
            _addFriend = RootTransformCache.Select(transform, "AddFriend");
            _inputFriendAccount =
                RootTransformCache.Select(transform, "input_AddFriend").GetOrAddComponent<InputField>();
            // Captures the designed placeholder size before ApplyAddFriendPlaceholder ever shrinks
            // it.
            if (_inputFriendAccount.placeholder is Text addFriendPlaceholder)
            {
                _addFriendPlaceholderFontSize = addFriendPlaceholder.fontSize;
            }

            _txtFriendList = RootTransformCache.Select(transform, "txt_FriendList").GetOrAddComponent<Text>();
            _txtApplying = RootTransformCache.Select(transform, "txt_Applying").GetOrAddComponent<Text>();
            _txtReview = RootTransformCache.Select(transform, "txt_Review").GetOrAddComponent<Text>();
            _btnManageReviewGo = RootTransformCache.Select(transform, "btn_ManageReview");
            _txtNoData = RootTransformCache.Select(transform, "txt_NoData").GetOrAddComponent<Text>();
            _txtNoDataDesc = RootTransformCache.Select(transform, "txt_EmptyDesc").GetOrAddComponent<Text>();
            _imgEmptyFriend = RootTransformCache.Select(transform, "img_EmptyFriend");
            _imgEmptyApplying = RootTransformCache.Select(transform, "img_EmptyApplying");
            _imgEmptyReview = RootTransformCache.Select(transform, "img_EmptyReview");
            // Base positions are read here, before any fit or offset has moved the objects.
            _noDataBaseY = _txtNoData.rectTransform.anchoredPosition.y;
            _txtOnline = RootTransformCache.Select(transform, "txt_Online").GetOrAddComponent<Text>();
            _txtOffline = RootTransformCache.Select(transform, "txt_Offline").GetOrAddComponent<Text>();
            _rtGrayPoint = RootTransformCache.Select(transform, "img_gray_point").GetComponent<RectTransform>();
            _txtFriendCount = RootTransformCache.Select(transform, "txt_FriendCount").GetComponent<Text>();
            _rtGreenPoint = RootTransformCache.Select(transform, "img_green_point").GetComponent<RectTransform>();
            _greenPointBaseX = _rtGreenPoint.anchoredPosition.x;
            _onlineBaseX = _txtOnline.rectTransform.anchoredPosition.x;
            _grayPointBaseX = _rtGrayPoint.anchoredPosition.x;
            _offlineBaseX = _txtOffline.rectTransform.anchoredPosition.x;

            _btnDeleteSelectGo = RootTransformCache.Select(transform, "btn_DeleteSelect");
            // The delete, add-all and lift buttons may be absent. Their images are looked up only
            // under an existing button, and every later use checks for null.
            _btnDeleteSelect = _btnDeleteSelectGo?.GetOrAddComponent<Button>();
            if (_btnDeleteSelectGo != null)
            {
                _imgDeleteSelectOn = RootTransformCache.Select(_btnDeleteSelectGo.transform, "img_DeleteSelectOn");
                _imgDeleteSelectOff = RootTransformCache.Select(_btnDeleteSelectGo.transform, "img_DeleteSelectOff");
            }

            _btnAddAllGo = RootTransformCache.Select(transform, "btn_AddAll");
            _btnAddAll = _btnAddAllGo?.GetOrAddComponent<Button>();
            _imgAddAllBtn = _btnAddAll != null ? _btnAddAll.GetComponent<Image>() : null;

            _btnLiftAllGo = RootTransformCache.Select(transform, "btn_LiftAll");
            _btnLiftAll = _btnLiftAllGo?.GetOrAddComponent<Button>();
            if (_btnLiftAllGo != null)
            {
                _imgLiftAllOn = RootTransformCache.Select(_btnLiftAllGo.transform, "img_LiftAllOn");
                _imgLiftAllOff = RootTransformCache.Select(_btnLiftAllGo.transform, "img_LiftAllOff");
            }

            _imgAddAllOff = RootTransformCache.Select(transform, "img_AddAll_off");
            _imgAddAllOn = RootTransformCache.Select(transform, "img_AddAll_on");

            _imgFriendList = RootTransformCache.Select(transform, "img_FriendList").GetOrAddComponent<Image>();
            _imgApplying = RootTransformCache.Select(transform, "img_Applying").GetOrAddComponent<Image>();
            _imgReview = RootTransformCache.Select(transform, "img_Review").GetOrAddComponent<Image>();
            _imgTabSurfaceGray = RootTransformCache.Select(transform, "img_TabSurfaceGray");
            _imgTabLineFriendList = RootTransformCache.Select(transform, "img_TabLineFriendList");
            _imgTabLineApplying = RootTransformCache.Select(transform, "img_TabLineApplying");
            _imgTabLineReview = RootTransformCache.Select(transform, "img_TabLineReview");
            _imgTabLineInvite = RootTransformCache.Select(transform, "img_TabLineInvite");
            _imgFriendListHint = RootTransformCache.Select(transform, "img_FriendListHint").GetOrAddComponent<Image>();
            _imgApplyingHint = RootTransformCache.Select(transform, "img_ApplyingHint").GetOrAddComponent<Image>();
            _imgReviewHint = RootTransformCache.Select(transform, "img_ReviewHint").GetOrAddComponent<Image>();
            InitializeInviteUI();
            _friendListView = RootTransformCache.Select(transform, "FriendListView").GetOrAddComponent<FriendListView>();
            _friendListView.Initialize();
            _reviewView = RootTransformCache.Select(transform, "ReviewView").GetOrAddComponent<ReviewView>();
            _reviewView.Initialize();
            _applyingView = RootTransformCache.Select(transform, "ApplyingView").GetOrAddComponent<ApplyingView>();
            var applyingItemPopup = RootTransformCache.Select(transform, "ApplyingItemPopup")
                .GetOrAddComponent<ApplyingItemPopup>();
            CloseHintFlash.Attach(applyingItemPopup.transform.Find("txt_title"));
            _applyingView.Initialize(applyingItemPopup);
            _playerInfoView = RootTransformCache.Select(transform, "PlayerInfoView")
                .GetOrAddComponent<FriendListPlayerInfoView>();
            _playerInfoView.Initialize();
            // Requires a Character component on this same object, which is initialized here.
            _character = transform.GetComponent<Character>();
            _character.Initialization();
        }

        /// <summary>
        /// Wires buttons and scroll callbacks, and relies on InitializeUI having set _btnInviteGo
        /// and the views. Only the close button sets the cancel sound; the others keep the default.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            const SoundType cancelSound = SoundType.Cancel;
            var closeButton = RootTransformCache.Select(transform, "btn_CloseView")
                .GetOrAddComponent<ClickEventWithSound>();
            closeButton.OnClickCall = OnClose;
            closeButton.SoundType = cancelSound;
            RootTransformCache.Select(transform, "btn_AddFriend").GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                OnAddFriend;
            RootTransformCache.Select(transform, "btn_FriendList").GetOrAddComponent<ClickEventWithSound>()
                .OnClickCall = OnFriendList;
            RootTransformCache.Select(transform, "btn_Applying").GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                OnApplying;
            RootTransformCache.Select(transform, "btn_Review").GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                OnReview;
            _btnInviteGo.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnInvite;
            RootTransformCache.Select(transform, "btn_Manage").GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                OnManage;
            if (_btnManageReviewGo != null)
            {
                _btnManageReviewGo.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnManageReview;
            }

            if (_btnDeleteSelectGo != null)
            {
                // Async handlers are started with Forget, so the click returns while the
                // confirmation dialog is awaited.
                _btnDeleteSelectGo.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OnDeleteSelect().Forget();
            }

            if (_btnAddAllGo != null)
            {
                _btnAddAllGo.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnAddAll;
            }

            if (_btnLiftAllGo != null)
            {
                _btnLiftAllGo.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OnLiftAll().Forget();
            }

            _friendListView.LoopVerticalScroll.Detail = OnDetail;
            _friendListView.LoopVerticalScroll.Delete = OnDelete;
            _friendListView.LoopVerticalScroll.SelectStateChanged = OnFriendSelectStateChanged;
            _reviewView.LoopVerticalScroll.Cancel = OnCancelReview;
            _reviewView.LoopVerticalScroll.SelectStateChanged = OnReviewSelectStateChanged;
            _applyingView.LoopVerticalScroll.Cancel = OnCancelApplying;
            // A single-row confirm only sets the page-originated flag here.
            _applyingView.LoopVerticalScroll.Confirm = (_) => { _isConfirmFromPage = true; };
        }

        /// <summary>
        /// Subscribes to the eight event types the class implements. UnregisterEvent mirrors the
        /// same list.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasFriendEvent>(this);
            EventMGR.Subscribe<FriendListEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<FriendDetailEvent>(this);
            EventMGR.Subscribe<ChatEvent>(this);
            EventMGR.Subscribe<InviteEvent>(this);
            EventMGR.Subscribe<AwardEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasFriendEvent>(this);
            EventMGR.UnSubscribe<FriendListEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<FriendDetailEvent>(this);
            EventMGR.UnSubscribe<ChatEvent>(this);
            EventMGR.UnSubscribe<InviteEvent>(this);
            EventMGR.UnSubscribe<AwardEvent>(this);
        }

        /// <summary>
        /// Creates the empty lists and selects the friend list tab, then keeps the canvas hidden
        /// until a GoTo opens it.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            Reset();
            HideCanvas();
        }

        private void Reset()
        {
            // The lists must exist before Show, because ResetUI, ShowHit and ShowNoData read their
            // counts.
            _friendLists = new List<FriendInfo>();
            _applyings = new List<FriendInfo>();
            _myApplyings = new List<FriendInfo>();
            _reviews = new List<FriendInfo>();
            UpdateOnlineOfflineCount();
            Show(FriendTag.FriendList);
        }

        /// <summary>
        /// Puts every tab into its off state. All four views and the no-data text are hidden and
        /// each tab gets spriteOff. Hints are hidden, except the applying hint, which follows
        /// incoming requests, and the invite hint, which follows InviteRedPoint.
        /// </summary>
        private void ResetUI()
        {
            _friendListView.gameObject.SetActive(false);
            _applyingView.gameObject.SetActive(false);
            _reviewView.gameObject.SetActive(false);
            _inviteView.gameObject.SetActive(false);
            _txtNoData.gameObject.SetActive(false);
            SetTabSprite(_imgFriendList, spriteOff);
            SetTabSprite(_imgApplying, spriteOff);
            SetTabSprite(_imgReview, spriteOff);
            SetTabSprite(_imgInvite, spriteOff);
            _txtFriendList.color = TabUnselectedColor;
            _txtApplying.color = TabUnselectedColor;
            _txtReview.color = TabUnselectedColor;
            _txtInvite.color = TabUnselectedColor;
            _imgFriendListHint.gameObject.SetActive(false);
            _imgApplyingHint.gameObject.SetActive(_applyings.Count > 0);
            _imgReviewHint.gameObject.SetActive(false);
            RefreshInviteHint();
        }

        /// <summary>
        /// Label colours applied by ShowBtn to the chosen tab and by ResetUI to every tab.
        /// </summary>
        private readonly static Color32 TabSelectedColor = new Color32(0x35, 0x35, 0x35, 0xFF);
        private readonly static Color32 TabUnselectedColor = new Color32(0x35, 0x35, 0x35, 0xFF);

        /// <summary>
        /// Counts online friends. Offline is the remainder, clamped at zero. Both labels are filled
        /// and the row is refitted. Example: 12 friends with 5 online give 5 and 7; with no list
        /// both are 0.
        /// </summary>
        private void UpdateOnlineOfflineCount()
        {
            int online = 0;
            int total = _friendLists?.Count ?? 0;
            if (_friendLists != null)
            {
                for (int i = 0; i < _friendLists.Count; i++)
                {
                    if (_friendLists[i].IsOnline)
                    {
                        online++;
                    }
                }
            }

            int offline = Mathf.Max(total - online, 0);

            if (_txtOnline != null)
            {
                _txtOnline.text = LocalizationMGR.FormatNamed(TxtOnlineFormat, new object[] { online });
            }

            if (_txtOffline != null)
            {
                _txtOffline.text = LocalizationMGR.FormatNamed(TxtOfflineFormat, new object[] { offline });
            }

            FitOnlineOfflineRow();
        }

        // Shift the colored points and labels right so each starts just past the preceding label's rendered width.
        private void FitOnlineOfflineRow()
        {
            if (_txtFriendCount == null || _rtGreenPoint == null || _rtGrayPoint == null)
            {
                return;
            }

            // The green shift is how far the green point's left edge falls short of the friend
            // count's right edge plus the gap, or zero if it already clears. Example: the count
            // ends at 120, the gap is 20 and the point's left is at 130, giving a shift of 10.
            RectTransform countRect = _txtFriendCount.rectTransform;
            float countRight = countRect.anchoredPosition.x - countRect.sizeDelta.x * countRect.pivot.x +
                               _txtFriendCount.preferredWidth;
            float greenPointLeft = _greenPointBaseX - _rtGreenPoint.sizeDelta.x / 2f;
            float greenShift = Mathf.Max(0f, countRight + FriendCountRowGap - greenPointLeft);

            RectTransform onlineRect = _txtOnline.rectTransform;
            float onlineRight = _onlineBaseX - onlineRect.sizeDelta.x * onlineRect.pivot.x +
                                _txtOnline.preferredWidth;
            float grayPointLeft = _grayPointBaseX - _rtGrayPoint.sizeDelta.x / 2f;
            // The gray pair moves by the green shift plus any overlap between the online label and
            // the gray point. Both are measured at their base X, which gives the same overlap as
            // measuring after the shift, and repeat calls produce the same result.
            float grayShift = greenShift + Mathf.Max(0f, onlineRight + OnlineOfflineGap - grayPointLeft);

            SetAnchoredX(_rtGreenPoint, _greenPointBaseX + greenShift);
            SetAnchoredX(_txtOnline.rectTransform, _onlineBaseX + greenShift);
            SetAnchoredX(_rtGrayPoint, _grayPointBaseX + grayShift);
            SetAnchoredX(_txtOffline.rectTransform, _offlineBaseX + grayShift);
        }

        private static void SetAnchoredX(RectTransform rt, float x)
        {
            rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
        }

        /// <summary>
        /// Account ID form: four groups of four digits joined by hyphens, matched against the whole
        /// trimmed input.
        /// </summary>
        private static readonly Regex _idRegex = new Regex(@"^\d{4}-\d{4}-\d{4}-\d{4}$");

        // accepts the server has not confirmed yet, so a double tap cannot overshoot the cap on the client
        private static readonly Dictionary<string, PendingAccept> _pendingAccepts =
            new Dictionary<string, PendingAccept>();
        /// <summary>
        /// Scratch list reused by RemovePendingWhere across calls.
        /// </summary>
        private static readonly List<string> _pendingRemoveBuffer = new List<string>();

        /// <summary>
        /// One in-flight accept: when it was sent, which socket carried it, and whether it has been
        /// confirmed. A confirmed entry is exempt from pruning.
        /// </summary>
        private class PendingAccept
        {
            public float SentAt;
            public object Connection;
            public bool IsConfirmed;
        }
    }
}
