/*
 * Drives a club member modal with three panels: reviewing join applications, searching for and
 * inviting a player, and viewing the club's change log. Event handlers route SocietiesEvent open
 * cases into OpenPanel, which checks review rights for the review and invite panels, switches on
 * one panel root, asks for fresh data and then shows the canvas. Later data events fill the
 * matching panel. _myInfo, _current and two guards against repeated sends (_reviewingApplyIDs and
 * _inviteSentAt) are shared across these paths. HideCanvas clears the static flags, the current
 * panel and the review guard, and InitializeData ends by calling it so the modal starts closed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 社團成員操作面板：審核申請 / 邀請加入 / 隊伍異動。
    /// 內容依 Panel 切換（ReviewPanel / InvitePanel / LogsPanel）；
    /// 審核與邀請只有審核成員可開啟。
    /// </summary>
    public class CanvasSocietiesMemberModal : BaseUIController,
        Utility.Event.IEventListener<SocietiesEvent>,
        Utility.Event.IEventListener<LobbyEvent>,
        Utility.Event.IEventListener<SocietiesNotifyEvent>
    {
        /// <summary>
        /// None marks that no panel is open. HideCanvas resets _current to it, so the new-apply
        /// handler and the lost-role check do nothing while the modal is closed.
        /// </summary>
        private enum Panel
        {
            None,
            Review,
            Invite,
            Logs,
        }

        /// <summary>
        /// Static so other code can query it without a reference. ShowCanvas sets it true and
        /// HideCanvas sets it false.
        /// </summary>
        public static bool IsOpened { get; private set; }
        /// <summary>目前開著的是否為需審核成員身分的版面(審核 / 邀請)。</summary>
        public static bool IsReviewRoleOpened { get; private set; }

        /// <summary>
        /// Panel roots. OpenPanel activates the one that matches the chosen panel and deactivates
        /// the other two, and InitializeData deactivates all three.
        /// </summary>
        private GameObject _reviewPanel;
        private GameObject _invitePanel;
        private GameObject _logsPanel;

        /// <summary>
        /// Pooled application rows. _applyItems only grows, by cloning _applyTemplate into
        /// _applyContent. Rows beyond the current list are hidden, not destroyed.
        /// </summary>
        private RectTransform _applyContent;
        private SocietiesApplyItemActor _applyTemplate;
        private GameObject _applyEmpty;
        private readonly List<SocietiesApplyItemActor> _applyItems = new List<SocietiesApplyItemActor>();

        /// <summary>
        /// Invite search widgets. _inviteResult and _inviteEmpty are mutually exclusive:
        /// SetInviteResult shows exactly one, and ResetInvite hides both.
        /// </summary>
        private InputField _inputPlayerID;
        private GameObject _inviteResult;
        private GameObject _inviteEmpty;
        private Text _txtInviteName;
        private Text _txtInviteSub;
        private Text _txtInviteInitial;
        private Text _txtInviteSendLabel;
        private Image _imgInviteSend;
        /// <summary>目前查到的目標玩家(null=尚未查詢/查無)。</summary>
        private SocietiesMemberInfo _inviteTarget;
        /// <summary>不可送出的狀況(本社已滿 / 對方未開放 / 已有社團 / 已邀請):送出按鈕改顯示說明,不送封包。</summary>
        private bool _inviteBlocked;
        /// <summary>最近一次送出邀請的目標帳號,用於查詢結果顯示「已送出」。</summary>
        private string _justInvitedAccount;
        /// <summary>最近一次以帳號格式搜尋的帳號(暱稱搜尋時為空)。</summary>
        private string _lastSearchAccount;
        /// <summary>邀請送出後於此秒數內不重送。</summary>
        private const float InviteInFlightTimeout = 5f;
        /// <summary>最近一次送出邀請的時間;收到查詢結果即解除。</summary>
        private float _inviteSentAt = float.MinValue;

        /// <summary>
        /// Application IDs whose approve or reject has already been sent. HashSet.Add returns false
        /// for an ID already present, so a second click on the same row is dropped. The set is
        /// cleared when a new list arrives, on hide and when review rights are lost.
        /// </summary>
        private readonly HashSet<long> _reviewingApplyIDs = new HashSet<long>();

        /// <summary>
        /// Log panel widgets. _txtLogNote and _imgLogNoteClock are laid out together by
        /// AlignLogNoteClock.
        /// </summary>
        private RectTransform _logContent;
        private SocietiesLogItemActor _logTemplate;
        private GameObject _logEmpty;
        private Text _txtLogNote;
        private CloseHintFlash _txtCloseHint;
        private RectTransform _imgLogNoteClock;
        /// <summary>紀錄列表灰字與時鐘圖示的間距。</summary>
        private const float LogNoteClockGap = 20f;

        /// <summary>
        /// Pooled log rows, grown and hidden the same way as _applyItems.
        /// </summary>
        private readonly List<SocietiesLogItemActor> _logItems = new List<SocietiesLogItemActor>();

        /// <summary>
        /// Latest known own club info. It is only replaced by non-null values, and it is read for
        /// CanReview (panel access) and IsFull (invite blocking).
        /// </summary>
        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Panel currently shown. It stays None until OpenPanel passes its role check.
        /// </summary>
        private Panel _current = Panel.None;

        // ---- 文案 locKey ----
        private const string LocKeyAccepted = "652";        // 已核准
        private const string LocKeyRejected = "653";        // 未核准
        private const string LocKeyInviteSent = "672";      // 按鈕文字:已送出
        private const string LocKeyNeedInput = "681";       // 請輸入玩家ID或暱稱
        private const string LocKeyFormatError = "8114";    // 格式錯誤
        private const string LocKeySelf = "31925";          // 不能邀請自己
        private const string LocKeyClubFull = "649";        // 按鈕文字:本社團成員已滿
        private const string LocKeyNotQualified = "650";    // 按鈕文字:對方尚未開放社團功能
        private const string LocKeyKeepDays = "675";        // 隊伍異動灰字 {0}=保存天數

        private const string LocKeyLogColName = "31368";    // 紀錄表頭「成員」
        private const string LocKeyLogColAction = "31369";  // 紀錄表頭「異動」
        private const string LocKeyLogColTime = "31370";    // 紀錄表頭「時間」

        // 邀請結果狀況灰字
        private const string LocKeySubFree = "863";         // 對方目前沒有社團
        private const string LocKeySubHasClub = "864";      // 對方已是其他社團成員
        private const string LocKeySubInvited = "865";      // 邀請已送出，等待對方回覆
        private const string LocKeySubClubFull = "866";     // 本社團成員已滿
        private const string LocKeySubNotQualified = "867"; // 對方尚未開放社團功能
        private const string MsgInviteEmpty = "641";        // 查無資料

        /// <summary>
        /// Anchored pattern of four groups of exactly four digits joined by hyphens. For example,
        /// "1234-5678-9012-3456" matches, while "1234-5678-9012-345" and "1234 5678 9012 3456" do
        /// not. OnClickSearch trims the input before testing it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex AccountRegex =
            new System.Text.RegularExpressions.Regex(@"^\d{4}-\d{4}-\d{4}-\d{4}$");

        /// <summary>
        /// Tints for the send button image. They only change how it looks: the button stays
        /// clickable, and OnClickInvite itself checks _inviteBlocked.
        /// </summary>
        private static readonly Color SendEnableBg = Color.white;
        private static readonly Color SendDisableBg = new Color32(168, 180, 186, 255);

        // ====================================================================
        // 事件
        // ====================================================================

        public void OnEventTrigger(SocietiesEvent events)
        {
            // Open cases go through OpenPanel, close cases hide, and Set cases fill a panel with
            // server data.
            switch (events.Type)
            {
                case SocietiesEventType.SetMyInfo:
                    // A null MyInfo keeps the stored one, and CloseIfLostReviewRole then checks
                    // whatever is stored.
                    if (events.MyInfo != null)
                    {
                        _myInfo = events.MyInfo;
                    }

                    CloseIfLostReviewRole();
                    break;

                // The event's MyInfo may be null. OpenPanel then falls back to the stored _myInfo
                // for its role check.
                case SocietiesEventType.OpenReview:
                    OpenPanel(Panel.Review, events.MyInfo);
                    break;

                case SocietiesEventType.OpenInvite:
                    OpenPanel(Panel.Invite, events.MyInfo);
                    break;

                case SocietiesEventType.OpenLogs:
                    OpenPanel(Panel.Logs, events.MyInfo);
                    break;

                // Any of the three close types hides the whole modal, whichever panel is actually
                // showing.
                case SocietiesEventType.CloseReview:
                case SocietiesEventType.CloseInvite:
                case SocietiesEventType.CloseLogs:
                    HideCanvas();
                    break;

                // No _current check here, so a list that arrives while another panel is showing
                // still rebuilds the hidden review rows.
                case SocietiesEventType.SetApplyList:
                    SetApplyList(events.ApplyList);
                    break;

                // The event's flags describe the searched player's status, and SetInviteResult
                // turns them into texts and a blocked state.
                case SocietiesEventType.SetInviteResult:
                    SetInviteResult(events.Member, events.HasClub, events.Invited, events.TargetLocked);
                    break;

                case SocietiesEventType.SetLogList:
                    SetLogList(events.LogList, events.KeepDays);
                    break;
            }
        }

        // 主視圖切走時一併關閉
        public void OnEventTrigger(LobbyEvent events)
        {
            // Only the Gallery lobby event closes the modal. Other lobby event types are ignored.
            if (events.Type == LobbyEventType.Gallery)
            {
                HideCanvas();
            }
        }

        // 開著審核面板時收到新申請通知,重新要求申請列表
        public void OnEventTrigger(SocietiesNotifyEvent events)
        {
            // Refreshes only when the modal is visible, the notice is a new application and the
            // review panel is the one showing.
            if (!IsShow || events.Info == null) return;
            if (events.Info.TypeEnum != SocietiesNotifyType.NewApply) return;
            if (_current != Panel.Review) return;
            RequestApplyList();
        }

        public override void ShowCanvas()
        {
            // Pushes this modal's close hint onto the shared stack. HideCanvas pops the same
            // object.
            base.ShowCanvas();
            IsOpened = true;
            CloseHintFlash.RefreshHint(_txtCloseHint);
            SocietiesCloseHintStack.Push(_txtCloseHint);
        }

        public override void HideCanvas()
        {
            // Besides hiding, this resets the static flags, the current panel and the review
            // guard, so a later open starts without stale duplicate blocks.
            base.HideCanvas();
            SocietiesCloseHintStack.Pop(_txtCloseHint);
            IsOpened = false;
            IsReviewRoleOpened = false;
            _current = Panel.None;
            _reviewingApplyIDs.Clear();
        }

        // ====================================================================
        // UI 初始化
        // ====================================================================

        protected override void InitializeUI()
        {
            // Each lookup uses null-conditional access, so a missing node leaves its field null.
            // Every later use checks for null first.
            base.InitializeUI();

            _reviewPanel = Select("ReviewPanel");
            _invitePanel = Select("InvitePanel");
            _logsPanel = Select("LogsPanel");

            _applyContent = Select("ApplyContent")?.GetComponent<RectTransform>();
            _applyTemplate = Select("ApplyItemTemplate")?.GetComponent<SocietiesApplyItemActor>();
            _applyEmpty = Select("txt_ReviewEmpty");

            _inputPlayerID = Select("input_InvitePlayerID")?.GetComponent<InputField>();
            _inviteResult = Select("InviteResult");
            _inviteEmpty = Select("txt_InviteEmpty");
            _txtInviteInitial = SelectText("txt_InviteInitial");
            _txtInviteName = SelectText("txt_InviteName");
            _txtInviteSub = SelectText("txt_InviteSub");
            _txtInviteSendLabel = SelectText("txt_InviteSendLabel");
            _imgInviteSend = Select("btn_InviteSend")?.GetComponent<Image>();

            _logContent = Select("LogContent")?.GetComponent<RectTransform>();
            _logTemplate = Select("LogItemTemplate")?.GetComponent<SocietiesLogItemActor>();
            _logEmpty = Select("txt_LogsEmpty");
            _txtLogNote = SelectText("txt_LogsNote");
            _imgLogNoteClock = Select("img_LogsNoteClock")?.GetComponent<RectTransform>();

            // Templates are hidden so they never show as a row themselves. Clones copy this
            // inactive state until SetApplyList or SetLogList activates them.
            if (_applyTemplate != null)
            {
                _applyTemplate.gameObject.SetActive(false);
            }

            if (_logTemplate != null)
            {
                _logTemplate.gameObject.SetActive(false);
            }

            // The close hint is attached under this wrapper. If the node is missing, _txtCloseHint
            // stays null and is still passed to RefreshHint and the hint stack.
            GameObject citable = Select("ScaledContentWrapper");
            if (citable != null)
            {
                _txtCloseHint = CloseHintFlash.AttachIn(citable.transform);
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // The backdrop mask and all three close buttons simply hide the modal, with the cancel
            // sound.
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            BindClick("btn_ReviewClose", HideCanvas, SoundType.Cancel);
            BindClick("btn_InviteClose", HideCanvas, SoundType.Cancel);
            BindClick("btn_LogsClose", HideCanvas, SoundType.Cancel);
            BindClick("btn_InviteSearch", OnClickSearch, SoundType.ButtonClick);
            BindClick("btn_InviteSend", OnClickInvite, SoundType.ButtonClick);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscriptions are paired one for one with UnregisterEvent below.
            Utility.Event.EventMGR.Subscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.Subscribe<LobbyEvent>(this);
            Utility.Event.EventMGR.Subscribe<SocietiesNotifyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<LobbyEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<SocietiesNotifyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // If InitializeUI has not cached _inputPlayerID yet, the placeholder step is skipped
            // because SetText ignores null.
            ApplyStaticTexts();
            SetActive(_reviewPanel, false);
            SetActive(_invitePanel, false);
            SetActive(_logsPanel, false);
            // Starts closed, which also resets IsOpened, IsReviewRoleOpened and _current.
            HideCanvas();
        }

        // ====================================================================
        // 開啟 / 切換
        // ====================================================================

        private void OpenPanel(Panel panel, SocietiesMyInfo info)
        {
            // Stores newer info before the role check, so an open event can grant or withdraw
            // review access in the same call.
            if (info != null)
            {
                _myInfo = info;
            }

            // 只有審核成員可開啟審核、邀請
            if (NeedReviewRole(panel))
            {
                // Without review rights the call returns silently, with no tip, and any panel
                // already showing stays as it was.
                if (_myInfo == null || !_myInfo.CanReview) return;
            }

            // Switches state and panel roots before requesting data, so a reply that arrives fills
            // the panel that is now active.
            _current = panel;
            IsReviewRoleOpened = NeedReviewRole(panel);
            SetActive(_reviewPanel, panel == Panel.Review);
            SetActive(_invitePanel, panel == Panel.Invite);
            SetActive(_logsPanel, panel == Panel.Logs);
            ApplyStaticTexts();

            // Review and log panels fetch fresh data on every open. The invite panel instead
            // clears the previous search.
            switch (panel)
            {
                case Panel.Review:
                    RequestApplyList();
                    break;
                case Panel.Invite:
                    ResetInvite();
                    break;
                case Panel.Logs:
                    RequestLogList();
                    break;
            }

            // ShowCanvas runs on every successful open, even when the modal is already visible.
            ShowCanvas();
        }

        // 審核 / 邀請是需要審核成員身分的版面;紀錄(Logs)不需要
        private static bool NeedReviewRole(Panel panel)
        {
            // Example: NeedReviewRole(Panel.Logs) is false, so a member without review rights can
            // still open the log panel.
            return panel == Panel.Review || panel == Panel.Invite;
        }

        // 收到新 MyInfo 若已非審核成員,關閉需審核身分的版面
        private void CloseIfLostReviewRole()
        {
            // Acts only when info is known and review rights are gone. An open log panel stays
            // open.
            if (_myInfo == null || _myInfo.CanReview) return;
            _reviewingApplyIDs.Clear();
            if (IsShow && NeedReviewRole(_current))
            {
                HideCanvas();
            }
        }

        // ====================================================================
        // 審核面板
        // ====================================================================

        private void ApplyStaticTexts()
        {
            // Nodes are looked up again by name on each call. This runs at init and on every
            // OpenPanel, so the texts follow the current localization.
            SetText(SelectText("txt_ReviewTitle"), TxtReviewTitle);
            SetText(SelectText("txt_ReviewNote"), TxtReviewNote);

            SetText(SelectText("txt_InviteTitle"), TxtInviteTitle);
            SetText(SelectText("txt_InviteNote"), TxtInviteNote);
            SetText(SelectText("txt_InviteSearchLabel"), TxtInviteSearch);
            SetText(_inputPlayerID != null ? _inputPlayerID.placeholder as Text : null, TxtInvitePlaceholder);

            SetText(SelectText("txt_LogsTitle"), TxtLogsTitle);
            // 紀錄表表頭:成員 / 異動 / 時間
            SetText(SelectText("txt_LogColName"), LocalizedOr(LocKeyLogColName, "成員"));
            SetText(SelectText("txt_LogColAction"), LocalizedOr(LocKeyLogColAction, "異動"));
            SetText(SelectText("txt_LogColTime"), LocalizedOr(LocKeyLogColTime, "時間"));
            // 審核空狀態文字
            SetText(SelectText("txt_ReviewEmpty"), TxtNoApply);
        }

        /// <summary>
        /// The list itself is only shown when a SetApplyList event arrives.
        /// </summary>
        private void RequestApplyList()
        {
            SocietiesRefresh.ApplyList();
        }

        private void SetApplyList(List<SocietiesApplyInfo> list)
        {
            // Without a container or template, nothing is built and the review guard is not
            // cleared.
            if (_applyContent == null || _applyTemplate == null) return;
            // A new list starts with no pending reviews, so any entry listed again can be reviewed
            // again.
            _reviewingApplyIDs.Clear();

            // A null list counts as empty: the empty label shows and every pooled row is hidden.
            int count = list != null ? list.Count : 0;
            SetActive(_applyEmpty, count == 0);

            // Example: with 3 pooled rows and 5 entries, two clones named ApplyItem_03 and
            // ApplyItem_04 are added. A later 2-entry list hides rows 2 to 4 and keeps all five.
            while (_applyItems.Count < count)
            {
                SocietiesApplyItemActor actor = Instantiate(_applyTemplate, _applyContent);
                actor.name = string.Format("ApplyItem_{0:00}", _applyItems.Count);
                _applyItems.Add(actor);
            }

            for (int i = 0; i < _applyItems.Count; i++)
            {
                bool active = i < count;
                _applyItems[i].gameObject.SetActive(active);
                if (active)
                {
                    // Each row gets its entry and OnReviewApply as the callback for approve or
                    // reject.
                    _applyItems[i].SetInfo(list[i], OnReviewApply);
                }
            }
        }

        private void OnReviewApply(SocietiesApplyInfo info, bool accept)
        {
            // Drops null info and any apply ID that has already been sent since the last list
            // refresh.
            if (info == null || !_reviewingApplyIDs.Add(info.ApplyID)) return;
            ClientSend.Inst.ClubApplyReview(info.ApplyID, accept);
        }

        // ====================================================================
        // 邀請面板
        // ====================================================================

        private void ResetInvite()
        {
            // _inviteSentAt is not reset here, so a send made before closing still blocks
            // resending after reopening, until a reply or the timeout.
            if (_inputPlayerID != null) _inputPlayerID.text = string.Empty;
            _inviteTarget = null;
            _inviteBlocked = false;
            _justInvitedAccount = string.Empty;
            _lastSearchAccount = string.Empty;
            SetActive(_inviteResult, false);
            SetActive(_inviteEmpty, false);
        }

        // 輸入符合帳號格式(XXXX-XXXX-XXXX-XXXX)即以帳號查詢,否則需通過暱稱驗證後以暱稱查詢;
        // 與自己同格式欄位(帳號 / 暱稱)完全一致時擋下。
        private void OnClickSearch()
        {
            // Surrounding whitespace is trimmed, so an input of only spaces counts as empty.
            string input = _inputPlayerID != null ? _inputPlayerID.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(input))
            {
                ShowTip(LocKeyNeedInput);   // 請輸入玩家ID或暱稱
                return;
            }

            // Account format is tested first, so an account-shaped string never goes through
            // nickname validation.
            bool isAccount = AccountRegex.IsMatch(input);
            if (!isAccount && !IsNicknameFormat(input))
            {
                ShowTip(LocKeyFormatError);   // 格式錯誤
                return;
            }

            // With no cached self info, the self-invite check is skipped.
            SelfInfo self = CacheData.Inst?.SelfInfo;
            if (self != null)
            {
                string selfValue = isAccount ? self.Account : self.NickName;   // 僅同格式比對
                // Ordinal comparison: a nickname that differs from one's own only in letter case
                // passes.
                if (input == selfValue)
                {
                    ShowTip(LocKeySelf);   // 不能邀請自己
                    return;
                }
            }

            // Remembered only for account searches. OnClickInvite and the "sent" label use it when
            // the result carries no account.
            _lastSearchAccount = isAccount ? input : string.Empty;
            if (isAccount)
            {
                SocietiesRefresh.InviteSearch(input);
            }
            else
            {
                SocietiesRefresh.InviteSearch(string.Empty, input);   // 暱稱模式:第一欄空,第二欄帶暱稱
            }
        }

        // 暱稱驗證結果非「含禁用字元」與「長度不符」即視為可查詢的暱稱格式
        private static bool IsNicknameFormat(string input)
        {
            // Only these two validator results reject the input. Every other result value is
            // accepted as a searchable nickname.
            NameValidationResult result = NameValidator.Inst.ValidateName(input);
            return result != NameValidationResult.InvalidChar &&
                result != NameValidationResult.InvalidLength;
        }

        /// <summary>
        /// The reply to a search. A null member means no player was found.
        /// </summary>
        private void SetInviteResult(SocietiesMemberInfo member, bool hasClub, bool invited, bool targetLocked)
        {
            _inviteTarget = member;
            _inviteSentAt = float.MinValue;   // 收到回覆即解除送出鎖定
            // 不可送出 = 本社已滿 / 對方尚未開放社團功能 / 對方已有社團 / 已邀請
            bool clubFull = _myInfo != null && _myInfo.IsFull;
            // targetLocked only counts when a member was found.
            bool notQualified = member != null && targetLocked;
            // Any one of the four conditions blocks sending. The send button's label then explains
            // which one applies.
            _inviteBlocked = clubFull || notQualified || hasClub || invited;

            // Exactly one of the empty label and the result card is shown.
            bool empty = member == null;
            SetActive(_inviteEmpty, empty);
            SetActive(_inviteResult, member != null);

            if (empty)
            {
                // The empty message is written into the empty node's own Text, if it has one.
                Text msgText = _inviteEmpty != null ? _inviteEmpty.GetComponent<Text>() : null;
                SetText(msgText, LocalizedOr(MsgInviteEmpty, "查無資料"));
                return;
            }

            SetText(_txtInviteInitial, member.Initial);
            LegacyTextSingleLine.Set(_txtInviteName, member.NickName, 22);
            // 狀況灰字
            SetText(_txtInviteSub, clubFull ? TxtSubClubFull : notQualified ? TxtSubNotQualified : hasClub ? TxtSubHasClub : invited ? TxtSubInvited : TxtSubFree);
            // 剛送出的邀請 → 送出按鈕顯示「已送出」
            bool justSent = invited && !string.IsNullOrEmpty(_justInvitedAccount)
                && (member.Account == _justInvitedAccount || _lastSearchAccount == _justInvitedAccount);
            // Picks the first matching case in this order. Example: hasClub and invited both true
            // gives TxtHasClub. invited with justSent true gives TxtInviteSent, and without it
            // gives TxtInvited.
            string sendLabel = clubFull ? TxtClubFull
                : notQualified ? TxtNotQualified
                : hasClub ? TxtHasClub
                : justSent ? TxtInviteSent
                : invited ? TxtInvited
                : TxtInvite;
            SetText(_txtInviteSendLabel, sendLabel);

            if (_imgInviteSend != null)
            {
                // Grey when blocked, white otherwise. Clicks still reach OnClickInvite, which
                // shows a tip instead of sending.
                _imgInviteSend.color = _inviteBlocked ? SendDisableBg : SendEnableBg;
            }
        }

        private void OnClickInvite()
        {
            // Nothing happens before a successful search.
            if (_inviteTarget == null)
            {
                return;
            }

            // 送出鎖定:送出後於逾時秒數內不重送
            if (Time.realtimeSinceStartup - _inviteSentAt < InviteInFlightTimeout)
            {
                // Example: sent at 100.0 s, a click at 103.2 s is ignored (3.2 < 5), while one at
                // 105.1 s goes through. SetInviteResult resets _inviteSentAt to float.MinValue,
                // which lifts the lock at once.
                return;
            }

            // 本社已滿:改提示說明
            if (_myInfo != null && _myInfo.IsFull)
            {
                // A full club is checked against the current _myInfo here, not only against the
                // flag captured with the last search result.
                ShowTip(LocKeyClubFull);   // 本社團成員已滿
                return;
            }

            // 不可送出的狀況:不送封包,以送出按鈕文字提示
            if (_inviteBlocked)
            {
                // Shows the button's current label as the tip. If the label node is missing,
                // TxtInvited is used.
                ShowTipText(_txtInviteSendLabel != null ? _txtInviteSendLabel.text : TxtInvited);
                return;
            }

            // 以查到的目標帳號送出
            string target = !string.IsNullOrEmpty(_inviteTarget.Account) ? _inviteTarget.Account : _lastSearchAccount;
            // The member's own account comes first, then the last account-format search. A
            // nickname result with no account and no account search sends nothing.
            if (string.IsNullOrEmpty(target))
            {
                return;
            }

            // Records the target and time before sending, so the reply can show "sent" and repeat
            // clicks hit the in-flight lock.
            _justInvitedAccount = target;
            _inviteSentAt = Time.realtimeSinceStartup;
            ClientSend.Inst.ClubInvite(target);
        }

        // ====================================================================
        // 隊伍異動面板
        // ====================================================================

        private void RequestLogList()
        {
            // Rows are shown only when a SetLogList event arrives.
            SocietiesRefresh.LogList();
        }

        private void SetLogList(List<SocietiesLogInfo> list, int keepDays)
        {
            // Unlike the review list, this has no guard set to clear, so it only needs its
            // container and template.
            if (_logContent == null || _logTemplate == null) return;

            int count = list != null ? list.Count : 0;
            SetActive(_logEmpty, count == 0);

            while (_logItems.Count < count)
            {
                SocietiesLogItemActor actor = Instantiate(_logTemplate, _logContent);
                actor.name = string.Format("LogItem_{0:00}", _logItems.Count);
                _logItems.Add(actor);
            }

            for (int i = 0; i < _logItems.Count; i++)
            {
                bool active = i < count;
                _logItems[i].gameObject.SetActive(active);
                if (active)
                {
                    // Each row receives its entry along with its row index.
                    _logItems[i].SetInfo(list[i], i);
                }
            }

            if (_txtLogNote == null)
            {
                return;
            }

            // The retention note is hidden when keepDays is zero or negative.
            SetActive(_txtLogNote.gameObject, keepDays > 0);
            if (keepDays > 0)
            {
                // keepDays fills the {0} slot of the localized retention text.
                _txtLogNote.text = LocalizationMGR.Inst.GetLocalizedStringFormat(LocKeyKeepDays, keepDays);
                // Runs after the text is set, so preferredWidth measures the new text.
                AlignLogNoteClock();
            }
        }

        // 時鐘圖示貼在灰字左側;灰字寬度以格寬為上限
        private void AlignLogNoteClock()
        {
            // Example: preferred width 300 with a 260-wide rect gives noteWidth 260. A 40-wide
            // clock gives clockX = -130 - 20 - 20 = -170, so the clock's center sits 170 left of
            // the shared center line.
            if (_imgLogNoteClock == null) return;
            float noteWidth = Mathf.Min(_txtLogNote.preferredWidth, _txtLogNote.rectTransform.rect.width);
            float clockX = (-noteWidth * 0.5f) - LogNoteClockGap - (_imgLogNoteClock.rect.width * 0.5f);
            _imgLogNoteClock.anchoredPosition = new Vector2(clockX, _imgLogNoteClock.anchoredPosition.y);
        }

        // ====================================================================
        // 工具
        // ====================================================================

        private GameObject Select(string node)
        {
            // Every node lookup in this class goes through here, searching this object's transform
            // by node name.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            // A missing node is ignored. Binding again replaces the earlier callback and sound on
            // the same component.
            GameObject go = Select(node);
            if (go == null) return;
            ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Null-tolerant, so missing nodes found in InitializeUI never throw.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Localizes the key and shows it as a fading tip through TipEvent.
        /// </summary>
        private static void ShowTip(string locKey)
        {
            ShowTipText(LocalizationMGR.Inst.GetLocalizedString(locKey));
        }

        private static void ShowTipText(string content)
        {
            TipEvent.Trigger(TipEventType.Fade, content);
        }

        /// <summary>
        /// Each property looks its key up on every read, so it reflects the current localization.
        /// </summary>
        private static string TxtReviewTitle { get { return LocalizationMGR.Inst.GetLocalizedString("31901"); } }
        private static string TxtReviewNote { get { return LocalizedOr("31918", "通過後對方立即加入社團；對方已加入其他社團或本社已滿時，申請自動失效"); } }
        private static string TxtInviteTitle { get { return LocalizationMGR.Inst.GetLocalizedString("671"); } }
        private static string TxtInviteNote { get { return LocalizedOr("31913", "玩家 ID 或暱稱需完整輸入；對方已有社團或已邀請過時無法送出"); } }
        private static string TxtInvitePlaceholder { get { return LocalizedOr("8145", "輸入玩家ID或暱稱"); } }
        private static string TxtInviteSearch { get { return LocalizationMGR.Inst.GetLocalizedString("8188"); } }
        /// <summary>隊伍異動面板抬頭。</summary>
        private static string TxtLogsTitle { get { return LocalizationMGR.Inst.GetLocalizedString("674"); } }
        private static string TxtNoApply { get { return LocalizationMGR.Inst.GetLocalizedString("654"); } }
        private static string TxtInvite { get { return LocalizationMGR.Inst.GetLocalizedString("769"); } }
        private static string TxtInvited { get { return LocalizationMGR.Inst.GetLocalizedString("673"); } }
        private static string TxtHasClub { get { return LocalizationMGR.Inst.GetLocalizedString("648"); } }
        private static string TxtInviteSent { get { return LocalizationMGR.Inst.GetLocalizedString(LocKeyInviteSent); } }
        private static string TxtClubFull { get { return LocalizationMGR.Inst.GetLocalizedString(LocKeyClubFull); } }   // 本社團成員已滿
        private static string TxtNotQualified { get { return LocalizationMGR.Inst.GetLocalizedString(LocKeyNotQualified); } }   // 對方尚未開放社團功能

        // 邀請結果狀況灰字
        private static string TxtSubFree { get { return LocalizedOr(LocKeySubFree, "對方目前沒有社團"); } }
        private static string TxtSubHasClub { get { return LocalizedOr(LocKeySubHasClub, "對方已是其他社團成員"); } }
        private static string TxtSubInvited { get { return LocalizedOr(LocKeySubInvited, "邀請已送出，等待對方回覆"); } }
        private static string TxtSubClubFull { get { return LocalizedOr(LocKeySubClubFull, "本社團成員已滿"); } }
        private static string TxtSubNotQualified { get { return LocalizedOr(LocKeySubNotQualified, "對方尚未開放社團功能"); } }

        /// <summary>
        /// An empty key skips the lookup. An empty lookup result also falls back. Example: when a
        /// key has no translation, LocalizedOr(LocKeySubFree, "對方目前沒有社團") returns the given Chinese
        /// text.
        /// </summary>
        private static string LocalizedOr(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key)) return fallback;
            string text = LocalizationMGR.Inst.GetLocalizedString(key);
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

    }
}
