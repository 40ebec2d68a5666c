using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;

namespace GameCharacter
{
    public class TotalDamageItem : CharacterModule, Utility.Event.IEventListener<TimeScaleEvent>
    {
        public new System.Action<Character, string> OnComplete;

        #region UI
        // 子项父物体，非空时子项变化后对该物体强制重建布局（替代每子项单独自 Set 重建）
        [SerializeField] RectTransform parent = null;
        /// <summary>
        /// SetData shows hitAdd for hit status 1 and hitCut for status 2. Other statuses and
        /// ForceRecycle hide both.
        /// </summary>
        [SerializeField] GameObject hitAdd;
        [SerializeField] GameObject hitCut;
        private Text _txtTotalDamage;
        private RectTransform _rectTotalDamage;
        private Image _imgFloating;
        #endregion

        #region Data
        /// <summary>
        /// SetData paints the text red for a hit with hitIsEnd true and white otherwise.
        /// </summary>
        [SerializeField] Color _colorWhite = Color.white;
        [SerializeField] Color _colorRed = Color.red;
        private string _type;
        private string _totalDamageWord = "";
        #endregion

        private bool _isOnComplete;
        private bool _isShowImg = true;
        private bool _isShowRecycleImg = true;
        private bool _isShowTxt;
        private bool _isShowRecycleTxt;
        /// <summary>
        /// Set by a hit with hitIsEnd false. Cleared by the next hit with hitIsEnd true, or by
        /// TotalTime expiry.
        /// </summary>
        private bool _hitIsEnd;

        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Running total in whole units. Each hit is rounded before it is added, so 12.4 then 7.6
        /// gives 12 + 8 = 20. Refresh and DoScale do nothing while it is 0 or below.
        /// </summary>
        private long _damage;
        private bool _isShowFloating;

        /// <summary>
        /// Filled once in Initialization with every module of that kind on the character. Lookups
        /// match CharacterModuleID against the TotalDamageItemType constants.
        /// </summary>
        List<CharacterScale> characterScales = new List<CharacterScale>();
        List<CharacterCountDown> characterCountDowns = new List<CharacterCountDown>();

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.UpdateTimeScale:
                    DoPlay(events.TimeScale);
                    break;

