/*
 * Fills one reusable row of the guild member list and wires its trailing action buttons.
 * ConfigureCell is the only entry point: it stops any running spar cooldown, stores the member,
 * then sets texts, avatar, online status and which buttons show. It then lays the visible buttons
 * out from the right edge and rebinds every click handler. The stored member in _info is shared
 * state: the avatar load callback and the cooldown check it after async work, so a recycled row is
 * not updated with an older result. Most click handlers raise a SocietiesEvent request carrying
 * the member; chat, spar and avatar open lobby screens first.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;
using Utility.Localization;
using Color = UnityEngine.Color;

namespace Lobby
{
    /// <summary>
    /// 公会成员列表行：头像、名字、段位、积分、活跃天数、在线状态、职位标签与行尾操作按钮。
    ///  - 我自己：退出（最后一名成员时为解散）
    ///  - 好友：聊天、对战（邀请后冷却 3 秒）
    ///  - 陌生人：加好友 / 取消申请；对方已申请时显示「接受 / 拒绝」
    ///  - 会长：任命、踢除
    /// </summary>
    public class SocietiesMemberItemActor : MonoBehaviour, ICell
    {
        /// <summary>状态点颜色：战斗中</summary>
        private static readonly Color DotBattle = new Color32(0xFF, 0x2D, 0x2D, 0xFF);

        /// <summary>公会名前色：会长</summary>
        private static readonly Color RoleBgLeader = new Color32(0xF8, 0xE6, 0xB8, 0xFF);

        /// <summary>公会名前色：会长文字</summary>
        private static readonly Color RoleTextLeader = new Color32(0x89, 0x66, 0x35, 0xFF);

        /// <summary>公会名前色：副会长</summary>
        private static readonly Color RoleBgVice = new Color32(0xCB, 0xB7, 0xFF, 0xFF);

        /// <summary>公会名前色：副会长文字</summary>
        private static readonly Color RoleTextVice = new Color32(0x53, 0x43, 0x7F, 0xFF);

        /// <summary>公会名前色：幹部</summary>
        private static readonly Color RoleBgCadre = new Color32(0xB7, 0xE4, 0xFF, 0xFF);

        /// <summary>公会名前色：幹部文字</summary>
        private static readonly Color RoleTextCadre = new Color32(0x2F, 0x62, 0xA2, 0xFF);

        /// <summary>公会名前色：一般會員</summary>
        private static readonly Color RoleBgMember = new Color32(0xFF, 0xFF, 0xFF, 0xFF);

        /// <summary>公会名前色：一般會員文字</summary>
        private static readonly Color RoleTextMember = new Color32(0x62, 0x80, 0x8D, 0xFF);

        /// <summary>行尾按钮文字颜色：可用</summary>
        private static readonly Color OpTextEnable = new Color32(0x35, 0x35, 0x35, 0xFF);
        /// <summary>行尾按钮文字颜色：置灰</summary>
        private static readonly Color OpTextDim = new Color32(0xA8, 0xB4, 0xBA, 0xFF);
        /// <summary>图标颜色：可用</summary>
        private static readonly Color OpIconEnable = Color.white;
        /// <summary>图标颜色：置灰</summary>
        private static readonly Color OpIconDim = new Color32(0x9C, 0xA6, 0xAB, 0xFF);

        [SerializeField] private Image _imgBg;
        [SerializeField] private Image _imgAvatar;
        [SerializeField] private Button _btnAvatar;
        [SerializeField] private Text _txtInitial;
        [SerializeField] private Image _imgRankBadge;
        [SerializeField] private Text _txtRankBadge;
        [SerializeField] private Image _imgStatusDot;

        [SerializeField] private Text _txtName;
        [SerializeField] private GameObject _objMeTag;
        /// <summary>
        /// Unity loads prefab data saved under the name _txtSubInfo into this field, so prefabs
        /// serialized with that name keep their reference.
        /// </summary>
        [FormerlySerializedAs("_txtSubInfo")]
        [SerializeField] private Text _txtScore;

        // 行尾按钮
        [SerializeField] private GameObject _objAppoint;
        [SerializeField] private GameObject _objChat;
        [SerializeField] private Text _txtChat;
        [SerializeField] private GameObject _objSpar;
        [SerializeField] private Text _txtSpar;
        [SerializeField] private GameObject _objAddFriend;
        [SerializeField] private Text _txtAddFriend;
        [SerializeField] private GameObject _objAccept;
        [SerializeField] private Text _txtAccept;
        [SerializeField] private GameObject _objReject;
        [SerializeField] private Text _txtReject;
        [SerializeField] private GameObject _objKick;
        [SerializeField] private GameObject _objLeave;
        /// <summary>
        /// Not serialized: CacheLabelTexts finds these three Texts under their button or tag
        /// objects at the first refresh.
        /// </summary>
        private Text _txtAppoint;
        private Text _txtKick;
        private Text _txtMeTag;
        private bool _isLabelCached;

        [SerializeField] private Text _txtLeave;
        [SerializeField] private Button _btnAppoint;
        [SerializeField] private Button _btnChat;
        [SerializeField] private Button _btnSpar;
        [SerializeField] private Button _btnAddFriend;
        [SerializeField] private Button _btnAccept;
        [SerializeField] private Button _btnReject;
        [SerializeField] private Button _btnKick;
        [SerializeField] private Button _btnLeave;

        [SerializeField] private Image _imgBox;
        [SerializeField] private Text _txtActive;
        [SerializeField] private Image _imgStatusSmall;
        [SerializeField] private Text _txtStatus;
        [SerializeField] private Image _imgRoleTag;
        [SerializeField] private Text _txtRoleTag;

        [SerializeField] private Sprite _sprAddFriendIcon;
        [SerializeField] private Sprite _sprCancelApply;
        [SerializeField] private Sprite _sprBoxSelf;
        [SerializeField] private Sprite _sprBoxOther;
        [SerializeField] private Sprite _sprOnline;
        [SerializeField] private Sprite _sprOffline;
        [SerializeField] private Sprite _sprOnlineSmall;
        [SerializeField] private Sprite _sprOfflineSmall;

        /// <summary>
        /// Member the row currently shows, or null after ConfigureCell(null). Click handlers return
        /// early on null, and async callbacks compare against it to detect a recycled row.
        /// </summary>
        private SocietiesMemberInfo _info;
        /// <summary>
        /// Set by ApplyButtons for a stranger we already sent a request to. It is read afterwards
        /// by the label, add-friend state, layout and click code, so those must run after it is
        /// set.
        /// </summary>
        private bool _isCancelApplyMode;
        /// <summary>
        /// Non-null only while a spar cooldown is pending; cancelled by ConfigureCell, by a new
        /// cooldown and by OnDestroy.
        /// </summary>
        private CancellationTokenSource _sparCooldownCts;
        /// <summary>预制体上的默认头像。
        /// 刷新时先还原，避免复用 Cell 时残留上一位成员的头像。</summary>
        private Sprite _defaultAvatarSprite;
        /// <summary>名字自适应缩放时的最小字号。</summary>
        private const int NameMinFontSize = 34;
        /// <summary>图标按钮宽 94；文字按钮宽 160。</summary>
        private const float OpIconWidth = 94f;
        private const float OpTextWidth = 160f;

        /// <summary>统计来源：公会成员列表</summary>
        public const string ResultStatisticsSource = "SocietiesMember";
        /// <summary>
        /// LayoutOps spaces visible buttons by OpGap and starts the first one OpRightMargin from
        /// the row's right edge.
        /// </summary>
        private const float OpGap = 2f;
        private const float OpRightMargin = 37f;
        /// <summary>名字原始字号（首次刷新时记录）。</summary>
        private int _nameFontSize;
        /// <summary>邀请对战后的冷却秒数。</summary>
        private const float SparCooldownSeconds = 3f;

        #region 国际化文本

        private static string TxtLeave => SocietiesReviewDefine.Localized("31911", "退出");
        private static string TxtDisband => SocietiesReviewDefine.Localized("31912", "解散");

        /// <summary>
        /// Null-safe, so a prefab without one of the optional objects still configures.
        /// </summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null) target.SetActive(active);
        }

        /// <summary>首次刷新时缓存一次任命、踢除与「我」标签的 Text。</summary>
        private void CacheLabelTexts()
        {
            // The flag is set before the lookups, so a missing child is not searched again; its
            // field stays null and SetText skips it. Passing true includes inactive children,
            // since the buttons may be hidden at the first refresh.
            if (_isLabelCached) return;
            _isLabelCached = true;
            _txtAppoint = _objAppoint != null ? _objAppoint.GetComponentInChildren<Text>(true) : null;
            _txtKick = _objKick != null ? _objKick.GetComponentInChildren<Text>(true) : null;
            _txtMeTag = _objMeTag != null ? _objMeTag.GetComponentInChildren<Text>(true) : null;
        }

        private static string TxtChat => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8099");

        private static string TxtSpar => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8070");

        private static string TxtAddFriend => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8107");

        private static string TxtCancelApply => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("854");

        private static string TxtAccept => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8008");

        private static string TxtReject => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8009");

        private static string TxtAppoint => SocietiesReviewDefine.Localized("31919", "任命");

        private static string TxtKick => SocietiesReviewDefine.Localized("31902", "踢除");

        private static string TxtMeTag => SocietiesReviewDefine.Localized("31903", "我");

        private static string TxtScore => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("182");

        private static string TxtOnline => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8129");

        private static string TxtOffline => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8130");

        private static string TxtActiveDaysFormat => SocietiesReviewDefine.Localized("31924", "本週活躍 {0} 天");

        #endregion

        /// <summary>初始化（Cell 创建时调用一次）</summary>
        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        /// <summary>
        /// Records the prefab avatar before any refresh overwrites it, so UpdateIcon can restore it
        /// on every reuse.
        /// </summary>
        private void Awake()
        {
            if (_imgAvatar != null) _defaultAvatarSprite = _imgAvatar.sprite;
        }

        /// <summary>配置一个 Cell 的数据与按钮可见性。</summary>
        public void ConfigureCell(SocietiesMemberInfo info, int cellIndex, SocietiesRole myRole,
            long myPlayerID, bool isLastMember, bool isFriendListFull)
        {
            // Cancel first so a cooldown started for the previous member cannot re-enable the spar
            // button on this row later.
            CancelSparCooldown();
            _info = info;
            // On null only _info is cleared: the row keeps its previous visuals and buttons, but
            // every click handler then returns without acting.
            if (info == null)
            {
                return;
            }

            var isMe = info.PlayerID == myPlayerID;
            ApplyTexts(info, isMe);
            UpdateIcon(info.Icon);
            ApplyStatus(info);
            // ApplyButtons must precede BindClicks only in the sense that both read the new _info;
            // handlers are rebound on every configure because Bind clears old listeners first.
            ApplyButtons(info, myRole, isMe, isLastMember, isFriendListFull);
            BindClicks();
        }

        private void ApplyTexts(SocietiesMemberInfo info, bool isMe)
        {
            // The prefab font size is read only once, while _nameFontSize is still 0. Fitting a
            // long name may change the Text's size on this reused row, and each member must start
            // from the original size.
            if (_nameFontSize <= 0 && _txtName != null) _nameFontSize = _txtName.fontSize;

            LegacyTextSingleLine.Set(_txtName, info.NickName, _nameFontSize, NameMinFontSize, 0f);
            SetText(_txtInitial, info.Initial);
            SetText(_txtRankBadge, info.RankTier);
            // N0 with the invariant culture groups thousands the same on every device, e.g. a
            // score of 1234567 becomes "1,234,567".
            SetText(_txtScore, TxtScore + " " + info.GameScore.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
            // ActiveDays fills the {0} slot of the localized format, e.g. 3 days yields the format
            // text with 3 in place.
            SetText(_txtActive, string.Format(TxtActiveDaysFormat, info.ActiveDays));
            SetText(_txtRoleTag, info.RoleText);
            SetActive(_objMeTag, isMe);

            // 自己与他人使用不同底框
            if (_imgBox != null)
            {
                _imgBox.sprite = isMe ? _sprBoxSelf : _sprBoxOther;
            }

            // 公会名前色
            ApplyRoleTag(info.RoleValue);
        }

        /// <summary>按职位设置标签底色与文字颜色。</summary>
        private void ApplyRoleTag(SocietiesRole role)
        {
            // Any role other than the three named ones, including Member, falls to the default
            // member colors.
            Color bg;
            Color text;
            switch (role)
            {
                case SocietiesRole.Leader:
                    bg = RoleBgLeader;
                    text = RoleTextLeader;
                    break;
                case SocietiesRole.ViceLeader:
                    bg = RoleBgVice;
                    text = RoleTextVice;
                    break;
                case SocietiesRole.Cadre:
                    bg = RoleBgCadre;
                    text = RoleTextCadre;
                    break;
                default:
                    bg = RoleBgMember;
                    text = RoleTextMember;
                    break;
            }

            if (_imgRoleTag != null) _imgRoleTag.color = bg;
            if (_txtRoleTag != null) _txtRoleTag.color = text;
        }

        private void UpdateIcon(int icon)
        {
            // Without an avatar image nothing is touched, so the initial letter keeps whatever
            // visibility it had.
            if (_imgAvatar == null) return;
            // Reset to the default sprite and show the initial letter first, so a slow or failed
            // load never leaves the previous member's face.
            _imgAvatar.sprite = _defaultAvatarSprite;
            SetInitialVisible(true);
            // A skin lookup of 0 means no load is started; the row keeps the default sprite with
            // the initial letter.
            if (CharacterTable.Inst.FindSkinByID(icon) == 0) return;

            // The callback may run after the row is reused. this == null uses Unity's
            // destroyed-object check, and the reference compare drops a result meant for an
            // earlier member.
            var boundInfo = _info;
            ResourceService.Inst.GetAvatarSprite($"{icon}", sprite =>
            {
                if (this == null || _imgAvatar == null) return;
                if (!ReferenceEquals(_info, boundInfo) || sprite == null) return;
                _imgAvatar.sprite = sprite;
                SetInitialVisible(false);
            });
        }

        private void SetInitialVisible(bool visible)
        {
            if (_txtInitial != null) _txtInitial.enabled = visible;
        }

        private void ApplyStatus(SocietiesMemberInfo info)
        {
            // A fighting member counts as online for the dot and status text. IsFighting
            // additionally tints the dot with DotBattle, otherwise the tint is white.
            var online = info.IsOnline || info.IsFighting;
            if (_imgStatusDot != null)
            {
                _imgStatusDot.sprite = online ? _sprOnline : _sprOffline;
                _imgStatusDot.color = info.IsFighting ? DotBattle : Color.white;
            }

            if (_imgStatusSmall != null) _imgStatusSmall.sprite = online ? _sprOnlineSmall : _sprOfflineSmall;

            SetText(_txtStatus, online ? TxtOnline : TxtOffline);
            // The rank badge image hides when RankTier is null or empty.
            if (_imgRankBadge != null) _imgRankBadge.enabled = !string.IsNullOrEmpty(info.RankTier);
        }

        private void ApplyButtons(SocietiesMemberInfo info, SocietiesRole myRole,
            bool isMe, bool isLastMember, bool isFriendListFull)
        {
            // Only the Leader role gets appoint and kick buttons; a vice leader or cadre sees
            // neither.
            var amLeader = myRole == SocietiesRole.Leader;

            SetActive(_objLeave, isMe);
            // The own row's leave button reads as disband when the viewer is the last member.
            SetText(_txtLeave, isLastMember ? TxtDisband : TxtLeave);

            // A blacklisted non-friend is neither friend nor stranger, so the row gets no chat,
            // spar, add, accept or reject button; only the leader buttons can show.
            var isFriend = !isMe && info.IsFriend;
            var isStranger = !isMe && !info.IsFriend && !info.IsBlacklisted;

            // 对方正请求加我 -> 双按钮「接受 | 拒绝」,而非单一「取消」;
            // 否则按 FriendApplySent 切换「加好友 / 取消申请」。
            var hasIncomingRequest = isStranger && info.HasIncomingRequest;
            // An incoming request wins over our own sent request. A stranger with FriendApplySent
            // and no incoming request gets cancel mode; with neither flag set, the stranger gets
            // the add button.
            _isCancelApplyMode = isStranger && !hasIncomingRequest && info.FriendApplySent;
            var showAdd = isStranger && !hasIncomingRequest && !info.FriendApplySent;

            SetActive(_objChat, isFriend);
            SetActive(_objSpar, isFriend);
            // One object serves both add and cancel; ApplyOpLabels swaps its sprite and label to
            // match the mode.
            SetActive(_objAddFriend, showAdd || _isCancelApplyMode);
            SetActive(_objAccept, hasIncomingRequest);
            SetActive(_objReject, hasIncomingRequest);
            SetActive(_objAppoint, !isMe && amLeader);
            SetActive(_objKick, !isMe && amLeader);

            // LayoutOps must come after the SetActive calls above, because it skips buttons by
            // their activeSelf state.
            ApplyOpLabels();
            ApplySparState(info);
            ApplyAddFriendState(isFriendListFull);
            LayoutOps(isMe);
        }

        /// <summary>刷新行尾按钮文字与加好友按钮外观。</summary>
        private void ApplyOpLabels()
        {
            CacheLabelTexts();

            SetText(_txtAppoint, TxtAppoint);
            SetText(_txtKick, TxtKick);
            SetText(_txtMeTag, TxtMeTag);
            SetText(_txtChat, TxtChat);
            SetText(_txtSpar, TxtSpar);
            // Cancel mode shows a sliced background with visible text. Add mode shows only the
            // plain icon, and the text object is hidden below.
            SetText(_txtAddFriend, _isCancelApplyMode ? TxtCancelApply : TxtAddFriend);
            if (_btnAddFriend != null && _btnAddFriend.image != null)
            {
                _btnAddFriend.image.sprite = _isCancelApplyMode ? _sprCancelApply : _sprAddFriendIcon;
                _btnAddFriend.image.type = _isCancelApplyMode ? Image.Type.Sliced : Image.Type.Simple;
            }

            if (_txtAddFriend != null) _txtAddFriend.gameObject.SetActive(_isCancelApplyMode);
            SetText(_txtAccept, TxtAccept);
            SetText(_txtReject, TxtReject);
        }

        /// <summary>对战按钮：对方离线或战斗中时置灰不可点。</summary>
        private void ApplySparState(SocietiesMemberInfo info)
        {
            // Spar needs IsOnline itself and no fight. A fighting member shows as online in the
            // status but still gets a dimmed, unclickable spar button.
            var canSpar = info.IsOnline && !info.IsFighting;
            if (_btnSpar != null)
            {
                _btnSpar.interactable = canSpar;
                if (_btnSpar.image != null) _btnSpar.image.color = canSpar ? OpIconEnable : OpIconDim;
            }
        }

        /// <summary>好友已满时置灰加好友与接受按钮；取消申请仍可点击。</summary>
        private void ApplyAddFriendState(bool isFriendListFull)
        {
            // A full friend list dims and disables adding, but cancelling a sent request stays
            // clickable. Accept is disabled and its text dimmed whenever the list is full.
            var disableAddFriend = isFriendListFull && !_isCancelApplyMode;
            if (_btnAddFriend != null)
            {
                _btnAddFriend.interactable = !disableAddFriend;
                if (_btnAddFriend.image != null)
                    _btnAddFriend.image.color = disableAddFriend ? OpIconDim : OpIconEnable;
            }
            if (_txtAccept != null) _txtAccept.color = isFriendListFull ? OpTextDim : OpTextEnable;
            if (_btnAccept != null) _btnAccept.interactable = !isFriendListFull;
        }

        /// <summary>行尾按钮从右向左依次排列，隐藏的按钮不占位。</summary>
        private void LayoutOps(bool isMe)
        {
            // The own row shows only the leave button, placed at the right edge with icon width.
            if (isMe)
            {
                PlaceOp(_objLeave, 0f, OpIconWidth);
                return;
            }

            // 固定顺序：踢除 → 对战 → 聊天 → 加/取消好友 → 接受 → 拒绝 → 任命
            GameObject[] order =
            {
                _objKick, _objSpar, _objChat, _objAddFriend, _objAccept, _objReject, _objAppoint
            };
            var offset = 0f;
            foreach (var op in order)
            {
                if (op == null) continue;
                // activeSelf rather than activeInHierarchy, so the layout is right even while the
                // row itself is inactive.
                if (!op.activeSelf) continue;
                var width = IsTextOp(op)
                    ? OpTextWidth
                    : OpIconWidth;
                PlaceOp(op, offset, width);
                offset += width + OpGap;
            }
        }

        private bool IsTextOp(GameObject op)
        {
            // Accept, reject and the add button in cancel mode carry text and get the wider 160
            // width; all other buttons are 94 wide icons.
            return op == _objAccept || op == _objReject || (op == _objAddFriend && _isCancelApplyMode);
        }

        private static void PlaceOp(GameObject target, float offset, float width)
        {
            if (target == null) return;
            var rect = target.transform as RectTransform;
            if (rect == null) return;
            var pos = rect.anchoredPosition;
            // Negative x moves the button left from its anchor by the margin plus the offset
            // accumulated from buttons placed before it.
            pos.x = -(OpRightMargin + offset);
            rect.anchoredPosition = pos;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        private void BindClicks()
        {
            Bind(_btnAvatar, OnClickAvatar);
            Bind(_btnAppoint, OnClickAppoint);
            Bind(_btnChat, OnClickChat);
            Bind(_btnSpar, OnClickSpar);
            Bind(_btnAddFriend, OnClickAddFriend);
            Bind(_btnAccept, OnClickAccept);
            Bind(_btnReject, OnClickReject);
            Bind(_btnKick, OnClickKick);
            Bind(_btnLeave, OnClickLeave);
        }

        private static void Bind(Button button, UnityEngine.Events.UnityAction call)
        {
            if (button == null) return;
            // RemoveAllListeners drops the runtime listeners added on the previous configure, so a
            // reused row never fires several handlers per click.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(call);
        }

        // 点击头像打开玩家资料并上报来源统计
        private void OnClickAvatar()
        {
            if (_info == null || string.IsNullOrEmpty(_info.Account)) return;
            // The account is copied now so the statistics report names the member clicked, even if
            // the row is reused before the profile callback runs.
            var account = _info.Account;
            LobbyCreate.Inst.CloneUserProfile(() =>
            {
                ClientSend.Inst.ResultStatistics(account, 0,
                    ResultStatisticsSource);
            });
        }

        private void OnClickAppoint()
        {
            if (_info == null) return;
            SocietiesEvent.Trigger(SocietiesEventType.RequestAppoint, member: _info);
        }

        private void OnClickChat()
        {
            if (_info == null) return;
            // Captured because the chat callback may run after this row has been reconfigured for
            // another member.
            var member = _info;
            LobbyCreate.Inst.CloneChat(() =>
            {
                ClientSend.Inst.ChatHistory((int)member.PlayerID, 0, 20);
                var chat = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasChat>();
                // Without a chat service, the history request is still sent but no chat window
                // opens.
                if (chat == null) return;
                chat.SetCurrentPrivatePlayerId((int)member.PlayerID, member.NickName, member.Icon, member.Account);
                chat.ShowCanvas();
            });
        }

        /// <summary>邀请对战：打开邀请界面后按钮进入冷却。</summary>
        private void OnClickSpar()
        {
            // Repeats the spar-state rule, so a click on stale state for an offline or fighting
            // member does nothing.
            if (_info == null || !_info.IsOnline || _info.IsFighting) return;
            var member = _info;
            BaseCreate.Inst.CloneInviteFriendPK(() =>
            {
                BaseService.InviteFriendPKEvent.Trigger(
                    BaseService.InviteFriendPKEventType.ShowInvite, (int)member.PlayerID);
                // The cooldown starts only once the invite screen callback runs, not at the click
                // itself.
                StartSparCooldown().Forget();
            });
        }

        /// <summary>对战按钮冷却 3 秒，结束后按对方状态恢复。</summary>
        private async UniTaskVoid StartSparCooldown()
        {
            // Cancelling the previous source means only one cooldown can be pending per row.
            CancelSparCooldown();
            _sparCooldownCts = new CancellationTokenSource();
            var destroyToken = _sparCooldownCts.Token;
            if (_btnSpar != null) _btnSpar.interactable = false;
            try
            {
                // The false argument makes the delay follow Time.timeScale, so the 3 seconds are
                // scaled game time.
                await UniTask.Delay(TimeSpan.FromSeconds(SparCooldownSeconds),
                    false, PlayerLoopTiming.Update, destroyToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // After the delay, interactable follows the member's current online and fight flags;
            // the dimmed or normal image color is not changed here.
            if (this == null || _info == null) return;
            if (_btnSpar != null)
            {
                _btnSpar.interactable = _info.IsOnline && !_info.IsFighting;
            }
        }

        private void CancelSparCooldown()
        {
            // Cancel before Dispose, then null, so repeated calls from ConfigureCell and OnDestroy
            // are no-ops.
            _sparCooldownCts?.Cancel();
            _sparCooldownCts?.Dispose();
            _sparCooldownCts = null;
        }

        private void OnDestroy()
        {
            CancelSparCooldown();
        }

        private void OnClickAddFriend()
        {
            if (_info == null) return;
            // Both the mode and the current member's flag must hold; otherwise the click falls
            // through to an add-friend request.
            if (_isCancelApplyMode && _info.FriendApplySent)
            {
                SocietiesEvent.Trigger(SocietiesEventType.RequestCancelFriendApply, member: _info);
                return;
            }

            SocietiesEvent.Trigger(SocietiesEventType.RequestAddFriend, member: _info);
        }

        private void OnClickAccept()
        {
            if (_info == null) return;
            SocietiesEvent.Trigger(SocietiesEventType.RequestAcceptFriend, member: _info);
        }

        private void OnClickReject()
        {
            if (_info == null) return;
            SocietiesEvent.Trigger(SocietiesEventType.RequestRejectFriend, member: _info);
        }

        private void OnClickKick()
        {
            if (_info == null) return;
            SocietiesEvent.Trigger(SocietiesEventType.RequestKick, member: _info);
        }

        private void OnClickLeave()
        {
            if (_info == null) return;
            SocietiesEvent.Trigger(SocietiesEventType.RequestLeave, member: _info);
        }

        /// <summary>
        /// Null-safe, so optional texts missing from the prefab are simply skipped.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }
    }
}
