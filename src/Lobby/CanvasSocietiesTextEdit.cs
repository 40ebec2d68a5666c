/*
 * An overlay lets a club member with edit rights change either the club intro or the notice. A
 * SocietiesEvent opens it for one field, and it only opens when the cached info allows editing.
 * Opening fills the input with that field's current text and starts a character counter. On
 * submit, an unchanged text just closes the overlay. Otherwise any non-empty text must pass the
 * NameValidator filter, and then only the edited field is sent through ClubTextSet. The static
 * IsOpened flag follows every show and hide.
 */
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 輕量文字編輯 overlay（編輯簡介/公告）。
    /// 只接受「已通過名稱過濾」的文字 → 送 CLUB_TEXT_SET。
    /// </summary>
    public class CanvasSocietiesTextEdit : BaseUIController,
        IEventListener<SocietiesEvent>, IEventListener<Utility.LobbyEvent>
    {
        /// <summary>
        /// Records which club text OpenWith loaded, so that OnClickSubmit compares and sends the
        /// same field. It keeps its value between openings.
        /// </summary>
        private enum Field
        {
            Intro = 0,
            Notice = 1,
        }

        private const string LocKeyUpdated = "750";
        /// <summary>
        /// This localization key goes to ShowTip when TryFilterMessage rejects the content.
        /// </summary>
        private const string LocKeyInvalidContent = "751";

        private Text _txtTitle;
        private Text _txtCount;
        private InputField _inputContent;

        /// <summary>
        /// Holds the last club info received, either from SetMyInfo or from an open event. Submit
        /// reads it again, so the permission check and the baseline text both come from the latest
        /// copy.
        /// </summary>
        private SocietiesMyInfo _myInfo;
        private Field _field;

        /// <summary>
        /// The setter is private and only the ShowCanvas and HideCanvas overrides change it, so
        /// every path that opens or closes the overlay updates it.
        /// </summary>
        public static bool IsOpened { get; private set; }

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.OpenIntroEdit:
                    OpenWith(Field.Intro, events.MyInfo);
                    break;
                case SocietiesEventType.OpenNoticeEdit:
                    OpenWith(Field.Notice, events.MyInfo);
                    break;
                case SocietiesEventType.CloseTextEdit:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetMyInfo:
                    // A SetMyInfo event with null info is ignored, so an empty event never clears
                    // the cached info.
                    if (events.MyInfo != null) _myInfo = events.MyInfo;
                    break;
            }
        }

        public void OnEventTrigger(Utility.LobbyEvent events)
        {
            if (events.Type == Utility.LobbyEventType.CloseTool) HideCanvas();
        }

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

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtTitle = SelectText("txt_TextEditTitle");
            _txtCount = SelectText("txt_TextEditCount");
            // If the input node is missing, the limit and listener setup is skipped. Later code
            // checks _inputContent for null, so the overlay still opens and submits an empty
            // string.
            _inputContent = Select("input_TextEditContent")?.GetComponent<InputField>();
            if (_inputContent == null) return;

            // 多行輸入，上限 200 字
            _inputContent.characterLimit = 200;
            _inputContent.lineType = InputField.LineType.MultiLineNewline;
            // Clearing the listeners first keeps a repeated InitializeUI from adding
            // OnContentChanged twice.
            _inputContent.onValueChanged.RemoveAllListeners();
            _inputContent.onValueChanged.AddListener(OnContentChanged);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_TextEditClose", HideCanvas, Utility.UI.SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, Utility.UI.SoundType.Cancel);   // 點空白收起
            BindClick("btn_TextEditSubmit", OnClickSubmit, Utility.UI.SoundType.ButtonClick);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<Utility.LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<Utility.LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();   // 初始隱藏
        }

        private void OpenWith(Field field, SocietiesMyInfo info)
        {
            // Newer info from the event replaces the cache even when the permission check below
            // then refuses to open.
            if (info != null) _myInfo = info;

            // 規則：只有社長/幹部能編輯
            if (_myInfo == null || !_myInfo.CanEdit) return;

            _field = field;
            SetText(_txtTitle, field == Field.Intro ? TxtIntroTitle : TxtNoticeTitle);
            SetText(SelectText("txt_CloseHint"),
                Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("825"));
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
            SetText(SelectText("txt_TextEditSubmitLabel"), TxtSave);

            var current = field == Field.Intro ? _myInfo.Intro : _myInfo.Notice;
            if (_inputContent != null) _inputContent.text = current ?? string.Empty;
            // Calling this directly sets the counter for the loaded text. For example, a
            // 37-character notice shows "37 / 200".
            OnContentChanged(current);

            ShowCanvas();
        }

        private void OnContentChanged(string value)
        {
            // The count is string Length, meaning UTF-16 code units, and null counts as 0. The 200
            // matches the characterLimit set in InitializeUI.
            SetText(_txtCount, string.Format("{0} / {1}", (value ?? string.Empty).Length, 200));
        }

        private void OnClickSubmit()
        {
            // Permission is checked again because SetMyInfo may have replaced _myInfo while the
            // overlay was open.
            if (_myInfo == null || !_myInfo.CanEdit) return;

            var content = _inputContent != null ? _inputContent.text : string.Empty;
            var current = _field == Field.Intro ? _myInfo.Intro : _myInfo.Notice;
            // Turning null into an empty string means an empty input matches an unset field and
            // closes without a request.
            current = current ?? string.Empty;

            // 客戶端先判斷相同內容=不儲存
            if (content == current)
            {
                HideCanvas();
                return;
            }

            // 只有「已通過名稱過濾」的文字才可送伺服器
            if (!string.IsNullOrEmpty(content)
                && !Utility.Singleton.Singleton<Utility.NameValidator>.Inst.TryFilterMessage(content, out content))
            {
                ShowTip(LocKeyInvalidContent);
                return;
            }

            // 只送目前編輯中的那一個(null=不改), 另一欄保留 server 現值 (避免兩欄互相覆蓋)
            if (_field == Field.Intro)
                Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ClubTextSet(content, null);
            else
                Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ClubTextSet(null, content);
        }

        private UnityEngine.GameObject Select(string node)
        {
            return Utility.Other.Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        private void BindClick(string node, System.Action call, Utility.UI.SoundType soundType = Utility.UI.SoundType.ButtonClick)
        {
            var target = Select(node);
            if (target == null) return;
            // GetOrAddComponent reuses an existing component, so binding the same node again
            // replaces its callback and sound instead of adding another handler.
            var click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }

        private static void ShowTip(string locKey)
        {
            Utility.TipEvent.Trigger(
                Utility.TipEventType.Fade,
                Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(locKey));
        }

        /// <summary>
        /// Each of these properties looks up its text every time it is read, so titles and labels
        /// follow the current language each time the overlay opens.
        /// </summary>
        private static string TxtIntroTitle =>
            Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("655");

        private static string TxtNoticeTitle =>
            Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("656");

        private static string TxtSave =>
            Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("31910");
    }
}
