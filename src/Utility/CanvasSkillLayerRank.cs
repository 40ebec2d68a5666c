/*
 * Routes three kinds of bus events to child objects. Character skill events drive one of two rank
 * actors' animation or voice, time-scale events set both actors' animation speed, and vibration
 * events shake the canvas when the local vibration setting is on. InitializeUI looks up the
 * vibration component and initializes it and both actors. The vibration handler uses that
 * component without a null check, so it depends on InitializeUI having run. RegisterEvent and
 * UnregisterEvent list the same three event types and should be kept in step.
 */
using Spine.Unity;
using UnityEngine;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CanvasSkillLayerRank : BaseUIController,
        IEventListener<CharacterSkillEvent>,
        IEventListener<TimeScaleEvent>, IEventListener<VibrationEvent>
    {
        private const string Target1P = "1p";
        private const string Target2P = "2p";

        /// <summary>
        /// Not serialized; it is looked up at runtime in InitializeUI and stays null until then.
        /// </summary>
        private CanvasVibration _canvasVibration;

        [SerializeField]
        private CustomizationCastRankActor _castRankActor1p;
        [SerializeField]
        private CustomizationCastRankActor _castRankActor2p;

        public void OnEventTrigger(CharacterSkillEvent events)
        {
            switch (events.Type)
            {
                case CharacterSkillEventType.CastSkillRankSpine:
                    // Only "1p" is tested, so any other Target value, including null or an
                    // unexpected string, goes to the 2p actor.
                    if (events.Target == Target1P)
                    {
                        _castRankActor1p.Eye(events.EndAnimation, events.SkillID, events.ReleaseID);
                    }
                    else
                    {
                        _castRankActor2p.Eye(events.EndAnimation, events.SkillID, events.ReleaseID);
                    }

                    break;

                case CharacterSkillEventType.CastSkillRankAudio:
                    if (events.Target == Target1P)
                    {
                        _castRankActor1p.PlayVoiceOverSource(events.AudioClip);
                    }
                    else
                    {
                        _castRankActor2p.PlayVoiceOverSource(events.AudioClip);
                    }
                    break;
            }
        }

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.AllStop:
                case TimeScaleEventType.AllFast:
                    // Only AllStop and AllFast change speed; other time-scale types are ignored.
                    // Unlike the skill handler, a missing actor is skipped here rather than
                    // dereferenced.
                    if (_castRankActor1p != null)
                    {
                        _castRankActor1p.SetAnimationTimeScale(events.TimeScale);
                    }
                    if (_castRankActor2p != null)
                    {
                        _castRankActor2p.SetAnimationTimeScale(events.TimeScale);
                    }
                    break;
            }
        }

        public void OnEventTrigger(VibrationEvent events)
        {
            // The setting is read on every event, so turning vibration off takes effect at once
            // and later events are dropped without any effect.
            if (!LocalConfig.Inst.GetData().Vibration)
                return;
            switch (events.Type)
            {
                case VibrationEventType.DoVibration:
                    _canvasVibration.DoVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.PopVibration:
                    _canvasVibration.PopVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.ShortVibration:
                    _canvasVibration.ShortVibration();
                    break;
                // Hit passes two flags instead of Time and Size, and ShortVibration passes no
                // event data at all.
                case VibrationEventType.Hit:
                    _canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // If no CanvasVibration sits on the object found under "ScaledContentWrapper", the
            // InitializeUI call below fails.
            _canvasVibration = Utilities
                                .Select(RootTransformCache, transform, "ScaledContentWrapper")
                                .GetComponent<CanvasVibration>();

            _canvasVibration.InitializeUI();

            _castRankActor1p.InitializeUI();
            _castRankActor2p.InitializeUI();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<CharacterSkillEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<CharacterSkillEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
        }
    }
}
