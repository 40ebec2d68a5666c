/*
 * Renders one horizontal result bar: a label plus an overflow rect whose width scales with the
 * attack value, and two filled images inside it for the hit share and the hit-minus-blocked share.
 * Initialize must run first, since InitializeUI caches the child components every other method
 * touches and reads the rect's starting width as the full-scale width. SetData and SetBarrierData
 * compute the text and three ratios, and Refresh pushes them to the UI. A barrier value above zero
 * makes the bar clickable, and each click toggles an extra tip line through OnPointerClick.
 */
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility
{
    public class ResultDataActor : MonoBehaviour, IPointerClickHandler
    {
        private const string MessageIdBarrierTip = "8457";
        private const string MessageIdBlocked = "8455";
        private const string BlockedTextColor = "#7A7A7A";
        private const int SubTextSize = 22;

        private RectTransform _imgOverflow;
        private Image _imgOverflowImage;
        private Image _imgBlock;
        private RectTransform _imgBlockRect;
        private Image _imgValid;
        private RectTransform _imgValidRect;
        private Text _txtValid;
        private string _validStr;

        /// <summary>
        /// Full bar width, taken once from img_Overflow's starting sizeDelta.x; every overflow
        /// width is a fraction of it.
        /// </summary>
        private float _maximumX;
        private float _overflowX;
        private float _validPercent;
        private float _blockPercent;
        private int _barrierValue;
        private bool _isBarrierTipShown;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public void Initialize()
        {
            InitializeUI();
            // Reset uses the cached components, so it can only run after InitializeUI; the bar
            // then starts hidden.
            Reset();
            gameObject.SetActive(false);
        }

        public void Reset()
        {
            _overflowX = 0;
            _validStr = "";
            _txtValid.text = _validStr;
            _validPercent = 1;
            _blockPercent = 0;
            _imgValid.fillAmount = _validPercent;
            _imgBlock.fillAmount = _blockPercent;
            _barrierValue = 0;
            _isBarrierTipShown = false;
            SetClickable(false);
            SetOverflow();
        }

        /// <summary>
        /// With atk 100, hit 60, total 200 and block 20, the text is hit/atk as 60/100 plus a grey
        /// blocked note for 20. Max is 200, so the width is half of _maximumX. The block fill is 60
        /// / 100 = 0.6 and the valid fill is (60 - 20) / 100 = 0.4.
        /// </summary>
        public void SetData(int atkValue, int hitValue, int totalValue, int blockValue = 0, string format = null)
        {
            // When hit reaches or passes atk, only the hit value is shown; if hit is also zero or
            // less, the text keeps its current value, which is empty after Reset.
            if (atkValue - hitValue <= 0)
            {
                if (hitValue > 0)
                    _validStr = ApplyFormat(format, GetFormatConversion(hitValue));
            }
            else
            {
                _validStr = ApplyFormat(format, $"{GetFormatConversion(hitValue)}/{GetFormatConversion(atkValue)}");
            }

            if (blockValue > 0)
                _validStr += $" <color={BlockedTextColor}>{MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(MessageIdBlocked, GetFormatConversion(blockValue))}</color>";

            // Dividing by the larger of total and atk keeps the width ratio at most 1, and a max
            // of zero or less gives zero width instead of a division by zero.
            var max = Mathf.Max(totalValue, atkValue);
            _overflowX = max > 0 ? Mathf.Clamp01((float)atkValue / max) * _maximumX : 0;
            _blockPercent = atkValue > 0 ? Mathf.Clamp01((float)hitValue / atkValue) : 0;
            _validPercent = atkValue > 0 ? Mathf.Clamp01((float)(hitValue - blockValue) / atkValue) : 0;
            Refresh();
        }

        public void SetBarrierData(int blockedValue, int barrierValue, int totalValue, string format)
        {
            // The barrier value and clickability are set before SetData because SetData ends in
            // Refresh, which reads _barrierValue for the tip. Passing the blocked value as both
            // atk and hit shows it as a single number with full fills.
            _barrierValue = barrierValue;
            SetClickable(barrierValue > 0);
            SetData(blockedValue, blockedValue, totalValue, 0, format);
        }

        public void Refresh()
        {
            // The tip is added in a smaller font after the main text; _validStr never holds it, so
            // toggling back restores the plain text.
            if (_isBarrierTipShown)
            {
                _txtValid.text = $"{_validStr} <size={SubTextSize}>{MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(MessageIdBarrierTip, GetFormatConversion(_barrierValue))}</size>"; 
            }
            else
            {
                _txtValid.text = _validStr;
            }

            _imgValid.fillAmount = _validPercent;
            _imgBlock.fillAmount = _blockPercent;
            SetOverflow(x: _overflowX);
        }
        
        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks are ignored without a barrier value; SetClickable also turns raycasting off
            // in that case.
            if (_barrierValue <= 0)
                return;

            _isBarrierTipShown = !_isBarrierTipShown;
            Refresh();
        }

        private void InitializeUI()
        {
            _imgOverflow = Utilities.Select(RootTransformCache, transform, "img_Overflow").GetOrAddComponent<RectTransform>();
            _imgOverflowImage = _imgOverflow.GetComponent<Image>();
            _imgBlock = Utilities.Select(RootTransformCache, transform, "img_Block").GetOrAddComponent<Image>();
            _imgBlockRect = _imgBlock.GetComponent<RectTransform>();
            _imgValid = Utilities.Select(RootTransformCache, transform, "img_Valid").GetOrAddComponent<Image>();
            _imgValidRect = _imgValid.GetComponent<RectTransform>();
            _txtValid = Utilities.Select(RootTransformCache, transform, "txt_Valid").GetOrAddComponent<Text>();
            _maximumX = _imgOverflow.sizeDelta.x;
        }

        private void SetOverflow(float x = 0)
        {
            // The valid and block rects are moved to the origin and given the overflow width so
            // the fills stay aligned with the overflow rect; their fillAmount then sets the
            // visible share.
            _imgOverflow.sizeDelta = new Vector2(x, _imgOverflow.sizeDelta.y);
            _imgValidRect.anchoredPosition = Vector2.zero;
            _imgValidRect.sizeDelta = new Vector2(x, _imgOverflow.sizeDelta.y);
            _imgBlockRect.anchoredPosition = Vector2.zero;
            _imgBlockRect.sizeDelta = new Vector2(x, _imgOverflow.sizeDelta.y);
        }

        private void SetClickable(bool isClickable)
        {
            // Only the overflow image and the text receive raycasts, so together they form the
            // click area for OnPointerClick.
            _imgOverflowImage.raycastTarget = isClickable;
            _txtValid.raycastTarget = isClickable;
        }

        private string GetFormatConversion(int value)
        {
            // A null conversion result becomes an empty string, so callers always get a string.
            return Singleton<CurrencyConverter>.Inst.FormatConversion(value) ?? "";
        }

        private static string ApplyFormat(string format, string value)
        {
            // Without a format the converted value is shown as is; otherwise it is inserted into
            // the template through FormatNamed.
            return string.IsNullOrEmpty(format) ? value : LocalizationMGR.FormatNamed(format, value);
        }
    }
}
