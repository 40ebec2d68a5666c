/*
 * Shows a hit flash overlay and asks for a hit spine animation when a flashing hit event arrives.
 * The flash is a DOTween sequence on a CanvasGroup that fades in and then out. Table init and
 * result events and a reset hit event kill it and hide the canvas. Time-scale events pause the
 * flash when time stops at zero and resume it otherwise, and HitEvent is the event type other code
 * raises to drive it.
 */
using DG.Tweening;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;

namespace Utility
{
    // 命中畫面顯示和受擊spine動畫
    public class CanvasHit : BaseUIController, IEventListener<HitEvent>, IEventListener<TimeScaleEvent>, IEventListener<GameEvent>
    {
        #region Constants
        /// <summary>
        /// Name of the child looked up in InitializeUI; it must carry a CanvasGroup.
        /// </summary>
        private const string CANVAS_GROUP_KEY = "Flash";
        private const string ANIM_HIT_1 = "hit1";
        private const string ANIM_HIT_2 = "hit2";
        /// <summary>
        /// Seconds for each half of the flash, so a full flash lasts 1 second.
        /// </summary>
        private const float FLASH_DURATION = 0.5f;
        /// <summary>
        /// Unity's integer Random.Range excludes its upper bound, so these bounds give an index of
        /// 1 or 2.
        /// </summary>
        private const int HIT_ANIM_INDEX_MIN = 1;
        private const int HIT_ANIM_INDEX_MAX_EXCLUSIVE = 3;
        #endregion

        #region UI References
        private CanvasGroup _canvasGroup;
        #endregion

        #region Event Handlers - TimeScaleEvent
        /// <summary>
        /// 處理時間縮放事件
        /// </summary>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                // 當時間縮放事件觸發
                case TimeScaleEventType.UpdateTimeScale:
                    // DOPlay and DOPause act on tweens targeting the CanvasGroup, which is why
                    // OnFlashing sets that target on its sequence.
                    _canvasGroup.DOPlay();
                    break;

                // 當停止時間縮放
                case TimeScaleEventType.StopTimeScale:
                    // A time scale of zero freezes the flash where it is; any positive scale lets
                    // it continue.
                    if (events.TimeScale > 0)
                    {
                        _canvasGroup.DOPlay();
                    }
                    else
                    {
                        _canvasGroup.DOPause();
                    }
                    break;
            }
        }
        #endregion

        #region Event Handlers - HitEvent
        /// <summary>
        /// 處理命中事件
        /// 播放閃爍效果和受擊spine動畫
        /// </summary>
        public void OnEventTrigger(HitEvent events)
        {
            switch (events.Type)
            {
                case HitEventType.Flashing:
                    // The canvas is shown before the flash starts, and the sequence begins from
                    // alpha 0.
                    ShowCanvas();
                    PlayHitSpineAnimation();
                    OnFlashing();
                    break;
                case HitEventType.ResetFlashing:
                    ResetFlashing();
                    break;
            }
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                // Both table start and table result drop any flash still running.
                case GameEventType.TableInit:
                case GameEventType.TableResult:
                    ResetFlashing();
                    break;
            }
        }
        #endregion

        #region Initialize
        /// <summary>
        /// 初始化UI元素
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _canvasGroup = Utilities.Select(RootTransformCache, transform, CANVAS_GROUP_KEY).GetComponent<CanvasGroup>();
        }
        #endregion

        #region Event Registration
        /// <summary>
        /// 註冊事件監聽
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<HitEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<GameEvent>(this);
        }

        /// <summary>
        /// 取消註冊事件監聽
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<HitEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<GameEvent>(this);
        }
        #endregion

        #region Data Initialization
        /// <summary>
        /// 初始化數據
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }
        #endregion

        #region Effect
        /// <summary>
        /// 閃爍效果
        /// 通過淡入淡出動畫實現受擊閃爍
        /// </summary>
        private void OnFlashing()
        {
            // Killing earlier tweens lets a new hit restart the flash from zero instead of
            // stacking sequences.
            _canvasGroup.DOKill();
            _canvasGroup.alpha = 0;

            // 淡入動畫
            Sequence sequence = DOTween.Sequence();
            sequence.Append(_canvasGroup.DOFade(1, FLASH_DURATION));
            // 淡出動畫
            sequence.Append(_canvasGroup.DOFade(0, FLASH_DURATION));
            // SetTarget lets DOKill, DOPlay and DOPause on the group reach this sequence; SetLink
            // kills it when the GameObject is destroyed.
            sequence.SetTarget(_canvasGroup).SetLink(gameObject);
        }

        private void ResetFlashing()
        {
            // Killing before zeroing alpha stops a running fade from raising it again.
            _canvasGroup.DOKill();
            _canvasGroup.alpha = 0;
            HideCanvas();
        }
        #endregion

        #region Spine Animation
        /// <summary>
        /// 播放受擊spine動畫
        /// 隨機播放hit1或hit2動畫
        /// </summary>
        private void PlayHitSpineAnimation()
        {
            int randomIndex = Random.Range(HIT_ANIM_INDEX_MIN, HIT_ANIM_INDEX_MAX_EXCLUSIVE);

            switch (randomIndex)
            {
                case 1:
                    SkillSpineEvent.Trigger(SkillSpineEventType.Hit, ANIM_HIT_1);
                    break;
                case 2:
                    SkillSpineEvent.Trigger(SkillSpineEventType.Hit, ANIM_HIT_2);
                    break;
                // Any other index plays hit1 as well.
                default:
                    SkillSpineEvent.Trigger(SkillSpineEventType.Hit, ANIM_HIT_1);
                    break;
            }
        }
        #endregion
    }

    #region HitEvent
    public struct HitEvent
    {
        public HitEventType Type;
        /// <summary>
        /// One static value reused by every trigger: each call overwrites Type and then sends it.
        /// </summary>
        private static HitEvent _event;

        public static void Trigger(HitEventType type)
        {

            _event.Type = type;
            Event.EventMGR.SendNotify<HitEvent>(_event);
        }

    }

    #endregion
}
