/*
 * Shows a club's bulletin board: leader, member count, power, join condition, rank limit,
 * introduction and notice, plus edit and manage buttons. The data comes as a SocietiesMyInfo
 * through SocietiesEvent and is cached in _myInfo. OpenClubInfo fills the panel and shows it,
 * SetMyInfo replaces the cache and redraws only while the panel is visible, and SetMemberList
 * refreshes only the leader name. Node references are cached once in InitializeUI, and every write
 * checks for null. The edit and manage buttons first have LobbyCreate build the target canvas,
 * then raise the open event with the info that was current at click time.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;


namespace Lobby {
///<summary>
/// 公佈欄：社團資料、簡介與公告。
///</summary>
    public class CanvasSocietiesClubInfo
        : BaseUIController, Utility.Event.IEventListener<SocietiesEvent>, Utility.Event.IEventListener<Utility.LobbyEvent> {
        #region Property

        private const float LockedAlpha = 0.55f;

        private const float NormalAlpha = 1f;

        // 加入限制 tag 的底色與文字色
        private static readonly Color JoinFreeBg = new Color32(216, 238, 231, 255);

        private static readonly Color JoinFreeText = new Color32(78, 146, 127, 255);

        /// <summary>
        /// The Review join type uses this background and text colour pair.
        /// </summary>
        private static readonly Color JoinReviewBg = new Color32(248, 230, 184, 255);

        private static readonly Color JoinReviewText = new Color32(137, 102, 53, 255);

        /// <summary>
        /// The Closed pair is the default branch, so it is used for any join type other than Free
        /// and Review.
        /// </summary>
        private static readonly Color JoinClosedBg = new Color32(225, 232, 236, 255);

        private static readonly Color JoinClosedText = new Color32(98, 128, 141, 255);

        /// <summary>
        /// Filled once in InitializeUI; any of these may stay null if its node is missing, and
        /// every write goes through null-checking helpers.
        /// </summary>
        private Text _txtLeader;

        private Text _txtMemberCount;

        private GameObject _memberFullTag;

        private Text _txtMemberFullTag;

        private Text _txtClubPower;

        private Text _txtJoinType;

        private Image _imgJoinTypeTag;

        private Text _txtRankLimit;

        private Text _txtIntroduction;

        private Text _txtAnnouncement;

        private GameObject _btnIntroEdit;

        private GameObject _btnNoticeEdit;

        private GameObject _btnManage;

        private Text _txtManageName;

        /// <summary>
        /// Most recently received club info. An OpenClubInfo or SetMyInfo event carrying null
        /// leaves it unchanged, so a reopen can fall back to earlier data.
        /// </summary>
        private SocietiesMyInfo _myInfo;

        public static bool IsOpened { get; private set; }

        #region LocKey

        /// <summary>
        /// These keys are passed to SocietiesReviewDefine.Localized together with a built-in
        /// fallback string.
        /// </summary>
        private const string LocKeyNoticeTag = "31376";

        private const string LocKeySlogan = "31377";

        #endregion

        private static string TxtLeader => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("659");

        /// <summary>
        /// Only the title has a fallback here: it uses fixed text when the localized value is null
        /// or empty, while the other localized properties return whatever the lookup gives.
        /// </summary>
        private static string TxtTitle {
            get {
                var value = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("30046");
                return string.IsNullOrEmpty(value) ? "公佈欄" : value;
            }
        }

        private static string TxtMemberCount => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("663");

        private static string TxtSocietiesPower => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("657");

        private static string TxtRecruitCondition => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("645");

        private static string TxtIntroduction => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("655");

        private static string TxtAnnouncement => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("656");

        private static string TxtNoIntro => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("748");

        private static string TxtNoNotice => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("749");

        private static string TxtFull => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("768");

        private static string TxtCloseHint => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("825");

        /// <summary>
        /// These labels go through SocietiesReviewDefine.Localized with inline fallback text,
        /// unlike the plain LocalizationMGR lookups above.
        /// </summary>
        private static string TxtNoticeTag => SocietiesReviewDefine.Localized(LocKeyNoticeTag, "本週提醒");

        private static string TxtSlogan => SocietiesReviewDefine.Localized(LocKeySlogan, "一起成長，讓每一份異能都有光。");

        // 編輯鈕文字「編輯」(詞條 31920)
        private static string TxtEdit => SocietiesReviewDefine.Localized("31920", "編輯");
        #endregion

        #region IEventListener

        public void OnEventTrigger(SocietiesEvent events) {
            switch (events.Type) {
                case SocietiesEventType.OpenClubInfo:
                    // The event's MyInfo may be null; OpenWithInfo then reuses the cached info.
                    OpenWithInfo(events.MyInfo);
                    break;
                case SocietiesEventType.CloseClubInfo:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetMyInfo:
                    // While the panel is hidden, new info is only stored and is drawn on the next
                    // open.
                    if (events.MyInfo != null) {
                        _myInfo = events.MyInfo;
                        if (IsShow) {
                            Apply(_myInfo);
                        }
                    }
                    break;
                case SocietiesEventType.SetMemberList:
                    // A member list change can alter how GetLeaderName resolves the leader through
                    // the member cache, so only the leader text is redrawn.
                    if (IsShow && _myInfo != null) {
                        SetText(_txtLeader, GetLeaderName(_myInfo));
                    }
                    break;
            }
        }

        /// <summary> 主大廳被移除/關閉時，連帶關閉本面板。 </summary>
        public void OnEventTrigger(Utility.LobbyEvent events) {
            if (events.Type == Utility.LobbyEventType.RemoveCanvasInLobby) {
                HideCanvas();
            }
        }

        #endregion

        #region InitUI

        public override void ShowCanvas() {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas() {
            base.HideCanvas();
            IsOpened = false;
        }

        protected override void InitializeUI() {
            base.InitializeUI();
            // References are looked up once here, and later updates write straight to these cached
            // fields.
            _txtLeader = SelectText("txt_Leader");
            _txtMemberCount = SelectText("txt_MemberCount");
            _memberFullTag = Select("img_MemberFullTag");
            _txtMemberFullTag = SelectText("txt_MemberFullTag");
            _txtClubPower = SelectText("txt_ClubPower");
            _txtJoinType = SelectText("txt_JoinType");
            _imgJoinTypeTag = Select("img_JoinTypeTag")?.GetComponent<Image>();
            _txtRankLimit = SelectText("txt_RankLimit");
            _txtIntroduction = SelectText("txt_Introduction");
            _txtAnnouncement = SelectText("txt_Announcement");
            // 長文案關閉 rich text，避免內文中的標記被當 markup 解析而顯示異常
            if (_txtIntroduction != null) {
                _txtIntroduction.supportRichText = false;
            }
            if (_txtAnnouncement != null) {
                _txtAnnouncement.supportRichText = false;
            }
            // The three edit and manage buttons are kept so RefreshRolePermission can toggle them
            // per info.
            _btnIntroEdit = Select("btn_IntroEdit");
            _btnNoticeEdit = Select("btn_NoticeEdit");
            _btnManage = Select("btn_Manage");
            _txtManageName = SelectText("txt_ManageName");
        }

        #endregion

        #region Event

        protected override void InitializeUIClickEvent() {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            // The edit and manage buttons use the default ButtonClick sound; only the close
            // actions use Cancel.
            BindClick("btn_IntroEdit", OnClickIntroEdit);
            BindClick("btn_NoticeEdit", OnClickNoticeEdit);
            BindClick("btn_Manage", OnClickManage);
        }

        protected override void RegisterEvent() {
            base.RegisterEvent();
            // UnregisterEvent removes exactly these two subscriptions.
            Utility.Event.EventMGR.Subscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.Subscribe<Utility.LobbyEvent>(this);
        }

        protected override void UnregisterEvent() {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<Utility.LobbyEvent>(this);
        }

        #endregion

        #region PageData

        protected override void InitializeData() {
            base.InitializeData();
            // Labels are filled and the canvas hidden during init, so the panel starts closed.
            ApplyStaticTexts();
            HideCanvas();
        }

        private void OpenWithInfo(SocietiesMyInfo info) {
            if (info != null) {
                _myInfo = info;
            }
            // If no info has ever arrived, the panel stays closed instead of opening empty.
            if (_myInfo == null) {
                return;
            }
            // Static labels are reapplied on each open because the localized properties are looked
            // up again on every read; the data is then applied, and the canvas is shown last.
            ApplyStaticTexts();
            Apply(_myInfo);
            ShowCanvas();
        }

        /// <summary> 固定資訊欄標題（資料與編輯可見性走 Apply / RefreshRolePermission）。 </summary>
        private void ApplyStaticTexts() {
            SetText(SelectText("txt_Title"), TxtTitle);
            SetText(SelectText("txt_InfoLeaderLabel"), TxtLeader);
            SetText(SelectText("txt_InfoMemberLabel"), TxtMemberCount);
            SetText(SelectText("txt_InfoPowerLabel"), TxtSocietiesPower);
            SetText(SelectText("txt_InfoJoinLabel"), TxtRecruitCondition);
            // The manage button's label is set to the same recruit-condition text as the join
            // label.
            SetText(_txtManageName, TxtRecruitCondition);
            ApplySectionHead("txt_IntroductionTitle", TxtIntroduction);
            ApplySectionHead("txt_AnnouncementTitle", TxtAnnouncement);
            SetText(SelectText("txt_IntroEditLabel"), TxtEdit);
            SetText(SelectText("txt_NoticeEditLabel"), TxtEdit);
            SetText(SelectText("txt_NoticeTag"), TxtNoticeTag);
            SetText(SelectText("txt_Slogan"), TxtSlogan);
            SetText(SelectText("txt_CloseHint"), TxtCloseHint);
            // Called again on each open, as ApplyStaticTexts runs both at init and in
            // OpenWithInfo.
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
        }

        /// <summary> 版面可能是文字節點或整塊 SocietiesSectionHeader（底圖+文字）。 </summary>
        private void ApplySectionHead(string node, string text) {
            // Does nothing when the node is missing; a SocietiesSectionHeader component is
            // preferred over the plain Text component.
            var headObj = Select(node);
            if (headObj == null) {
                return;
            }
            var header = headObj.GetComponent<SocietiesSectionHeader>();
            if (header != null) {
                header.SetText(text);
            } else {
                SetText(headObj.GetComponent<Text>(), text);
            }
        }

        private void Apply(SocietiesMyInfo info) {
            if (info == null) {
                return;
            }
            SetText(_txtLeader, GetLeaderName(info));
            SetText(_txtMemberCount, info.MemberLabel);
            // The full tag's text is set even though the tag itself is hidden on the next line.
            SetText(_txtMemberFullTag, TxtFull);
            // 人數已滿標籤不顯示。
            SetActive(_memberFullTag, false);
            // SocietiesPowerText chooses between the full and the abbreviated power figure.
            SocietiesPowerText.ApplyFullOrAbbrev(_txtClubPower, info.ClubPower);
            SetText(_txtJoinType, GetJoinTypeLabel(info.JoinType));
            ApplyJoinTypeStyle(info.JoinType);
            SetText(_txtRankLimit, info.ThresholdLabel);
            // Null or empty introduction and notice texts show the no-intro and no-notice
            // placeholders instead.
            SetText(_txtIntroduction, string.IsNullOrEmpty(info.Intro) ? TxtNoIntro : info.Intro);
            SetText(_txtAnnouncement, string.IsNullOrEmpty(info.Notice) ? TxtNoNotice : info.Notice);
            RefreshRolePermission(info);
        }

        /// <summary>
        /// 會長名稱優先用 CacheData 自己的玩家資料，其次用成員快取；
        /// 再不行就顯示後端回傳的 MasterNickname。
        /// </summary>
        private static string GetLeaderName(SocietiesMyInfo info) {
            // Resolution order: a MasterID of zero or less returns MasterNickname at once;
            // otherwise the player's own nickname is used when the IDs match, then the member
            // cache entry, then MasterNickname. For example, with MasterID 42, own ID 7 and a
            // cached member 42 with an empty nickname, the result is MasterNickname.
            if (info.MasterID <= 0) {
                return info.MasterNickname;
            }
            var selfInfo = Singleton<CacheData>.Inst?.SelfInfo;
            if (selfInfo != null && selfInfo.ID == info.MasterID && !string.IsNullOrEmpty(selfInfo.NickName)) {
                return selfInfo.NickName;
            }
            var leader = SocietiesMemberCache.Find(info.MasterID);
            if (leader == null || string.IsNullOrEmpty(leader.NickName)) {
                return info.MasterNickname;
            }
            return leader.NickName;
        }

        /// <summary> 管理／編輯鈕僅有編輯權限者可見。 </summary>
        private void RefreshRolePermission(SocietiesMyInfo info) {
            // All three buttons follow the single CanEdit flag; there is no separate permission
            // for managing.
            SetActive(_btnIntroEdit, info.CanEdit);
            SetActive(_btnNoticeEdit, info.CanEdit);
            SetActive(_btnManage, info.CanEdit);
        }

        private void OnClickIntroEdit() {
            OpenTextEditCanvas(SocietiesEventType.OpenIntroEdit);
        }

        private void OnClickNoticeEdit() {
            OpenTextEditCanvas(SocietiesEventType.OpenNoticeEdit);
        }

        /// <summary>
        /// Returns without effect when no info is cached.
        /// </summary>
        private void OpenTextEditCanvas(SocietiesEventType type) {
            if (_myInfo == null) {
                return;
            }
            // 先建立編輯畫面，完成後才觸發開啟編輯。
            var myInfo = _myInfo;
            Singleton<LobbyCreate>.Inst.CloneSocietiesTextEdit(() => {
                SocietiesEvent.Trigger(type, null, null, myInfo);
            });
        }

        private void OnClickManage() {
            if (_myInfo == null) {
                return;
            }
            // 先建立管理畫面，完成後才觸發開啟管理。
            var myInfo = _myInfo;
            Singleton<LobbyCreate>.Inst.CloneSocietiesManage(() => {
                // The event sends null for the two middle arguments and passes only the type and
                // the captured info.
                SocietiesEvent.Trigger(SocietiesEventType.OpenManage, null, null, myInfo);
            });
        }

        private static void ShowTip(string locKey) {
            // 飄字簡易提示。
            TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey));
        }
        #endregion

        #region Utils

        private GameObject Select(string node) {
            // Nodes are looked up by name through Utilities.Select, starting from the cached root
            // transform and this transform.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node) {
            return Select(node)?.GetComponent<Text>();
        }

        private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick) {
            var target = Select(node);
            if (target == null) {
                return;
            }
            // GetOrAddComponent reuses an existing click component, so binding a node again
            // replaces its callback.
            var click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        private static void SetText(Text target, string value) {
            if (target != null) {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active) {
            if (target != null) {
                target.SetActive(active);
            }
        }

        private static void SetAlpha(Graphic target, float alpha) {
            if (target == null) {
                return;
            }
            var color = target.color;
            color.a = alpha;
            target.color = color;
        }

        /// <summary>
        /// Uses the same three-way split as GetJoinTypeLabel, so the tag colours and the label text
        /// always match; each colour is applied only if its target was found.
        /// </summary>
        private void ApplyJoinTypeStyle(SocietiesJoinType type) {
            Color bg;
            Color text;
            switch (type) {
                case SocietiesJoinType.Free:
                    bg = JoinFreeBg;
                    text = JoinFreeText;
                    break;
                case SocietiesJoinType.Review:
                    bg = JoinReviewBg;
                    text = JoinReviewText;
                    break;
                default:
                    bg = JoinClosedBg;
                    text = JoinClosedText;
                    break;
            }
            if (_imgJoinTypeTag != null) {
                _imgJoinTypeTag.color = bg;
            }
            if (_txtJoinType != null) {
                _txtJoinType.color = text;
            }
        }

        /// <summary>
        /// Free and Review get their own strings; every other value, including any added later,
        /// falls to the default closed label.
        /// </summary>
        private static string GetJoinTypeLabel(SocietiesJoinType type) {
            switch (type) {
                case SocietiesJoinType.Free:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("637");
                case SocietiesJoinType.Review:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("638");
                default:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("639");
            }
        }

        #endregion
    }
}
