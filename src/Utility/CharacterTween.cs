/*
 * Base class for character tween modules. It holds the inspector tween settings, a state machine
 * over AnimationStatus, the current DOTween tween and the RectTransform that subclasses animate.
 * Initialization caches the RectTransform, creates the state machine and copies the serialized
 * settings into private snapshots; ResetModule copies them back, kills the tween and returns the
 * state to Idle. Most setters write both the live value and its snapshot, so the change survives a
 * reset; SetEase and SetLoop change only the live values. The tween callbacks move the state
 * machine and raise the matching UnityEvent with the owning Character.
 */
using System.Threading;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Cysharp.Threading.Tasks;

namespace Utility
{
    public class CharacterTween : CharacterModule
    {
        public enum AnimationStatus
        {
            Idle,
            Start,
            Play,
            Pause,
            Complete
        }
        
        [SerializeField] protected Vector3 OriginalPoint;
        [SerializeField] protected Vector3 Target;
        [SerializeField] protected float Duration;
        [SerializeField] protected float DelayTime;
        [SerializeField] protected Ease Ease;
        
        [SerializeField] protected bool IsLoop;
        [SerializeField] protected int LoopTimes;
        [SerializeField] protected bool ResetTarget;
        [SerializeField] protected LoopType LoopType;
        
        [Header("Event")]
        public UnityEvent<Character> OnStart;
        public UnityEvent<Character> OnPlay;
        public UnityEvent<Character> OnPause;
        public UnityEvent<Character> OnComplete;
        
        /// <summary>
        /// Reads the state machine, which exists only after Initialization.
        /// </summary>
        public AnimationStatus CurrentStatus => CharacterAnimationState.CurrentState;
        
        protected StateMachine<AnimationStatus> CharacterAnimationState;
        
        protected Tween Tween;
        protected RectTransform RectTransform;
        
        /// <summary>
        /// Snapshots restored by ResetModule; filled by InitializeData and by the setters.
        /// </summary>
        private Vector3 _originalPoint;
        private Vector3 _target;
        private float _duration;
        private float _delayTime;
        private Ease _ease;
        private bool _isLoop;
        private int _loopTimes;
        private LoopType _loopType;
        /// <summary>
        /// Set once in InitializeData and changed by neither SetDelayTime nor ResetModule, so it
        /// keeps the delay from the inspector.
        /// </summary>
        private float _originalDelayTime;
        
        #region Life Cycle
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Kill(false) stops the tween without firing its complete callback.
            Tween.Kill(false);
        }
        
        #endregion
        
        public override void Initialization()
        {
            base.Initialization();
            RectTransform = GetComponent<RectTransform>();
            // Must run before any tween method or status read, because those use
            // CharacterAnimationState.
            CharacterAnimationState = new StateMachine<AnimationStatus>(gameObject);
            InitializeData();
        }

        public override void ResetModule()
        {
            base.ResetModule();
            
            OriginalPoint = _originalPoint;
            Target = _target;
            Duration = _duration;
            DelayTime = _delayTime;
            Ease = _ease;
            IsLoop = _isLoop;
            LoopTimes = _loopTimes;
            LoopType = _loopType;
            Tween?.Kill();
            Tween = null;
            // Idle lets the subclasses start a new tween; they refuse only while the state is
            // Play.
            CharacterAnimationState.ChangeState(AnimationStatus.Idle);
        }

        public void SetOriginalPoint(Vector3 original)
        {
            OriginalPoint = original;
            _originalPoint = original;
        }
        
        public void SetTargetPoint(Vector3 target)
        {
            Target = target;
            _target = target;
        }
        
        public void SetDuration(float duration)
        {
            Duration = duration;
            _duration = duration;
        }
        
        public float GetDuration()
        {
            return Duration;
        }

        public Vector3 GetTargetPoint()
        {
            // Returns the snapshot, not the live Target field.
            return _target;
        }
        
        public void SetDelayTime(float time)
        {
            DelayTime = time;
            _delayTime = time;
        }
        
        public float GetOrginalDelayTime()
        {
            return _originalDelayTime;
        }

        public void SetEase(Ease ease)
        {
            // Unlike the other setters, this leaves _ease unchanged, so ResetModule brings back
            // the initial ease.
            Ease = ease;
        }

        /// <summary>
        /// Sets live values only, so ResetModule restores the initial loop settings; in DOTween, a
        /// time of -1 loops forever.
        /// </summary>
        public void SetLoop(bool isLoop, int time = 1, LoopType loopType = LoopType.Restart)
        {
            IsLoop = isLoop;
            LoopTimes = time;
            LoopType = loopType;
        }
        
        public virtual void Pause()
        {
            CharacterAnimationState.ChangeState(AnimationStatus.Pause);
            Tween?.Pause();
        }
        
        public virtual bool Resume(float timeScale = 1f)
        {
            // Returns false when there is no tween or it has been killed; otherwise plays it at
            // the given time scale, for example 2 for double speed.
            if (!(Tween?.IsActive() ?? false)) return false;
            Tween.timeScale = timeScale;
            Tween.Play();
            return true;
        }

        public virtual void Kill()
        {
            Tween?.Kill();
            Tween = null;
            // Null-conditional, so Kill works even before Initialization has created the state
            // machine.
            CharacterAnimationState?.ChangeState(AnimationStatus.Idle);
        }

        protected CancellationToken SafeGetDestroyToken()
        {
            try
            {
                return this.GetCancellationTokenOnDestroy();
            }
            catch (MissingReferenceException)
            {
                // A token that is already cancelled, so callers stop at once if the component has
                // been destroyed.
                return new CancellationToken(true);
            }
        }

        protected virtual void InitializeData()
        {
            _originalPoint = OriginalPoint;
            _target = Target;
            _duration = Duration;
            _delayTime = DelayTime;
            _originalDelayTime = DelayTime;
            _ease = Ease;
            _isLoop = IsLoop;
            _loopTimes = LoopTimes;
            _loopType = LoopType;
        }
        
        #region Event

        protected virtual void OnMovementStart()
        {
            CharacterAnimationState.ChangeState(AnimationStatus.Start);
            OnStart?.Invoke(Character);
        }
        
        protected virtual void OnMovementPlay()
        {
            CharacterAnimationState.ChangeState(AnimationStatus.Play);
            OnPlay?.Invoke(Character);
        }
        
        protected virtual void OnMovementPause()
        {
            CharacterAnimationState.ChangeState(AnimationStatus.Pause);
            OnPause?.Invoke(Character);
        }
        
        protected virtual void OnMovementComplete()
        {
            CharacterAnimationState.ChangeState(AnimationStatus.Complete);
            OnComplete?.Invoke(Character);
        }

        #endregion
    }
}
