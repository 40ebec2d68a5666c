/*
 * Shows a pop-up card that previews one account level's prizes. Show keeps only the PrizeSettings
 * that AccountUpLvRewardSlot.IsValid accepts, and fills in the title, the score subtitle and the
 * close label. It then lays the slots out in a centred grid and grows the card to fit them.
 * Initialize must run first: it records the card's designed height, wires the mask and the close
 * button to Hide, and hides both the template and the card. Slots are cloned from the template on
 * demand and kept in _slots for reuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.UI;
using Utility.Singleton;

namespace Lobby
{
    public class AccountUpLvRewardPreview : MonoBehaviour
    {
        private const string LOC_KEY_TITLE = "31643";
        private const string LOC_KEY_SCORE = "8501";
        private const string LOC_KEY_SCORE_FALLBACK = "31604";
        private const int COLUMN_COUNT = 5;
        private const float CELL_SIZE = 172f;
        private const float COLUMN_STEP = 167f;
        private const float ROW_STEP = 170f;
        private const float SUBTITLE_TO_GRID = 76f;
        private const string LOC_KEY_CLOSE = "7061";
        private const float CONTENT_TOP = 106f;
        private const float CONTENT_BOTTOM_INSET = 24f;
        private const float SUBTITLE_TEXT_INSET = 20f;
        private const float MIN_SECTION_GAP = 45f;

        [SerializeField]
        private RectTransform _rectCard;
        [SerializeField]
        private Text _txtTitle;
        [SerializeField]
        private RectTransform _rectSubtitle;
        [SerializeField]
        private Text _txtSubtitle;
        [SerializeField]
        private AccountUpLvRewardSlot _slotTemplate;
        [SerializeField]
        private GameObject _objMask;
        [SerializeField]
        private RectTransform _rectClose;
        [SerializeField]
        private Text _txtClose;

        public bool IsShow => gameObject.activeSelf;

        private readonly List<AccountUpLvRewardSlot> _slots = new List<AccountUpLvRewardSlot>();
        private readonly List<PrizeSetting> _validSettings = new List<PrizeSetting>();
        private bool _isInitialized;
        /// <summary>
        /// The card never shrinks below this designed height, which Initialize reads once.
        /// </summary>
        private float _baseCardHeight;

        public void Initialize()
        {
            if (_isInitialized)
                return;

            _isInitialized = true;
            _baseCardHeight = _rectCard.rect.height;
            _objMask.AddComponent<ClickEventWithSound>().OnClickCall = Hide;
            _rectClose.gameObject.AddComponent<ClickEventWithSound>().OnClickCall = Hide;
            _rectClose.gameObject.AddComponent<ButtonScaleEffect>();
            _slotTemplate.gameObject.SetActive(false);
            gameObject.SetActive(false);
        }

        public void Show(AccountLevelInfo info)
        {
            if (info == null)
                return;

            CollectValidSettings(info);
            // With nothing valid to show, the card is not opened and keeps its earlier content.
            if (_validSettings.Count == 0)
                return;

            _txtTitle.text = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TITLE);
            // N0 with the invariant culture groups thousands with commas and drops decimals, so
            // 1234567 becomes 1,234,567.
            var scoreText = info.SumStr.ToString("N0", CultureInfo.InvariantCulture);
            var scoreLabel = LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_SCORE, scoreText);
            // If the first key gives null or empty text, the fallback key formats the same score.
            if (string.IsNullOrEmpty(scoreLabel))
                scoreLabel = LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_SCORE_FALLBACK, scoreText);
            _txtSubtitle.text = scoreLabel;
            _txtClose.text = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_CLOSE);
            LayoutRewards();
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void CollectValidSettings(AccountLevelInfo info)
        {
            _validSettings.Clear();
            if (info.PrizeSettings == null)
                return;

            for (var i = 0; i < info.PrizeSettings.Count; ++i)
            {
                if (AccountUpLvRewardSlot.IsValid(info.PrizeSettings[i]))
                    _validSettings.Add(info.PrizeSettings[i]);
            }
        }

        private void LayoutRewards()
        {
            var count = _validSettings.Count;
            // Ceiling division: 7 slots give (7 + 4) / 5 = 2 rows.
            var rowCount = (count + COLUMN_COUNT - 1) / COLUMN_COUNT;
            // Grid height is the 56 offset of the first row, one ROW_STEP for each extra row, and
            // one cell. Two rows give 56 + 170 + 172 = 398.
            var gridHeight = 56f + ROW_STEP * (rowCount - 1) + CELL_SIZE;
            var closeHeight = _rectClose.rect.height;
            var cardWidth = _rectCard.rect.width;
            var requiredCardHeight = CONTENT_TOP + CONTENT_BOTTOM_INSET + gridHeight + closeHeight;
            // The card keeps its designed height unless the content plus three minimum gaps of 45
            // needs more. With a close button 80 high, 106 + 24 + 398 + 80 = 608, so the card is
            // at least 743.
            var cardHeight = Mathf.Max(_baseCardHeight, requiredCardHeight + MIN_SECTION_GAP * 3f);
            _rectCard.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, cardHeight);
            // Spare height is split into three equal gaps: above the subtitle, between the grid
            // and the close button, and below the close button along with the bottom inset. With a
            // 743 card, the gap is 45, the subtitle sits 131 below the top and the close button
            // 594.
            var sectionGap = (cardHeight - requiredCardHeight) / 3f;
            var sectionTop = CONTENT_TOP + sectionGap;
            var subtitleOriginY = sectionTop - SUBTITLE_TEXT_INSET;
            _rectSubtitle.anchoredPosition = new Vector2(_rectSubtitle.anchoredPosition.x, -subtitleOriginY);
            _rectClose.anchoredPosition = new Vector2(
                _rectClose.anchoredPosition.x,
                -(sectionTop + gridHeight + sectionGap));

            // The grid starts a fixed 76 below the subtitle origin, at 207 in the example.
            // Positions are measured down from the top and stored as negative y.
            var gridTop = subtitleOriginY + SUBTITLE_TO_GRID;

            for (var i = 0; i < count; ++i)
            {
                var row = i / COLUMN_COUNT;
                var column = i % COLUMN_COUNT;

                // Each row is centred on its own: a full row spans five columns, and a short last
                // row spans only its remaining slots.
                var columns = Mathf.Min(COLUMN_COUNT, count - row * COLUMN_COUNT);
                var gridWidth = CELL_SIZE + COLUMN_STEP * (columns - 1);
                var firstColumnCenter = (cardWidth - gridWidth) * 0.5f + CELL_SIZE * 0.5f;
                // Example with 7 slots on a card 900 wide: slot 5 starts row 1, which has 2
                // columns and a width of 172 + 167 = 339. Its first centre is then 366.5, its x is
                // 366.5 - 86 = 280.5, and its y is 207 + 170 = 377.
                var x = firstColumnCenter + COLUMN_STEP * column - CELL_SIZE * 0.5f;
                var y = gridTop + ROW_STEP * row;
                var slot = AcquireSlot(i);
                slot.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, -y);
                slot.Bind(_validSettings[i], AccountUpLvType.Prize);
            }

            // Slots left over from a longer earlier list are hidden, not destroyed.
            for (var i = count; i < _slots.Count; ++i)
                _slots[i].gameObject.SetActive(false);
        }

        private AccountUpLvRewardSlot AcquireSlot(int index)
        {
            if (index >= _slots.Count)
            {
                // Clones share the template's parent. Initialize(null) gives them a frame click
                // that does nothing.
                var slot = UnityEngine.Object.Instantiate(_slotTemplate, _slotTemplate.transform.parent);
                slot.Initialize(null);
                _slots.Add(slot);
            }

            var result = _slots[index];
            result.gameObject.SetActive(true);
            return result;
        }
    }
}
