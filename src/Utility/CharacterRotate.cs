/*
 * Rotates a character's RectTransform by tweening its local rotation toward Target, using the
 * duration, delay, ease and loop settings and the state callbacks of CharacterTween. Without a
 * token source, the tween ends with the object's destroy token. With one, cancelling kills the
 * tween, runs its complete callback, and then resets the module, which puts the rotation back to
 * OriginalPoint.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace Utility
{
    public class CharacterRotate : CharacterTween
    {
        public void DoRotate(CancellationTokenSource cts = null)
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

            // FastBeyond360 lets targets past 360 make full turns instead of taking the shortest
            // path; for example, a z of 720 spins twice.
            Tween = RectTransform.DOLocalRotate(Target, Duration, RotateMode.FastBeyond360)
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
                Tween.ToUniTask(TweenCancelBehaviour.Kill, this.GetCancellationTokenOnDestroy());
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
            RectTransform.localRotation = Quaternion.Euler(OriginalPoint.x, OriginalPoint.y, OriginalPoint.z);
        }
    }
}
