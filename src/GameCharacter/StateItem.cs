/*
 * Shows one status icon with a stack count and a radial timer fill driven by a sibling
 * CharacterCountDown. Callers set SpriteState, StackCount, CurCount and TimeDuration, then call
 * Refresh. Setting TimeDuration already restarts the countdown. Each refresh tick turns the
 * reported time into the timer image's fill. Both canvas groups start hidden, and Reset hides them
 * and stops the timer.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;

namespace GameCharacter
{
    public class StateItem : CharacterModule
    {
        #region UI

        private CanvasGroup canvasGroupState;
        private CanvasGroup canvasGroupStateCount;

        private Image _imgState;
        private Image _imgTime;
        private Text _txtCurCount;

        #endregion

        #region Data

        private int _stackCount;
        private string _curCountStr = "";
        private Sprite _spriteState;

        #endregion

        public int StackCount
        {
            get { return _stackCount; }
            set { _stackCount = value; }
        }

        public string CurCount
        {
            set { _curCountStr = value; }
        }

        public Sprite SpriteState
        {
            set
            {
                // Unity's bool conversion treats a destroyed Sprite as false, so null is stored
                // instead of a dead reference.
                if (value)
                {
                    _spriteState = value;
                }
                else
                {
                    _spriteState = null;
                }
            }
        }

        public long _endTime;

        private float _timeDuration;

        private float _interval;

        public long TimeDuration
        {
            // Must not be set before Initialization, which resolves characterCountDown. _interval
            // is 1 / duration, so a reported time multiplied by it gives a fill from 0 to 1.
            // Example: a duration of 8 gives 0.125, and a time of 4 fills half the bar. A zero or
            // negative duration gives an interval of 0 and an empty fill.
            set
            {
                _timeDuration = value;

                _interval = _timeDuration > 0 ? 1f / _timeDuration : 0f;
                // Forces the next refresh to write the fill, even if it is close to the old value.
                _lastFillWritten = -1f;
                characterCountDown.CountdownFrom = _timeDuration;
                characterCountDown.ResetCountdown();
                characterCountDown.StartCountdown();
            }
        }

        public float CurrentTime
        {
            set
            {
                characterCountDown.CurrentTime = value;
            }
        }

        private CharacterCountDown characterCountDown;

        public override void Initialization()
        {
            base.Initialization();

            canvasGroupState = Utilities.Select(NodeCache, transform, "img_State").GetOrAddComponent<CanvasGroup>();
            canvasGroupStateCount = Utilities.Select(NodeCache, transform, "img_StateCount").GetOrAddComponent<CanvasGroup>();

            _imgState = Utilities.Select(NodeCache, transform, "img_State").GetComponent<Image>();
            _imgTime = Utilities.Select(NodeCache, transform, "img_Time").GetComponent<Image>();
            _txtCurCount = Utilities.Select(NodeCache, transform, "txt_StateCount").GetComponent<Text>();
            characterCountDown = Character.FindModule<CharacterCountDown>();

            canvasGroupState.alpha = 0;
            canvasGroupStateCount.alpha = 0;
        }

        public override void RegisterEvent()
        {
            base.RegisterEvent();
            characterCountDown.CountdownRefreshEvent.AddListener(OnCountdownRefresh);
            characterCountDown.CountdownCompleteEvent.AddListener(OnCountComplete);
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
            characterCountDown.CountdownRefreshEvent.RemoveListener(OnCountdownRefresh);
            characterCountDown.CountdownCompleteEvent.RemoveListener(OnCountComplete);
        }

        public void Refresh()
        {
            // With no sprite the item is hidden through Reset instead of shown.
            if (_spriteState != null && _imgState != null)
            {
                canvasGroupState.alpha = 1;
                _imgState.sprite = _spriteState;
                characterCountDown.StartCountdown();
                RefreshStateCount();
            }
            else
            {
                Reset();
            }
        }
        
        public void RefreshStateCount()
        {
            // -1 is accepted along with positive counts. Zero or any other negative value calls
            // Reset, which hides the icon too.
            if (StackCount > 0 || StackCount == -1)
            {
                canvasGroupStateCount.alpha = 1;
                _txtCurCount.text = _curCountStr;
            }
            else
            {
                Reset();
            }
        }

        public void Reset()
        {
            // Returns without effect until Initialization has resolved the UI and the countdown.
            if (canvasGroupState == null || canvasGroupStateCount == null || _txtCurCount == null || characterCountDown == null)
            {
                return;
            }
            canvasGroupState.alpha = 0;
            canvasGroupStateCount.alpha = 0;
            StackCount = 0;
            _txtCurCount.text = "0";
            characterCountDown.StopCountdown();
            characterCountDown.ResetCountdown();
            _lastFillWritten = -1f;
        }

        float _lastFillWritten = -1f;

        private void OnCountdownRefresh(float time = 0)
        {
            float fill = _interval * time;
            // fillAmount is written only when it moves by at least 1/256 since the last write.
            if (Mathf.Abs(fill - _lastFillWritten) < (1f / 256f))
                return;
            _lastFillWritten = fill;
            _imgTime.fillAmount = fill;
        }

        /// <summary>
        /// Only the icon fades when time runs out. The count group keeps its alpha.
        /// </summary>
        private void OnCountComplete()
        {
            canvasGroupState.alpha = 0;
        }
    }
}
