/*
 * Shows a localized information popup with four content paragraphs and an animated character. The
 * OnInformation gacha event opens it, and the confirm button, the background close area or a back
 * event close it. Opening fills the texts and scales the character in. It keeps the content
 * invisible until a layout pass one frame later sizes each title to its paragraph. Closing scales
 * the character out, waits 300 ms and then hides the canvas. _showVersion and _isClosing
 * coordinate that delayed hide with reopening, so a show during the wait keeps the canvas visible.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasGachaInfomation : BaseUIController, IEventListener<GachaEvent>, IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Character whose CharacterScale modules animate in on show, animate out on close, and
        /// reset on hide; it is initialized in InitializeUI.
        /// </summary>
        [SerializeField]
        private Character _character;

        private BackgroundCloseActor _backgroundCloseActor;

        private Dictionary<string, int> _keyValuePairs;

        private List<Text> _texts;

        private Text _txtTitle1;
        private Text _txtConfirm;

        private RectTransform _txtContent1;
        private RectTransform _txtContent2;
        private RectTransform _txtContent3;
        private RectTransform _txtContent4;
        private CanvasGroup _contentGroup;

        /// <summary>
        /// Incremented on every show and every close; a delayed hide only runs if no other show or
        /// close changed it during the wait.
        /// </summary>
        private int _showVersion;
        /// <summary>
        /// True during the 300 ms close wait; it blocks reopening through OnInformation and
        /// repeated closes in that window.
        /// </summary>
        private bool _isClosing;

        public void OnEventTrigger(BackEvent events)
        {
            // The back event takes the same animated close path as the buttons.
            if (events.Type == BackEventType.Back)
                OnClose();
        }

        public void OnEventTrigger(GachaEvent events)
        {
            // Ignored while closing, so the popup is not reopened mid-close and then hidden by the
            // pending close.
            if (events.Type == GachaEventType.OnInformation && !_isClosing)
            {
                ShowCanvas();
                _backgroundCloseActor.OpenBackgroundClose();
            }
        }
        public override void ShowCanvas()
        {
            // Texts are set before the base show and looked up on every opening, so the current
            // language applies each time.
            ApplyLocalizedText();
            base.ShowCanvas();

            _showVersion++;

            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
                characterScale.DoScale();

            // Content stays invisible until RebuildContentLayoutAsync has resized the titles, so
            // no frame shows titles and paragraphs with mismatched heights.
            _contentGroup.alpha = 0f;
            RebuildContentLayoutAsync().Forget();
        }

        private async UniTaskVoid RebuildContentLayoutAsync()
        {
            // Waits one frame so the newly assigned text is in place before layout sizes are read.
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

            // A destroyed Unity object compares equal to null, so this stops the work if the popup
            // was destroyed during the frame wait.
            if (this == null || _txtContent1 == null)
                return;

            // Rebuilding the container and each paragraph first makes their sizeDelta heights
            // current before they are copied.
            LayoutRebuilder.ForceRebuildLayoutImmediate(RootTransformCache.Select(transform, "Content").GetComponent<RectTransform>());
            LayoutRebuilder.ForceRebuildLayoutImmediate(_txtContent1);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_txtContent2);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_txtContent3);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_txtContent4);

            // Each title keeps its width but takes its paragraph's height; for example, a
            // paragraph 120 units tall gives its title a height of 120, so each title lines up
            // with its text.
            RootTransformCache.Select(transform, "txt_Title (1)").GetComponent<RectTransform>().sizeDelta = new Vector2(RootTransformCache.Select(transform, "txt_Title (1)").GetComponent<RectTransform>().sizeDelta.x, _txtContent1.sizeDelta.y);
            RootTransformCache.Select(transform, "txt_Title (2)").GetComponent<RectTransform>().sizeDelta = new Vector2(RootTransformCache.Select(transform, "txt_Title (2)").GetComponent<RectTransform>().sizeDelta.x, _txtContent2.sizeDelta.y);
            RootTransformCache.Select(transform, "txt_Title (3)").GetComponent<RectTransform>().sizeDelta = new Vector2(RootTransformCache.Select(transform, "txt_Title (3)").GetComponent<RectTransform>().sizeDelta.x, _txtContent3.sizeDelta.y);
            RootTransformCache.Select(transform, "txt_Title (4)").GetComponent<RectTransform>().sizeDelta = new Vector2(RootTransformCache.Select(transform, "txt_Title (4)").GetComponent<RectTransform>().sizeDelta.x, _txtContent4.sizeDelta.y);
            
            // Resets the content's vertical position to 0 so each opening starts at the top,
            // keeping x unchanged.
            RootTransformCache.Select(transform, "Content").GetComponent<RectTransform>().localPosition = new Vector3(RootTransformCache.Select(transform, "Content").GetComponent<RectTransform>().localPosition.x, 0, 0);

            _contentGroup.alpha = 1f;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            // Restores the character's scale so the next show starts from the modules' reset
            // state.
            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
                characterScale.ResetModule();
        }

        public async UniTaskVoid OnQuitCanvas()
        {
            // A second close during the wait is ignored.
            if (_isClosing)
                return;

            _isClosing = true;

            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
                characterScale.DoScaleOut();

            // Captures the version after incrementing it. Closing at version 4 stores 5; if
            // ShowCanvas runs during the delay, the field becomes 6 and the hide below is skipped.
            int version = ++_showVersion;

            await UniTask.Delay(300);

            if (this == null)
                return;

            // Cleared before the version check, so later closes still work even when this hide is
            // skipped.
            _isClosing = false;

            if (version != _showVersion)
                return;

            HideCanvas();
        }
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtContent1 = RootTransformCache.Select(transform, "txt_Content (0)").GetComponent<RectTransform>();
            _txtContent2 = RootTransformCache.Select(transform, "txt_Content (1)").GetComponent<RectTransform>();
            _txtContent3 = RootTransformCache.Select(transform, "txt_Content (2)").GetComponent<RectTransform>();
            _txtContent4 = RootTransformCache.Select(transform, "txt_Content (3)").GetComponent<RectTransform>();
            GameObject content = RootTransformCache.Select(transform, "Content");
            _contentGroup = content.GetComponent<CanvasGroup>();

            // ShowCanvas fades the content through this group's alpha, so one is added when the
            // object lacks it.
            if (_contentGroup == null)
                _contentGroup = content.AddComponent<CanvasGroup>();

            _txtTitle1 = RootTransformCache.Select(transform, "txt_Title1").GetOrAddComponent<Text>();
            _character.Initialization();

            _backgroundCloseActor = RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Tapping the background closes through the same delayed path as the confirm button.
            _backgroundCloseActor.CloseCallback = OnClose;

            _txtConfirm = RootTransformCache.Select(transform, "txt_Confirm").GetOrAddComponent<Text>();
            _texts = new List<Text>();

            Transform infomationsTrans = RootTransformCache.Select(transform, "txt_Content").GetOrAddComponent<Transform>();
            // Every child of txt_Content becomes an entry in _texts in hierarchy order, so child
            // index matches list index.
            for (int i = 0; i < infomationsTrans.childCount; i++)
            {
                Text infomationTemp = infomationsTrans.GetChild(i).GetOrAddComponent<Text>();
                _texts.Add(infomationTemp);
            }
        }
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            RootTransformCache.Select(transform, "btn_Confirm").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClose;
        }
        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<GachaEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<GachaEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            HideCanvas();
        }

        private void OnClose()
        {
            // Forget runs the async close without awaiting it, so this returns before the canvas
            // is hidden.
            OnQuitCanvas().Forget();
        }

        private void ApplyLocalizedText()
        {
            _txtTitle1.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7167");
            _txtConfirm.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("71");
            _txtContent1.GetComponent<Text>().text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("381");
            _txtContent2.GetComponent<Text>().text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("382");
            _txtContent3.GetComponent<Text>().text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("383");
            _txtContent4.GetComponent<Text>().text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("384");
        }

        /// <summary>
        /// Writes each entry's Value plus one with a trailing period; Value 0 writes "1." into the
        /// first child Text of _texts[0]. Every Value must be a valid index into _texts.
        /// </summary>
        private void SetText()
        {
            // Item의 index구하고 넣어주기
            foreach (var key in _keyValuePairs)
                _texts[key.Value].transform.GetChild(0).GetComponent<Text>().text = string.Format("{0}.", key.Value + 1);
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Hides immediately, without the scale-out and delay that OnClose uses.
            if (events.Type == LobbyEventType.Three)
                HideCanvas();
        }
    }
}
