/*
 * Runs a popup that edits a society's recruitment settings: the join type and the score threshold.
 * It reacts to SocietiesEvent and LobbyEvent. OpenManage caches the incoming info and shows the
 * popup only when that info allows editing, while SetMyInfo just replaces the cache. Clicks change
 * the selection only on this view, and Save sends join type and threshold in one
 * ClientSend.ClubRecruitSet call, then hides. The static IsOpened flag follows the ShowCanvas and
 * HideCanvas overrides.
 */
using System;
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
    /// 모임 설정(모집 조건·가입 방식) 팝업 뷰.
    /// 조건/가입 선택을 로컬로 보관하다 저장 시 서버에 1회 전송한다.
    /// </summary>
    public class CanvasSocietiesManage : BaseUIController, IEventListener<SocietiesEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Cached info, replaced only by non-null info. While it is null, opening and saving both
        /// return early.
        /// </summary>
        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Join type as an int, taken from info.JoinType and sent as-is on save. It is also
        /// compared against list positions in _joinButtons.
        /// </summary>
        private int             _selectedJoin;
        /// <summary>
        /// Position in the threshold table, converted by SocietiesDefine.ThresholdIndexOf on load
        /// and ThresholdScoreAt on save.
        /// </summary>
        private int _selectedRank;
        private static readonly Color JoinTxt              = new Color32(53, 53, 53, 255);
        private static int JoinTypeCount      => SocietiesDefine.PickableJoinTypeCount;
        /// <summary>
        /// Buttons and texts are added in pairs, so both lists keep the same length. A list
        /// position equals the join type value only when no lower-numbered btn_Join node is
        /// missing.
        /// </summary>
        private readonly List<Image> _joinButtons = new List<Image>();
        private readonly List<Text>  _joinTexts   = new List<Text>();
        private readonly List<Image>            _rankButtons = new List<Image>();
        private readonly List<Text>             _rankTexts   = new List<Text>();
        [SerializeField] private Sprite _sprJoinPicked;
        [SerializeField] private Sprite _sprJoinNormal;
        private const     string   LocKeyProcessing = "771";

        #region 라벨

        private static string TxtRecruitCondition => LocalizationMGR.Inst.GetLocalizedString("645");
        private static string TxtJoinWay          => LocalizationMGR.Inst.GetLocalizedString("647");
        private static string TxtSave             => LocalizationMGR.Inst.GetLocalizedString("31910");
        private static string TxtRankLevel        => LocalizationMGR.Inst.GetLocalizedString("646");

        #endregion

        #region 이벤트

        /// <summary>
        /// True between ShowCanvas and HideCanvas. It is static, so other code can read it without
        /// holding this instance.
        /// </summary>
        public static bool IsOpened { get; private set; }

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.OpenManage:
                    OpenWithInfo(events.MyInfo);
                    break;
                case SocietiesEventType.CloseManage:
                    HideCanvas();
                    break;
                // Refreshes the cache only, without reapplying the selection or showing the popup.
                // A null payload is ignored, so the previous info survives.
                case SocietiesEventType.SetMyInfo:
                    if (events.MyInfo != null)
                    {
                        _myInfo = events.MyInfo;
                    }

                    break;
            }
        }

        /// <summary>
        /// 로비 선택 메뉴가 닫히면 설정 팝업을 함께 닫는다.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseSelectMenu)
            {
                HideCanvas();
            }
        }

        #endregion

        #region 표시 — 캔버스 Show/Hide 에 플래그 동기화

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
        }

        #endregion

        #region 초기화

        /// <summary>가입 방식 선택 버튼과 라벨 수집</summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _joinButtons.Clear();
            _joinTexts.Clear();

            for (var i = 0; i < JoinTypeCount; i++)
            {
                // A missing button is skipped together with its text, which shifts every later
                // entry one place down.
                var img = SelectImage($"btn_Join_{i}");
                if (img == null)
                {
                    continue;
                }

                _joinButtons.Add(img);
                // The text may be null here; SetText and RefreshJoinPick both check for that.
                _joinTexts.Add(SelectText($"txt_Join_{i}"));
            }

            _rankButtons.Clear();
            _rankTexts.Clear();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            BindClick("btn_CloseView",  HideCanvas,      SoundType.Cancel);
            BindClick("img_Mask",       HideCanvas,      SoundType.Cancel);
            BindClick("btn_Save",       OnClickSave,     SoundType.ButtonClick);

            // The loop runs over the buttons collected earlier, so it binds nothing if the join
            // lists are still empty.
            for (var i = 0; i < _joinButtons.Count; i++)
            {
                // A C# for-loop shares one variable across iterations. Without this copy, every
                // closure would see the final value of i.
                var index = i;
                BindClick($"btn_Join_{i}", () => OnClickJoinType(index));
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
            // Draws labels and both picks from the current fields, then applies any cached info.
            // Hiding at the end leaves IsOpened false until the first successful open.
            ApplyStaticTexts();
            RefreshJoinPick();
            RefreshRankPick();

            ApplySelection(_myInfo);

            HideCanvas();
        }

        #endregion

        #region 표시

        /// <summary>정적 라벨 일괄 기입</summary>
        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"),     TxtRecruitCondition);
            SetText(SelectText("txt_JoinLabel"), TxtJoinWay);
            SetText(SelectText("txt_SaveLabel"), TxtSave);
            // 하단 닫기 안내. txt_Note 는 숨김 처리
            SetText(SelectText("txt_CloseHint"), LocalizationMGR.Inst.GetLocalizedString("825"));
            // Runs on every ApplyStaticTexts call, that is, at initialization and on each open.
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
            Select("txt_Note")?.SetActive(false);

            for (var i = 0; i < _joinTexts.Count; i++)
            {
                // The list position is cast to SocietiesJoinType, so the labels follow the enum's
                // numeric order.
                SetText(_joinTexts[i], GetJoinTypeLabel((SocietiesJoinType)i));
            }
        }

        /// <summary>정보를 갱신하고 팝업 띄운다 — 권한 없으면 열지 않음</summary>
        private void OpenWithInfo(SocietiesMyInfo info)
        {
            if (info != null)
            {
                _myInfo = info;
            }

            // Without edit permission the popup stays closed, even though the newer info has
            // already been cached.
            if (_myInfo == null || !_myInfo.CanEdit)
            {
                return;
            }

            ApplyStaticTexts();
            ApplySelection(_myInfo);
            ShowCanvas();
        }

        /// <summary>서버값 ↔ 선택 인덱스 동기화</summary>
        private void ApplySelection(SocietiesMyInfo info)
        {
            if (info == null)
            {
                return;
            }

            // A join type with numeric value 1 makes _selectedJoin 1, so the second collected
            // button becomes the highlighted one.
            _selectedJoin = (int)info.JoinType;
            _selectedRank = SocietiesDefine.ThresholdIndexOf(info.ScoreThreshold);

            RefreshJoinPick();
            RefreshRankPick();
        }

        /// <summary>가입 방식 픽 상태 표시 (선택된 칸만 강조)</summary>
        private void RefreshJoinPick()
        {
            // Each button gets either the picked or the normal sprite. A _selectedJoin outside
            // 0..Count-1 leaves every button normal.
            for (var i = 0; i < _joinButtons.Count; i++)
            {
                var picked = i == _selectedJoin;

                if (_joinButtons[i] != null)
                {
                    _joinButtons[i].sprite = picked ? _sprJoinPicked : _sprJoinNormal;
                }

                if (i < _joinTexts.Count && _joinTexts[i] != null)
                {
                    // Every label gets the same color whether or not its button is picked.
                    _joinTexts[i].color = JoinTxt;
                }
            }
        }

        private void RefreshRankPick()
        {
        }

        #endregion

        #region 동작

        private void OnClickJoinType(int index)
        {
            _selectedJoin = index;
            RefreshJoinPick();
        }

        private void OnClickRank(int index)
        {
            _selectedRank = index;
            RefreshRankPick();
        }

        /// <summary>선택한 조건/가입 방식을 저장한다</summary>
        private void OnClickSave()
        {
            // Permission is checked again here because SetMyInfo can replace the cached info while
            // the popup is open.
            if (_myInfo == null || !_myInfo.CanEdit)
            {
                return;
            }

            // When SocietiesDefine.ShowRankThreshold is false, 0 is sent whatever _selectedRank
            // holds.
            var threshold = SocietiesDefine.ShowRankThreshold
                ? SocietiesDefine.ThresholdScoreAt(_selectedRank)
                : 0L;
            // The popup hides right after sending, without waiting for any reply.
            ClientSend.Inst.ClubRecruitSet(threshold, _selectedJoin);
            HideCanvas();
        }

        private static void ShowTip(string locKey)
        {
            TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(locKey));
        }

        #endregion

        #region 공용 헬퍼

        /// <summary>
        /// Looks up a node by name under the cached root. Callers must handle a null result.
        /// </summary>
        private GameObject Select(string node) => Utilities.Select(RootTransformCache, transform, node);

        private Text SelectText(string node) => Select(node)?.GetComponent<Text>();

        private Image SelectImage(string node) => Select(node)?.GetComponent<Image>();

        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            var go = Select(node);
            if (go == null)
            {
                return;
            }

            // An existing component is reused, so binding the same node again replaces its
            // callback and sound instead of stacking handlers.
            var click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType  = soundType;
            click.OnClickCall = call;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        /// <summary>
        /// Free and Review each have their own key, and every other enum value falls to the default
        /// label.
        /// </summary>
        private static string GetJoinTypeLabel(SocietiesJoinType type)
        {
            switch (type)
            {
                case SocietiesJoinType.Free:   return LocalizationMGR.Inst.GetLocalizedString("637");
                case SocietiesJoinType.Review:  return LocalizationMGR.Inst.GetLocalizedString("638");
                default:                        return LocalizationMGR.Inst.GetLocalizedString("639");
            }
        }

        #endregion
    }
}
