/*
 * Shows one score change as text on a Text component of the same GameObject, using DOTween
 * counters and a scale pop. SetData stores before, after and the difference but does not touch the
 * text. PlayCurrentPointsAnimation, also reached through Refresh, picks a counter by display mode
 * and keeps it in one sequence field, so starting a new play kills the previous one. SkipAnimation
 * and SetCurrentPointsImmediate stop it and write a final text. Initialize must run first, since
 * it fetches the Text that most methods write.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System;

namespace QUAMEDOR
{
    /// <summary>
    /// Points 文字表現元件 - 純表現層邏輯
    ///
    /// 三種表現格式：
    /// 1. ChangeOnly（異動）：+100、-50（根據 SignMode 顯示符號）
    /// 2. BeforeToAfter（絕對值）：100、200（原本/新的積分值）
    /// 3. WithUnit（搭配單位）：+100 分、-50 GP
    /// </summary>
    public class ResultPointsActor : MonoBehaviour
    {
        /// <summary>
        /// 表現格式模式
        /// </summary>
        public enum DisplayMode
        {
            /// <summary>
            /// ChangeOnly and WithUnit count the magnitude of the change down to zero, while
            /// BeforeToAfter counts from the old value to the new one.
            /// </summary>
            ChangeOnly,
            BeforeToAfter,
            WithUnit
        }

        /// <summary>
        /// 符號顯示模式
        /// </summary>
        public enum SignMode
        {
            /// <summary>
            /// Auto takes the sign from _isAdd. HideSign drops the sign, and in ChangeOnly it also
            /// uses colorPositive.
            /// </summary>
            Auto,
            AlwaysPositive,
            AlwaysNegative,
            HideSign
        }

        [Header("顯示配置")]
        [SerializeField]
        private DisplayMode displayMode = DisplayMode.ChangeOnly;

        /// <summary>
        /// When non-empty, the unit is appended after a space, e.g. "GP" gives "+100 GP".
        /// </summary>
        [SerializeField]
        private string unitText = "";

        [SerializeField]
        private SignMode signMode = SignMode.Auto;

        /// <summary>
        /// Hex strings are parsed with ColorUtility.TryParseHtmlString. If parsing fails, the text
        /// keeps its current color.
        /// </summary>
        [SerializeField]
        private string colorPositive;

        [SerializeField]
        private string colorNegative;

        #region 私有成員

        private Text _txtPoints;
        private int _beforePoints = 0;
        private int _afterPoints = 0;
        private int _pointsChange = 0;

        /// <summary>
        /// Holds the running counter sequence; _isAnimating is true from the start of a play until
        /// its completion or StopAnimation.
        /// </summary>
        private Sequence _animationSequence;
        private bool _isAnimating = false;
        /// <summary>
        /// True only when the change is above zero. A zero change counts as not added, so Auto uses
        /// "-" and colorNegative for it.
        /// </summary>
        private bool _isAdd = false;

        #endregion

        #region 常數

        /// <summary>
        /// Refresh uses the 0.5 s counter duration. The pop scales to 1.2 over 0.3 s, then back to
        /// 1 over 0.15 s.
        /// </summary>
        private const float DefaultAnimDuration = 0.5f;
        private const float PopScaleMax = 1.2f;
        private const float PopScaleDuration = 0.3f;
        private const float PopScaleReturn = 0.15f;
        /// <summary>
        /// Used only if signMode holds a value outside the four enum members, since every member
        /// assigns its own color.
        /// </summary>
        private const string DefaultTextColor = "#FFFFFF";

        #endregion

        #region Unity 生命週期

        /// <summary>
        /// Kills the sequence and any tweens on the text's transform so they end with the object.
        /// </summary>
        private void OnDestroy()
        {
            StopAnimation();
        }

        #endregion

        #region 公開介面 - 主要方法

        /// <summary>
        /// 初始化積分表現元件，取得 Text 元件並重置狀態
        /// </summary>
        public void Initialize()
        {
            InitializeUI();
            Reset();
        }

        /// <summary>
        /// Requires _txtPoints, so Initialize must run first. Tweens are stopped after the text and
        /// scale are cleared.
        /// </summary>
        public void Reset()
        {
            _beforePoints = 0;
            _afterPoints = 0;
            _pointsChange = 0;
            _txtPoints.text = "";
            transform.localScale = Vector3.one;

            StopAnimation();
        }

        /// <summary>
        /// Example: 1200→1150 gives a change of -50 and _isAdd false. The text is unchanged until a
        /// play or skip method runs.
        /// </summary>
        public void SetData(int beforePoint = 0, int afterPoint = 0)
        {
            _beforePoints = beforePoint;
            _afterPoints = afterPoint;
            _pointsChange = afterPoint - beforePoint;
            _isAdd = _pointsChange > 0;
        }

        /// <summary>
        /// Affects only later plays and text builds, not a counter already running.
        /// </summary>
        public void SetDisplayMode(DisplayMode mode, SignMode sign = SignMode.Auto, string unit = "")
        {
            displayMode = mode;
            signMode = sign;
            unitText = unit;
        }

        public void SetUnitText(string unit)
        {
            unitText = unit;
        }

        public void Refresh(Action onComplete = null)
        {
            PlayCurrentPointsAnimation(DefaultAnimDuration, onComplete);
        }

        public void PlayCurrentPointsAnimation(float duration = 0.5f, Action onComplete = null)
        {
            if (_isAnimating)
            {
                StopAnimation();
            }

            _isAnimating = true;
            // Tweens set with SetUpdate(true) run on unscaled time, so counters still advance
            // while Time.timeScale is 0.
            _animationSequence = DOTween.Sequence().SetUpdate(true);

            switch (displayMode)
            {
                case DisplayMode.ChangeOnly:
                    PlayChangeOnlyAnimation(duration, onComplete);
                    break;

                case DisplayMode.BeforeToAfter:
                    PlayBeforeToAfterAnimation(duration, onComplete);
                    break;

                case DisplayMode.WithUnit:
                    PlayWithUnitAnimation(duration, onComplete);
                    break;

                // An unknown mode falls back to the ChangeOnly counter.
                default:
                    PlayChangeOnlyAnimation(duration, onComplete);
                    break;
            }
        }

        /// <summary>
        /// Writes the final text at once, then pops the scale. The pop is not stored in
        /// _animationSequence and does not set _isAnimating.
        /// </summary>
        public void PlayPointsPopAnimation(Action onComplete = null)
        {
            _txtPoints.text = GetDisplayText();
            PlayPointsScaleAnimation(onComplete);
        }

        public void SetCurrentPointsImmediate()
        {
            StopAnimation();
            _txtPoints.text = GetDisplayText();
            transform.localScale = Vector3.one;
        }

        /// <summary>
        /// DOTween's Kill() does not complete the tween, so the onComplete passed to a play is not
        /// called. _txtPoints comes from this GameObject, so its transform is this transform, and
        /// DOKill there also stops the scale pop.
        /// </summary>
        public void StopAnimation()
        {
            if (_animationSequence != null)
            {
                _animationSequence.Kill();
                _animationSequence = null;
            }

            _txtPoints?.transform?.DOKill();
            _isAnimating = false;
        }

        /// <summary>
        /// Writes the text each counter leaves when finished. A zero change gives an empty string,
        /// BeforeToAfter gives the new value with its unit (e.g. "1150 GP"), and the other modes
        /// give an empty string.
        /// </summary>
        public void SkipAnimation()
        {
            if (_isAnimating)
            {
                StopAnimation();
            }

            if (_pointsChange == 0)
            {
                _txtPoints.text = "";
            }
            else
            {
                var unit = string.IsNullOrEmpty(unitText) ? "" : $" {unitText}";
                var result = displayMode == DisplayMode.BeforeToAfter ? $"{_afterPoints}{unit}" : "";
                _txtPoints.text = result;
            }
            transform.localScale = Vector3.one;
        }

        public void SkipAndClear()
        {
            if (_isAnimating)
            {
                StopAnimation();
            }

            _txtPoints.text = "";
            transform.localScale = Vector3.one;
        }

        #endregion

        #region 測試方法

        /// <summary>
        /// The duration argument is ignored; Refresh always uses the 0.5 s default.
        /// TestPointsDecrease does the same.
        /// </summary>
        public void TestPointsIncrease(int beforePoint, int afterPoint, float duration = 1.0f)
        {
            SetData(beforePoint, afterPoint);
            Refresh();
        }

        public void TestPointsDecrease(int beforePoint, int afterPoint, float duration = 1.0f)
        {
            SetData(beforePoint, afterPoint);
            Refresh();
        }

        /// <summary>
        /// Only an increase gets a "+"; a negative change carries its own minus. Example: 1200→1150
        /// gives "積分變化: 1200 → 1150 (-50)".
        /// </summary>
        public string GetPointsChangeInfo()
        {
            var changeSign = _isAdd ? "+" : "";
            var unit = string.IsNullOrEmpty(unitText) ? "" : $" {unitText}";
            return $"積分變化: {_beforePoints} → {_afterPoints} ({changeSign}{_pointsChange}{unit})";
        }

        #endregion

        #region 私有輔助方法

        private void InitializeUI()
        {
            _txtPoints = GetComponent<Text>();
        }

        /// <summary>
        /// Example: a +50 change shows "+50" counting down to "+0", then the text is cleared on
        /// completion. Only this mode sets the text color.
        /// </summary>
        private void PlayChangeOnlyAnimation(float duration, Action onComplete)
        {
            var sign = GetSignString();
            var unit = string.IsNullOrEmpty(unitText) ? "" : $" {unitText}";

            SetTextColor();

            // The int.MinValue sentinel makes the first update always write. After that, frames
            // whose rounded value repeats skip the text assignment.
            int lastValue = int.MinValue;

            _animationSequence
                .Append(DOVirtual.Int(Mathf.Abs(_pointsChange), 0, duration, value =>
                {
                    if (value == lastValue) return;
                    lastValue = value;
                    _txtPoints.text = $"{sign}{value}{unit}";
                }).SetUpdate(true).SetEase(Ease.Linear))
                .onComplete = () =>
                {
                    _isAnimating = false;
                    _txtPoints.text = "";
                    onComplete?.Invoke();
                };
        }

        /// <summary>
        /// Called only by the ChangeOnly counter, so the other modes keep whatever color the text
        /// already has.
        /// </summary>
        private void SetTextColor()
        {
            var colorHex = DefaultTextColor;
            switch (signMode)
            {
                case SignMode.Auto:
                    colorHex = _isAdd ? colorPositive : colorNegative;
                    break;
                case SignMode.AlwaysPositive:
                    colorHex = colorPositive;
                    break;
                case SignMode.AlwaysNegative:
                    colorHex = colorNegative;
                    break;
                case SignMode.HideSign:
                    colorHex = colorPositive;
                    break;
            }
            if (ColorUtility.TryParseHtmlString(colorHex, out var color))
            {
                _txtPoints.color = color;
            }
        }

        /// <summary>
        /// Counts from before to after, e.g. 1200 down to 1150, with no sign. The final value stays
        /// on screen after completion.
        /// </summary>
        private void PlayBeforeToAfterAnimation(float duration, Action onComplete)
        {
            var unit = string.IsNullOrEmpty(unitText) ? "" : $" {unitText}";

            int lastValue = int.MinValue;

            _animationSequence
                .Append(DOVirtual.Int(_beforePoints, _afterPoints, duration, value =>
                {
                    if (value == lastValue) return;
                    lastValue = value;
                    _txtPoints.text = $"{value}{unit}";
                }).SetUpdate(true).SetEase(Ease.Linear))
                .onComplete = () =>
                {
                    _isAnimating = false;
                    _txtPoints.text = $"{_afterPoints}{unit}";
                    onComplete?.Invoke();
                };
        }

        /// <summary>
        /// Same count-down as ChangeOnly, but the text color is not changed.
        /// </summary>
        private void PlayWithUnitAnimation(float duration, Action onComplete)
        {
            var sign = GetSignString();
            var unit = string.IsNullOrEmpty(unitText) ? "" : $" {unitText}";

            int lastValue = int.MinValue;

            _animationSequence
                .Append(DOVirtual.Int(Mathf.Abs(_pointsChange), 0, duration, value =>
                {
                    if (value == lastValue) return;
                    lastValue = value;
                    _txtPoints.text = $"{sign}{value}{unit}";
                }).SetUpdate(true).SetEase(Ease.Linear))
                .onComplete = () =>
                {
                    _isAnimating = false;
                    _txtPoints.text = "";
                    onComplete?.Invoke();
                };
        }

        /// <summary>
        /// The second scale tween starts in the first one's completion, and onComplete fires only
        /// after both finish.
        /// </summary>
        private void PlayPointsScaleAnimation(Action onComplete = null)
        {
            transform.DOScale(PopScaleMax, PopScaleDuration).SetUpdate(true).SetEase(Ease.OutBack).OnComplete(() =>
            {
                transform.DOScale(1f, PopScaleReturn).SetUpdate(true).SetEase(Ease.InOutSine).OnComplete(() =>
                {
                    onComplete?.Invoke();
                });
            });
        }

        /// <summary>
        /// An unknown value falls back to the Auto rule.
        /// </summary>
        private string GetSignString()
        {
            switch (signMode)
            {
                case SignMode.Auto:
                    return _isAdd ? "+" : "-";
                case SignMode.AlwaysPositive:
                    return "+";
                case SignMode.AlwaysNegative:
                    return "-";
                case SignMode.HideSign:
                    return "";
                default:
                    return _isAdd ? "+" : "-";
            }
        }

        /// <summary>
        /// Builds the static final text. ChangeOnly and WithUnit give sign, magnitude and unit,
        /// e.g. a -50 change with "GP" gives "-50 GP". BeforeToAfter gives only the new value and
        /// unit.
        /// </summary>
        private string GetDisplayText()
        {
            var sign = GetSignString();
            var unit = string.IsNullOrEmpty(unitText) ? "" : $" {unitText}";

            switch (displayMode)
            {
                case DisplayMode.ChangeOnly:
                    return $"{sign}{Mathf.Abs(_pointsChange)}{unit}";
                case DisplayMode.BeforeToAfter:
                    return $"{_afterPoints}{unit}";
                case DisplayMode.WithUnit:
                    return $"{sign}{Mathf.Abs(_pointsChange)}{unit}";
                default:
                    return $"{sign}{Mathf.Abs(_pointsChange)}{unit}";
            }
        }

        #endregion

        #region 快捷設定方法

        /// <summary>
        /// ChangeOnly and WithUnit use the Auto sign; BeforeToAfter hides it. ChangeOnly and
        /// BeforeToAfter also clear the unit.
        /// </summary>
        public void SetChangeOnlyMode()
        {
            SetDisplayMode(DisplayMode.ChangeOnly, SignMode.Auto, "");
        }

        public void SetBeforeToAfterMode()
        {
            SetDisplayMode(DisplayMode.BeforeToAfter, SignMode.HideSign, "");
        }

        public void SetWithUnitMode(string unit)
        {
            SetDisplayMode(DisplayMode.WithUnit, SignMode.Auto, unit);
        }

        #endregion
    }
}
