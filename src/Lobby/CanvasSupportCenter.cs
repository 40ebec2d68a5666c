/*
 * Runs the in-game support center as a single Unity canvas with two tabs: a report form that posts
 * a ticket, and a paged list of the player's own tickets with a detail view. ShowCanvas resets the
 * texts, scales the fixed 1080×2400 layout to the parent, opens the form tab and starts a
 * background category load. Every dynamic page (category picker, success, message, list, detail)
 * is rebuilt by clearing a content transform and cloning inactive template objects into it, with
 * spacer nodes between them. SupportApiClient handles all network calls; the stored page, list
 * sequence and detail ticket number decide whether a late response may still draw. One footer
 * button changes its label, sprite and action with the current page.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 問題回報客服中心（V11 版型）。
    ///
    /// 設計圖解析度 1080×2400、整頁縮放，文字跟著版面走。
    /// 兩個頁籤：「問題回報」表單（含問題類型選單、送出結果頁與錯誤頁），以及「我的通報」清單與詳情。
    /// 文字由 sheet 程式化帶入；清單、結果頁等內容都由 <c>_tplXxx</c> 樣板複製產生，執行時會整塊重建。
    /// 美術 sprite（頁籤、頁尾鈕底圖）由 prefab 接上。
    /// </summary>
    public class CanvasSupportCenter : BaseUIController, IEventListener<SupportCenterEvent>, IEventListener<LobbyEvent>
    {
        // --- fields -----------------------------------------------------------

        private enum Page
        {
            /// <summary>
            /// Categories, Success and Message all draw into _pageContent under _pageRoot. Form,
            /// List and Detail each have their own root and scroll view, so ShowPage only needs to
            /// toggle four roots.
            /// </summary>
            Form,
            Categories,
            Success,
            Message,
            List,
            Detail,
        }

        /// <summary>
        /// One labelled input row as set up in the prefab. Any member may be left unassigned, so
        /// the code checks Root, Counter, Input and the texts for null before using them.
        /// </summary>
        [Serializable]
        public class Field
        {
            public GameObject Root;
            public Text Title;
            public Text Counter;
            public InputField Input;
            public Text Placeholder;
        }

        // --- serialized -------------------------------------------------------

        [Header("版面")]
        [SerializeField] private RectTransform _design;

        [SerializeField] private Sprite _tabSelectedSprite;
        [SerializeField] private Sprite _tabUnselectedSprite;
        [SerializeField] private RectTransform _tabReport;
        [SerializeField] private RectTransform _tabList;
        [SerializeField] private Text _tabReportText;
        [SerializeField] private Text _tabListText;

        [Tooltip("點了關閉的節點：V11 為全螢幕遮罩 img_Background（面板 img_Shell 擋點，點面板內不關）")]
        [SerializeField] private GameObject _btnClose;
        [SerializeField] private GameObject _btnFooter;
        [SerializeField] private Image _footerImage;
        [SerializeField] private Text _footerText;

        [Tooltip("頁尾鈕底圖：送出 0369（帶箭頭）／返回 0079／錯誤返回 0327／查看、新增 0406")]
        [SerializeField] private Sprite _footerSubmitSprite;
        [SerializeField] private Sprite _footerBackSprite;
        [SerializeField] private Sprite _footerErrorSprite;
        [SerializeField] private Sprite _footerNextSprite;

        [SerializeField] private Text _headingText;
        [SerializeField] private Text _introText;
        [SerializeField] private Text _stickyText;
        [SerializeField] private Text _dismissText;

        [Header("問題回報")]
        [SerializeField] private GameObject _formRoot;
        [SerializeField] private ScrollRect _formScroll;
        [SerializeField] private Text _categoryTitle;
        [SerializeField] private GameObject _btnCategory;
        [SerializeField] private Text _categoryValue;
        [SerializeField] private Field _subject;
        [SerializeField] private Field _body;
        [SerializeField] private Field _email;
        [SerializeField] private Field _order;
        [SerializeField] private Field _target;
        [SerializeField] private Text _helpText;
        [SerializeField] private Text _helpNoteText;

        [Header("我的通報")]
        [SerializeField] private GameObject _listRoot;
        [SerializeField] private ScrollRect _listScroll;
        [SerializeField] private Transform _listItems;
        [SerializeField] private GameObject _pager;
        [SerializeField] private GameObject _btnPrev;
        [SerializeField] private GameObject _btnNext;
        [SerializeField] private Text _prevText;
        [SerializeField] private Text _nextText;
        [SerializeField] private Text _pagerText;

        [Header("詳情／次頁")]
        [SerializeField] private GameObject _detailRoot;
        [SerializeField] private ScrollRect _detailScroll;
        [SerializeField] private Transform _detailContent;
        [SerializeField] private GameObject _pageRoot;
        [SerializeField] private ScrollRect _pageScroll;
        [SerializeField] private Transform _pageContent;

        [Header("樣板：文字（Templates 底下，預設關閉）")]
        [SerializeField] private Text _tplHeading;   // 問題類型標題
        [SerializeField] private Text _tplTitle;     // 詳情頁標題、查無此通報
        [SerializeField] private Text _tplMuted;     // 載入中、載入失敗
        [SerializeField] private Text _tplError;     // 錯誤條文字
        [SerializeField] private Text _tplDetailId;  // 詳情頁單號
        [SerializeField] private Text _tplSubject;   // 詳情頁主旨
        [SerializeField] private Text _tplH5;        // 「您的描述」
        [SerializeField] private Text _tplResultTitle;
        [SerializeField] private Text _tplErrorTitle;
        [SerializeField] private Text _tplEmptyTitle;
        [SerializeField] private Text _tplResultText;
        [SerializeField] private Image _tplKept;
        [SerializeField] private Text _tplTip;

        [Header("樣板：組合（子節點名稱程式會找）")]
        [SerializeField] private RectTransform _tplListHeading;   // 我的通報・N
        [SerializeField] private RectTransform _tplCategoryRow;   // img_No + txt_Name
        [SerializeField] private RectTransform _tplReportCard;    // 我的通報 一張 card
        [SerializeField] private RectTransform _tplDetailMeta;    // 日期 + 狀態
        [SerializeField] private RectTransform _tplCategoryChip;  // 分類底灰膠囊
        [SerializeField] private RectTransform _tplCopyBox;      // 白底描述區塊
        [SerializeField] private RectTransform _tplTeamBox;      // 客服回覆 / 說明區塊
        [SerializeField] private RectTransform _tplSymbolOk;     // 通報已送出
        [SerializeField] private RectTransform _tplSymbolError;  // 錯誤圖示
        [SerializeField] private RectTransform _tplEmptyIcon;    // 空清單圖示
        [SerializeField] private RectTransform _tplTicketBox;    // 圓角 #單號
        [SerializeField] private RectTransform _tplStatusRow;    // 目前狀態 + 膠囊
        [SerializeField] private RectTransform _tplMailBox;      // 確認信已寄出
        [SerializeField] private RectTransform _tplErrorBox;     // 圓角驚嘆號錯誤列
        [SerializeField] private RectTransform _tplRetry;        // 重新載入

        /// <summary>
        /// The client gets a base-URL getter and a token resolver rather than fixed values. Its
        /// GameToken and IsSubmitting are read here to block requests and to choose the footer
        /// label.
        /// </summary>
        private readonly SupportApiClient _api = new(() => SupportApiClient.EnvironmentBaseUrl, SupportClientInfo.ResolveGameToken);
        /// <summary>
        /// Holds the form limits. Fields start from the limits object's own defaults and are
        /// overwritten when a categories response carries "limits". They set the input character
        /// limits, the validation minimums and the list page size.
        /// </summary>
        private readonly SupportLimits _limits = new();
        /// <summary>
        /// Filled only by a successful category load and searched by code through FindCategory.
        /// While it is empty, no category counts as selected.
        /// </summary>
        private readonly List<SupportCategory> _categories = new();

        /// <summary>
        /// Tracks which tab is highlighted. SubmitAsync reads it to switch back to the form tab if
        /// the player moved to the list while a submit was running.
        /// </summary>
        private bool _isReportTab = true;
        /// <summary>
        /// The page now shown. Async loads compare it after their await and drop the response if
        /// the player has navigated away.
        /// </summary>
        private Page _page;
        private string _categoriesLocale;
        /// <summary>
        /// Set while a category request is in flight. It blocks overlapping loads and makes the
        /// picker show "…" instead of the failure text.
        /// </summary>
        private bool _loadingCategories;
        /// <summary>
        /// Category code chosen in the picker. The empty string means none is chosen, and
        /// FindCategory returns null for it.
        /// </summary>
        private string _selectedCategory = "";
        /// <summary>
        /// Footer label X position read once in InitializeUI. UpdateFooter offsets from this base,
        /// so repeated page switches never add the arrow shift twice.
        /// </summary>
        private float _footerTextX;
        /// <summary>
        /// Page number the server reports for the current list; prev and next request one below or
        /// above it.
        /// </summary>
        private int _listPage = 1;
        private int _listTotalPages = 1;
        /// <summary>
        /// Incremented by each LoadTicketsAsync call. A response whose captured number no longer
        /// matches was overtaken by a newer request and is dropped.
        /// </summary>
        private int _listRequestSeq;
        /// <summary>
        /// Ticket whose detail was last requested. A detail response for any other ticket is
        /// ignored.
        /// </summary>
        private string _detailTicketNo;

        /// <summary>
        /// Tint for the chosen category row, and the two counter colours: below the limit and at or
        /// above it.
        /// </summary>
        private static readonly Color RowSelectedColor = new Color32(0xFF, 0xF1, 0xC8, 0xFF);
        private static readonly Color CounterColor = new Color32(0x91, 0xA1, 0xA8, 0xFF);
        private static readonly Color CounterFullColor = new Color32(0xA4, 0x5B, 0x6A, 0xFF);
        private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        /// <summary>
        /// Four groups of four digits joined by "-", which is AccountLength characters. For example
        /// "1234-5678-9012-3456" matches, while "1234567890123456" does not.
        /// </summary>
        private static readonly Regex AccountPattern = new(@"^\d{4}(-\d{4}){3}$");

        private const float DesignWidth = 1080f;
        private const float DesignHeight = 2400f;

        /// <summary>
        /// Pixels the footer label moves right on the form page, where the submit sprite carries
        /// its own arrow.
        /// </summary>
        private const float FooterArrowShift = 28f;

        // 錯誤回報列表徽章的貼底 Button 最小寬度為 134px；字串測量寬度另加內距。
        private const float ChipMinWidth = 134f;
        private const float ChipPadding = 44f;

        // 被檢舉玩家 ID 含分隔號共 19 碼。
        private const int AccountLength = 19;

        /// <summary>
        /// Localization key for the sprite shown at the bottom of every message page, loaded
        /// through LoadLocalizedSprite.
        /// </summary>
        private const string CardKeyKept = "03_ui_home_txt_settings_p_0343";

        // --- event hooks ------------------------------------------------------

        public void OnEventTrigger(SupportCenterEvent events)
        {
            // Only ShowCanvas and HideCanvas are handled; any other support-center event type is
            // ignored.
            switch (events.Type)
            {
                case SupportCenterEventType.ShowCanvas:
                    ShowCanvas();
                    break;
                case SupportCenterEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // When the lobby canvas is shown, this canvas hides so the two never stay open
            // together.
            if (events.Type == LobbyEventType.ShowCanvas)
            {
                HideCanvas();
            }
        }

        // --- canvas -----------------------------------------------------------

        public override void ShowCanvas()
        {
            // Texts are applied first because FitDesign only scales the page. SwitchTab(true) then
            // opens the form. The category load is started last and is not awaited, so the canvas
            // is usable while categories arrive.
            base.ShowCanvas();
            ApplyLocaleTexts();
            FitDesign();
            SwitchTab(true);
            LoadCategoriesAsync().Forget();
        }

        private void FitDesign()
        {
            // Exits when there is no design root or its parent is not a RectTransform. It also
            // exits when the parent has no positive size, for example before layout has run.
            if (_design == null || _design.parent is not RectTransform parent)
            {
                return;
            }

            var area = parent.rect.size;
            if (area.x <= 0f || area.y <= 0f)
            {
                return;
            }

            // Uniform scale, limited by the tighter axis. For example, a 1080×1920 parent gives
            // min(1.0, 0.8) = 0.8, so the whole design shrinks to fit the height and keeps its
            // aspect ratio.
            var fitted = Mathf.Min(area.x / DesignWidth, area.y / DesignHeight);
            _design.localScale = new Vector3(fitted, fitted, 1f);
        }

        // --- UI init ----------------------------------------------------------

        protected override void InitializeUI()
        {
            base.InitializeUI();

            if (_footerText != null)
            {
                _footerTextX = _footerText.rectTransform.anchoredPosition.x;
            }

            // Only subject and body show a live "length / limit" counter; the other fields have no
            // counter binding.
            BindCounter(_subject);
            BindCounter(_body);

            // 聯絡 Email：手機開鍵盤時顯示 `@`，不必先切換鍵盤；送出前再由 ValidateLocal 判斷格式。
            if (_email.Input != null)
            {
                _email.Input.contentType = InputField.ContentType.EmailAddress;
            }

            // 被檢舉玩家 ID 是 4×4 數字串，以 `-` 分隔；只收數字與分隔號。
            if (_target.Input != null)
            {
                // Standard content type plus the validator below let the player type digits and
                // dashes. Returning '\0' from onValidateInput rejects the character, so letters
                // and spaces never reach the text. The full pattern is checked later by
                // ValidateLocal.
                _target.Input.contentType = InputField.ContentType.Standard;
                _target.Input.characterLimit = AccountLength;
                _target.Input.onValidateInput = (_, _, c) => char.IsDigit(c) || c == '-' ? c : '\0';
            }

            // Applies the default limits now. LoadCategoriesAsync applies them again once the
            // server's limits arrive.
            ApplyLimits();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Bind replaces any handler already on a node's click component, so calling these
            // bindings again does not stack handlers.
            Bind(_btnClose, HideCanvas);
            Bind(_btnFooter, OnClickFooter);
            Bind(_btnCategory, ShowCategoriesPage);
            Bind(_tabReport.gameObject, () => SwitchTab(true));
            Bind(_tabList.gameObject, () =>
            {
                // The tab switch must come before the load. LoadTicketsAsync drops its response
                // unless the page is List after the await.
                SwitchTab(false);
                LoadTicketsAsync(1).Forget();
            });
            // No lower bound is needed here: LoadTicketsAsync raises anything below 1 to 1.
            // RenderTickets hides these buttons at the first and last page.
            Bind(_btnPrev, () => LoadTicketsAsync(_listPage - 1).Forget());
            Bind(_btnNext, () => LoadTicketsAsync(_listPage + 1).Forget());
        }

        // --- events -----------------------------------------------------------

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SupportCenterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SupportCenterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden; it is only opened by a support-center ShowCanvas event.
            HideCanvas();
        }

        // --- texts ------------------------------------------------------------

        private void ApplyLocaleTexts()
        {
            // Each call supplies a sheet id plus Chinese and English fallback texts. The texts are
            // re-applied on every ShowCanvas, so a language change shows on the next open.
            SetText(_headingText, Msg(33017, "客服中心", "Support Center"));
            SetText(_introText, Msg(33071, "有任何問題？\n我們會盡快為您處理！", "Have a question?\nWe're here to help!"));
            SetText(_stickyText, Msg(33072, "你的聲音\n讓學園變得更好！", "Your voice\nmakes us better!"));
            SetText(_dismissText, Msg(825, "點擊空白處關閉", "Tap outside to close."));
            CloseHintFlash.Attach(_dismissText);
            SetText(_tabReportText, Msg(33018, "問題回報", "Report an Issue"));
            SetText(_tabListText, Msg(33019, "我的通報", "My Reports"));
            SetText(_categoryTitle, Msg(33022, "問題類型", "Issue Type"));
            SetFieldTexts(_subject, Msg(33024, "問題標題", "Title"), Msg(33025, "請輸入問題標題", "Enter a short title"));
            SetFieldTexts(_body, Msg(33026, "詳細描述", "Details"), Msg(33027, "請詳細描述您遇到的問題，例如：發生的情況、出現的文字、發生時間等。", "Tell us what happened, what you expected, and when the issue occurred."));
            SetFieldTexts(_email, Msg(33031, "聯絡 Email", "Contact Email"), Msg(33077, "請輸入 Email", "Enter your email address"));
            SetFieldTexts(_order, Msg(33028, "訂單編號", "Order ID"), Msg(33029, "Google Play／App Store 收據上的訂單編號", "The order ID on your Google Play / App Store receipt"));
            SetFieldTexts(_target, Msg(33030, "被檢舉玩家 ID", "Reported Player ID"), Msg(33054, "請填寫被檢舉玩家 ID", "Please enter the reported player's ID."));
            SetText(_helpText, Msg(33078, "請填寫可收信的 Email", "Use an email address you can access."));
            SetText(_helpNoteText, Msg(33079, "需附截圖或後續聯繫時，請留 Email", "Add your email to send screenshots or get follow-ups."));
            SetText(_prevText, Msg(33060, "上一頁", "Previous"));
            SetText(_nextText, Msg(33061, "下一頁", "Next"));
            // Redraws the selected category name or the "select first" prompt in the current
            // language.
            RefreshCategoryValue();
        }

        private static void SetFieldTexts(Field field, string title, string placeholder)
        {
            SetText(field.Title, title);
            SetText(field.Placeholder, placeholder);
        }

        private static void SetText(Text text, string content)
        {
            if (text != null)
            {
                text.text = content;
            }
        }

        // --- tabs & pages -----------------------------------------------------

        private void SwitchTab(bool report)
        {
            // Highlights one tab and shows that tab's first page. The ticket list itself is not
            // loaded here; callers start LoadTicketsAsync themselves.
            _isReportTab = report;
            SetTab(_tabReport, report);
            SetTab(_tabList, !report);
            if (report)
            {
                ShowPage(Page.Form);
            }
            else
            {
                ShowPage(Page.List);
            }
        }

        private void SetTab(RectTransform tab, bool selected)
        {
            // Tabs with no Image component keep their sprite unchanged.
            var image = tab != null ? tab.GetComponent<Image>() : null;
            if (image != null)
            {
                image.sprite = selected ? _tabSelectedSprite : _tabUnselectedSprite;
            }
        }

        private void ShowPage(Page page)
        {
            // Exactly one of the four roots stays active. The chosen scroll view jumps back to the
            // top, and the footer is refreshed for the new page.
            _page = page;
            _formRoot.SetActive(page == Page.Form);
            _pageRoot.SetActive(page == Page.Categories || page == Page.Success || page == Page.Message);
            _listRoot.SetActive(page == Page.List);
            _detailRoot.SetActive(page == Page.Detail);
            var scroll = page switch
            {
                Page.Form => _formScroll,
                Page.List => _listScroll,
                Page.Detail => _detailScroll,
                _ => _pageScroll,
            };
            if (scroll != null)
            {
                // A normalized vertical position of 1 is the top of a Unity ScrollRect.
                scroll.verticalNormalizedPosition = 1f;
            }

            UpdateFooter();
        }

        private void UpdateFooter()
        {
            if (_footerText == null)
            {
                return;
            }

            // On the form page the label depends on the client's submitting flag, so it reads
            // "Submitting…" when the form is reopened during a request. Detail falls to the
            // default, "back to list".
            _footerText.text = _page switch
            {
                Page.Form => _api.IsSubmitting ? Msg(33035, "送出中…", "Submitting…") : Msg(33033, "送出通報", "Submit"),
                Page.Categories => Msg(33075, "返回表單", "Back"),
                Page.Success => Msg(33041, "查看通報", "My Reports"),
                Page.Message => Msg(33076, "返回", "Back"),
                Page.List => Msg(33074, "新增通報", "New Report"),
                _ => Msg(33048, "返回列表", "Back"),
            };

            if (_footerImage != null)
            {
                // Form uses the submit art, Message uses the error art, and Success and List share
                // the "next" art. Categories and Detail get the back art.
                _footerImage.sprite = _page switch
                {
                    Page.Form => _footerSubmitSprite,
                    Page.Message => _footerErrorSprite,
                    Page.Success or Page.List => _footerNextSprite,
                    _ => _footerBackSprite,
                };
            }

            // 送出鈕底圖自帶箭頭，文字要位移讓開，其餘頁面不位移
            var shift = _page == Page.Form ? FooterArrowShift : 0f;
            var rect = _footerText.rectTransform;
            var position = rect.anchoredPosition;
            position.x = _footerTextX + shift;
            rect.anchoredPosition = position;
        }

        private void OnClickFooter()
        {
            // Form submits. Categories and Message return to the form. Success opens the list at
            // page 1. List starts a new report on the form. Detail returns to the list page
            // already drawn.
            switch (_page)
            {
                case Page.Form:
                    SubmitAsync().Forget();
                    break;
                case Page.Categories:
                case Page.Message:
                    ShowPage(Page.Form);
                    break;
                case Page.Success:
                    SwitchTab(false);
                    LoadTicketsAsync(1).Forget();
                    break;
                case Page.List:
                    SwitchTab(true);
                    break;
                case Page.Detail:
                    ShowPage(Page.List);
                    break;
            }
        }

        // --- form -------------------------------------------------------------

        private void BindCounter(Field field)
        {
            if (field?.Input == null)
            {
                return;
            }

            // Recounts on every edit, including edits made in code such as ClearForm setting the
            // text to "".
            field.Input.onValueChanged.AddListener(_ => RefreshCounter(field));
        }

        private static void RefreshCounter(Field field)
        {
            if (field?.Counter == null || field.Input == null)
            {
                return;
            }

            // A limit of 0 means no limit, so the counter goes blank. For example, limit 50 and 50
            // characters typed shows "50 / 50" in the full colour, while 12 characters shows "12 /
            // 50" in the normal colour.
            var limit = field.Input.characterLimit;
            var length = field.Input.text.Length;
            field.Counter.text = limit > 0 ? $"{length} / {limit}" : "";
            field.Counter.color = limit > 0 && length >= limit ? CounterFullColor : CounterColor;
        }

        private void ApplyLimits()
        {
            // Email and order get a maximum length but no counter. The target ID field keeps its
            // fixed AccountLength from InitializeUI.
            SetLimit(_subject, _limits.SubjectMax);
            SetLimit(_body, _limits.BodyMax);
            SetLimit(_email, _limits.EmailMax);
            SetLimit(_order, _limits.OrderIdMax);
            RefreshCounter(_subject);
            RefreshCounter(_body);
        }

        private static void SetLimit(Field field, int limit)
        {
            if (field?.Input != null)
            {
                field.Input.characterLimit = limit;
            }
        }

        // --- categories -------------------------------------------------------

        private async UniTaskVoid LoadCategoriesAsync()
        {
            // A second call while one is in flight returns at once. It does not wait for or repeat
            // the running load.
            if (_loadingCategories)
            {
                return;
            }

            _loadingCategories = true;
            try
            {
                var locale = SupportClientInfo.Locale;
                var response = await _api.GetCategoriesAsync(locale);
                // A destroyed Unity object compares equal to null, so this stops any drawing after
                // the canvas has been destroyed during the request. The finally block still runs.
                if (this == null)
                {
                    return;
                }

                // Continues only when the response is OK and carries a JSON object. Any other
                // outcome logs the status and leaves the earlier categories and limits untouched.
                if ((response.Ok ? response.Json : null) is not { } body)
                {
                    // 寫給開發者看的訊息不翻譯
                    Debug.LogWarning($"[CanvasSupportCenter] 抓分類失敗 HTTP {response.Code}：{response.Text}");
                    return;
                }

                // Limits are applied before the categories are replaced, so the input caps follow
                // the server's values in the same pass.
                _limits.Apply(body["limits"] as JObject);
                ApplyLimits();

                _categories.Clear();
                _categories.AddRange(SupportApiClient.ParseCategories(body));
                _categoriesLocale = locale;
                // Clears a selection whose code is no longer in the new list, so ApplyCategory
                // hides the order and target fields that belonged to it.
                if (FindCategory(_selectedCategory) == null)
                {
                    _selectedCategory = "";
                }

                ApplyCategory();
            }
            finally
            {
                // The flag is cleared before the redraw so that ShowCategoriesPage picks the right
                // text. An empty list now shows the failure text with a retry button instead of
                // "…".
                _loadingCategories = false;
                // 分類是背景載入，玩家可能已經進了「問題類型」頁；要補畫一次，
                // 否則清單恆空就永遠停在「…」
                if (this != null && _page == Page.Categories)
                {
                    ShowCategoriesPage();
                }
            }
        }

        private void ShowCategoriesPage()
        {
            // The picker is rebuilt from scratch on each call, so calling it again after a load
            // simply redraws the rows.
            ClearChildren(_pageContent);
            AddSpace(_pageContent, 18f);
            AddText(_tplHeading, _pageContent, Msg(33022, "問題類型", "Issue Type"));
            AddSpace(_pageContent, 18f);

            if (_categories.Count == 0)
            {
                // With no categories, "…" shows during a load and a failure message otherwise.
                AddText(_tplMuted, _pageContent, _loadingCategories ? "…" : Msg(33057, "載入失敗", "Failed to load"));
                if (!_loadingCategories)
                {
                    // LoadCategoriesAsync sets the loading flag before its first await. The redraw
                    // right after it therefore shows "…", and the load's finally block draws the
                    // result.
                    AddRetry(_pageContent, () =>
                    {
                        LoadCategoriesAsync().Forget();
                        ShowCategoriesPage();
                    });
                }
            }

            for (var i = 0; i < _categories.Count; i++)
            {
                var entry = _categories[i];
                var row = Spawn(_tplCategoryRow, _pageContent);
                // Highlights the row matching the current selection; other rows keep the template
                // colour.
                if (entry.Code == _selectedCategory)
                {
                    row.GetComponent<Image>().color = RowSelectedColor;
                }

                // Rows are numbered from 1 with two digits, so the first row reads "01" and the
                // tenth reads "10".
                SetChildText(row, "img_No/txt_No", $"{i + 1:00}");
                SetChildText(row, "txt_Name", entry.Name);
                // Picking a row stores its code, shows or hides the extra fields, and returns to
                // the form in one tap.
                Bind(row.gameObject, () =>
                {
                    _selectedCategory = entry.Code;
                    ApplyCategory();
                    ShowPage(Page.Form);
                });
            }

            // ShowPage is called after the rows are built, so the scroll reset to the top applies
            // to the new content.
            ShowPage(Page.Categories);
        }

        private void ApplyCategory()
        {
            var entry = FindCategory(_selectedCategory);
            if (_order.Root != null)
            {
                // The order ID row appears only for a selected category that requires an order ID,
                // and the player ID row only for one that requires a target. With no selection
                // both are hidden.
                _order.Root.SetActive(entry is { RequireOrderId: true });
            }

            if (_target.Root != null)
            {
                _target.Root.SetActive(entry is { RequireTarget: true });
            }

            RefreshCategoryValue();
        }

        private void RefreshCategoryValue()
        {
            if (_categoryValue == null)
            {
                return;
            }

            var entry = FindCategory(_selectedCategory);
            // Shows the chosen category's name, or the "select an issue type first" prompt when
            // nothing matches.
            _categoryValue.text = entry != null
                ? entry.Name
                : Msg(33034, "請先選擇問題類型", "Select an issue type first");
        }

        private SupportCategory FindCategory(string code)
        {
            // Null and empty codes never match a category, which is how "no selection" is
            // represented.
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            foreach (var entry in _categories)
            {
                if (entry.Code == code)
                {
                    return entry;
                }
            }

            return null;
        }

        // --- submit -----------------------------------------------------------

        private async UniTaskVoid SubmitAsync()
        {
            // Ignores taps while the client reports a submit in progress.
            if (_api.IsSubmitting)
            {
                return;
            }

            // A local validation message stops the submit before any request and shows that one
            // message on the error page.
            var message = ValidateLocal();
            if (message != null)
            {
                ShowMessagePage(Msg(33081, "請確認填寫內容", "Check Your Details"), null, message);
                return;
            }

            // The body is sent as typed; its trimmed form is used only when validating.
            var json = new JObject
            {
                ["category_code"] = _selectedCategory,
                ["body"] = _body.Input.text,
                ["diagnostic"] = SupportClientInfo.BuildDiagnostic(SupportClientInfo.ResolvePlayerId()),
            };
            // Subject and contact email are optional. They are added only when non-blank after
            // trimming.
            var subject = _subject.Input.text.Trim();
            if (!string.IsNullOrEmpty(subject))
            {
                json["subject"] = subject;
            }

            var email = _email.Input.text.Trim();
            if (!string.IsNullOrEmpty(email))
            {
                json["contact_email"] = email;
            }

            // Order ID and target account are sent only for categories that require them. Text
            // left in a hidden field is never sent.
            var entry = FindCategory(_selectedCategory);
            if (entry is { RequireOrderId: true })
            {
                json["order_id"] = _order.Input.text.Trim();
            }

            if (entry is { RequireTarget: true })
            {
                json["target_account"] = _target.Input.text.Trim();
            }

            // Sets the label directly because no page change happens until the response arrives.
            // The next ShowPage restores the normal label.
            _footerText.text = Msg(33035, "送出中…", "Submitting…");
            // The request is cancelled through the token if this component is destroyed. The null
            // check that follows still guards the lines after the await.
            var response = await _api.SubmitTicketAsync(json, null, this.GetCancellationTokenOnDestroy());
            if (this == null)
            {
                return;
            }

            // If the player moved to the list tab during the submit, the report tab is restored so
            // the result page appears under the matching tab.
            if (!_isReportTab)
            {
                SwitchTab(true);
            }

            if (response.Ok)
            {
                var data = response.Json;
                ClearForm();
                // The form is cleared only on success. The email was read before clearing so the
                // success page can still show it, and the status label falls back to the raw
                // status and then to "".
                ShowSuccessPage(data?.Value<string>("ticket_no") ?? "", data?.Value<string>("status_label") ?? data?.Value<string>("status") ?? "", email);
            }
            else
            {
                ShowSubmitError(response);
            }
        }

        private string ValidateLocal()
        {
            // Checks run in a fixed order and the first failure is returned. With no category
            // chosen, nothing else is checked.
            if (FindCategory(_selectedCategory) == null)
            {
                return Msg(33034, "請先選擇問題類型", "Select an issue type first");
            }

            // PlayerId、token 備援都拿不到 → 下一步會 422／401；請玩家重開遊戲，免得硬送
            if (SupportClientInfo.ResolvePlayerId() <= 0 || string.IsNullOrEmpty(_api.GameToken))
            {
                return Msg(33056, "送出失敗，請稍後再試", "Submission failed. Please try again later.");
            }

            var body = _body.Input.text.Trim();
            // An empty body fails even when BodyMin is 0. With BodyMin 10, a body of "  short  "
            // trims to 5 characters and fails.
            if (body.Length == 0 || body.Length < _limits.BodyMin)
            {
                return BodyTooShort();
            }

            var subject = _subject.Input.text.Trim();
            // The subject is optional: blank passes, but anything typed must reach SubjectMin.
            if (subject.Length > 0 && subject.Length < _limits.SubjectMin)
            {
                return SubjectLengthInvalid();
            }

            var email = _email.Input.text.Trim();
            if (email.Length == 0 && _limits.EmailRequired)
            {
                return EmailRequired();
            }

            // A typed email must match EmailPattern even when the server does not require an
            // email.
            if (email.Length > 0 && !EmailPattern.IsMatch(email))
            {
                return EmailInvalid();
            }

            var entry = FindCategory(_selectedCategory);
            if (entry != null && entry.RequireOrderId && string.IsNullOrEmpty(_order.Input.text.Trim()))
            {
                return Msg(33053, "儲值問題必須提供訂單編號", "An order ID is required for purchase issues.");
            }

            // The player ID must match the full four-group pattern; an ID of 19 digits with no
            // dashes fails here.
            if (entry != null && entry.RequireTarget && !AccountPattern.IsMatch(_target.Input.text.Trim()))
            {
                return Msg(33054, "請填寫被檢舉玩家 ID", "Please enter the reported player's ID.");
            }

            return null;
        }

        private void ClearForm()
        {
            // Resets the selection as well as every input. ApplyCategory then hides the order and
            // target rows and restores the prompt.
            _selectedCategory = "";
            foreach (var field in new[] { _subject, _body, _email, _order, _target })
            {
                if (field?.Input != null)
                {
                    field.Input.text = "";
                }
            }

            ApplyCategory();
        }

        private void ShowSubmitError(SupportResponse response)
        {
            var body = response.Json;
            // Account block. A server-given message is used when present; otherwise the text
            // depends on whether the block has an end time.
            if (response.Code == 403 && response.Error == "BLOCKED")
            {
                // sheet 33063–33066：白話一句；有 blocked_until 帶回去、沒有就說請來信
                var blockedUntil = body?.Value<string>("blocked_until") ?? "";
                var noTime = string.IsNullOrEmpty(blockedUntil);
                var message = body?.Value<string>("message");
                if (string.IsNullOrEmpty(message))
                {
                    message = noTime
                        ? Msg(33065, "您的通報功能目前受限。若有需要協助的問題，請來信 contact@support.example。", "Reporting is currently unavailable for your account. Please email contact@support.example if you need help.")
                        : Msg(33064, "您的通報功能暫時受限，請稍後再試。若有急需協助的問題，請來信 contact@support.example。", "Reporting is temporarily unavailable for your account. Please try again later, or email contact@support.example if you need urgent help.");
                }

                // When blocked_until parses, the third line shows it in local time as yyyy/MM/dd
                // HH:mm. An unparsable value produces a null line, which ShowMessagePage skips.
                ShowMessagePage(
                    Msg(33063, "通報功能暫時受限", "Reporting Temporarily Unavailable"),
                    message,
                    noTime ? null : (DateTime.TryParse(blockedUntil, out var until) ? Msg(33066, "預計恢復時間：{t}", "Expected to resume: {t}").Replace("{t}", until.ToLocalTime().ToString("yyyy/MM/dd HH:mm")) : null));
                return;
            }

            if (response.Code == 429)
            {
                // The body's retry_after_seconds takes precedence over the client's RetryAfterSec.
                // For example, 3600 seconds shows the local clock time one hour from now. At 0 or
                // less, only the mailbox line is listed.
                var seconds = body?.Value<int?>("retry_after_seconds") ?? response.RetryAfterSec;
                var retry = seconds > 0 ? Msg(33066, "預計恢復時間：{t}", "Expected to resume: {t}").Replace("{t}", DateTime.Now.AddSeconds(seconds).ToString("yyyy/MM/dd HH:mm")) : null;
                ShowMessagePage(Msg(33082, "今日通報已達上限", "Daily Report Limit"), Msg(33055, "今日通報次數已達上限，請明天再試或直接來信客服信箱。", "You've reached today's limit. Please try again tomorrow, or email us directly."),
                    retry == null ? new[] { "contact@support.example" } : new[] { retry, "contact@support.example" });
                return;
            }

            // Field errors are listed only for 422 responses that carry a "fields" object. A 422
            // without it falls through to the generic failure.
            if (response.Code == 422 && body?["fields"] is JObject fields)
            {
                // 422 逐欄位列出錯誤，重複的只列一次；沒有可辨識的欄位就當成送出失敗
                var errors = new List<string>();
                foreach (var pair in fields)
                {
                    // Maps each field to a localized line and drops empty or repeated lines. Two
                    // fields that both map to "this field is required" therefore show that line
                    // once.
                    var message = DescribeField(pair.Key, pair.Value?.ToString());
                    if (!string.IsNullOrEmpty(message) && !errors.Contains(message))
                    {
                        errors.Add(message);
                    }
                }

                // When no field maps to a message, the code continues to the logged generic
                // failure.
                if (errors.Count > 0)
                {
                    ShowMessagePage(Msg(33081, "請確認填寫內容", "Check Your Details"), null, errors.ToArray());
                    return;
                }
            }

            // Every other failure is logged with its status code and text, and the player sees
            // only the generic failure title.
            Debug.LogWarning($"[CanvasSupportCenter] 送出失敗 HTTP {response.Code}：{response.Text}");
            ShowMessagePage(Msg(33056, "送出失敗，請稍後再試", "Submission failed. Please try again later."), null);
        }

        private string DescribeField(string field, string code)
        {
            // Priority matters. An email field always gets an email message. The category-rule
            // codes come before the field-name rules, and the generic "required" only covers
            // REQUIRED or TOO_SHORT* codes on other fields; anything else maps to null.
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            if (field == "contact_email")
            {
                return code == "REQUIRED" ? EmailRequired() : EmailInvalid();
            }

            if (code == "REQUIRED_FOR_PAYMENT")
            {
                return Msg(33053, "儲值問題必須提供訂單編號", "An order ID is required for purchase issues.");
            }
            if (code == "REQUIRED_FOR_REPORT")
            {
                return Msg(33054, "請填寫被檢舉玩家 ID", "Please enter the reported player's ID.");
            }

            // Either server name for the reported player field maps to the same player ID prompt,
            // whatever its code.
            if (field == "target_account" || field == "target_player_id")
            {
                return Msg(33054, "請填寫被檢舉玩家 ID", "Please enter the reported player's ID.");
            }
            if (field == "subject")
            {
                return SubjectLengthInvalid();
            }
            if (field == "body")
            {
                return BodyTooShort();
            }

            // For example, field "order_id" with code "REQUIRED" lands here and shows "This field
            // is required.".
            if (code == "REQUIRED" || code.StartsWith("TOO_SHORT"))
            {
                return Msg(33051, "此欄位必填", "This field is required.");
            }

            return null;
        }

        private string SubjectLengthInvalid()
        {
            // Fills both placeholders from the current limits. With limits 2 and 50, the English
            // text reads "Use 2–50 characters.".
            return Msg(33080, "請輸入{min}–{max}個字", "Use {min}–{max} characters.")
                .Replace("{min}", _limits.SubjectMin.ToString())
                .Replace("{max}", _limits.SubjectMax.ToString());
        }

        private static string BodyTooShort()
        {
            return Msg(33052, "請描述您遇到的問題", "Please describe the issue.");
        }

        private static string EmailRequired()
        {
            // Joins the field name and the required message with an ASCII colon in English and a
            // full-width colon otherwise.
            return Msg(33031, "聯絡 Email", "Contact Email") + (SupportClientInfo.IsEn ? ": " : "：") + Msg(33051, "此欄位必填", "This field is required.");
        }

        private static string EmailInvalid()
        {
            return Msg(33050, "Email 格式不正確，請確認後再送出", "Please enter a valid email address.");
        }

        private void ShowSuccessPage(string ticketNo, string statusLabel, string email)
        {
            ClearChildren(_pageContent);
            // Fixed spacer heights lay out the result page top to bottom: icon, title, text,
            // ticket box and status row.
            AddSpace(_pageContent, 109f);
            Spawn(_tplSymbolOk, _pageContent);
            AddSpace(_pageContent, 14f);
            AddText(_tplResultTitle, _pageContent, Msg(33020, "通報已送出", "Report Submitted"));
            AddSpace(_pageContent, 22f);
            AddText(_tplResultText, _pageContent, Msg(33036, "我們已收到您的通報", "We've received your report"));
            AddSpace(_pageContent, 26f);

            var ticket = Spawn(_tplTicketBox, _pageContent);
            // The ticket number is shown with a "#" prefix; an empty number still shows "#".
            SetChildText(ticket, "img_Box/txt_No", "#" + ticketNo);

            AddSpace(_pageContent, 7f);
            var status = Spawn(_tplStatusRow, _pageContent);
            var statusLabelText = SetChildText(status, "txt_Label", Msg(33037, "目前狀態", "Status"));
            if (statusLabelText != null)
            {
                // The label box is set to the width its text prefers, so each language gets a box
                // that fits its label.
                statusLabelText.rectTransform.sizeDelta = new Vector2(statusLabelText.preferredWidth, statusLabelText.rectTransform.sizeDelta.y);
            }

            SetChip(status, "img_Chip", statusLabel);

            // The confirmation-mail box and the attachment tip are drawn only when the player
            // entered an email.
            if (!string.IsNullOrEmpty(email))
            {
                AddSpace(_pageContent, 12f);
                var mail = Spawn(_tplMailBox, _pageContent);
                SetChildText(mail, "txt_Title", Msg(33038, "確認信已寄出", "Confirmation email sent"));
                SetChildText(mail, "txt_Body", Msg(33085, "請查看您填寫的信箱與垃圾郵件匣。", "Check your inbox and spam folder."));
                SetChildText(mail, "txt_Email", email);

                AddSpace(_pageContent, 6f);
                AddText(_tplTip, _pageContent, Msg(33040, "有截圖或錄影嗎？直接回覆我們寄給您的確認信並夾帶檔案即可。", "Have a screenshot or video? Just reply to our confirmation email with the file attached."));
            }

            ShowPage(Page.Success);
        }

        private void ShowMessagePage(string title, string note, params string[] errors)
        {
            // Shared by local validation errors, account blocks, rate limits and server failures,
            // so the page is rebuilt on each call.
            ClearChildren(_pageContent);
            AddSpace(_pageContent, 201f);
            Spawn(_tplSymbolError, _pageContent);
            AddSpace(_pageContent, 13f);
            AddText(_tplErrorTitle, _pageContent, title);

            if (!string.IsNullOrEmpty(note))
            {
                AddSpace(_pageContent, 24f);
                AddText(_tplResultText, _pageContent, note);
            }

            RectTransform box = null;
            // Null and empty lines are skipped. The error box is created only for the first real
            // line, so a call with no usable lines draws no empty box.
            foreach (var error in errors)
            {
                if (string.IsNullOrEmpty(error))
                {
                    continue;
                }

                if (box == null)
                {
                    AddSpace(_pageContent, 31f);
                    box = Spawn(_tplErrorBox, _pageContent);
                }

                AddText(_tplError, box, "• " + error);
            }

            AddSpace(_pageContent, 37f);
            var kept = Spawn(_tplKept, _pageContent);
            // The sprite arrives through a callback. The null check covers a clone that a later
            // rebuild of _pageContent already destroyed.
            LoadLocalizedSprite(CardKeyKept, sprite =>
            {
                if (kept != null)
                {
                    kept.sprite = sprite;
                }
            });

            ShowPage(Page.Message);
        }

        // --- ticket list ------------------------------------------------------

        private async UniTaskVoid LoadTicketsAsync(int page)
        {
            // Requested pages below 1 are raised to 1. The pager is hidden until a response
            // decides whether it is needed.
            page = Mathf.Max(1, page);
            // Captured before the await; a later call to this method changes the shared counter
            // and voids this one.
            var seq = ++_listRequestSeq;
            ClearChildren(_listItems);
            if (_pager != null)
            {
                _pager.SetActive(false);
            }

            // Without a token the list shows the failure row at once and no request is sent.
            if (string.IsNullOrEmpty(_api.GameToken))
            {
                ShowListFailed(page);
                return;
            }

            AddText(_tplMuted, _listItems, "…");

            var response = await _api.GetTicketsAsync(SupportClientInfo.Locale, page, _limits.PageSize);
            // The response is dropped if the canvas was destroyed, the player left the list page,
            // or a newer list request started. For example, two quick taps on next give sequence
            // numbers 3 and 4, and the reply for 3 is ignored.
            if (this == null || _page != Page.List || seq != _listRequestSeq)
            {
                return;
            }

            ClearChildren(_listItems);
            if ((response.Ok ? response.Json : null) is not { } body)
            {
                Debug.LogWarning($"[CanvasSupportCenter] 讀取我的通報失敗 HTTP {response.Code}：{response.Text}");
                ShowListFailed(page);
                return;
            }

            RenderTickets(body, page);
        }

        private void RenderTickets(JObject body, int page)
        {
            // The server's page and total take precedence; the total is kept at least 1 so the
            // pager maths has a valid range.
            _listPage = body.Value<int?>("page") ?? page;
            _listTotalPages = Mathf.Max(1, body.Value<int?>("total_pages") ?? 1);

            // A missing or empty "items" array shows the empty-state block, and the pager stays
            // hidden.
            if (body["items"] is not JArray items || items.Count == 0)
            {
                // 空狀態：上方留白後放圖示與說明
                AddSpace(_listItems, 360f);
                Spawn(_tplEmptyIcon, _listItems);
                AddSpace(_listItems, 55f);
                AddText(_tplEmptyTitle, _listItems, Msg(33043, "目前沒有通報紀錄", "No reports yet"));
                AddSpace(_listItems, 22f);
                AddText(_tplResultText, _listItems, Msg(33083, "需要幫忙時，隨時向我們回報。", "Need a hand? We're here to help."));
                return;
            }

            AddSpace(_listItems, 9f);
            var heading = Spawn(_tplListHeading, _listItems);
            SetChildText(heading, "txt_Title", Msg(33019, "我的通報", "My Reports"));
            // The count badge shows the server's total across all pages. It falls back to the
            // number of items on this page.
            SetChildText(heading, "img_Count/txt_Count", (body.Value<int?>("total") ?? items.Count).ToString());
            foreach (var raw in items)
            {
                if (raw is JObject entry)
                {
                    var ticketNo = entry.Value<string>("ticket_no") ?? "";
                    // 卡片間距 15
                    AddSpace(_listItems, 15f);
                    var card = Spawn(_tplReportCard, _listItems);
                    SetChip(card, "img_Chip", entry.Value<string>("status_label") ?? entry.Value<string>("status") ?? "");
                    SetChildText(card, "txt_Time", SupportClientInfo.FormatDate(entry.Value<string>("created_at")));
                    SetChildText(card, "txt_Subject", entry.Value<string>("subject") ?? "");
                    SetChildText(card, "txt_No", "#" + ticketNo);
                    // Each card captures its own ticket number, so tapping a card opens that
                    // ticket's detail. Items that are not JSON objects are skipped without a card.
                    Bind(card.gameObject, () => LoadDetailAsync(ticketNo).Forget());
                }
            }

            // The pager appears only for more than one page. Prev is hidden on page 1 and next on
            // the last page; for example, page 2 of 3 shows both.
            if (_pager != null && _listTotalPages > 1)
            {
                _pager.SetActive(true);
                _btnPrev.SetActive(_listPage > 1);
                _btnNext.SetActive(_listPage < _listTotalPages);
                if (_pagerText != null)
                {
                    _pagerText.text = Msg(33062, "第 {p} / {t} 頁", "Page {p} of {t}").Replace("{p}", _listPage.ToString()).Replace("{t}", _listTotalPages.ToString());
                }
            }
        }

        private void ShowListFailed(int page)
        {
            ClearChildren(_listItems);
            AddSpace(_listItems, 34f);
            AddText(_tplMuted, _listItems, Msg(33084, "目前無法載入，請稍後再試。", "Please try again later."));
            // Retry repeats the same page number that failed.
            AddRetry(_listItems, () => LoadTicketsAsync(page).Forget());
        }

        // --- ticket detail ----------------------------------------------------

        private async UniTaskVoid LoadDetailAsync(string ticketNo)
        {
            // An empty ticket number is ignored; no page change occurs.
            if (string.IsNullOrEmpty(ticketNo))
            {
                return;
            }

            // Recorded before switching pages. A response for an earlier ticket then fails the
            // check after the await.
            _detailTicketNo = ticketNo;
            ClearChildren(_detailContent);
            ShowPage(Page.Detail);

            if (string.IsNullOrEmpty(_api.GameToken))
            {
                ShowDetailFailed(ticketNo);
                return;
            }

            AddText(_tplMuted, _detailContent, "…");

            var response = await _api.GetTicketAsync(ticketNo, SupportClientInfo.Locale);
            // Drawing stops if the canvas was destroyed, the detail page was left, or another
            // ticket was opened during the request.
            if (this == null || _page != Page.Detail || _detailTicketNo != ticketNo)
            {
                return;
            }

            ClearChildren(_detailContent);
            if ((response.Ok ? response.Json : null) is not { } body)
            {
                // 404 and 403 show "report not found" with no retry. Other failures are logged and
                // get a retry button.
                if (response.Code == 404 || response.Code == 403)
                {
                    AddText(_tplTitle, _detailContent, Msg(33059, "查無此通報", "Report not found"));
                    return;
                }

                Debug.LogWarning($"[CanvasSupportCenter] 讀取詳情失敗 HTTP {response.Code}：{response.Text}");
                ShowDetailFailed(ticketNo);
                return;
            }

            RenderDetail(body);
        }

        private void ShowDetailFailed(string ticketNo)
        {
            ClearChildren(_detailContent);
            AddText(_tplMuted, _detailContent, Msg(33084, "目前無法載入，請稍後再試。", "Please try again later."));
            AddRetry(_detailContent, () => LoadDetailAsync(ticketNo).Forget());
        }

        private void RenderDetail(JObject data)
        {
            // V11 詳情：標題置中在上方；內容自上而下 — 日期／狀態、#單號、主旨、「您的描述」＋內容、「客服團隊」說明
            AddSpace(_detailContent, 21f);
            AddText(_tplTitle, _detailContent, Msg(33021, "通報詳情", "Report Details"));
            AddSpace(_detailContent, 17f);

            var meta = Spawn(_tplDetailMeta, _detailContent);
            SetChip(meta, "img_Chip", data.Value<string>("status_label") ?? data.Value<string>("status") ?? "");
            SetChildText(meta, "txt_Time", SupportClientInfo.FormatDate(data.Value<string>("created_at")));

            AddSpace(_detailContent, 19f);
            AddText(_tplDetailId, _detailContent, "#" + data.Value<string>("ticket_no"));

            AddSpace(_detailContent, 25f);
            AddText(_tplSubject, _detailContent, data.Value<string>("subject") ?? "");

            // 回應帶 category_name 時接分類膠囊、沒帶就不畫
            var categoryName = data.Value<string>("category_name");
            if (!string.IsNullOrEmpty(categoryName))
            {
                AddSpace(_detailContent, 16f);
                SetChip(Spawn(_tplCategoryChip, _detailContent), "img_Chip", categoryName);
            }

            // Tracks whether the "Your Report" heading is already drawn. Only the first reply not
            // from SUPPORT gets it, after a larger gap, and later customer replies get the normal
            // spacing.
            var customer = false;
            if (data["replies"] is JArray replies)
            {
                foreach (var raw in replies)
                {
                    if (raw is not JObject reply)
                    {
                        continue;
                    }

                    var text = reply.Value<string>("body") ?? "";
                    // Replies from SUPPORT go in team boxes. Any other "from" value, including a
                    // missing one, is drawn as the customer's own text.
                    if (reply.Value<string>("from") == "SUPPORT")
                    {
                        AddSpace(_detailContent, 19f);
                        AddTeamBox(text);
                    }
                    else
                    {
                        if (!customer)
                        {
                            AddSpace(_detailContent, 38f);
                            AddText(_tplH5, _detailContent, Msg(33045, "您的描述", "Your Report"));
                            AddSpace(_detailContent, 20f);
                            customer = true;
                        }
                        else
                        {
                            AddSpace(_detailContent, 19f);
                        }

                        SetChildText(Spawn(_tplCopyBox, _detailContent), "txt_Body", text);
                    }
                }
            }

            AddSpace(_detailContent, 19f);
            // Added after the replies on every detail page, even one with no replies.
            AddTeamBox(Msg(33047, "客服的回覆同時會寄到您的信箱。若需要補充資訊，請直接回覆客服信件，本頁面僅供查看處理進度。", "Replies are also sent to your email. To add more information, reply directly to our email — this page is for tracking progress only."));
        }

        private void AddTeamBox(string body)
        {
            var box = Spawn(_tplTeamBox, _detailContent);
            SetChildText(box, "txt_Title", Msg(33046, "客服團隊", "Support Team"));
            SetChildText(box, "txt_Body", body);
        }

        // --- helpers ----------------------------------------------------------

        private static string Msg(int msgId, string zh, string en) => SupportClientInfo.Text(msgId, zh, en);

        private static void Bind(GameObject node, Action onClick)
        {
            if (node == null)
            {
                return;
            }

            // Reuses an existing ClickEvent, otherwise adds a ClickEventWithSound. Assigning
            // OnClickCall replaces the previous handler rather than adding a second one.
            var click = node.GetComponent<ClickEvent>();
            if (click == null)
            {
                click = node.AddComponent<ClickEventWithSound>();
            }

            click.OnClickCall = onClick;
        }

        private static T Spawn<T>(T template, Transform parent) where T : Component
        {
            // Templates are stored inactive, so each clone is switched on after it is created
            // under the parent.
            var clone = Instantiate(template, parent);
            clone.gameObject.SetActive(true);
            // 複製體放進滾動區時掛上淡入淡出
            ApplyScrollFade(clone, parent);
            return clone;
        }

        /// <summary>
        /// 動態複製體掛上滾動淡入淡出：向上找最近的 ScrollRect，以其 viewport 為範圍；找不到就不掛。
        /// </summary>
        private static void ApplyScrollFade(Component clone, Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            // Looks upward from the parent, including inactive objects. Content outside any scroll
            // view gets no fade.
            var scroll = parent.GetComponentInParent<ScrollRect>(true);
            if (scroll == null)
            {
                return;
            }

            ScrollFadeController.ApplyTo(scroll.viewport, clone);
        }

        private Text AddText(Text template, Transform parent, string content)
        {
            var clone = Spawn(template, parent);
            clone.text = content;
            return clone;
        }

        private static void AddSpace(Transform parent, float height)
        {
            // The spacer copies the parent's layer. Its LayoutElement min and preferred heights
            // make the gap only when the parent arranges its children with a layout group.
            var node = new GameObject("space", typeof(RectTransform), typeof(LayoutElement)) { layer = parent.gameObject.layer };
            node.transform.SetParent(parent, false);
            var layout = node.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;
        }

        private void AddRetry(Transform parent, Action onClick)
        {
            // The row is bound through its "btn_Retry" child. If the template has no such child,
            // the text stays unset and the row does nothing on tap.
            var row = Spawn(_tplRetry, parent);
            SetChildText(row, "btn_Retry/txt_Retry", Msg(33058, "重新載入", "Retry"));
            var button = row.Find("btn_Retry");
            if (button != null)
            {
                Bind(button.gameObject, onClick);
            }
        }

        private static Text SetChildText(Transform root, string path, string content)
        {
            // Paths are relative to the clone, for example "img_No/txt_No". A missing node or Text
            // is skipped and null is returned, so callers must check before using the result.
            var node = root.Find(path);
            var text = node != null ? node.GetComponent<Text>() : null;
            if (text != null)
            {
                text.text = content;
            }

            return text;
        }

        /// <summary>
        /// 膠囊徽章：依實際文字寬度加內距貼緊，至少 134px。
        /// </summary>
        private static void SetChip(Transform root, string chipPath, string content)
        {
            if (root.Find(chipPath) is not RectTransform chip)
            {
                return;
            }

            var text = chip.GetComponentInChildren<Text>(true);
            if (text == null)
            {
                return;
            }

            text.text = content;
            // The chip width is the text width plus ChipPadding, but never below ChipMinWidth. For
            // example, text 60 wide gives max(134, 104) = 134, and text 120 wide gives 164.
            chip.sizeDelta = new Vector2(Mathf.Max(ChipMinWidth, text.preferredWidth + ChipPadding), chip.sizeDelta.y);
        }

        private static void ClearChildren(Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            // Walks from the last child to the first and destroys each child's GameObject, leaving
            // the parent itself in place.
            for (var i = parent.childCount - 1; i >= 0; i--)
            {
                Destroy(parent.GetChild(i).gameObject);
            }
        }
    }
}
