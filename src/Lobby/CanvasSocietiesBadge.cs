/*
 * Runs the club badge picker, which only a leader can open through an OpenBadge event. At init it
 * collects up to SocietiesFlagDefine.Count badge buttons, each with its pick and check markers.
 * Each open shows only the first OptionCount buttons and preselects the current badge's index.
 * Clicking a badge changes only the local index. Submit converts that index to a badge id and
 * sends ClubBadgeSet. Submitting does not close the page; a 5-second resend block holds until a
 * CloseBadge event closes the page and clears the block.
 */
using System.Collections.Generic;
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
/// 更換社徽頁。點徽章選中，送出 → ClientSend.ClubBadgeSet（僅社長可送）。
/// </summary>
public class CanvasSocietiesBadge
    : BaseUIController, IEventListener<SocietiesEvent>, IEventListener<LobbyEvent>
{
    public static bool IsOpened { get; private set; }

    /// <summary>
    /// Filled together at init, so the pick and check at an index belong to the button at that
    /// index.
    /// </summary>
    private readonly List<Image> _badgeButtons = new List<Image>();
    private readonly List<GameObject> _badgePicks = new List<GameObject>();
    private readonly List<GameObject> _badgeChecks = new List<GameObject>();

    private SocietiesMyInfo _myInfo;
    /// <summary>
    /// An option index, not a badge id; OnClickSubmit converts it with BadgeIdOf.
    /// </summary>
    private int _selectedBadge;

    #region Event 处理

    public void OnEventTrigger(SocietiesEvent events)
    {
        switch (events.Type)
        {
            case SocietiesEventType.OpenBadge:
            {
                OpenWithInfo(events.MyInfo);
                break;
            }
            case SocietiesEventType.CloseBadge:
            {
                // Resetting the timestamp makes IsSubmitInFlight false, so the next submit is
                // allowed at once.
                _submitSentAt = float.MinValue;
                HideCanvas();
                break;
            }
            case SocietiesEventType.SetMyInfo:
            {
                if (events.MyInfo != null) _myInfo = events.MyInfo;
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
        // Static texts are rewritten on every show.
        ApplyStaticLocalization();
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

        _badgeButtons.Clear();
        _badgePicks.Clear();
        _badgeChecks.Clear();

        for (int i = 0; i < SocietiesFlagDefine.Count; i++)
        {
            Image button = SelectImage(string.Format("btn_Badge_{0:00}", i));
            if (button == null) continue;
            _badgeButtons.Add(button);
            _badgePicks.Add(Select(string.Format("img_BadgePick_{0:00}", i)));
            _badgeChecks.Add(Select(string.Format("img_BadgeCheck_{0:00}", i)));
        }
    }

    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();

        BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
        BindClick("img_Mask", HideCanvas, SoundType.Cancel);
        BindClick("btn_Submit", OnClickSubmit);

        for (int i = 0; i < _badgeButtons.Count; i++)
        {
            int index = i;
            BindClick(string.Format("btn_Badge_{0:00}", i), () => { OnClickBadge(index); });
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
        // With no cached info yet, the selection starts at index 0.
        ApplySelection(_myInfo);
        HideCanvas();
    }

    #endregion

    /// <summary>LocSheet 靜態字：標題／備註／關閉提示／送出。</summary>
    private void ApplyStaticLocalization()
    {
        SetText(Select("txt_Title"), SocietiesBossDefine.Msg(MsgTitle, TxtTitle));
        SetText(Select("txt_Note"), SocietiesBossDefine.Msg(MsgNote, TxtNote));
        SetText(Select("txt_CloseHint"), SocietiesBossDefine.Msg(MsgCloseHint, TxtCloseHint));
        CloseHintFlash.Attach(Select("txt_CloseHint"));
        SetText(Select("txt_SubmitLabel"), SocietiesBossDefine.Msg(MsgSubmit, TxtSubmit));
    }

    private void OpenWithInfo(SocietiesMyInfo info)
    {
        if (info != null) _myInfo = info;
        // Non-leaders cannot open the page.
        if (_myInfo == null || !_myInfo.IsLeader) return;
        ApplySelection(_myInfo);
        ShowCanvas();
    }

    private void ApplySelection(SocietiesMyInfo info)
    {
        _selectedBadge = info != null
            ? SocietiesFlagDefine.IndexOf(info.BadgeID)
            : 0;

        int optionCount = SocietiesFlagDefine.OptionCount;
        for (int i = 0; i < _badgeButtons.Count; i++)
        {
            if (_badgeButtons[i] == null) continue;
            // Buttons past OptionCount are hidden, so only valid options can be clicked.
            _badgeButtons[i].gameObject.SetActive(i < optionCount);
        }

        // An index past the visible options falls back to 0, e.g. OptionCount 6 with index 7
        // selects option 0.
        if (_selectedBadge >= optionCount) _selectedBadge = 0;
        RefreshPick();
    }

    private void RefreshPick()
    {
        for (int i = 0; i < _badgePicks.Count; i++)
        {
            // Only the selected index shows its pick and check markers.
            SetActive(_badgePicks[i], i == _selectedBadge);
            SetActive(_badgeChecks[i], i == _selectedBadge);
        }
    }

    private void OnClickBadge(int index)
    {
        _selectedBadge = index;
        RefreshPick();
    }

    private void OnClickSubmit()
    {
        if (_myInfo == null || !_myInfo.IsLeader) return;

        // Blocks a resend within the timeout, e.g. a send at t = 10 blocks a click at t = 12 (2 <
        // 5) and allows one at t = 15.5.
        if (IsSubmitInFlight) return;
        // The time is stamped before sending, so a rapid second click in the same frame is already
        // blocked.
        _submitSentAt = Time.realtimeSinceStartup;

        Utility.Singleton.Singleton<Utility.ClientSend>.Inst
            .ClubBadgeSet(SocietiesFlagDefine.BadgeIdOf(_selectedBadge));
    }

    #region Event 处理

    /// <summary>
    /// 送出防連點：送出後 5 秒內不重送；收到關窗事件即解鎖。
    /// </summary>
    private bool IsSubmitInFlight =>
        Time.realtimeSinceStartup - _submitSentAt < SubmitInFlightTimeout;

    /// <summary>走 LocSheet key 的短提示。</summary>
    private static void ShowTip(string locKey)
    {
        TipEvent.Trigger(
            TipEventType.Fade,
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey));
    }

    private GameObject Select(string node) { return Utilities.Select(RootTransformCache, transform, node); }

    private Image SelectImage(string node) { return Select(node)?.GetComponent<Image>(); }

    private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick)
    {
        GameObject go = Select(node);
        if (go == null) return;
        ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
        click.SoundType = soundType;
        click.OnClickCall = call;
    }

    private static void SetActive(GameObject target, bool active)
    {
        if (target != null) target.SetActive(active);
    }

    /// <summary>
    /// Takes the GameObject and finds its Text component; nodes without one are ignored.
    /// </summary>
    private static void SetText(GameObject target, string value)
    {
        Text text = target != null ? target.GetComponent<Text>() : null;
        if (text != null) text.text = value;
    }

    private const float SubmitInFlightTimeout = 5f;
    private const string LocKeyProcessing = "771";

    /// <summary>
    /// 送出防連點：按送出記時間，5 秒內不重送。
    /// </summary>
    private float _submitSentAt = float.MinValue;
    /// <summary>
    /// Each Msg key is passed with the matching literal string below to SocietiesBossDefine.Msg in
    /// ApplyStaticLocalization.
    /// </summary>
    private const int MsgCloseHint = 825; // 點擊空白處關閉

    private const int MsgTitle = 31347; // 更換社團圖像
    private const int MsgNote = 31348; // 僅社長可更換社團圖像
    private const int MsgSubmit = 331; // 完成

    private const string TxtTitle = "更換社團圖像";
    private const string TxtNote = "僅社長可更換社團圖像";
    private const string TxtSubmit = "完成";
    private const string TxtCloseHint = "點擊空白處關閉";

    #endregion
}
}
