/*
 * Shows an experience tip that slides in, animates a fill bar and counter, then slides out.
 * SetData stores before and after values and calls FadeIn. FadeIn slides the tip on screen, and
 * RunExp then plays the bar and counter. RunEnd schedules FadeOut, whose completion triggers the
 * level-up animation when SetData recorded a level-up. RunExp and FadeOut are scheduled and
 * cancelled with Invoke by method name, so those names must stay in sync with the strings.
 * InitializeUI must run first, since every method uses the image and texts it caches. SetName must
 * follow the last Reset for max-level detection, because Reset clears the max level it loads.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Utility
{
public class CharacterExpTip : MonoBehaviour
{
    protected readonly Dictionary<string, GameObject> RootTransformCache = new();

    /// <summary>
    /// Hidden and shown local positions differ only in x, so the tip slides horizontally.
    /// </summary>
    private readonly Vector3 _offScreenPosition = new(1300f, 985f, 0f);
    private readonly Vector3 _onScreenPosition = new(149f, 985f, 0f);

    private UnityEngine.UI.Image _imgExpValue;
    private Text _txtName;
    private Text _txtExp;

    private RunExpInfo _runExpInfo;
    private string _nextExp = "";

    private float _afterFill;
    /// <summary>
    /// True from the start of a slide-in until FadeOut begins; FadeIn uses it to avoid a second
    /// slide-in.
    /// </summary>
    private bool _isMoveOut;
    /// <summary>
    /// Set by SetData on a level-up and consumed by FadeOut's completion or by Reset, so the
    /// level-up animation is triggered once.
    /// </summary>
    private bool _isLevelUp;
    private int _expGained;
    /// <summary>
    /// Number of levels crossed, which becomes the number of full bar sweeps in PlayFillTween.
    /// </summary>
    private int _maxCount;
    private int _maxLevel;
    private bool _isMaxLevel;
    private Sequence _currentSeq;
    private Tween _fillTween;

    private const float SLIDE_DURATION = 0.15f;
    private const float EXP_BAR_FAST_SPEED = 0.1f;
    private const float EXP_BAR_NORMAL_SPEED = 0.15f;
    private const float FADE_OUT_DELAY_SEC = 2f;
    private const float NAME_SPRITE_HEIGHT = 48f;
    /// <summary>
    /// A level row with both EXP and GOLDCOIN equal to this value is shown as a full bar with no
    /// counter update.
    /// </summary>
    private const int MAX_LEVEL_SENTINEL = -1;
    private const string EXP_LABEL_MAX = "Max EXP";

    public void InitializeUI()
    {
        _imgExpValue = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_expValue").GetComponent<Image>();
        _txtName = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_DataName").GetComponent<Text>();
        _txtExp = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_Exp").GetComponent<Text>();
        Reset();
    }

    public void Reset()
    {
        // The flag is captured before clearing, so a tip interrupted mid-animation still triggers
        // the level-up animation.
        bool levelUpWasPending = _isLevelUp;
        _isLevelUp = false;
        _maxLevel = 0;
        _isMaxLevel = false;
        // The strings must match the method names used with Invoke.
        if (IsInvoking("RunExp")) CancelInvoke("RunExp");
        if (IsInvoking("FadeOut")) CancelInvoke("FadeOut");
        _imgExpValue.DOKill();
        _currentSeq?.Kill();
        if (_fillTween != null && _fillTween.IsActive()) _fillTween.Kill();
        _imgExpValue.fillAmount = 0f;
        _isMoveOut = false;
        transform.localPosition = _offScreenPosition;
        transform.DOKill();
        _runExpInfo = null;
        if (levelUpWasPending)
        {
            TriggerLevelUpAnimation();
        }
    }

    public void SetName(int characterID)
    {
        _maxLevel = CharacterLevelTable.Inst.FindMaxLevel(characterID);
        int nameID = CharacterTable.Inst.FindDataByID(characterID).CHARACTERS_NAME_ID;
        _txtName.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{nameID}");
    }

    public void SetData(int afterExp, int beforeExp, int afterLv, int beforeLv, bool levelup, CharacterLevelClass before, CharacterLevelClass after)
    {
        if (after == null) return;

        _maxCount = 0;
        _runExpInfo = new RunExpInfo { AfterExp = afterExp, BeforeExp = beforeExp, LevelData = after };
        if (afterLv - beforeLv > 0) _maxCount = afterLv - beforeLv;

        // _maxLevel is 0 unless SetName ran after the last Reset.
        _isMaxLevel = afterLv == _maxLevel;

        if (levelup)
        {
            // On a level-up the gain is what remained of the old level plus experience in the new
            // one. Example: before.EXP 100, beforeExp 80 and afterExp 30 give 20 + 30 = 50.
            _runExpInfo.ExpGained = before.EXP - beforeExp + afterExp;
        }
        else
        {
            // Within the same level the gain is the plain difference, e.g. 80 to 95 gives 15.
            _runExpInfo.ExpGained = afterExp - beforeExp;
        }

        if (levelup) _isLevelUp = true;
        FadeIn();
    }

    public void FadeOut()
    {
        _isMoveOut = false;
        transform.DOLocalMove(_offScreenPosition, SLIDE_DURATION)
            .SetEase(Ease.Linear)
            .onComplete += () =>
            {
                transform.localPosition = _offScreenPosition;
                if (_isLevelUp)
                {
                    _isLevelUp = false;
                    TriggerLevelUpAnimation();
                }
            };
    }

    /// <summary>
    /// Builds one sequence for the bar. With countFull 0 it tweens from startFill straight to
    /// endFill. Otherwise it fills to 1, then for each further level snaps to 0 and fills to 1
    /// again, and finally tweens to endFill. Example: countFull 2, start 0.8, end 0.3 plays 0.8 to
    /// 1, snap to 0, 0 to 1, then 1 to 0.3. Each non-snap step lasts speed seconds.
    /// </summary>
    public void PlayFillTween(float startFill, float endFill, int countFull, float speed, System.Action onComplete)
    {
        if (_imgExpValue == null) return;
        // Kills earlier tweens on the image and the previous sequence, so only one animation
        // drives fillAmount.
        _imgExpValue.DOKill();
        _currentSeq?.Kill();

        // Clamping keeps ratios outside 0 to 1 inside the image's fill range.
        startFill = Mathf.Clamp01(startFill);
        endFill = Mathf.Clamp01(endFill);

        _imgExpValue.fillAmount = startFill;

        _currentSeq = DOTween.Sequence();
        if (countFull <= 0)
        {
            _currentSeq.Append(_imgExpValue.DOFillAmount(endFill, speed));
            _currentSeq.OnComplete(() => onComplete?.Invoke());
            return;
        }

        _currentSeq.Append(_imgExpValue.DOFillAmount(1f, speed));
        for (int i = 1; i < countFull; i++)
        {
            _currentSeq.Append(_imgExpValue.DOFillAmount(0f, 0f));
            _currentSeq.Append(_imgExpValue.DOFillAmount(1f, speed));
        }
        _currentSeq.Append(_imgExpValue.DOFillAmount(endFill, speed));
        _currentSeq.OnComplete(() => onComplete?.Invoke());
    }

    private void FadeIn()
    {
        // A FadeOut is scheduled or the bar is still animating, so the tip is still on screen. The
        // new gain replays at fast speed and the slide-out is cancelled. _isMoveOut is still true,
        // so there is no second slide-in.
        if (IsInvoking("FadeOut") || (_currentSeq != null && _currentSeq.IsActive()))
        {
            _expGained = _runExpInfo.ExpGained;
            RunExp2();
            CancelInvoke("FadeOut");
        }
        // While the tip is already on screen, the replay above handles the new data without
        // another slide or fill reset.
        if (_isMoveOut) return;
        transform.DOKill();
        _isMoveOut = true;
        // The bar and counter show the starting values before the slide begins.
        SetFill(_runExpInfo);
        transform.DOLocalMove(_onScreenPosition, SLIDE_DURATION)
            .SetEase(Ease.Linear)
            .onComplete += () =>
            {
                transform.localPosition = _onScreenPosition;
                // Counting starts one slide duration after arrival, and the check keeps at most
                // one RunExp pending.
                if (!IsInvoking("RunExp")) Invoke("RunExp", SLIDE_DURATION);
            };
    }

    private void RunExp()
    {
        _imgExpValue.DOKill();
        if (_fillTween != null && _fillTween.IsActive()) _fillTween.Kill();
        if (_runExpInfo == null) return;

        int afterExp = _runExpInfo.AfterExp;
        int beforeExp = _runExpInfo.BeforeExp;
        CharacterLevelClass levelData = _runExpInfo.LevelData;

        // Fill ratios are experience divided by the level row's EXP, e.g. 30 / 120 = 0.25. At max
        // level the end fill is forced to full.
        _afterFill = afterExp / (float)levelData.EXP;
        float beforeFill = beforeExp / (float)levelData.EXP;
        if (_isMaxLevel) _afterFill = 1f;

        PlayFillTween(beforeFill, _afterFill, _maxCount, EXP_BAR_NORMAL_SPEED, () =>
        {
            _imgExpValue.fillAmount = _afterFill;
            RunEnd();
        });

        float before = beforeExp;
        float after = afterExp;
        // When both values are zero at max level, the max label is shown and the counter tween is
        // skipped; the bar tween above still runs.
        if (after == 0 && before == 0 && _isMaxLevel)
        {
            _txtExp.text = EXP_LABEL_MAX;
            return;
        }

        // Starting from int.MinValue makes the first rounded value always write the text. After
        // that, the text is rewritten only when the integer changes.
        int lastExp = int.MinValue;
        // The counter runs from before to after over one second, independent of how long the bar
        // sequence takes.
        _fillTween = DOTween.To(() => before, x =>
            {
                int exp = Mathf.RoundToInt(x);
                if (exp == lastExp) return;
                lastExp = exp;
                _txtExp.text = $"{exp}/{_nextExp} +{_expGained} EXP";
            }, after, 1f)
            .SetEase(Ease.Linear)
            .Play();
    }

    /// <summary>
    /// Same as RunExp, but both the bar steps and the counter use the fast duration. FadeIn calls
    /// this when new data arrives while the tip is still showing.
    /// </summary>
    private void RunExp2()
    {
        _imgExpValue.DOKill();
        if (_fillTween != null && _fillTween.IsActive()) _fillTween.Kill();
        if (_runExpInfo == null) return;

        int afterExp = _runExpInfo.AfterExp;
        int beforeExp = _runExpInfo.BeforeExp;
        CharacterLevelClass levelData = _runExpInfo.LevelData;

        _afterFill = afterExp / (float)levelData.EXP;
        float beforeFill = beforeExp / (float)levelData.EXP;
        if (_isMaxLevel) _afterFill = 1f;

        PlayFillTween(beforeFill, _afterFill, _maxCount, EXP_BAR_FAST_SPEED, () =>
        {
            _imgExpValue.fillAmount = _afterFill;
            RunEnd();
        });

        float before = beforeExp;
        float after = afterExp;
        if (after == 0 && before == 0 && _isMaxLevel)
        {
            _txtExp.text = EXP_LABEL_MAX;
            return;
        }

        int lastExp = int.MinValue;
        _fillTween = DOTween.To(() => before, x =>
            {
                int exp = Mathf.RoundToInt(x);
                if (exp == lastExp) return;
                lastExp = exp;
                _txtExp.text = $"{exp}/{_nextExp} +{_expGained} EXP";
            }, after, EXP_BAR_FAST_SPEED)
            .SetEase(Ease.Linear)
            .Play();
    }

    private void TriggerLevelUpAnimation()
    {
        // The level-up check event fires from the callback handed to CloneCharacterLevelUp.
        BaseCreate.Inst.CloneCharacterLevelUp(() =>
        {
            CharacterLevelUpEvent.Trigger(CharacterLevelUpEventType.CheckCharacterLevelUpAnimation);
        });
    }
    /// <summary>
    /// The tip stays for two seconds after the bar finishes; FadeIn cancels this when new data
    /// arrives first.
    /// </summary>
    private void RunEnd() => Invoke("FadeOut", FADE_OUT_DELAY_SEC);

    private void SetFill(RunExpInfo info)
    {
        int afterExp = info.AfterExp;
        int beforeExp = info.BeforeExp;
        _expGained = info.ExpGained;
        CharacterLevelClass levelData = info.LevelData;
        float fillStart = beforeExp / (float)levelData.EXP;

        if (levelData != null)
        {
            _imgExpValue.gameObject.SetActive(true);
            // For the sentinel row only the bar is filled; _nextExp and the counter text keep
            // their previous values.
            if (levelData.EXP == MAX_LEVEL_SENTINEL && levelData.GOLDCOIN == MAX_LEVEL_SENTINEL)
            {
                _imgExpValue.fillAmount = 1f;
            }
            else
            {
                _nextExp = $"{levelData.EXP}";
                _txtExp.text = $"{beforeExp}/{_nextExp} +{_expGained} EXP";
                _imgExpValue.fillAmount = fillStart;
            }
        }
        else
        {
            _imgExpValue.gameObject.SetActive(false);
            _imgExpValue.fillAmount = 0f;
        }
    }

    /// <summary>
    /// A snapshot of one SetData call, read by FadeIn, RunExp and RunExp2.
    /// </summary>
    private class RunExpInfo
    {
        public int AfterExp;
        public int BeforeExp;
        public CharacterLevelClass LevelData;
        public int ExpGained;
    }
}
}