                case TimeScaleEventType.StopTimeScale:
                    if (events.TimeScale > 0)
                        DoPlay(events.TimeScale);
                    else
                        DoPause();
                    break;
            }
        }

        /// <summary>
        /// Divides the base durations by the scale, so a time scale of 2 turns the 0.05 s text
        /// punch into 0.025 s. Scales restart only while not recycling and while there is damage to
        /// show.
        /// </summary>
        public void DoPlay(float timescale)
        {
            GetCharacterCountDown(TotalDamageItemType.TotalTime).CountdownSpeed = timescale;
            if (_isOnComplete == false)
            {
                if (_damage <= 0)
                    return;
                GetCharacterScale(TotalDamageItemType.Txt)?.SetDuration(0.05f / timescale);
                GetCharacterScale(TotalDamageItemType.Txt)?.DoScale();
                GetCharacterScale(TotalDamageItemType.Img)?.SetDuration(0.1f / timescale);
                GetCharacterScale(TotalDamageItemType.Img)?.DoScale();
            }
        }

        public void DoPause()
        {
            if (_isOnComplete == false)
            {
                GetCharacterScale(TotalDamageItemType.Txt)?.Pause();
                GetCharacterScale(TotalDamageItemType.Img)?.Pause();
            }
               
            GetCharacterCountDown(TotalDamageItemType.TotalTime).CountdownSpeed = 0;
        }

        /// <summary>
        /// Adds one hit. The TotalTime countdown is stopped first, so the total stays up until
        /// Refresh restarts the countdown. Both branches add the rounded damage and differ only in
        /// colour and the _hitIsEnd flag. The word is formatted with invariant culture and no
        /// decimals.
        /// </summary>
        public void SetData(bool hitIsEnd = true, float damage = 0, long endTime = 0, int hitStatus = -1)
        {
            // Unity's bool conversion on the component skips these calls when no module has the
            // TotalTime ID.
            if (GetCharacterCountDown(TotalDamageItemType.TotalTime))
            {
                GetCharacterCountDown(TotalDamageItemType.TotalTime)?.ResetCountdown();
                GetCharacterCountDown(TotalDamageItemType.TotalTime)?.StopCountdown();
            }

            if (hitIsEnd)
            {
                _txtTotalDamage.color = _colorRed;
                if (_hitIsEnd)
                {
                    _damage += (long)Mathf.Round(damage);
                    _hitIsEnd = false;
                }
                else
                {
                    _damage += (long)Mathf.Round(damage);
                }
            }
            else
            {
                _txtTotalDamage.color = _colorWhite;
                _damage += (long)Mathf.Round(damage);
                _hitIsEnd = true;
            }

            _totalDamageWord = _damage.ToString("0", CultureInfo.InvariantCulture);

            switch (hitStatus)
            {
                case 1:
                    hitAdd.SetActive(true);
                    hitCut.SetActive(false);
                    break;
                case 2:
                    hitAdd.SetActive(false);
                    hitCut.SetActive(true);
                    break;
                default:
                    hitAdd.SetActive(false);
                    hitCut.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Restarts the 1.5 s countdown on each call, so every new hit extends the display until
        /// its completion runs Recycle. The text's own layout is rebuilt at once, and the parent
        /// rebuild is queued through the batcher.
        /// </summary>
        public void Refresh()
        {
            if (Authorized == false || _damage <= 0)
            {
                return;
            }

            if (GetCharacterCountDown(TotalDamageItemType.TotalTime))
            {
                GetCharacterCountDown(TotalDamageItemType.TotalTime).CountdownFrom = 1.5f;
                GetCharacterCountDown(TotalDamageItemType.TotalTime)?.ResetCountdown();
                GetCharacterCountDown(TotalDamageItemType.TotalTime)?.StartCountdown();
            }

            _txtTotalDamage.text = _totalDamageWord;
            if (_rectTotalDamage != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTotalDamage);
            }
            BaseService.LayoutRebuildBatcher.RequestRebuild(parent);
        }

        /// <summary>
        /// Clears the recycle flags, so completions chain grow-then-settle. The image only punches
        /// while _isShowImg is set. Its first completion clears the flag, and the recycle chain
        /// sets it again, so repeated hits in one display punch only the text.
        /// </summary>
        public void DoScale()
        {
            if (Authorized == false || _damage <= 0) return;
            _isShowRecycleImg = false;
            _isShowRecycleTxt = false;
            _isOnComplete = false;

            UniTaskExtension.RefreshToken(ref _cts);

            if (_isShowImg)
            {
                GetCharacterScale(TotalDamageItemType.Img)?.SetTargetPoint(new Vector3(1.5f, 1.5f, 1.5f));
                GetCharacterScale(TotalDamageItemType.Img)?.SetDuration(0.1f);
                GetCharacterScale(TotalDamageItemType.Img)?.DoScale();
            }

            GetCharacterScale(TotalDamageItemType.Txt)?.SetTargetPoint(new Vector3(1.5f, 1.5f, 1.5f));
            GetCharacterScale(TotalDamageItemType.Txt)?.SetDuration(0.05f);
            GetCharacterScale(TotalDamageItemType.Txt)?.DoScale(_cts);
        }

        /// <summary>
        /// Stops the countdown, zeroes the total and sets the recycle flags. It then grows the
        /// image to 1.5 and shrinks the text to 0 over 0.2 s. The completion handlers then shrink
        /// the image to 0 and run one more 0.1 s text shrink.
        /// </summary>
        public void Recycle()
        {
            if (GetCharacterCountDown(TotalDamageItemType.TotalTime))
            {
                GetCharacterCountDown(TotalDamageItemType.TotalTime)?.StopCountdown();
            }

            _isOnComplete = true;
            _isShowRecycleImg = true;

            _isShowRecycleTxt = true;

            _damage = 0;

            UniTaskExtension.RefreshToken(ref _cts);
            GetCharacterScale(TotalDamageItemType.Img)?.SetTargetPoint(new Vector3(1.5f, 1.5f, 1.5f));
            GetCharacterScale(TotalDamageItemType.Img)?.SetDuration(0.1f);
            GetCharacterScale(TotalDamageItemType.Img)?.DoScale(_cts);

            GetCharacterScale(TotalDamageItemType.Txt)?.SetTargetPoint(new Vector3(0, 0, 0));
            GetCharacterScale(TotalDamageItemType.Txt)?.SetDuration(0.2f);
            GetCharacterScale(TotalDamageItemType.Txt)?.DoScale(_cts);
        }

        /// <summary>
        /// Clears only the word and its text. _damage is left unchanged.
        /// </summary>
        public void Reset()
        {
            _totalDamageWord = "";
            _txtTotalDamage.text = _totalDamageWord;
        }

        /// <summary>
        /// Stops everything at once with no animation. The item and the character collapse to scale
        /// zero, so the next DoScale grows from nothing.
        /// </summary>
        public void ForceRecycle()
        {
            if (this == null || Initialized == false) return;

            // 取消待执行的回调
            UniTaskExtension.RefreshToken(ref _cts);

            // 终止计时器
            GetCharacterCountDown(TotalDamageItemType.TotalTime)?.StopCountdown();
            GetCharacterCountDown(TotalDamageItemType.IsEndTime)?.StopCountdown();

            // 终止缩放动画
            GetCharacterScale(TotalDamageItemType.Img)?.Kill();
            GetCharacterScale(TotalDamageItemType.Txt)?.Kill();

            // 数据清零
            _damage = 0;
            _hitIsEnd = false;
            _isShowFloating = false;

            // 状态重置
            _isOnComplete = true;
            _isShowImg = true;
            _isShowRecycleImg = true;
            // Unlike Recycle, this leaves _isShowRecycleTxt false, so a late text completion does
            // not start a shrink.
            _isShowRecycleTxt = false;

            // UI 隐藏
            if (hitAdd != null) hitAdd.SetActive(false);
            if (hitCut != null) hitCut.SetActive(false);

            Reset();

            // 缩放与旋转归零
            transform.localScale = Vector3.zero;
            if (Character != null)
            {
                Character.transform.localRotation = Quaternion.identity;
                Character.transform.localScale = Vector3.zero;
            }
        }

        /// <summary>
        /// The Text and RectTransform are on this object itself, not on a child.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();

            _txtTotalDamage = GetComponent<Text>();
            _rectTotalDamage = transform as RectTransform;

            foreach (var item in Character.FindModules<CharacterScale>())
            {
                characterScales.Add(item);
            }

            foreach (var item in Character.FindModules<CharacterCountDown>())
            {
                characterCountDowns.Add(item);
            }
        }

        /// <summary>
        /// Uses the lists filled in Initialization, so that must run first. The null-conditional
        /// skips any ID with no module.
        /// </summary>
        public override void RegisterEvent()
        {
            base.RegisterEvent();

            GetCharacterScale(TotalDamageItemType.Img)?.OnComplete.AddListener(OnScaleImgComplete);
            GetCharacterScale(TotalDamageItemType.Txt)?.OnComplete.AddListener(OnScaleTxtComplete);
            GetCharacterCountDown(TotalDamageItemType.IsEndTime)?.CountdownCompleteEvent.AddListener(OnIsEndTimeCountdownComplete);
            GetCharacterCountDown(TotalDamageItemType.IsEndTime)?.CountdownRefreshEvent.AddListener(OnIsEndTimeCountdownRefresh);
            GetCharacterCountDown(TotalDamageItemType.TotalTime)?.CountdownCompleteEvent.AddListener(OnTotalTimeCountdownComplete);
            GetCharacterCountDown(TotalDamageItemType.TotalTime)?.CountdownRefreshEvent.AddListener(OnTotalTimeTimeCountdownRefresh);
            EventMGR.Subscribe<TimeScaleEvent>(this);

        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();

            GetCharacterScale(TotalDamageItemType.Img)?.OnComplete.RemoveListener(OnScaleImgComplete);
            GetCharacterScale(TotalDamageItemType.Txt)?.OnComplete.RemoveListener(OnScaleTxtComplete);
            GetCharacterCountDown(TotalDamageItemType.IsEndTime)?.CountdownCompleteEvent.RemoveListener(OnIsEndTimeCountdownComplete);
            GetCharacterCountDown(TotalDamageItemType.IsEndTime)?.CountdownRefreshEvent.RemoveListener(OnIsEndTimeCountdownRefresh);
            GetCharacterCountDown(TotalDamageItemType.TotalTime)?.CountdownCompleteEvent.RemoveListener(OnTotalTimeCountdownComplete);
            GetCharacterCountDown(TotalDamageItemType.TotalTime)?.CountdownRefreshEvent.RemoveListener(OnTotalTimeTimeCountdownRefresh);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
        }
        /// <summary>
        /// Resets only the two scale modules. The countdowns keep their state.
        /// </summary>
        public override void ResetModule()
        {
            base.ResetModule();
            GetCharacterScale(TotalDamageItemType.Img)?.ResetModule();
            GetCharacterScale(TotalDamageItemType.Txt)?.ResetModule();
        }

        #region Countdown
        private void OnTotalTimeTimeCountdownRefresh(float arg0)
        {

        }

        /// <summary>
        /// Runs when TotalTime expires 1.5 s after the last Refresh. It clears the chain state and
        /// recycles.
        /// </summary>
        private void OnTotalTimeCountdownComplete()
        {
            _hitIsEnd = false;
            _isShowFloating = false;
            Recycle();
        }

        private void OnIsEndTimeCountdownRefresh(float arg0)
        {
            _isShowFloating = true;
        } 
        #endregion

        #region Complete
        /// <summary>
        /// During a recycle this starts a second shrink to 0 once, then clears the flag. After a
        /// normal punch, while not recycling, it calls ResetModule on the text scale.
        /// </summary>
        private void OnScaleTxtComplete(Character character)
        {
            if (_isShowRecycleTxt)
            {
                _isShowRecycleTxt = false;

                GetCharacterScale(TotalDamageItemType.Txt)?.SetTargetPoint(new Vector3(0, 0, 0));
                GetCharacterScale(TotalDamageItemType.Txt)?.SetDuration(0.1f);
                GetCharacterScale(TotalDamageItemType.Txt)?.DoScale(_cts);
            }
            else
            {
                if (_isOnComplete == false)
                {
                    GetCharacterScale(TotalDamageItemType.Txt)?.ResetModule();
                }
            }
        }

        /// <summary>
        /// The first branch settles a punched image back to 1.0. The second shrinks a recycled
        /// image to 0 and re-arms _isShowImg for the next display. Any later completion matches
        /// neither branch.
        /// </summary>
        private void OnScaleImgComplete(Character character)
        {
            if (_isShowImg && _isOnComplete == false)
            {
                _isShowImg = false;
                GetCharacterScale(TotalDamageItemType.Img)?.SetTargetPoint(new Vector3(1.0f, 1.0f, 1.0f));
                GetCharacterScale(TotalDamageItemType.Img)?.SetDuration(0.1f);
                GetCharacterScale(TotalDamageItemType.Img)?.DoScale(_cts);
            }
            else if (_isShowRecycleImg && _isOnComplete == true)
            {
                _isShowRecycleImg = false;

                _isShowImg = true;

                GetCharacterScale(TotalDamageItemType.Img)?.SetTargetPoint(new Vector3(0f, 0f, 0f));
                GetCharacterScale(TotalDamageItemType.Img)?.SetDuration(0.1f);
                GetCharacterScale(TotalDamageItemType.Img)?.DoScale(_cts);
            }
        }
        #endregion

        #region Tool
        /// <summary>
        /// Returns the first module with that ID, or null. With duplicate IDs the later modules are
        /// never found.
        /// </summary>
        CharacterScale GetCharacterScale(int id = 0)
        {
            foreach (var item in characterScales)
            {
                if (item.CharacterModuleID == id)
                {
                    return item;
                }
            }
            return null;
        }

        CharacterCountDown GetCharacterCountDown(int id = 0)
        {
            foreach (var item in characterCountDowns)
            {
                if (item.CharacterModuleID == id)
                {
                    return item;
                }
            }
            return null;
        }

        private void OnIsEndTimeCountdownComplete()
        {
        }


        #endregion
    }

    /// <summary>
    /// Img and TotalTime share 1, and Txt and IsEndTime share 2. This works because scales and
    /// countdowns are looked up in separate lists.
    /// </summary>
    public class TotalDamageItemType
    {
        public const int Img = 1;

        public const int Txt = 2;
        public const int TotalTime = 1;
        public const int IsEndTime = 2;
    }
}
