/*
 * Fades the CanvasGroup on this GameObject from InitAlpha to TargetAlpha with a DOTween tween. It
 * mirrors the tween's start, play, pause and complete callbacks into an animation-status state
 * machine and into UnityEvents that receive the owning Character. Initialization must run before
 * any fade, because DoFade reads the state machine it creates. When ShouldBlockRaycasts is set,
 * raycast blocking is switched on as a fade begins and off when the fade is reset or ends fully
 * transparent. Cancelling a caller-supplied CancellationTokenSource stops a fade and returns the
 * group to InitAlpha.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Utility
{
    [RequireComponent(typeof(CanvasGroup))]
    public class CharacterFader : CharacterModule
    {
        [Header("Opacity")]
        public float InitAlpha;
        public float TargetAlpha;
        public float Duration;
        public float DelayTime;
        public Ease FadeEase;

        [Header("Interaction")]
        public bool ShouldBlockRaycasts;
        [Header("Event")]
        public UnityEvent<Character> OnStart;
        public UnityEvent<Character> OnPlay;
        public UnityEvent<Character> OnPause;
        public UnityEvent<Character> OnComplete;

        protected CanvasGroup CanvasGroup;
        protected Tween Tween;
        protected StateMachine<CharacterTween.AnimationStatus> CharacterAnimationState;
        public CharacterTween.AnimationStatus CurrentStatus { get { return CharacterAnimationState.CurrentState; } }
        public virtual void DoFade(CancellationTokenSource cts=null)
        {
            // A running fade is never restarted; a paused one is resumed through Fade.
            if (CharacterAnimationState.CurrentState == CharacterTween.AnimationStatus.Play)
            {
                return;
            }

            // Authorized follows Permitted by default, so while the character is frozen the fader
            // does nothing.
            if (!Authorized)
            {
                return;
            }

            // Resuming from Pause skips EnableFader because raycast blocking was already set when
            // the fade first began.
            if (CharacterAnimationState.CurrentState != CharacterTween.AnimationStatus.Pause)
            {
                EnableFader();
            }

            Fade(cts);
        }
        public void SetDuration(float duration)
        {
            Duration = duration;
        }
        public void DoFadeIn(CancellationTokenSource cts = null)
        {
            // Overwrites the inspector values, so later DoFade calls keep fading in until they are
            // changed.
            InitAlpha = 0f;
            TargetAlpha = 1;
            DoFade(cts);
        }

        public void DoFadeOut(CancellationTokenSource cts = null)
        {
            InitAlpha = 1;
            TargetAlpha = 0;
            DoFade(cts);
        }
        
        public void Pause()
        {
            // If the tween was playing, Tween.Pause also fires OnMovementPause, which repeats this
            // status change and raises OnPause.
            CharacterAnimationState.ChangeState(CharacterTween.AnimationStatus.Pause);
            Tween?.Pause();
        }

        public override void ResetModule()
        {
            // Does not call the base reset, so the module stays initialized and keeps its
            // CanvasGroup and state machine.
            Tween?.Kill();
            CanvasGroup.alpha = InitAlpha;
            DisableFader();
            CharacterAnimationState.ChangeState(CharacterTween.AnimationStatus.Idle);
        }

        public override void Initialization()
        {
            base.Initialization();
            CanvasGroup = GetComponent<CanvasGroup>();
            CharacterAnimationState = new StateMachine<CharacterTween.AnimationStatus>(gameObject);
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Tween.Kill();
        }

        protected virtual void Fade(CancellationTokenSource cts=null)
        {
            if (CanvasGroup == null) return;
            // On resume the fade continues from the current alpha. Example: a 0→1 fade paused at
            // 0.4 restarts as 0.4→1 over the full Duration, waiting DelayTime again.
            if (CharacterAnimationState.CurrentState != CharacterTween.AnimationStatus.Pause)
            {
                CanvasGroup.alpha = InitAlpha;
            }

            // Any earlier tween is killed so that only one tween drives the alpha.
            Tween?.Kill();
            Tween = CanvasGroup.DOFade(TargetAlpha, Duration).SetDelay(DelayTime).SetEase(FadeEase).OnStart(OnMovementStart).OnPlay(OnMovementPlay).OnPause(OnMovementPause).OnComplete(OnMovementComplete);

            if (cts == null)
            {
                // Without a token source, the tween is tied to this component's lifetime and is
                // killed on destroy without its complete callback.
                Tween.ToUniTask(TweenCancelBehaviour.Kill, this.GetCancellationTokenOnDestroy()).Forget();
            }
            else
            {
                var targetTween = Tween;
                // KillWithCompleteCallback makes a cancellation run OnMovementComplete first,
                // which snaps alpha to TargetAlpha. The continuation then sees the cancellation,
                // and ResetModule puts alpha back to InitAlpha with status Idle.
                Tween.ToUniTask(TweenCancelBehaviour.KillWithCompleteCallback, cts.Token).ContinueWith(() =>
                {
                    if (cts.IsCancellationRequested) // <=== 是否是CancellationTokenSource透過Cancel()手動取消的 Token
                    {
                        if (Tween == targetTween)
                        {
                            // 只清理仍是本次建立的Tween欄位
                            Tween = null;
                        }
                        ResetModule();
                    }
                });
            }
        }

        protected virtual void StopFading()
        {
            CanvasGroup.alpha = TargetAlpha;
            // Raycast blocking is released only when the group ends fully transparent; a fade to
            // any visible alpha keeps it blocking.
            if (CanvasGroup.alpha == 0)
            {
                DisableFader();
            }
        }

        protected virtual void DisableFader()
        {
            // Lazy initialization lets reset or fade paths run before the owning Character has
            // initialized its modules.
            if (!IsInitialized)
            {
                Initialization();
            }

            if (ShouldBlockRaycasts)
            {
                CanvasGroup.blocksRaycasts = false;
            }
        }

        protected virtual void EnableFader()
        {
            if (!IsInitialized)
            {
                Initialization();
            }

            if (ShouldBlockRaycasts)
            {
                CanvasGroup.blocksRaycasts = true;
            }
        }

        protected virtual void OnMovementStart()
        {
            CharacterAnimationState.ChangeState(CharacterTween.AnimationStatus.Start);
            // Listeners receive the Character found at Initialization or assigned by SetCharacter.
            OnStart?.Invoke(Character);
        }

        protected virtual void OnMovementPlay()
        {
            CharacterAnimationState.ChangeState(CharacterTween.AnimationStatus.Play);
            OnPlay?.Invoke(Character);
        }

        protected virtual void OnMovementPause()
        {
            CharacterAnimationState.ChangeState(CharacterTween.AnimationStatus.Pause);
            OnPause?.Invoke(Character);
        }

        protected virtual void OnMovementComplete()
        {
            // Status becomes Complete before listeners run. StopFading then snaps alpha to
            // TargetAlpha, which also covers a cancellation that cut the tween short.
            CharacterAnimationState.ChangeState(CharacterTween.AnimationStatus.Complete);
            OnComplete?.Invoke(Character);
            StopFading();
        }
    }
}
