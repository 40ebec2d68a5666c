/*
 * Drives the gacha result book animation screen by reacting to events rather than being called
 * directly. A spin result stores the award pages, hides the lobby bottom bar and raises
 * AnimationStep1, which this class also handles to select the current page. FinishStep1 reveals
 * the touch prompt, a touch hides it and raises OnTouch, and FinishStep2 or a skip raises
 * ResultDetail and drops the stored pages. The canvas is shown when the lobby goes to the gacha
 * target or a result finishes or spins again, and hidden on other lobby moves,
 * LobbyEventType.Three and BookAnimationFinish.
 */
using Spine.Unity;
using System.Collections.Generic;
using UnityEngine;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasGachaAnimation : BaseUIController, IEventListener<GachaEvent>, IEventListener<LobbyEvent>, IEventListener<BackEvent>
    {
        /// <summary>
        /// Award pages from the latest spin, one inner list per page; SetPageData reads the page at
        /// _pageIndex.
        /// </summary>
        private List<List<GachaUserSpinAwardsSkillInfo>> _listInfo = new List<List<GachaUserSpinAwardsSkillInfo>>();
        /// <summary>
        /// The page currently selected by SetPageData.
        /// </summary>
        private List<GachaUserSpinAwardsSkillInfo> _nowSkill = new List<GachaUserSpinAwardsSkillInfo>();

        private GameObject _spineSkip;
        private GameObject _spineTouch;
        private GameObject _btnTouch;

        /// <summary>
        /// Index of the page to show; reset to 0 on every SpinResult.
        /// </summary>
        private int _pageIndex;

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseGachaSpineStart)
                OnSkip();
        }

        public void OnEventTrigger(GachaEvent events)
        {
            switch (events.Type)
            {
                case GachaEventType.SpinResult:
                    // Reset before storing the new awards so the book starts at the first page.
                    _pageIndex = 0;
                    GachaResult(events.GachaUserSpinInfo.SpinAwards);
                    LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
                    GachaEvent.Trigger(GachaEventType.AnimationStep1);
                    break;
                case GachaEventType.AnimationStep1:
                    BookPlayStep1();
                    break;
                case GachaEventType.ResultFinish:
                case GachaEventType.SpinAgain:
                    ShowCanvas();
                    InitializeBackground();
                    break;
                case GachaEventType.FinishStep1:
                    // The touch prompt stays hidden until the first animation step finishes;
                    // OnTouch hides it again.
                    _spineTouch.SetActive(true);
                    _btnTouch.SetActive(true);
                    break;
                case GachaEventType.FinishStep2:
                    BookPlayStep3();
                    break;
                case GachaEventType.BookAnimationFinish:
                    HideCanvas();
                    break;
                case GachaEventType.AnimationStep2:
                case GachaEventType.ResultDetail:
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.Three:
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    if (events.LobbyTarget == LobbyTarget.Gacha)
                    {
                        // Showing and then resetting the background means each entry into gacha
                        // starts with the skip and touch objects hidden.
                        ShowCanvas();
                        InitializeBackground();
                    }
                    else
                    {
                        HideCanvas();
                    }
                    break;
            }
        }
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _spineSkip = RootTransformCache.Select(transform, "spine_Skip");
            _spineTouch = RootTransformCache.Select(transform, "spine_Touch");
            _btnTouch = RootTransformCache.Select(transform, "btn_Touch");
        }
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            RootTransformCache.Select(transform, "btn_Touch").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnTouch;
            RootTransformCache.Select(transform, "btn_Skip").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSkip;
        }
        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<GachaEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<GachaEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }
        protected override void InitializeData()
        {
            base.InitializeData();

            // Starts hidden; it only appears through the lobby or gacha events handled above.
            HideCanvas();
        }

        private void OnTouch()
        {
            // The button is deactivated before OnTouch is raised, so it cannot be tapped again
            // while the next step runs.
            _btnTouch.SetActive(false);
            _spineTouch.SetActive(false);
            GachaEvent.Trigger(GachaEventType.OnTouch);
        }

        private void OnSkip()
        {
            // ResultDetail is raised before the pages are dropped; replacing the lists instead of
            // clearing them leaves the list handed to GachaResult unmodified.
            GachaEvent.Trigger(GachaEventType.ResultDetail);

            _nowSkill = new List<GachaUserSpinAwardsSkillInfo>();
            _listInfo = new List<List<GachaUserSpinAwardsSkillInfo>>();
        }

        /// <summary>
        /// Keeps a reference to the caller's list, not a copy; data must not be null because
        /// SetPageData reads its Count.
        /// </summary>
        public void GachaResult(List<List<GachaUserSpinAwardsSkillInfo>> data)
        {
            _listInfo = new List<List<GachaUserSpinAwardsSkillInfo>>();
            _listInfo = data;
        }

        private void InitializeBackground()
        {
            _spineSkip.SetActive(false);
            _spineTouch.SetActive(false);
            _btnTouch.SetActive(false);
        }
        /// <summary>
        /// book 플레이 시작
        /// </summary>
        private void BookPlayStep1()
        {
            SetPageData();
        }

        /// <summary>
        /// book 플레이 끝
        /// </summary>
        private void BookPlayStep3()
        {
            OnSkip();
        }

        /// <summary>
        /// 페이지 세팅
        /// </summary>
        private void SetPageData(bool isEnd = false)
        {
            // Past the last page, or with no pages at all (Count 0 against index 0), the book is
            // skipped straight to ResultDetail.
            if (_pageIndex >= _listInfo.Count)
            {
                OnSkip();
                return;
            }

            _nowSkill = new List<GachaUserSpinAwardsSkillInfo>();
            // With _pageIndex 0 after a SpinResult, this selects the first page.
            _nowSkill = _listInfo[_pageIndex];

            // isEnd lets a caller finish the book right after setting a page; BookPlayStep1 passes
            // the default false.
            if (isEnd)
                BookPlayStep3();
        }
    }
}
