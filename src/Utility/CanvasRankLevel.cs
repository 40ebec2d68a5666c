/*
 * Plays rank-up and rank-down Spine animations on two layered canvases, bottom and top, when a
 * RankLevelEvent arrives. The animations track the global time scale, and vibration events reach
 * both layers. Each animation name is a prefix plus the level. When the bottom animation
 * completes, its group fades out; when the top one completes, the whole canvas hides. Vibrations
 * are forwarded only when the local config enables them.
 */
using Spine.Unity;
using UnityEngine;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CanvasRankLevel : BaseUIController, IEventListener<VibrationEvent>, IEventListener<TimeScaleEvent>, IEventListener<RankLevelEvent>
    {
        /// <summary>
        /// Each prefix already ends in "0", so level 3 becomes "rank_up_bottom_03" and level 12
        /// becomes "rank_up_bottom_012".
        /// </summary>
        private const string ANIM_RANK_UP_BOTTOM_PREFIX = "rank_up_bottom_0";
        private const string ANIM_RANK_UP_TOP_PREFIX = "rank_up_top_0";
        private const string ANIM_RANK_DOWN_BOTTOM_PREFIX = "rank_down_bottom_0";
        private const string ANIM_RANK_DOWN_TOP_PREFIX = "rank_down_top_0";

        private CanvasVibration _canvasVibrationBottom;
        private CanvasVibration _canvasVibrationTop;
        private SkeletonGraphic _spineRankBottom;
        private SkeletonGraphic _spineRankTop;
        private CanvasGroup _canvasGroupBottom;
        private CanvasGroup _canvasGroupTop;

        /// <summary>
        /// The config check comes first, so with vibration off no type reaches either layer;
        /// LongVibration maps to the hit vibration.
        /// </summary>
        public void OnEventTrigger(VibrationEvent events)
        {
            var config = Singleton<LocalConfig>.Inst.GetData();
            if (!config.Vibration) return;

            switch (events.Type)
            {
                case VibrationEventType.DoVibration:
                    _canvasVibrationBottom.DoVibration(events.Time, events.Size);
                    _canvasVibrationTop.DoVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.PopVibration:
                    _canvasVibrationBottom.PopVibration(events.Time, events.Size);
                    _canvasVibrationTop.PopVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.ShortVibration:
                    _canvasVibrationBottom.ShortVibration();
                    _canvasVibrationTop.ShortVibration();
                    break;
                case VibrationEventType.LongVibration:
                    _canvasVibrationBottom.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    _canvasVibrationTop.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        /// <summary>
        /// Both the set and the current time-scale types are applied, so animations that are
        /// already playing follow later speed changes.
        /// </summary>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.SetTimeScale:
                case TimeScaleEventType.CurrentTimeScale:
                    SetSpineTimeScale(events.TimeScale);
                    break;
            }
        }

        /// <summary>
        /// UserPowerUP plays the rank-up animation and UserDownUP plays the rank-down one.
        /// </summary>
        public void OnEventTrigger(RankLevelEvent events)
        {
            switch (events.Type)
            {
                case RankLevelEventType.UserPowerUP:
                    RankUp(events.RankLevel);
                    break;
                case RankLevelEventType.UserDownUP:
                    RankDown(events.RankLevel);
                    break;
            }
        }

        /// <summary>
        /// Zeroes both groups and deactivates both spines; RankUp and RankDown turn them back on.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            _canvasGroupBottom.alpha = 0;
            _canvasGroupTop.alpha = 0;
            _spineRankBottom.gameObject.SetActive(false);
            _spineRankTop.gameObject.SetActive(false);
        }

        /// <summary>
        /// Restores alpha only; the spine objects are activated by RankUp and RankDown.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _canvasGroupBottom.alpha = 1;
            _canvasGroupTop.alpha = 1;
        }

        /// <summary>
        /// The vibration wrappers are initialized here, because the vibration handler calls them
        /// directly.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _spineRankBottom = Utilities.Select(RootTransformCache, transform, "spine_rank_bottom").GetComponent<SkeletonGraphic>();
            _spineRankTop = Utilities.Select(RootTransformCache, transform, "spine_rank_top").GetComponent<SkeletonGraphic>();
            _canvasGroupBottom = Utilities.Select(RootTransformCache, transform, "cav_RankLevelBottom").GetComponent<CanvasGroup>();
            _canvasGroupTop = Utilities.Select(RootTransformCache, transform, "cav_RankLevelTop").GetComponent<CanvasGroup>();
            _canvasVibrationBottom = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapperBottom").GetComponent<CanvasVibration>();
            _canvasVibrationBottom.InitializeUI();
            _canvasVibrationTop = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapperTop").GetComponent<CanvasVibration>();
            _canvasVibrationTop.InitializeUI();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<RankLevelEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<RankLevelEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        /// <summary>
        /// The null checks let time-scale events that arrive before InitializeUI pass without
        /// effect.
        /// </summary>
        private void SetSpineTimeScale(float timeScale)
        {
            if (_spineRankBottom != null)
                _spineRankBottom.timeScale = timeScale;
            if (_spineRankTop != null)
                _spineRankTop.timeScale = timeScale;
        }

        /// <summary>
        /// Reinitializes each skeleton, then plays its animation once on track 0. The bottom's
        /// completion only fades its own group; the top's completion hides the canvas, so the top
        /// animation sets when the screen closes.
        /// </summary>
        private void RankUp(int level)
        {
            ShowCanvas();
            _spineRankBottom.gameObject.SetActive(true);
            _spineRankBottom.Initialize(true);
            _spineRankBottom.AnimationState.SetAnimation(0, $"{ANIM_RANK_UP_BOTTOM_PREFIX}{level}", false).Complete +=
                (v) =>
                {
                    _canvasGroupBottom.alpha = 0;
                };
            _spineRankTop.gameObject.SetActive(true);
            _spineRankTop.Initialize(true);
            _spineRankTop.AnimationState.SetAnimation(0, $"{ANIM_RANK_UP_TOP_PREFIX}{level}", false).Complete +=
                (v) =>
                {
                    _canvasGroupTop.alpha = 0;
                    HideCanvas();
                };

            // Applied after the animations are set, so they start at the current game speed.
            SetSpineTimeScale(TimeScaleEvent.CurrentTimeScale);
        }

        /// <summary>
        /// Mirrors RankUp with the rank-down prefixes and the same completion rules.
        /// </summary>
        private void RankDown(int level)
        {
            ShowCanvas();
            _spineRankBottom.gameObject.SetActive(true);
            _spineRankBottom.Initialize(true);
            _spineRankBottom.AnimationState.SetAnimation(0, $"{ANIM_RANK_DOWN_BOTTOM_PREFIX}{level}", false).Complete +=
                (v) =>
                {
                    _canvasGroupBottom.alpha = 0;
                };
            _spineRankTop.gameObject.SetActive(true);
            _spineRankTop.Initialize(true);
            _spineRankTop.AnimationState.SetAnimation(0, $"{ANIM_RANK_DOWN_TOP_PREFIX}{level}", false).Complete +=
                (v) =>
                {
                    _canvasGroupTop.alpha = 0;
                    HideCanvas();
                };

            SetSpineTimeScale(TimeScaleEvent.CurrentTimeScale);
        }
    }
}
