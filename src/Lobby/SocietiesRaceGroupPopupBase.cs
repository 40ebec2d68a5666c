/*
 * Base for popups that show a scrolling list of generated content and close themselves on some
 * global events. Initialization looks up named child nodes, wraps the content and template nodes
 * in a ui kit and, for modal popups that opt in, records the panel's, scroll view's and close
 * button's starting layout. Subclasses call Redraw with a build callback: the kit is cleared,
 * refilled by the callback, given scroll fading, rebuilt, and the panel is then resized to the
 * content. Season events go to the abstract handler, and societies CloseInfo or lobby
 * DataInitialized events hide the popup.
 */
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public abstract class SocietiesRaceGroupPopupBase : BaseUIController,
        IEventListener<SocietiesRaceGroupSeasonEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>
    {
        protected SocietiesRaceGroupUiKit Kit;
        protected ScrollRect Scroll;
        /// <summary>
        /// When false, no title or close labels are looked up, the mask is not clickable, and panel
        /// fitting is never bound.
        /// </summary>
        protected virtual bool IsModal { get { return true; } }
        /// <summary>
        /// Only has effect together with IsModal.
        /// </summary>
        protected virtual bool FitPanelToContent { get { return false; } }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _title = IsModal ? Select("txt_Title")?.GetComponent<Text>() : null;
            _closeLabel = IsModal ? Select("txt_CloseView")?.GetComponent<Text>() : null;
            _tapCloseLabel = IsModal ? Select("txt_TapClose")?.GetComponent<Text>() : null;
            if (IsModal)
                CloseHintFlash.Attach(Select("img_TapClose"));
            Scroll = Select("MainScroll")?.GetComponent<ScrollRect>();
            Kit = new SocietiesRaceGroupUiKit(Select("MainContent")?.GetComponent<RectTransform>(),
                Select("Templates")?.transform);
            if (IsModal && FitPanelToContent)
                BindFitPanel();
        }

        /// <summary>
        /// Stores the starting sizes and positions once. If any of the three nodes is missing,
        /// _panel is set to null, which makes FitPanel return without doing anything.
        /// </summary>
        private void BindFitPanel()
        {
            _panel = Select("img_Panel")?.transform as RectTransform;
            _scrollRect = Scroll != null ? Scroll.transform as RectTransform : null;
            _closeButton = Select("btn_CloseView")?.transform as RectTransform;
            if (_panel == null || _scrollRect == null || _closeButton == null)
            {
                _panel = null;
                return;
            }
            _panelBaseY = _panel.anchoredPosition.y;
            _panelBaseHeight = _panel.sizeDelta.y;
            _scrollBaseHeight = _scrollRect.sizeDelta.y;
            _closeBaseY = _closeButton.anchoredPosition.y;
        }

        private void FitPanel()
        {
            if (_panel == null || Scroll == null || Scroll.content == null)
                return;
            // Preferred height is read after Redraw has built and rebuilt the content, so it
            // reflects the new rows.
            float preferred = LayoutUtility.GetPreferredHeight(Scroll.content);
            // Lowest scroll height that keeps the panel at least 760 tall. For example, scroll
            // base 600 and panel base 900 give 600 - 140 = 460.
            float minHeight = Mathf.Max(0f,
                _scrollBaseHeight - (_panelBaseHeight - 760f));
            // With the numbers above, content preferring 300 is clamped to 460, giving a delta of
            // 140. Content preferring 700 is clamped to 600, giving a delta of 0.
            float viewHeight = Mathf.Clamp(preferred, minHeight, _scrollBaseHeight);
            float delta = _scrollBaseHeight - viewHeight;
            _scrollRect.sizeDelta = new Vector2(_scrollRect.sizeDelta.x, viewHeight);
            // The panel shrinks by the same delta as the scroll view. It moves down by half the
            // delta, and the close button moves up by half.
            _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, _panelBaseHeight - delta);
            _panel.anchoredPosition = new Vector2(_panel.anchoredPosition.x,
                _panelBaseY - delta * 0.5f);
            _closeButton.anchoredPosition = new Vector2(_closeButton.anchoredPosition.x,
                _closeBaseY + delta * 0.5f);
            // Vertical scrolling is enabled only when the content is taller than the view it got.
            Scroll.vertical = preferred > viewHeight;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", HideCanvas, Utility.UI.SoundType.Cancel);
            if (IsModal)
                BindClick("img_Mask", HideCanvas, Utility.UI.SoundType.Cancel);
        }

        protected override void RegisterEvent()
        { 
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesRaceGroupSeasonEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesRaceGroupSeasonEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Popups start hidden and are shown explicitly.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        /// <summary>
        /// Close labels are set again on every show rather than once at setup.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            if (_closeLabel != null)
                _closeLabel.text = SocietiesRaceGroupSeasonDefine.PopupClose.Get();
            if (_tapCloseLabel != null)
                _tapCloseLabel.text = SocietiesRaceGroupSeasonDefine.PopupTapClose.Get();
        }

        protected abstract void OnSeasonEvent(SocietiesRaceGroupSeasonEvent events);
        public void OnEventTrigger(SocietiesRaceGroupSeasonEvent events) { OnSeasonEvent(events); }

        /// <summary>
        /// CloseInfo hides the popup. Every other type goes to the overridable hook, which does
        /// nothing by default.
        /// </summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            if (events.Type == SocietiesEventType.CloseInfo)
                HideCanvas();
            else
                OnSocietiesEvent(events);
        }

        protected virtual void OnSocietiesEvent(SocietiesEvent events) { }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.DataInitialized)
                HideCanvas();
        }

        protected void SetTitle(string value)
        {
            if (_title != null)
                _title.text = value ?? string.Empty;
        }

        /// <summary>
        /// Returns without building when the kit was never created. FitPanel runs last so it
        /// measures the final content.
        /// </summary>
        protected void Redraw(System.Action build, bool scrollToTop)
        {
            if (Kit == null)
                return;
            Kit.Clear();
            build?.Invoke();
            if (Scroll != null)
                ScrollFadeController.ApplyTo(Scroll.viewport, Scroll.content);
            Kit.Rebuild(Scroll, scrollToTop);
            FitPanel();
        }

        protected GameObject Select(string node) { return Utilities.Select(RootTransformCache, transform, node); }

        /// <summary>
        /// A missing node is skipped without error. An existing click component is reused, and its
        /// sound and callback are replaced.
        /// </summary>
        protected void BindClick(string node, System.Action call,
            Utility.UI.SoundType soundType = Utility.UI.SoundType.ButtonClick)
        {
            GameObject go = Select(node);
            if (go == null)
                return;
            ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        protected static void ShowTipText(string text)
        {
            // Null or empty text shows no tip.
            if (string.IsNullOrEmpty(text))
                return;
            TipEvent.Trigger(TipEventType.Fade, text);
        }

        private Text _title;
        private Text _closeLabel;
        private Text _tapCloseLabel;
        private RectTransform _panel;
        private RectTransform _scrollRect;
        private RectTransform _closeButton;
        /// <summary>
        /// Base values come from BindFitPanel. FitPanel computes from them, not from current sizes,
        /// so repeated redraws don't compound.
        /// </summary>
        private float _panelBaseY;
        private float _panelBaseHeight;
        private float _scrollBaseHeight;
        private float _closeBaseY;
    }
}
