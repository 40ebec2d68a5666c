/*
 * Drives a Spine SkeletonGraphic that plays skill animations on track 0. Initialization must run
 * first: it caches the component, hides the object, subscribes to time-scale events and hooks
 * Spine's custom events. Play, PlayFromTime and Stop show or hide the object around the animation.
 * One-shot plays hide it again on completion and run OnCompleteAction. Custom Spine events named
 * "prefix_argument" are routed to a skill event or to the change and fade-out callbacks.
 */
using System;
using Spine;
using Spine.Unity;
using UnityEngine;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{
    public class CharacterSkillSpine : MonoBehaviour, IEventListener<TimeScaleEvent>
    {
        private SkeletonGraphic _spine;
        /// <summary>
        /// Passed unchanged to OnFadeOutAction so the receiver knows which side the animation
        /// belongs to.
        /// </summary>
        public bool IsSelf = false;
        public Action OnCompleteAction;
        public Action<string, Transform> OnChangeAction;
        public Action<bool, string> OnFadeOutAction;

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.GameTimeScaleEvent:
                case TimeScaleEventType.MapTimeScaleEvent:
                    // Sets the graphic's own timeScale, separate from the AnimationState.TimeScale
                    // that Play sets. In Spine both scale playback, so map 0.5 with a play scale
                    // of 2 runs at normal speed. Other event types are ignored.
                    _spine.timeScale = events.TimeScale;
                    break;
            }
        }

        void OnDestroy()
        {
             EventMGR.UnSubscribe(this);   
             // Removes the Spine event handlers so callbacks cannot reach a destroyed object.
             _spine.AnimationState.ClearListenerNotifications();
        }

        public void Initialization()
        {
            _spine = gameObject.GetComponent<SkeletonGraphic>();
            // Starts hidden; playback methods make it visible.
            gameObject.SetActive(false);

            EventMGR.Subscribe<TimeScaleEvent>(this);
            _spine.AnimationState.Event += onTrackEntryEvent;
        }

        public void SetObj(Vector3 poition)
        {
            gameObject.transform.localPosition = poition;
        }

        public void Play(string name, bool isLoop, float timeScale = 1f)
        {
            _spine.AnimationState.TimeScale = timeScale;
            // Detaching first keeps repeated Play calls from stacking Complete handlers. Looping
            // plays get none, so they never hide themselves.
            _spine.AnimationState.Complete -= onComplete;
            gameObject.SetActive(true);
            // Clearing the track first makes the new animation start fresh instead of mixing from
            // the previous one.
            _spine.AnimationState.ClearTrack(0);
            _spine.AnimationState.SetAnimation(0, name, isLoop);
            if (!isLoop)
            {
                _spine.AnimationState.Complete += onComplete;
            }
        }

        public void Stop()
        {
            gameObject.SetActive(false);
            // Zero mix duration empties the track at once.
            _spine.AnimationState.SetEmptyAnimation(0, 0);
        }

        public void PlayFromTime(string name = "", bool isLoop = false, float fromtime = 0f)
        {
            gameObject.SetActive(true);
            _spine.AnimationState.ClearTrack(0);
            // Jumps the new entry to fromtime seconds. Unlike Play, this leaves any Complete
            // handler and AnimationState.TimeScale from an earlier Play in place.
            _spine.AnimationState.SetAnimation(0, name, isLoop).TrackTime = fromtime;
            // A zero-time update applies the pose at fromtime immediately without advancing the
            // animation.
            _spine.Update(0);
        }

        void onComplete(TrackEntry trackEntry)
        {
            gameObject.SetActive(false);
            // Detaches itself so one finished play notifies only once.
            _spine.AnimationState.Complete -= onComplete;
            OnCompleteAction?.Invoke();
        }

        private void onTrackEntryEvent(TrackEntry trackEntry, Spine.Event e)
        { 
            // Splits the event name on underscores. Example: "hit_2" gives ["hit","2"] and
            // triggers Hit with "2". "fadeout" needs no suffix, and unknown prefixes do nothing.
            var name = e.Data.Name.Split("_");
            switch (name[0])
            {
                case "hit":
                    SkillSpineEvent.Trigger(SkillSpineEventType.Hit, name[1]);
                    break;
                case "change":
                    OnChangeAction?.Invoke(name[1], transform);
                    break;
                case "fadeout":
                    // Sends the side flag and this object's name so the receiver can tell which
                    // effect is fading out.
                    OnFadeOutAction?.Invoke(IsSelf, gameObject.name);
                    break;
            }
        }
    }
}
