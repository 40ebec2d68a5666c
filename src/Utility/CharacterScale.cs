/*
 * Scales a character's RectTransform in two directions: DoScale tweens toward Target and
 * DoScaleOut tweens back to OriginalPoint, both with the duration, delay, ease and loop settings
 * of CharacterTween. Each refuses to start while its state is Play or the module is not
 * authorized, and sends the tween callbacks into the base state machine. Without a token source,
 * the tween is bound to the destroy token. With one, cancelling kills the tween, runs its complete
 * callback, and then calls ResetModule.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace Utility
{
    public class CharacterScale : CharacterTween
    {
        public void DoScale(CancellationTokenSource cts = null)
        {
            if(CharacterAnimationState.CurrentState == AnimationStatus.Play)
            {
                Debug.LogWarning("The character animation is playing!");
                return;
            }
            if (!Authorized)
            {
                Debug.LogWarning($"{this} Module is not authorized");
                return;
            }
            
            Tween = RectTransform.DOScale(Target, Duration)
                                 .SetDelay(DelayTime)
                                 .SetEase(Ease);
            if (IsLoop)
            {
                Tween.SetLoops(LoopTimes, LoopType);
            }
            Tween.OnStart(OnMovementStart);
            Tween.OnPlay(OnMovementPlay);
            Tween.OnPause(OnMovementPause);
            Tween.OnComplete(OnMovementComplete);
            
            if (cts == null)
            {
                // SafeGetDestroyToken gives an already-cancelled token when the object is gone, so
                // the tween is killed at once and the call does not throw.
                Tween.ToUniTask(TweenCancelBehaviour.Kill, SafeGetDestroyToken());
                return;
            }

            Tween.ToUniTask(TweenCancelBehaviour.KillWithCompleteCallback, cts.Token)
                 .ContinueWith(() =>
                 {
                     // Checked after the tween's task ends, so the reset happens only on
                     // cancellation and not on normal completion.
                     if (cts.IsCancellationRequested)
                     {
                         ResetModule();
                     }
                 });
        }

        public void DoScaleOut(CancellationTokenSource cts = null)
        {
            if(CharacterAnimationState.CurrentState == AnimationStatus.Play)
            {
                Debug.LogWarning("The character animation is playing!");
                return;
            }
            if (!Authorized)
            {
                Debug.LogWarning($"{this} Module is not authorized");
                return;
            }
            
            Tween = RectTransform.DOScale(OriginalPoint, Duration)
                                 .SetDelay(DelayTime)
                                 .SetEase(Ease);
            
            if (IsLoop)
            {
                Tween.SetLoops(LoopTimes, LoopType);
            }
            Tween.OnStart(OnMovementStart);
            Tween.OnPlay(OnMovementPlay);
            Tween.OnPause(OnMovementPause);
            Tween.OnComplete(OnMovementComplete);
            
            if (cts == null)
            {
                Tween.ToUniTask(TweenCancelBehaviour.Kill, SafeGetDestroyToken());
                return;
            }

            Tween.ToUniTask(TweenCancelBehaviour.KillWithCompleteCallback, cts.Token)
                 .ContinueWith(() =>
                 {
                     if (cts.IsCancellationRequested)
                     {
                         ResetModule();
                     }
                 });
        }

        public override void ResetModule()
        {
            base.ResetModule();
            // ResetTarget picks the end state after a reset: Target if it is set, otherwise
            // OriginalPoint. base.ResetModule has just restored both values from their snapshots.
            if(ResetTarget) RectTransform.localScale = Target;
            else RectTransform.localScale = OriginalPoint;
        }
    }
}
