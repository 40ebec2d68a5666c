/*
 * Runs the society member page: it listens on the event bus for society, lobby and friend-list
 * events, caches the latest self info and member list, and feeds that state into the scroll child
 * SocietiesMemberLoopScrollInitialize. An OpenMember event requests the member list, friend list
 * and blacklist, then shows the page. The responses come back as SetMemberList and friend-list
 * events, which sort the list, stamp friend state on it and hand it to the child. ApplyMyInfo and
 * RefreshFriendState rebuild the child's items only when the role, the last-member flag, the
 * friend-full flag or a friend relation actually changed. Kick, leave and disband run async
 * confirm dialogs and re-check leadership and page visibility after each dialog before sending a
 * request. A LateUpdate poll shows or hides a bottom scroll hint based on the loop rect's last
 * visible item.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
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
    /// 社團成員頁（CanvasSocietiesMember）：上方成員列表、右下三個動作按鈕。
    /// 所有原生層動態節點透過 Select() 查詢。物件池與高度由子元件 SocietiesMemberLoopScrollInitialize 管理。
    /// </summary>
    public class CanvasSocietiesMember : BaseUIController, IEventListener<SocietiesEvent>, IEventListener<LobbyEvent>, IEventListener<FriendListEvent>
    {
        // ── UI 節點參考 ─────────────────────────────────────────────────────────

        /// <summary>成員數顯示文字（txt_MemberCount）。</summary>
        private Text _txtMemberCount;

        /// <summary>右下「審核」按鈕（btn_Review）。</summary>
        private GameObject _btnReview;

        /// <summary>右下「邀請」按鈕（btn_Invite）。</summary>
        private GameObject _btnInvite;

        /// <summary>審核按鈕紅點提示（img_ReviewRedPoint）。</summary>
        private GameObject _reviewRedPoint;

        /// <summary>成員列表滑動抽象（掛 SocietiesMemberLoopScrollInitialize）。</summary>
        private SocietiesMemberLoopScrollInitialize _memberScroll;

        /// <summary>成員列表底層 LoopScrollRect，用來判斷是否還可以往下滑。</summary>
        private LoopScrollRect _memberLoopRect;

        /// <summary>成員列表 Content 版面佈局，用來判斷底部是列表 padding 還是真的沒捲完。</summary>
        private LayoutGroup _memberContentLayout;

        /// <summary>成員清單底部下滑提示（ScrollHint）。</summary>
        private GameObject _scrollHint;

        /// <summary>名單為空提示（EmptyTip）。</summary>
        private GameObject _emptyTip;

        /// <summary>退社二次確認彈窗（LeaveConfirm）。</summary>
        private GameObject _leaveConfirm;

        /// <summary>等待二次確認結果的 TCS；空代表彈窗未開啟。</summary>
        private UniTaskCompletionSource<bool> _leaveConfirmTcs;

        /// <summary>最近收到的社團 Info（自己身份與預算）。</summary>
        private SocietiesMyInfo _myInfo;

        /// <summary>最近收到的成員清單。</summary>
        private List<SocietiesMemberInfo> _members;

        /// <summary>「已應用到子元件的 MyRole」；與 _myInfo.MyRole 不同時才刷新子元件
        /// （否則每次重建會讓成員閃爍）。用於在首次角色揭曉、或角色後續變動時刷新
        /// 逐人「升」「踢」按鈕可見性。</summary>
        private SocietiesRole _appliedRole = (SocietiesRole)(-1);

        /// <summary>「已應用到子元件的 IsLastMember」；與 IsLastMember 不同時才即時刷新按鈕狀態，
        /// 讓最後一名成員看到的踢人／升任按鈕可以跟著消失。</summary>
        private bool _appliedIsLastMember;

        /// <summary>「已應用到子元件的 IsFriendListFull」；與 IsFriendListFull 不同時才即時刷新加好友按鈕狀態，
        /// 讓剛好達到好友上限時同步反灰。</summary>
        private bool _appliedFriendFull;

        /// <summary>靜默更新黑名單時帶給伺服器的識別鍵。</summary>
        private const string FriendListSilentKey = "CacheData";

        /// <summary>這次我在社團成員頁按「加好友」時，對方的流水號；FriendAdd 發完就存下來，等後端回 AddComplete
        /// 時比對，確認是成員卡發出來的、而不是好友頁自己按的。0 = 沒在等。</summary>
        private long _pendingAddFriendPlayerID;

        /// <summary>捲到底部的容錯像素，避免浮點尾差造成提示來回閃。</summary>
        private const float ScrollHintBottomTolerance = 2f;

        // ── 本畫面顯示的翻譯鍵 ──

        /// <summary>「處理中…」。</summary>
        private const string LocKeyProcessing = "771";

        /// <summary>「你被踢出社團了」。</summary>
        private const string LocKeyKicked = "755";

        /// <summary>「你已離開社團」。</summary>
        private const string LocKeyLeft = "670";

        /// <summary>「請先指派社團團主」（團主按退社、但名單不只自己時）。</summary>
        private const string LocKeyNeedSuccessor = "667";

        /// <summary>「社團身份已變更」（本地快取身份已不是團主時提示玩家、並刷新 info）。</summary>
        private const string LocKeyRoleChanged = "754";

        /// <summary>共用「取消」文案（message box）。</summary>
        private const string LocKeyCancel = "14";

        /// <summary>共用「確定」文案（message box）。</summary>
        private const string LocKeyConfirm = "71";

        /// <summary>退社定禮方案提醒的文字大小（pt）；只作用於這句、不影響其它行。</summary>
        private const int LeavePlanWarningFontSize = 30;
        /// <summary>退社二次確認窗標題。</summary>
        private const string LocKeyLeaveTitle = "31367";

        /// <summary>成員列表底部下滑提示。</summary>
        private const string LocKeyScrollHint = "31366";

        /// <summary>「點擊空白處關閉」共用淡出白字提示節點。</summary>
        private const string NodeCloseHint = "txt_CloseHint";

        /// <summary>全局社團成員頁目前開啟狀態。</summary>
        public static bool IsOpened { get; private set; }

        /// <summary>事件多型／分流／觸發。</summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            // Each event type maps to one handler. The kick and leave flows are started with
            // Forget, so this method returns while their dialogs are still open.
            switch (events.Type)
            {
                case SocietiesEventType.SetMyInfo:
                    // A null MyInfo here replaces the cache with null, and ApplyMyInfo then
                    // returns early, so the buttons keep whatever state they last had.
                    _myInfo = events.MyInfo;
                    ApplyMyInfo();
                    break;
                case SocietiesEventType.OpenMember:
                    // OpenMember may arrive without info, in which case the previous cache is
                    // kept. The requests below are sent before ShowCanvas, and their replies
                    // arrive later as separate events.
                    if (events.MyInfo != null)
                    {
                        _myInfo = events.MyInfo;
                        ApplyMyInfo();
                    }
                    RequestMemberList();
                    RequestFriendState();
                    ShowCanvas();
                    break;
                case SocietiesEventType.CloseMember:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetApplyList:
                    // 加入申請名單更新時重新整理審核按鈕與紅點
                    ApplyMyInfo();
                    break;
                // This is the only path that replaces _members.
                case SocietiesEventType.SetMemberList:
                    SetMemberList(events.MemberList);
                    break;
                case SocietiesEventType.RequestAppoint:
                    OpenAppointCanvas(events.Member);
                    break;
                case SocietiesEventType.RequestKick:
                    KickFlowAsync(events.Member).Forget();
                    break;
                case SocietiesEventType.RequestAddFriend:
                    AddFriend(events.Member);
                    break;
                case SocietiesEventType.RequestCancelFriendApply:
                    CancelFriendApply(events.Member);
                    break;
                case SocietiesEventType.RequestAcceptFriend:
                    AnswerFriendRequest(events.Member, isAccept: true);
                    break;
                case SocietiesEventType.RequestRejectFriend:
                    AnswerFriendRequest(events.Member, isAccept: false);
                    break;
                case SocietiesEventType.RequestLeave:
                    LeaveFlowAsync().Forget();
                    break;
                default:
                    break;
            }
        }

        /// <summary>大廳全閉時強制關閉成員頁殘影。</summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            // Only ReturnMainView matters here; every other lobby event is ignored.
            if (events.Type == LobbyEventType.ReturnMainView)
            {
                HideCanvas();
            }
        }

        /// <summary>好友名單更新、新增/取消結果時刷新提示。
        /// 好友名單或黑名單更新（SetFriendListInfo／BlackListUpdate）時重套好友狀態；
        /// 好友申請取消完成（ApplyCancelComplete）時需要本頁自己重拉好友名單。</summary>
        public void OnEventTrigger(FriendListEvent events)
        {
            switch (events.Type)
            {
                // RefreshFriendState itself bails out while hidden or with no members, so these
                // events cost nothing when the page is closed.
                case FriendListEventType.SetFriendListInfo:
                case FriendListEventType.BlackListUpdate:
                    RefreshFriendState();
                    break;
                // The pending ID stored by AddFriend is what tells a member-card request apart
                // from one sent on the friend page.
                case FriendListEventType.AddComplete:
                    // 多人共用同一條好友更新廣播：只在這次加好友是自己從成員卡發出去的時候
                    // 才刷新本地端的「已送出申請」；否則在好友頁按的加好友也會跟著亮「已送出申請」。
                    OnFriendAddComplete();
                    break;
                case FriendListEventType.ApplyCancelComplete:
                    // 只有目前顯示中的這頁會重拉好友名單
                    if (IsShow)
                    {
                        // The refreshed list then comes back as SetFriendListInfo, which lands in
                        // RefreshFriendState above.
                        FriendListRefresher.Request();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <inheritdoc />
        public override void ShowCanvas()
        {
            // The close-hint Text pushed here is the same node HideCanvas pops, so each show and
            // hide work on one stack entry for this page.
            base.ShowCanvas();
            ApplyStaticTexts();
            IsOpened = true;
            SocietiesCloseHintStack.Push(SelectText(NodeCloseHint));
        }

        /// <inheritdoc />
        public override void HideCanvas()
        {
            // HideCanvas also runs from InitializeData, from ReturnMainView, from the close button
            // and from the mask, so everything after this line must hold up when the page was
            // never shown.
            base.HideCanvas();
            IsOpened = false;
            SocietiesCloseHintStack.Pop(SelectText(NodeCloseHint));
            // This resolves any pending leave dialog with false, so an awaiting LeaveFlowAsync
            // ends without sending a leave request.
            CloseLeaveConfirm(false);

            // 跟著本頁關閉而關閉由本頁開出的指派職位與入社審核彈窗；
            // 否則大廳全閉（ReturnMainView）或自行關閉時彈窗會留著。
            SocietiesEvent.Trigger(SocietiesEventType.CloseAppoint);
            // These close triggers are sent on every hide, whether or not this page opened those
            // windows.
            SocietiesEvent.Trigger(SocietiesEventType.CloseReview);
        }

        /// <inheritdoc />
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Nodes are found by name. A missing node gives null, and SetText, SetActive and
            // BindClick all skip null targets.
            _txtMemberCount = SelectText("txt_MemberCount");
            _btnReview = Select("btn_Review");
            _btnInvite = Select("btn_Invite");
            _reviewRedPoint = Select("img_ReviewRedPoint");
            _emptyTip = Select("EmptyTip");
            _leaveConfirm = Select("LeaveConfirm");

            // Each link in this chain is null-guarded: the scroll component, the LoopScrollRect on
            // the same object, then the LayoutGroup on its content. HasMoreBelow treats a missing
            // rect as "nothing below" and a missing layout as zero bottom padding.
            _memberScroll = Select("LoopVerticalScroll")?.GetComponent<SocietiesMemberLoopScrollInitialize>();
            _memberLoopRect = _memberScroll != null ? _memberScroll.GetComponent<LoopScrollRect>() : null;
            _memberContentLayout = _memberLoopRect != null && _memberLoopRect.content != null
                ? _memberLoopRect.content.GetComponent<LayoutGroup>()
                : null;
            _scrollHint = Select("ScrollHint");
            // The hint starts hidden; after this LateUpdate is the only code that toggles it.
            SetActive(_scrollHint, false);

            if (_memberScroll != null)
            {
                // The child is initialised before any SetListBank call can reach it.
                _memberScroll.Initialize();
            }
        }

        /// <inheritdoc />
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The page close button and the page mask both hide the page. The leave dialog's mask
            // and cancel resolve its wait with false, and only its confirm button resolves with
            // true.
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            BindClick("btn_Review", OnClickReview);
            BindClick("btn_Invite", OnClickInvite);
            BindClick("btn_Logs", OnClickLogs);
            BindClick("img_LeaveMask", () => CloseLeaveConfirm(false), SoundType.Cancel);
            BindClick("btn_LeaveCancel", () => CloseLeaveConfirm(false), SoundType.Cancel);
            BindClick("btn_LeaveConfirm", () => CloseLeaveConfirm(true));
        }

        /// <inheritdoc />
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // The three subscriptions here match the three removals in UnregisterEvent.
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<FriendListEvent>(this);
        }

        /// <inheritdoc />
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<FriendListEvent>(this);
        }

        /// <inheritdoc />
        protected override void InitializeData()
        {
            base.InitializeData();
            // ApplyMyInfo is a no-op while no info has arrived. The member list is requested
            // before the page is hidden so the cache can fill in early, and HideCanvas leaves the
            // page starting closed with IsOpened false.
            ApplyStaticTexts();
            ApplyMyInfo();
            RequestMemberList();
            HideCanvas();
        }

        /// <summary>顯示中時依列表捲動位置切換底部下滑提示。</summary>
        private void LateUpdate()
        {
            // This runs every frame while shown; SetActive is called only when the wanted state
            // differs from the current one.
            if (!IsShow || _scrollHint == null)
            {
                return;
            }

            bool shouldShow = HasMoreBelow();
            if (_scrollHint.activeSelf != shouldShow)
            {
                _scrollHint.SetActive(shouldShow);
            }
        }

        // ── UI 套用 ─────────────────────────────────────────────────────────────

        /// <summary>套上本畫面固定出現的原生層文案（標題、成員人數標籤、動作按鈕文字）。</summary>
        private void ApplyStaticTexts()
        {
            // ShowCanvas calls this again on every show, so the localized strings are looked up
            // again each time the page opens.
            SetText(SelectText("txt_Title"), TxtTitle);
            SetText(SelectText("txt_MemberLabel"), TxtMemberCountLabel);
            SetText(SelectText("txt_ScrollHint"), TxtScrollHint);
            SetText(SelectText(NodeCloseHint), TxtCloseHint);
            SetText(SelectText("txt_InviteLabel"), TxtInvite);
            SetText(SelectText("txt_LogsLabel"), TxtLogs);
            SetText(SelectText("txt_ReviewLabel"), TxtReview);
            SetText(SelectText("txt_EmptyTip"), TxtNoMember);
        }

        /// <summary>依「自己的身份」切換動作按鈕的顯示／隱藏（有審核權限才顯示「審核」與「邀請」）。</summary>
        private void ApplyMyInfo()
        {
            // Without info nothing updates, including the count label. For example, 12 cached
            // members with MemberMax 30 shows "12 / 30"; with no cached list and MemberCount 0 it
            // shows "0 / 30".
            if (_myInfo == null)
            {
                return;
            }

            // 社團成員數優先用本次成員清單的實際筆數，不用 MemberCount
            // （後端有時不會正確回填 MemberCount、常是 0，會把「人數 / 名額」顯示成「0 / 名額」）
            // 沒有本次成員清單時才退回 MemberCount。
            SetText(_txtMemberCount, string.Format("{0} / {1}", _members?.Count ?? _myInfo.MemberCount, _myInfo.MemberMax));

            // Review and invite share the same CanReview gate.
            SetActive(_btnReview, _myInfo.CanReview);
            SetActive(_btnInvite, _myInfo.CanReview);
            // The red point needs review rights plus either the server's RedDot.Info flag or a
            // locally cached pending application.
            SetActive(_reviewRedPoint, _myInfo.CanReview && ((_myInfo.RedDot != null && _myInfo.RedDot.Info) || SocietiesCache.HasPendingApply));
            if (_memberScroll != null)
            {
                _memberScroll.MyRole = _myInfo.MyRole;
                // When self info is absent the ID falls back to 0.
                _memberScroll.MyPlayerID = CacheData.Inst.SelfInfo != null ? CacheData.Inst.SelfInfo.ID : 0;
                _memberScroll.IsLastMember = IsLastMember;
                _memberScroll.IsFriendListFull = IsFriendListFull;

                // MyRole 與 IsLastMember 是子元件逐人按鈕可見性要看的欄位；
                // 只有在身份變更或是否只剩自己一人的狀態變化時才刷新子元件
                // （刷新會重建物件池而閃爍，所以不能每次 ApplyMyInfo 都做）。有快取名單
                // 才需要刷新；未收過（_members 為 null）時名單稍後才回，會帶著正確的角色被 SetMemberList 推進。
                if ((_appliedRole != _myInfo.MyRole || _appliedIsLastMember != IsLastMember) && _members != null && _members.Count > 0)
                {
                    // Example: the role changes from member to leader while 10 members are cached,
                    // so the child rebuilds. The same role arriving again leaves it untouched.
                    _memberScroll.RefreshData();
                }

                // The applied values are recorded even when no refresh ran. The initial -1 role
                // never matches a real role, so the first info that arrives always counts as a
                // change.
                _appliedRole = _myInfo.MyRole;
                _appliedIsLastMember = IsLastMember;
            }
        }

        /// <summary>發送請求拉當前成員清單。</summary>
        private void RequestMemberList()
        {
            SocietiesRefresh.MemberList();
        }

        /// <summary>套上收到的成員清單。</summary>
        private void SetMemberList(List<SocietiesMemberInfo> list)
        {
            // 先排序成員清單，再套上好友狀態
            _members = list;
            // The list is sorted and friend-stamped before it reaches the child, so the child only
            // receives prepared data.
            SocietiesMemberInfo.Sort(_members);
            SocietiesFriendState.Apply(_members);
            // This stores the friend-full state that the child receives below, so
            // RefreshFriendState only compares against later changes.
            _appliedFriendFull = IsFriendListFull;

            bool hasMembers = _members != null && _members.Count > 0;
            SetActive(_emptyTip, !hasMembers);

            if (_memberScroll != null)
            {
                // Before any info has arrived the child gets SocietiesRole.None. The ApplyMyInfo
                // call at the end corrects this once info is present.
                _memberScroll.MyRole = _myInfo != null ? _myInfo.MyRole : SocietiesRole.None;
                _memberScroll.MyPlayerID = CacheData.Inst.SelfInfo != null ? CacheData.Inst.SelfInfo.ID : 0;
                _memberScroll.IsLastMember = IsLastMember;
                _memberScroll.IsFriendListFull = IsFriendListFull;
                // An empty list is passed instead of null when there are no members.
                _memberScroll.SetListBank(hasMembers ? _members : new List<SocietiesMemberInfo>());
            }

            // This runs after the list is set, so the count label reflects the new list size and
            // the applied role and last-member flags match what the child just received.
            ApplyMyInfo();
        }

        // ── 按鈕 ─────────────────────────────────────────────────────────────────

        /// <summary>入社審核按鈕；開啟成員子畫面。</summary>
        private void OnClickReview()
        {
            OpenMemberModal(SocietiesEventType.OpenReview);
        }

        /// <summary>邀請按鈕；開啟成員子畫面。</summary>
        private void OnClickInvite()
        {
            OpenMemberModal(SocietiesEventType.OpenInvite);
        }

        /// <summary>操作紀錄按鈕；開啟成員子畫面。</summary>
        private void OnClickLogs()
        {
            OpenMemberModal(SocietiesEventType.OpenLogs);
        }

        /// <summary>複製成員 modal 並點亮指定子畫面。</summary>
        /// <param name="type">要開啟的事件型別</param>
        private void OpenMemberModal(SocietiesEventType type)
        {
            // 三個入口(審核 / 邀請 / 操作紀錄)共用同一段「複製成員 modal → 點亮子畫面」流程，差別只在開哪個事件
            SocietiesMyInfo myInfo = _myInfo;
            // The info is copied to a local so the clone callback triggers with the info held at
            // click time.
            LobbyCreate.Inst.CloneSocietiesMemberModal(() => SocietiesEvent.Trigger(type, myInfo: myInfo));
        }

        private static void ShowTip(string locKey)
        {
            // The key is localized when the tip fires and is shown as a fade tip.
            TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey));
        }

        /// <summary>打開「指派社團職位」畫面（團主按成員列的「升」鍵觸發）。
        /// 本地快取身份已不是團主時提示並忽略點擊。</summary>
        /// <param name="member">被點的成員；為 null 不處理</param>
        private void OpenAppointCanvas(SocietiesMemberInfo member)
        {
            // The null check comes first, so IsStillLeader, which can show a tip and request info,
            // is only read for a real member.
            if (member == null || !IsStillLeader) return;

            SocietiesMyInfo myInfo = _myInfo;
            List<SocietiesMemberInfo> members = _members;
            LobbyCreate.Inst.CloneSocietiesAppoint(() => SocietiesEvent.Trigger(SocietiesEventType.OpenAppoint, myInfo: myInfo, memberList: members, member: member));
        }

        // ── 踢人 ─────────────────────────────────────────────────────────────────
        /// <summary>踢人流程：本地端二次確認 → 確認後才發動後端動作（團主身份已過期時提示並忽略）。</summary>
        /// <param name="member">要踢的成員；為 null 不處理</param>
        private async UniTaskVoid KickFlowAsync(SocietiesMemberInfo member)
        {
            // Leadership is checked here before the dialog opens and checked again after it
            // closes.
            if (member == null || !IsStillLeader) return;

            CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null) return;

            MessageBox.BoxResult result = await messageBox.ShowSubmitWindowResult(string.Empty, TxtKickConfirm,
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel),
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm));
            // Anything other than Confirm, or the page closing while the dialog was open, drops
            // the kick.
            if (result != MessageBox.BoxResult.Confirm || !IsShow) return;
            // 二次確認框開著的期間，後端可能已推播自己社團身份的變更；
            // 這時如果自己已經不是團主還發動踢人請求，一定會被後端駁回
            if (!IsStillLeader) return;
            // The kick targets PlayerID; the cached member list is not edited here.
            ClientSend.Inst.ClubKick(member.PlayerID);
        }

        /// <summary>本次成員清單是否只有自己一個人、且自己正是團主。用來決定踢人／離開時用的流程。</summary>
        private bool IsLastMember => MemberCount == 1 && _myInfo != null && _myInfo.IsLeader;

        /// <summary>本端身份是否仍是團主；已不是時提示玩家並刷新 info，
        /// 讓本按鈕不做動作。</summary>
        private bool IsStillLeader
        {
            get
            {
                // Reading this property while not leader has side effects: a role-changed tip and
                // an info request. Each read that fails repeats both.
                if (_myInfo != null && _myInfo.IsLeader) return true;

                ShowTip(LocKeyRoleChanged);
                SocietiesRefresh.Info();
                return false;
            }
        }

        /// <summary>退社流程：團主且本次成員清單只剩自己一人時 → 解散確認；
        /// 團主且名單不只自己 → 提示「請先指派社團團主」；一般成員 → 本地端二次確認 → 發送退社。</summary>
        private async UniTaskVoid LeaveFlowAsync()
        {
            // Example: a leader with 1 member goes to disband, a leader with 5 members gets the
            // successor tip, and a regular member gets the leave dialog.
            if (_myInfo == null) return;

            if (IsLastMember)
            {
                await DisbandFlowAsync();
                return;
            }

            if (_myInfo.IsLeader)
            {
                ShowTip(LocKeyNeedSuccessor);
                return;
            }

            // The await ends when CloseLeaveConfirm resolves the source, whether from a button,
            // the mask, HideCanvas or a newer ShowLeaveConfirm.
            bool confirm = await ShowLeaveConfirm();
            if (!confirm || !IsShow) return;

            ClientSend.Inst.ClubLeave();
        }

        /// <summary>打開退社二次確認框並等玩家選擇；回傳 true = 按確認、false = 取消/點遮罩。</summary>
        private UniTask<bool> ShowLeaveConfirm()
        {
            // Without a dialog node the flow is answered false at once, so no leave request is
            // ever sent.
            if (_leaveConfirm == null) return UniTask.FromResult(false);

            // Any earlier pending wait is resolved false first, so at most one leave flow waits on
            // the dialog at a time.
            CloseLeaveConfirm(false);

            SetText(SelectText("txt_LeaveTitle"), TxtLeaveTitle);
            SetText(SelectText("txt_LeaveContent"), LeaveConfirmContent());
            SetText(SelectText("txt_LeaveCancelLabel"), MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel));
            SetText(SelectText("txt_LeaveConfirmLabel"), MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm));

            // A fresh source is created on each open; the field holds only the current one.
            _leaveConfirmTcs = new UniTaskCompletionSource<bool>();
            _leaveConfirm.SetActive(true);
            return _leaveConfirmTcs.Task;
        }

        /// <summary>關閉退社二次確認框並以 confirmed 完成等待中的 TCS；可重入。</summary>
        private void CloseLeaveConfirm(bool confirmed)
        {
            SetActive(_leaveConfirm, false);

            // The field is cleared before TrySetResult, so a continuation that opens or closes the
            // dialog again sees no stale source. TrySetResult does not throw on an already
            // completed source.
            UniTaskCompletionSource<bool> tcs = _leaveConfirmTcs;
            _leaveConfirmTcs = null;
            tcs?.TrySetResult(confirmed);
        }
        // ── 退社定禮方案提醒 ───────────────────────────────────────────
        /// <summary>退社確認窗的內文：本週未啟用定禮、或啟用後才加入者 → 不加警語；否則以較小字級附上方案遺失提醒。</summary>
        private static string LeaveConfirmContent()
        {
            // Example: when the plan is activated this week and the player joined before
            // activation, the content becomes the leave text, a newline, and the warning wrapped
            // in a size-30 tag. Otherwise it is the leave text alone.
            SocietiesPlanListInfo plan = SocietiesCache.PlanList;
            if (SocietiesPlanDefine.IsActivatedThisWeek(plan) && !SocietiesPlanDefine.JoinedAfterActivate(plan))
            {
                return string.Format("{0}\n<size={1}>{2}</size>", TxtLeaveConfirm, LeavePlanWarningFontSize, TxtLeavePlanWarning);
            }
            return TxtLeaveConfirm;
        }

        /// <summary>本頁目前成員數（優先取快取清單筆數、無清單才退回 MyInfo.MemberCount）。</summary>
        private int MemberCount
        {
            get
            {
                List<SocietiesMemberInfo> list = _members;
                // Example: 3 cached members gives 3; no list and no info gives 0. An empty cached
                // list gives 0 even if MemberCount is larger.
                return list != null ? list.Count : (_myInfo?.MemberCount ?? 0);
            }
        }

        /// <summary>團主清單只剩自己一人時的解散流程：跳確認框後送出解散。</summary>
        private async UniTask DisbandFlowAsync()
        {
            CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null) return;

            MessageBox.BoxResult result = await messageBox.ShowSubmitWindowResult(string.Empty, TxtDisbandConfirm,
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel),
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm));
            // A cancel, or the page closing during the dialog, stops the disband.
            if (result != MessageBox.BoxResult.Confirm || !IsShow) return;

            // 確認框開著的期間，身份或人數可能已經變動，後端會檢查身份與人數並駁回；
            // 所以要再確認一次：只有名單只剩自己、而目前身份確實還是團主才能解散
            if (_myInfo == null || !_myInfo.IsLeader || MemberCount != 1) return;

            // Only reached after both the dialog and the re-check passed.
            ClientSend.Inst.ClubDisband();
        }

        // ── 好友名單整合 ───────────────────────────────────────────

        /// <summary>打開成員頁時拉一次好友名單與黑名單，讓成員卡能顯示正確的「加好友 / 已是好友 / 已送出申請」狀態（靜默：伺服器回應不跳字條）。</summary>
        private void RequestFriendState()
        {
            // The blacklist request carries FriendListSilentKey. The replies come back as
            // SetFriendListInfo and BlackListUpdate events.
            FriendListRefresher.Request();
            ClientSend.Inst.BlacklistList(FriendListSilentKey);
        }

        /// <summary>把最新黑/好友名單套回成員名單，但只有當名單真的有「好友關係」變化時才讓子元件重建資料項
        /// （重建會讓列表閃爍）；同時好友上限狀態若變化也再同步。</summary>
        private void RefreshFriendState()
        {
            // While hidden or with no members this returns; the next SetMemberList applies friend
            // state again anyway.
            if (!IsShow) return;
            if (_members == null || _members.Count == 0) return;

            // Apply returns whether any member's friend relation changed. Only then, or when the
            // full state flips, does the child rebuild.
            bool listChanged = SocietiesFriendState.Apply(_members);
            bool full = IsFriendListFull;
            if (_appliedFriendFull != full)
            {
                // 達到上限 / 釋出名額時這頁同步「加好友」按鈕，不用關掉或重開
                if (_memberScroll != null)
                {
                    _memberScroll.IsFriendListFull = full;
                }
                _appliedFriendFull = full;
                // A change in the full state forces a rebuild even when no relation changed, so
                // the add-friend buttons update.
                listChanged = true;
            }

            if (!listChanged) return;
            _memberScroll?.RefreshData();
        }

        /// <summary>成員卡「加好友」：有帳號、好友名額未滿時才發申請；否則靜默略過。
        /// 同時記下這次的對象，等後端確認申請已發出去再標記「已送出申請」（見 OnFriendAddComplete）。</summary>
        private void AddFriend(SocietiesMemberInfo member)
        {
            if (member == null) return;
            if (string.IsNullOrEmpty(member.Account)) return;
            // Each guard skips silently, with no tip shown.
            if (IsFriendListFull) return;   // 好友已達上限會被後端拒

            // Only one target is remembered: a second AddFriend before AddComplete overwrites the
            // first.
            _pendingAddFriendPlayerID = member.PlayerID;
            ClientSend.Inst.FriendAdd(member.Account);
        }

        /// <summary>成員卡的「已送出申請」：有帳號時才發取消申請。</summary>
        private void CancelFriendApply(SocietiesMemberInfo member)
        {
            if (member == null) return;
            if (string.IsNullOrEmpty(member.Account)) return;

            // No pending ID is kept for cancels; ApplyCancelComplete triggers a friend-list
            // refetch that updates the cards.
            ClientSend.Inst.FriendApplyCancel(member.Account);
        }

        /// <summary>成員卡「拒絕」或「同意」某個好友申請；同意前先檢查是否還有好友名額。</summary>
        private void AnswerFriendRequest(SocietiesMemberInfo member, bool isAccept)
        {
            if (member == null) return;
            if (string.IsNullOrEmpty(member.Account)) return;

            // 已在等待同意結果的不重複送出
            if (CanvasFriendList.IsAcceptPending(member.Account)) return;

            if (!isAccept)
            {
                // A reject is sent directly and is allowed even when the friend list is full.
                ClientSend.Inst.FriendConfirmed(member.Account, false);
                return;
            }

            if (IsFriendListFull) return;
            // An accept goes through CanvasFriendList.TrySendAccept rather than a direct send.
            CanvasFriendList.TrySendAccept(member.Account);
        }

        /// <summary>只有這次是成員卡的申請被後端確認發出去時，才把對應成員標記為「已送出申請」；
        /// 好友頁在別處按的加好友不在這裡處理。</summary>
        private void OnFriendAddComplete()
        {
            // 0 means nothing is pending. The ID is cleared before the search, so a second
            // AddComplete does nothing.
            if (_pendingAddFriendPlayerID == 0) return;
            long playerID = _pendingAddFriendPlayerID;
            _pendingAddFriendPlayerID = 0;
            if (_members == null) return;

            // A linear search by PlayerID marks the first match and rebuilds the child once. With
            // no match, nothing changes and the pending ID is already cleared.
            for (int i = 0; i < _members.Count; i++)
            {
                if (_members[i] != null && _members[i].PlayerID == playerID)
                {
                    _members[i].FriendApplySent = true;
                    _memberScroll?.RefreshData();
                    return;
                }
            }
        }

        /// <summary>好友名單預估人數是否已達上限（50 人）。</summary>
        private static bool IsFriendListFull =>
            CacheData.Inst?.FriendListInfo?.FriendList != null
            && CanvasFriendList.ProjectedFriendCount >= 50;

        // ── Select helpers ──────────────────────────────────────────────────────

        /// <summary>以本畫面根節點查詢命名子節點（帶快取）。</summary>
        private GameObject Select(string node)
        {
            // Every Select-based helper in this file resolves names through this one lookup.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        /// <summary>以本畫面根節點讀出命名子節點的 Text 元件。</summary>
        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        /// <summary>替命名子節點綁上點擊事件與音效。</summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject go = Select(node);
            if (go == null)
            {
                return;
            }

            // GetOrAddComponent reuses an existing ClickEventWithSound, so binding again replaces
            // OnClickCall instead of adding a second handler.
            ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>將文字套用到指定文字元件。</summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        /// <summary>安全設定 GameObject 顯示狀態。</summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        /// <summary>目前成員列表是否還有未捲到的真實成員。</summary>
        private bool HasMoreBelow()
        {
            // An empty or missing list never shows the hint.
            if (_memberLoopRect == null || _memberLoopRect.totalCount <= 0)
            {
                return false;
            }

            // 底部提示的語意是「清單還捲得下去」。用最後一個可見項目判斷底部狀態，避免最後一項真實成員、
            // bottom padding 與空白項目在端點造成閃爍。
            int lastItem = _memberLoopRect.GetLastItem(out float lastItemOffset);
            // A negative index means no item is visible.
            if (lastItem < 0)
            {
                return false;
            }

            // Example: totalCount 20 with last visible index 14 returns true without checking any
            // offsets.
            if (lastItem < _memberLoopRect.totalCount - 1)
            {
                return true;
            }

            // Example: the last item is index 19 of 20 and the bottom padding is 10, so the limit
            // is 12. An offset of 15 returns true, and an offset of 11 returns false.
            float paddingBottom = _memberContentLayout != null ? _memberContentLayout.padding.bottom : 0f;
            return lastItemOffset > paddingBottom + ScrollHintBottomTolerance;
        }

        // ── 文案 ────────────────────────────────────────────────────────────────

        private static string TxtKickConfirm => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("668");
        /// <summary>
        /// These text properties look up the localization again on every read; nothing is cached.
        /// </summary>
        private static string TxtLeaveConfirm => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("666");
        /// <summary>退社確認窗標題（查不到翻譯時回退中文）。</summary>
        private static string TxtLeaveTitle => SocietiesReviewDefine.Localized(LocKeyLeaveTitle, "退出社團");

        /// <summary>退社時定禮方案遺失提醒。</summary>
        private static string TxtLeavePlanWarning => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("31365");
        /// <summary>
        /// Shown by DisbandFlowAsync as the body of its confirm dialog.
        /// </summary>
        private static string TxtDisbandConfirm => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("766");
        /// <summary>社團成員頁的標題文字（翻譯鍵 31363）。</summary>
        private static string TxtTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("31363");
        /// <summary>
        /// Localized takes a key plus a fallback string, as with the title above.
        /// </summary>
        private static string TxtScrollHint => SocietiesReviewDefine.Localized(LocKeyScrollHint, "向下滑動，查看更多成員");
        /// <summary>
        /// This is the text written into the close-hint node that ShowCanvas pushes.
        /// </summary>
        private static string TxtCloseHint => SocietiesReviewDefine.Localized("825", "點擊空白處關閉");
        /// <summary>社團成員人數前面的標籤文字（翻譯鍵 663）。</summary>
        private static string TxtMemberCountLabel => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("663");
        /// <summary>
        /// Review label with a fallback string.
        /// </summary>
        private static string TxtReview => SocietiesReviewDefine.Localized("31901", "審核");
        /// <summary>社團成員頁的「邀請」按鈕文字（翻譯鍵 769）。</summary>
        private static string TxtInvite => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("769");
        /// <summary>
        /// Label for the operation-log button.
        /// </summary>
        private static string TxtLogs => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("31217");
        /// <summary>
        /// Shown in EmptyTip, which SetMemberList activates when the list is null or empty.
        /// </summary>
        private static string TxtNoMember => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("747");
    }
}
