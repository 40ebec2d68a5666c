/*
 * Runs the popup in which a club leader sets another member's role. A SocietiesEvent of type
 * OpenAppoint supplies the target member, the caller's info and the member list, and the popup
 * opens only when the caller is a leader. The cached info and list also refresh on later events,
 * even while the popup is hidden. Clicking one of three rows changes only a local pending role and
 * its highlight. Submit compares that role with the target's current role, asks for an extra
 * confirmation when the role is Leader, sends ClubAppoint and closes.
 */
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
/// 社團職位安排彈窗。body 為範圍列（勾選 + 底圖），
/// 共 3 列：社長（傳位）／副社長／幹部。
/// 點類型列只維護本地端高亮勾；送出才呼叫 ClientSend.ClubAppoint。
/// </summary>
public class CanvasSocietiesAppoint
    : BaseUIController, IEventListener<SocietiesEvent>, IEventListener<LobbyEvent>
{
    /// <summary>
    /// Row index i maps to RowRoles[i], and the node names btn_Role_00..02 and img_RoleCheck_00..02
    /// follow the same order, so row 00 is the Leader row.
    /// </summary>
    private static readonly SocietiesRole[] RowRoles =
    {
        SocietiesRole.Leader,
        SocietiesRole.ViceLeader,
        SocietiesRole.Cadre
    };

    /// <summary>
    /// Set only by ShowCanvas and HideCanvas, so other code can test visibility without a reference
    /// to this instance.
    /// </summary>
    public static bool IsOpened { get; private set; }

    [Header("勾選列底圖（同招募設定 Cav_SocietiesManage）")]
    [SerializeField] private Sprite _sprRowNormal;
    [SerializeField] private Sprite _sprRowPicked;

    private Text _txtTargetName;
    private Text _txtCurrentRole;
    private Text _txtViceDesc;

    /// <summary>
    /// Filled in step with _rowChecks in RowRoles order; an entry is null when its node or Image
    /// component is absent, and RefreshRows skips those entries.
    /// </summary>
    private readonly System.Collections.Generic.List<Image> _rowBgs
        = new System.Collections.Generic.List<Image>();

    private readonly System.Collections.Generic.List<GameObject> _rowChecks
        = new System.Collections.Generic.List<GameObject>();

    private Image _imgTargetAvatar;

    /// <summary>
    /// Captured once at init so ApplyAvatar can reset to it before each asynchronous avatar load.
    /// </summary>
    private Sprite _defaultAvatarSprite;

    private SocietiesMyInfo _myInfo;
    private System.Collections.Generic.List<SocietiesMemberInfo> _members;
    private SocietiesMemberInfo _target;
    /// <summary>
    /// Pending choice for the target. It is SocietiesRole.Member when no row is highlighted,
    /// because none of the three rows holds that role.
    /// </summary>
    private SocietiesRole _selected;

    /// <summary>
    /// Used only as the shown cap in the note and in the vice count text; this class does not stop
    /// a submit when the cap is reached.
    /// </summary>
    private const int ViceMax = 1;
    private const string LocKeyRoleChanged = "754";
    private const string LocKeyCancel = "14";
    private const string LocKeyConfirm = "71";

    #region Event 处理

    public void OnEventTrigger(SocietiesEvent events)
    {
        switch (events.Type)
        {
            case SocietiesEventType.OpenAppoint:
            {
                OpenWith(events.Member, events.MyInfo, events.MemberList);
                break;
            }
            case SocietiesEventType.CloseAppoint:
            {
                HideCanvas();
                break;
            }
            case SocietiesEventType.SetMyInfo:
            {
                // Stored even while hidden, so the next OpenWith or SubmitAsync leader check uses
                // the latest info.
                if (events.MyInfo != null) _myInfo = events.MyInfo;
                break;
            }
            case SocietiesEventType.SetMemberList:
            {
                if (events.MemberList != null) _members = events.MemberList;
                // Only the vice count text depends on the list, so only that text is redrawn, and
                // only while the popup is visible.
                if (IsShow) ApplyViceDesc();
                break;
            }
        }
    }

    public void OnEventTrigger(LobbyEvent events)
    {
        if (events.Type == LobbyEventType.CloseAll) HideCanvas();
    }

    #endregion

    #region API

    public override void ShowCanvas()
    {
        base.ShowCanvas();
        IsOpened = true;
    }

    #endregion

    #region Initial

    public override void HideCanvas()
    {
        base.HideCanvas();
        IsOpened = false;
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();

        _txtTargetName = SelectText("txt_TargetName");
        _txtCurrentRole = SelectText("txt_CurrentRole");
        _txtViceDesc = SelectText("txt_RoleDesc_01");

        _imgTargetAvatar = SelectImage("img_TargetAvatar");
        if (_imgTargetAvatar != null) _defaultAvatarSprite = _imgTargetAvatar.sprite;

        _rowBgs.Clear();
        _rowChecks.Clear();
        // The {0:00} format yields two-digit suffixes, e.g. i = 2 gives btn_Role_02 and
        // img_RoleCheck_02.
        for (int i = 0; i < RowRoles.Length; i++)
        {
            _rowBgs.Add(SelectImage(string.Format("btn_Role_{0:00}", i)));
            _rowChecks.Add(Select(string.Format("img_RoleCheck_{0:00}", i)));
        }
    }

    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();

        BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
        BindClick("img_Mask", HideCanvas, SoundType.Cancel);
        BindClick("btn_Submit", () => { SubmitAsync().Forget(); });

        for (int i = 0; i < RowRoles.Length; i++)
        {
            // The lambda captures this per-iteration copy, so row 1's handler calls OnClickRow(1)
            // and not the final loop value.
            int index = i;
            BindClick(string.Format("btn_Role_{0:00}", i), () => { OnClickRow(index); });
        }
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<SocietiesEvent>(this);
        EventMGR.Subscribe<LobbyEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<SocietiesEvent>(this);
        EventMGR.UnSubscribe<LobbyEvent>(this);
    }

    protected override void InitializeData()
    {
        base.InitializeData();
        ApplyStaticTexts();
        // The popup starts hidden and is shown only through OpenWith.
        HideCanvas();
    }

    #endregion

    /// <summary>社長點選成員 → 開啟選單。</summary>
    private void OpenWith(
        SocietiesMemberInfo member,
        SocietiesMyInfo myInfo,
        System.Collections.Generic.List<SocietiesMemberInfo> members)
    {
        // Null arguments keep the previously cached values, so an OpenAppoint event may omit the
        // info or the list.
        if (myInfo != null) _myInfo = myInfo;
        if (members != null) _members = members;

        // Requests from a non-leader or without a target are ignored, and the popup keeps its
        // current state.
        if (member == null || _myInfo == null || !_myInfo.IsLeader)
        {
            return;
        }

        _target = member;
        // Pre-highlights the row that matches the target's current role; a plain member gets no
        // highlighted row.
        _selected = member.RoleValue;

        ApplyStaticTexts();
        ApplyTarget();
        RefreshRows();
        ShowCanvas();
    }

    /// <summary>LocSheet 動態字：標題／三列角色名／說明／備註／鈕／關閉提示。</summary>
    private void ApplyStaticTexts()
    {
        SetText(SelectText("txt_Title"), TxtAppointTitle);
        SetText(SelectText("txt_RoleName_01"), TxtViceLeader);
        SetText(SelectText("txt_RoleName_02"), TxtCadre);
        SetText(SelectText("txt_RoleName_00"), TxtSuccessor);
        SetText(SelectText("txt_RoleDesc_00"), TxtSuccessorDesc);
        SetText(SelectText("txt_RoleDesc_02"), TxtCadreDesc);
        SetText(SelectText("txt_Note"), string.Format(TxtNoteFormat, ViceMax));
        SetText(SelectText("txt_SubmitLabel"), TxtSave);
        SetText(SelectText("txt_CloseHint"), TxtCloseHint);
        CloseHintFlash.Attach(SelectText("txt_CloseHint"));
    }

    private void ApplyTarget()
    {
        SetText(_txtTargetName, _target.NickName);
        SetText(_txtCurrentRole, string.Format(TxtCurrentFormat, _target.RoleText));
        ApplyAvatar(_target);
        ApplyViceDesc();
    }

    /// <summary>目標頭貼：先回預設、載入晚到不覆蓋已換人者。</summary>
    private void ApplyAvatar(SocietiesMemberInfo member)
    {
        if (_imgTargetAvatar == null) return;
        _imgTargetAvatar.sprite = _defaultAvatarSprite;

        int headID = member.Icon;
        // A lookup result of 0 keeps the default sprite and skips loading.
        if (CharacterTable.Inst.FindSkinByID(headID) == 0) return;

        ResourceService.Inst.GetAvatarSprite($"{headID}", (sprite) =>
        {
            // The callback can arrive after the object is destroyed; Unity's overloaded == makes a
            // destroyed component compare equal to null.
            if (this == null || _imgTargetAvatar == null) return;
            // If the popup was reopened for a different member before the load finished, _target
            // no longer matches and the late sprite is dropped.
            if (_target != member || sprite == null) return;

            _imgTargetAvatar.sprite = sprite;
        });
    }

    /// <summary>副社人數提示「最多 N 名（目前 X/N）」。</summary>
    private void ApplyViceDesc()
    {
        if (_txtViceDesc == null) return;
        // The format receives (cap, current count, cap), e.g. ViceMax 1 and one vice leader in the
        // list give 1, 1, 1.
        _txtViceDesc.text = string.Format(TxtViceCountFormat, ViceMax, CountVice(), ViceMax);
    }

    /// <summary>現有副社長數（含目標自己）；伺服端為最終裁決。</summary>
    private int CountVice()
    {
        if (_members == null) return 0;
        int n = 0;
        for (int i = 0; i < _members.Count; i++)
            if (_members[i] != null && _members[i].RoleValue == SocietiesRole.ViceLeader) n++;
        return n;
    }

    private void RefreshRows()
    {
        for (int i = 0; i < RowRoles.Length; i++)
        {
            bool picked = RowRoles[i] == _selected;
            if (i < _rowChecks.Count) SetActive(_rowChecks[i], picked);
            if (i < _rowBgs.Count && _rowBgs[i] != null)
            {
                Sprite s = picked ? _sprRowPicked : _sprRowNormal;
                // A missing sprite asset leaves the row's existing background in place.
                if (s != null) _rowBgs[i].sprite = s;
            }
        }
    }

    /// <summary>再點一次同列取消（降為一般社員）。社長列 = 傳位意圖 → 送出時確認。</summary>
    private void OnClickRow(int index)
    {
        if (index < 0 || index >= RowRoles.Length) return;
        // Clicking the highlighted row clears it, e.g. _selected Cadre and a click on row 2 gives
        // Member. Clicking another row replaces the choice, e.g. a click on row 1 gives
        // ViceLeader.
        _selected = RowRoles[index] == _selected ? SocietiesRole.Member : RowRoles[index];
        RefreshRows();
    }

    /// <summary>
    /// 送出：職位未變即關窗；傳位需先確認，再呼叫 ClubAppoint 後關窗。
    /// </summary>
    private async UniTaskVoid SubmitAsync()
    {
        // The leader check runs again because _myInfo can be replaced by SetMyInfo after the popup
        // opened.
        if (_target == null || _myInfo == null || !_myInfo.IsLeader)
        {
            return;
        }

        SocietiesRole newRole = _selected;
        // An unchanged role sends nothing and just closes.
        if (newRole == _target.RoleValue)
        {
            HideCanvas();
            return;
        }

        // The id is read before the await, so the request targets the member shown when Submit was
        // pressed.
        long targetId = _target.PlayerID;

        // 社長列 = 傳位意圖 → 額外確認
        if (newRole == SocietiesRole.Leader
            && !await ConfirmSuccessorAsync())
        {
            return;
        }

        // The role is sent as its enum integer value.
        Utility.Singleton.Singleton<Utility.ClientSend>.Inst
            .ClubAppoint(targetId, (int)newRole);

        HideCanvas();
    }

    /// <summary>傳位確認視窗（key 665）。</summary>
    private async UniTask<bool> ConfirmSuccessorAsync()
    {
        CanvasMessageBox box =
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        // Without a message box service the confirmation counts as declined, so no leader transfer
        // is sent.
        if (box == null)
        {
            return false;
        }

        MessageBox.BoxResult result =
            await box.ShowSubmitWindowResult(
                string.Empty,
                TxtSuccessorConfirm,
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel),
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm),
                true,
                false,
                false,
                false,
                string.Empty);
        // The result also requires the popup to still be visible. If it was closed while the
        // dialog was up, for example by CloseAll, nothing is sent.
        return result == MessageBox.BoxResult.Confirm && IsShow;
    }

    /// <summary>走 LocSheet key 的短提示。</summary>
    private static void ShowTip(string locKey)
    {
        TipEvent.Trigger(
            TipEventType.Fade,
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey));
    }

    /// <summary>
    /// Looks up a node by name under this UI's root; SelectImage and SelectText return null when
    /// the node or component is absent.
    /// </summary>
    private GameObject Select(string node) { return Utilities.Select(RootTransformCache, transform, node); }

    private Image SelectImage(string node) { return Select(node)?.GetComponent<Image>(); }

    private Text SelectText(string node) { return Select(node)?.GetComponent<Text>(); }

    /// <summary>
    /// Missing nodes are skipped. GetOrAddComponent reuses an existing handler, and assigning
    /// OnClickCall replaces the earlier callback.
    /// </summary>
    private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick)
    {
        GameObject go = Select(node);
        if (go == null) return;
        ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
        click.SoundType = soundType;
        click.OnClickCall = call;
    }

    private static void SetText(Text target, string value)
    {
        if (target != null) target.text = value;
    }

    private static void SetActive(GameObject target, bool active)
    {
        if (target != null) target.SetActive(active);
    }

    /// <summary>
    /// These getters look up the string on every access, so ApplyStaticTexts picks up the current
    /// language each time the popup opens.
    /// </summary>
    private static string TxtAppointTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("664");
    private static string TxtViceLeader => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("660");
    private static string TxtCadre => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("661");
    private static string TxtSuccessorConfirm => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("665");

    /// <summary>目前職稱。</summary>
    private static string TxtCurrentFormat => SocietiesReviewDefine.Localized("31904", "目前：{0}");

    /// <summary>社長列標題。</summary>
    private static string TxtSuccessor => SocietiesReviewDefine.Localized("31905", "繼任社長");

    /// <summary>社長列說明。</summary>
    private static string TxtSuccessorDesc
        => SocietiesReviewDefine.Localized("31906", "1 名・每天僅可設定 1 次");

    /// <summary>副社長列人數。</summary>
    private static string TxtViceCountFormat
        => SocietiesReviewDefine.Localized("31907", "最多 {0} 名（目前 {1}/{2}）");

    /// <summary>幹部列說明。</summary>
    private static string TxtCadreDesc
        => SocietiesReviewDefine.Localized("31908", "不限名額・審核＋邀請");

    private static string TxtNoteFormat
        => SocietiesReviewDefine.Localized(
            "31909",
            "取消勾選即降為一般社員。副社長最多 {0} 名；繼任社長每天僅可設定 1 次，確認後立即移轉職位。");

    private static string TxtSave => SocietiesReviewDefine.Localized("31910", "儲存");
    private static string TxtCloseHint => SocietiesReviewDefine.Localized("825", "點擊空白處關閉");
}
}
