/*
 * Renders one row of a recyclable mailbox list, either a mail card or the end-of-list hint card,
 * and reports its own height. Initialize wires the click handlers once, and RegisterEvent stores
 * the owner's callbacks. ConfigureCell then fills the header, picks the first valid attachment for
 * the summary icon and sets the right-side status. When the row is expanded, it lays out the
 * detail rows top-down, accumulating a y offset that becomes Height and the LayoutElement's
 * preferred height. Toggle and claim clicks only forward the current mail to the owner, which
 * decides expansion and passes it back on the next ConfigureCell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 信箱列表項目。整個物件即一個 ScrollRect cell，高度由內容決定。
    /// </summary>
    public class MailItem : MonoBehaviour, PolyAndCode.UI.ICell
    {
        /// <summary>
        /// Height of a collapsed card. LayoutDetail also uses it as the y of the divider row, so
        /// the detail area starts directly below the header.
        /// </summary>
        public const float COLLAPSED_HEIGHT = 224.0f;
        /// <summary>
        /// Fixed height given to the cell when ConfigureHint turns it into the end-of-list hint.
        /// </summary>
        public const float HINT_HEIGHT = 79f;
        const string TIME_FORMAT = "yyyy/MM/dd HH:mm";
        const string COLOR_ACCENT = "#668899"; // 藍灰：主標題/操作按鈕
        const string COLOR_CLAIMED = "#898989"; // 灰：已領取狀態
        /// <summary>
        /// Layout offsets are in pixels measured downward from the cell top. SetRow negates them
        /// into anchoredPosition, and LayoutDetail and SetGrid add them up to place each row.
        /// </summary>
        const float MESSAGE_Y = 250f;
        const float MESSAGE_GAP = 8f;
        const float TIME_ROW_HEIGHT = 42f;
        const float ATTACH_HEADER_GAP = 13f;
        const float GRID_OFFSET = 74f;
        const float GRID_LEFT = 69f;
        const float GRID_STEP_X = 188f;
        const float GRID_STEP_Y = 156f;
        const float GRID_CELL_HEIGHT = 135f;
        const int GRID_COLUMNS = 4;
        const float ACTIONS_GAP = 5f;
        const float ACTIONS_HEIGHT = 93f;
        const float ACTIONS_BOTTOM = 20f;
        const float COLLAPSE_GAP = 22f;
        const float COLLAPSE_HEIGHT = 64f;
        const float RECEIVED_GAP = 35f;
        const float RECEIVED_HEIGHT = 63f;
        const float DETAIL_BOTTOM = 16f;
        const float HINT_LINE_GAP = 18f;
        const float HINT_LINE_MARGIN = 10f;
        const float HINT_CARD_PNG_PAD = 23f;
        const float HINT_LINE_PNG_PAD = 24f;

        /// <summary>
        /// Tint for expired season-coin icons. SetFirstAttachment applies it only to unclaimed
        /// mail.
        /// </summary>
        static readonly Color EXPIRED_ICON_COLOR = new Color(0.45f, 0.45f, 0.45f, 1f);

        [SerializeField] LayoutElement _layoutElement;
        [SerializeField] GameObject _card;
        [SerializeField] GameObject _btnToggle;

        [Header("抬頭")]
        [SerializeField] Text _txtType;
        [SerializeField] Text _txtDate;
        [SerializeField] Text _txtTitle;
        [SerializeField] Text _txtSubtitle;
        [SerializeField] GameObject _itemFrame;
        [SerializeField] Image _imgItemIcon;
        [SerializeField] GameObject _noAttachmentIcon;
        [SerializeField] Text _txtItemCount;

        [Header("右側狀態")]
        [SerializeField] Text _txtStatus;
        [SerializeField] GameObject _expand;
        [SerializeField] Text _txtExpand;
        [SerializeField] GameObject _claimedButton;
        [SerializeField] Text _txtClaimedButton;

        [Header("展開區")]
        [SerializeField] GameObject _detail;
        [SerializeField] RectTransform _rowLine;
        [SerializeField] RectTransform _rowMessage;
        [SerializeField] Text _txtMessage;
        [SerializeField] RectTransform _rowGetTime;
        [SerializeField] Text _txtGetTime;
        [SerializeField] RectTransform _rowDeadline;
        [SerializeField] Text _txtDeadline;
        [SerializeField] RectTransform _rowAttachHeader;
        [SerializeField] Text _txtAttachTitle;
        [SerializeField] RectTransform _grid;
        [SerializeField] MailAwardItem _gridCellTemplate;
        [SerializeField] RectTransform _rowActions;
        [SerializeField] GameObject _btnGet;
        [SerializeField] Text _txtGet;
        [SerializeField] RectTransform _rowCollapse;
        [SerializeField] GameObject _btnCollapse;
        [SerializeField] Text _txtCollapse;
        [SerializeField] RectTransform _rowReceived;
        [SerializeField] Text _txtReceived;

        [Header("列表尾端提示")]
        [SerializeField] GameObject _hint;
        [SerializeField] Image _imgHintCard;
        [SerializeField] RectTransform _hintLineLeft;
        [SerializeField] RectTransform _hintLineRight;

        /// <summary>
        /// Owner callbacks set by RegisterEvent. Each may be null, because every invocation uses
        /// the null-conditional operator.
        /// </summary>
        Action<MailDataInfo> _toggleCallBack;
        Action<MailDataInfo> _awardGetCallBack;
        /// <summary>
        /// Given a mail ID, returns the prize lines of a claimed record. SetGrid uses it instead of
        /// the mail's own lists.
        /// </summary>
        Func<int, List<MailRecordDetailPrizesInfo>> _recordPrizes;
        /// <summary>
        /// The mail currently shown. It is null while the cell is the hint, which stops the toggle
        /// and claim clicks from forwarding anything.
        /// </summary>
        MailDataInfo _data;
        bool _isExpanded;
        bool _isInitialized;
        Color _colorAccent;
        Color _colorClaimed;
        /// <summary>
        /// Identifies the attachment behind the summary icon: a prize ID, or otherwise an item
        /// name. When both are empty, a click on the item frame acts as a toggle instead.
        /// </summary>
        int _firstPrizeId;
        string _firstItemName;

        /// <summary>
        /// Pool of grid cells that only grows. It is reused across configurations, and unused
        /// entries are hidden at the end of SetGrid.
        /// </summary>
        readonly List<MailAwardItem> _gridCells = new List<MailAwardItem>();
        /// <summary>
        /// Merged award lines, cleared and refilled on every SetGrid call. A prize entry has a
        /// nonzero prizeId; an item entry has prizeId 0 and a type and ID.
        /// </summary>
        readonly List<(int prizeId, string prizeType, string itemId, int amount)> _awardBuffer
            = new List<(int prizeId, string prizeType, string itemId, int amount)>();

        public MailDataInfo Data => _data;

        /// <summary>
        /// Starts at the collapsed height so the list has a value before the first ConfigureCell.
        /// </summary>
        public float Height { get; private set; } = COLLAPSED_HEIGHT;

        /// <summary>
        /// Call this before ConfigureCell, because the colors it parses and the hidden template are
        /// used there. A second call returns early, so handlers are not assigned again.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            ColorUtility.TryParseHtmlString(COLOR_ACCENT, out _colorAccent);
            ColorUtility.TryParseHtmlString(COLOR_CLAIMED, out _colorClaimed);

            // The header toggle and the collapse button in the detail area both lead to the same
            // toggle callback.
            _btnToggle.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickToggle;
            _btnCollapse.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickToggle;
            _btnGet.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAwardGet;
            _itemFrame.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickItemFrame;

            // The template stays inactive, so only its clones from GetGridCell ever show in the
            // grid.
            _gridCellTemplate.gameObject.SetActive(false);
            _isInitialized = true;
        }

        public void RegisterEvent(
            Action<MailDataInfo> toggle,
            Action<MailDataInfo> award,
            Func<int, List<MailRecordDetailPrizesInfo>> recordPrizes
        )
        {
            _toggleCallBack = toggle;
            _awardGetCallBack = award;
            _recordPrizes = recordPrizes;
        }

        /// <summary>
        /// Recycled cells get this call on each reuse, so every visible element is reset here
        /// rather than assumed from an earlier mail.
        /// </summary>
        public void ConfigureCell(MailDataInfo data, bool isExpanded)
        {
            _data = data;
            _isExpanded = isExpanded;

            _card.SetActive(true);
            _hint.SetActive(false);

            _txtType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8172");
            // A record shows when it was claimed; other mail shows its start time. FormatTime
            // returns empty for a timestamp of zero or less.
            _txtDate.text = FormatTime(_data.IsRecord ? _data.GetTime : _data.StartTime);

            // A missing or empty message list yields null, and then the title, subtitle and detail
            // text are all empty.
            MailMessage message = MailTextFormatter.SelectMessage(_data.Message);
            string content = message != null ? MailTextFormatter.Format(message.Content) : string.Empty;
            _txtTitle.text = message != null ? MailTextFormatter.Format(message.Title) : string.Empty;
            // The collapsed subtitle previews only the first line of the body, and records show
            // none.
            _txtSubtitle.text = _data.IsRecord ? string.Empty : FirstLine(content);

            SetFirstAttachment();
            SetStatus();

            _detail.SetActive(_isExpanded);
            // Full layout runs only when expanded. Otherwise the detail stays hidden and the cell
            // keeps its fixed collapsed height.
            Height = _isExpanded ? LayoutDetail(content) : COLLAPSED_HEIGHT;
            _layoutElement.preferredHeight = Height;
        }

        /// <summary>
        /// 列表尾端的提示卡，獨立成單一 cell，不套信件卡型。
        /// </summary>
        public void ConfigureHint(Sprite hintCard)
        {
            // Clearing the mail makes the toggle and claim clicks do nothing while the hint is
            // shown.
            _data = null;
            _isExpanded = false;

            _card.SetActive(false);
            _hint.SetActive(true);

            if (hintCard != null)
            {
                _imgHintCard.sprite = hintCard;
                // SetNativeSize runs before the rect width is read below, so the line widths
                // follow the new sprite's size.
                _imgHintCard.SetNativeSize();
            }

            // 兩條橫線填滿卡片兩側的剩餘寬度。
            float innerWidth = ((RectTransform)transform).rect.width;
            float cardWidth = _imgHintCard.rectTransform.rect.width - HINT_CARD_PNG_PAD;
            // Example: cell width 1000 and card rect 423 give cardWidth 400, then (1000 − 400) / 2
            // − 18 − 10 = 272, plus the 24 PNG pad gives 296. Max clamps before the pad is added,
            // so a very narrow cell still gets 24.
            float lineWidth = Mathf.Max(0f, (innerWidth - cardWidth) / 2f - HINT_LINE_GAP - HINT_LINE_MARGIN) + HINT_LINE_PNG_PAD;
            _hintLineLeft.sizeDelta = new Vector2(lineWidth, _hintLineLeft.sizeDelta.y);
            _hintLineRight.sizeDelta = new Vector2(lineWidth, _hintLineRight.sizeDelta.y);

            Height = HINT_HEIGHT;
            _layoutElement.preferredHeight = Height;
        }

        void OnClickToggle()
        {
            if (_data != null)
            {
                _toggleCallBack?.Invoke(_data);
            }
        }

        void OnClickAwardGet()
        {
            if (_data != null)
            {
                _awardGetCallBack?.Invoke(_data);
            }
        }

        /// <summary>
        /// Without a valid attachment the frame behaves like the toggle button. Otherwise it opens
        /// item info, passing the item name only when there is no prize ID.
        /// </summary>
        void OnClickItemFrame()
        {
            if (_firstPrizeId == 0 && string.IsNullOrEmpty(_firstItemName))
            {
                OnClickToggle();
                return;
            }
            Singleton<BaseCreate>.Inst.ShowItemInfo(
                _firstPrizeId,
                _firstPrizeId != 0 ? null : _firstItemName,
                null,
                null,
                null,
                false,
                ItemInfoButtonState.None,
                false
            );
        }

        /// <summary>
        /// Right-side state. A record shows the claimed button when collapsed and claimed-status
        /// text when expanded. Other mail shows the expand hint only when it is collapsed and has
        /// no attachments, and shows the status text whenever it has attachments.
        /// </summary>
        void SetStatus()
        {
            bool hasAttachment = HasAttachment(_data);

            _claimedButton.SetActive(_data.IsRecord && !_isExpanded);
            _expand.SetActive(!_data.IsRecord && !hasAttachment && !_isExpanded);
            _txtStatus.gameObject.SetActive(_data.IsRecord ? _isExpanded : hasAttachment);

            if (_data.IsRecord)
            {
                _txtClaimedButton.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("79");
                // In the record case the status text copies the claimed button's localized text,
                // so both read the same.
                _txtStatus.text = _txtClaimedButton.text;
                _txtStatus.color = _colorClaimed;
            }
            else
            {
                _txtExpand.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("32190");
                _txtStatus.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("725");
                _txtStatus.color = _colorAccent;
            }
        }

        /// <summary>
        /// Resets the summary icon, then shows the first attachment that resolves in its table.
        /// Prize IDs are checked before items, and entries missing from PrizeTable or ItemTable are
        /// skipped. If nothing resolves, the no-attachment icon is shown instead.
        /// </summary>
        void SetFirstAttachment()
        {
            _firstPrizeId = 0;
            _firstItemName = null;
            SetItemIcon(null);
            _imgItemIcon.color = Color.white;
            _txtItemCount.text = string.Empty;

            // 顯示第一個有效附件
            if (_data.PrizeIDs != null)
            {
                foreach (MailPrizeAward prize in _data.PrizeIDs)
                {
                    if (Singleton<PrizeTable>.Inst.FindDataByID(prize.PrizeID) == null)
                    {
                        continue;
                    }
                    _firstPrizeId = prize.PrizeID;
                    Singleton<ResourceService>.Inst.SetPrizeIcon(_imgItemIcon, prize.PrizeID, OnSkinIconLoaded);
                    // The icon is visible only if a sprite is already set. OnSkinIconLoaded checks
                    // this again when the load callback fires.
                    _imgItemIcon.enabled = _imgItemIcon.sprite != null;
                    SetItemCount(prize.Amount);
                    _noAttachmentIcon.SetActive(false);
                    return;
                }
            }
            if (_data.Items != null)
            {
                foreach (MailItemAward item in _data.Items)
                {
                    ItemClass itemData = Singleton<ItemTable>.Inst.FindDataByType(item.PrizeType, item.TargetID);
                    if (itemData == null)
                    {
                        continue;
                    }
                    _firstItemName = itemData.ITEM_NAME;
                    SetItemCount(item.Amount);
                    // 過期球場幣淡化顯示（已領紀錄不淡化）
                    _imgItemIcon.color = !_data.IsRecord
                        && Singleton<SeasonTable>.Inst.IsExpiredSeasonCoin(item.PrizeType, item.TargetID, SeasonTime.NowMs())
                        ? EXPIRED_ICON_COLOR : Color.white;
                    _noAttachmentIcon.SetActive(false);
                    if (item.PrizeType == "SkillCurrency")
                    {
                        // Captures the mail being configured. A late icon callback is ignored if
                        // the cell was destroyed (Unity's this == null) or has since been reused
                        // for another mail.
                        MailDataInfo owner = _data;
                        Singleton<ResourceService>.Inst.GetSkillIconByType(item.PrizeType, item.TargetID, (Sprite sprite) =>
                        {
                            if (this == null || owner != _data) return;
                            SetItemIcon(sprite);
                        });
                    }
                    else
                    {
                        Singleton<ResourceService>.Inst.SetItemIcon(_imgItemIcon, item.PrizeType, item.TargetID, OnSkinIconLoaded);
                        _imgItemIcon.enabled = _imgItemIcon.sprite != null;
                    }
                    return;
                }
            }
            _noAttachmentIcon.SetActive(true);
        }

        /// <summary>換圖時先取消舊的圖示載入，避免回呼覆蓋。</summary>
        void SetItemIcon(Sprite sprite)
        {
            Singleton<ResourceService>.Inst.CancelItemIcon(_imgItemIcon);
            _imgItemIcon.sprite = sprite;
            _imgItemIcon.enabled = sprite != null;
        }

        void OnSkinIconLoaded(bool isAvatar)
        {
            _imgItemIcon.enabled = _imgItemIcon.sprite != null;
        }

        void SetItemCount(int amount)
        {
            // Amounts of zero or less leave the count blank instead of showing "x0".
            _txtItemCount.text = amount > 0 ? $"x{MailAwardItem.FormatCount(amount)}" : string.Empty;
        }

        /// <summary>展開區逐列定位（跳過未啟用列），回傳值即 cell 高度。</summary>
        float LayoutDetail(string content)
        {
            SetRow(_rowLine, COLLAPSED_HEIGHT);

            _txtMessage.text = content;
            // Measured height is at least one line, so an empty message still reserves a row.
            float messageHeight = MeasureHeight(_txtMessage, content);
            _txtMessage.rectTransform.sizeDelta = new Vector2(_txtMessage.rectTransform.sizeDelta.x, messageHeight);
            SetRow(_rowMessage, MESSAGE_Y);
            float y = MESSAGE_Y + messageHeight;

            bool hasAttachment = HasAttachment(_data);
            bool hasGetTime = !_data.IsRecord && _data.StartTime > 0;
            // A deadline appears only on unclaimed mail that has attachments and a positive end
            // time.
            bool hasDeadline = !_data.IsRecord && hasAttachment && _data.EndTime > 0;
            // One gap separates the message from the time rows, and it is added only if at least
            // one of them will show.
            if (hasGetTime || hasDeadline)
            {
                y += MESSAGE_GAP;
            }
            _rowGetTime.gameObject.SetActive(hasGetTime);
            if (hasGetTime)
            {
                _txtGetTime.text = FormatTimeLabel("7214", _data.StartTime);
                SetRow(_rowGetTime, y);
                y += TIME_ROW_HEIGHT;
            }
            _rowDeadline.gameObject.SetActive(hasDeadline);
            if (hasDeadline)
            {
                _txtDeadline.text = FormatTimeLabel("7215", _data.EndTime);
                SetRow(_rowDeadline, y);
                y += TIME_ROW_HEIGHT;
            }

            // The grid depends on cells that stayed active after filling, not on the raw lists.
            // Nothing shown means no header and no grid space.
            int awardCount = SetGrid();
            bool showGrid = awardCount > 0;
            _rowAttachHeader.gameObject.SetActive(showGrid);
            _grid.gameObject.SetActive(showGrid);
            if (showGrid)
            {
                _txtAttachTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8173");
                float headerY = y + ATTACH_HEADER_GAP;
                SetRow(_rowAttachHeader, headerY);
                SetRow(_grid, headerY + GRID_OFFSET);
                // Ceiling division: 5 awards give (5 + 3) / 4 = 2 rows, and 4 awards give 1.
                int rows = (awardCount + GRID_COLUMNS - 1) / GRID_COLUMNS;
                // Every row but the last adds a full step. The last adds only the cell height, so
                // no trailing gap is included.
                y = (headerY + GRID_OFFSET) + (rows - 1) * GRID_STEP_Y + GRID_CELL_HEIGHT;
            }

            // At most one bottom row shows: claim for unclaimed mail with attachments, collapse
            // for mail without attachments, received for records. Claimed non-record mail shows
            // none, so its height ends at the grid bottom.
            bool showGet = !_data.IsRecord && !_data.GetState && hasAttachment;
            bool showCollapse = !_data.IsRecord && !hasAttachment;
            bool showReceived = _data.IsRecord;
            _rowActions.gameObject.SetActive(showGet);
            _rowCollapse.gameObject.SetActive(showCollapse);
            _rowReceived.gameObject.SetActive(showReceived);
            if (showGet)
            {
                _txtGet.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("81");
                y += MailItem.ACTIONS_GAP;
                SetRow(_rowActions, y);
                y += MailItem.ACTIONS_HEIGHT + ACTIONS_BOTTOM;
            }
            else if (showCollapse)
            {
                _txtCollapse.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("32191");
                y = y + COLLAPSE_GAP;
                SetRow(_rowCollapse, y);
                y += COLLAPSE_HEIGHT + DETAIL_BOTTOM;
            }
            else if (showReceived)
            {
                _txtReceived.text = FormatTimeLabel("7213", _data.GetTime);
                y += RECEIVED_GAP;
                SetRow(_rowReceived, y);
                y += RECEIVED_HEIGHT + DETAIL_BOTTOM;
            }

            return y;
        }

        /// <summary>依資料生成附件格，相同道具合併，回傳顯示中的附件數。</summary>
        int SetGrid()
        {
            _awardBuffer.Clear();
            if (_data.IsRecord)
            {
                List<MailRecordDetailPrizesInfo> prizes = _recordPrizes?.Invoke(_data.MailID);
                if (prizes != null)
                {
                    foreach (IGrouping<(string PrizeType, string ItemID), MailRecordDetailPrizesInfo> group in
                             prizes.GroupBy(p => p.PrizeType == "GammaCoin" ? (p.PrizeType, "1") : (p.PrizeType, p.TargetID)))
                    {
                        _awardBuffer.Add((0, group.Key.PrizeType, group.Key.ItemID, group.Sum(p => p.Amount)));
                    }
                }
            }
            else
            {
                if (_data.PrizeIDs != null)
                {
                    foreach (IGrouping<int, MailPrizeAward> group in _data.PrizeIDs.GroupBy(p => p.PrizeID))
                    {
                        _awardBuffer.Add((group.Key, null, null, group.Sum(p => p.Amount)));
                    }
                }
                if (_data.Items != null)
                {
                    foreach (IGrouping<(string PrizeType, string ItemID), MailItemAward> group in
                             _data.Items.GroupBy(i => i.PrizeType == "GammaCoin" ? (i.PrizeType, "1") : (i.PrizeType, i.TargetID)))
                    {
                        _awardBuffer.Add((0, group.Key.PrizeType, group.Key.ItemID, group.Sum(i => i.Amount)));
                    }
                }
            }

            int activeCount = 0;
            for (int i = 0; i < _awardBuffer.Count; i++)
            {
                MailAwardItem cell = GetGridCell(i);
                var award = _awardBuffer[i];
                if (award.prizeId != 0)
                {
                    cell.SetPrizeAwardInfo(award.prizeId, award.amount);
                }
                else
                {
                    // The last argument is true only for unclaimed mail, the same condition under
                    // which the summary icon may be dimmed as expired.
                    cell.SetItemAwardInfo(award.prizeType, award.itemId, award.amount, !_data.IsRecord);
                }
                // Only cells still active after filling take a slot, so an inactive one leaves no
                // gap. Example: the sixth active cell (activeCount 5) lands at column 1, row 1,
                // which is x 69 + 188 = 257 and y −156.
                if (cell.gameObject.activeSelf)
                {
                    ((RectTransform)cell.transform).anchoredPosition = new Vector2(GRID_LEFT + (activeCount % GRID_COLUMNS) * GRID_STEP_X, -(activeCount / GRID_COLUMNS) * GRID_STEP_Y);
                    activeCount++;
                }
            }
            // Pool cells beyond this mail's award count are hidden, not destroyed, so a later mail
            // with more awards can reuse them.
            for (int i = _awardBuffer.Count; i < _gridCells.Count; i++)
            {
                _gridCells[i].gameObject.SetActive(false);
            }
            return activeCount;
        }

        /// <summary>
        /// Clones the hidden template until the requested index exists, names each clone by its
        /// pool index, and wires its click to the cell's own ClickAward.
        /// </summary>
        MailAwardItem GetGridCell(int index)
        {
            while (_gridCells.Count <= index)
            {
                MailAwardItem cell = Instantiate(_gridCellTemplate, _grid);
                cell.name = $"{_gridCellTemplate.name} ({_gridCells.Count})";
                cell.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = cell.ClickAward;
                _gridCells.Add(cell);
            }
            return _gridCells[index];
        }

        /// <summary>
        /// Keeps the row's x and places it y pixels down from the top, because anchoredPosition
        /// grows upward.
        /// </summary>
        static void SetRow(RectTransform row, float y)
        {
            row.anchoredPosition = new Vector2(row.anchoredPosition.x, -y);
        }

        /// <summary>
        /// Lays the text out at its current rect width with no height limit. The result is divided
        /// by pixelsPerUnit so it is in the same units as sizeDelta, and it is never less than one
        /// line.
        /// </summary>
        static float MeasureHeight(Text text, string content)
        {
            TextGenerationSettings settings = text.GetGenerationSettings(new Vector2(text.rectTransform.rect.width, 0));
            TextGenerator generator = text.cachedTextGeneratorForLayout;
            float contentHeight = generator.GetPreferredHeight(content, settings) / text.pixelsPerUnit;
            float lineHeight = generator.GetPreferredHeight(" ", settings) / text.pixelsPerUnit;
            return Mathf.Max(contentHeight, lineHeight);
        }

        /// <summary>
        /// Checks only whether the lists are non-empty. Entries that fail table lookup still count,
        /// unlike in SetFirstAttachment and SetGrid.
        /// </summary>
        static bool HasAttachment(MailDataInfo data)
        {
            return (data.PrizeIDs != null && data.PrizeIDs.Count > 0) || (data.Items != null && data.Items.Count > 0);
        }

        /// <summary>
        /// Cuts at the first '\n' and trims a trailing '\r', so CRLF text loses no visible
        /// character. Text without a newline is returned whole.
        /// </summary>
        static string FirstLine(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }
            int breakIndex = content.IndexOf('\n');
            return breakIndex >= 0 ? content.Substring(0, breakIndex).TrimEnd('\r') : content;
        }

        /// <summary>
        /// Reads the timestamp as milliseconds since the Unix epoch and shows it in device-local
        /// time. Zero or negative values give an empty string.
        /// </summary>
        static string FormatTime(long timestamp)
        {
            return timestamp <= 0 ? string.Empty : DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime.ToString(TIME_FORMAT);
        }

        /// <summary>
        /// A label containing "{" gets the time inserted through named formatting. Any other label
        /// has the time appended, and a null label counts as empty.
        /// </summary>
        static string FormatTimeLabel(string key, long timestamp)
        {
            string label = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key) ?? string.Empty;
            string value = FormatTime(timestamp);
            return label.Contains("{") ? LocalizationMGR.FormatNamed(label, value) : label + value;
        }

        const float DETAIL_LINE_Y = 224f;
    }
}
