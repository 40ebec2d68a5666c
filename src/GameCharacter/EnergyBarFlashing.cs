/*
 * Flashing fader that tweens the CanvasGroup alpha from InitAlpha to TargetAlpha and back as a
 * yoyo, LoopCount times. With no token source the tween is bound to this object's lifetime. When a
 * given source is cancelled, the tween is killed with its complete callback and the module is
 * reset.
 */
using UnityEngine;
using DG.Tweening;
using Cysharp.Threading.Tasks;

namespace GameCharacter
{
    public class EnergyBarFlashing : Utility.CharacterFader
    {
        /// <summary>
        /// With Yoyo loops each loop is one direction, so 2 fades out once and back once.
        /// </summary>
        public int LoopCount = 2;

        protected override void Fade(System.Threading.CancellationTokenSource cts = null)
        {
            if (CanvasGroup == null)
            {
                return;
            }

            CanvasGroup.alpha = InitAlpha;

            // Kills any earlier tween, so two fades never drive the alpha at once.
            Tween?.Kill();

            Tween = CanvasGroup.DOFade(TargetAlpha, Duration)
                .SetDelay(DelayTime)
                .SetLoops(LoopCount, LoopType.Yoyo)
                .SetEase(FadeEase)
                .OnStart(OnMovementStart)
                .OnPlay(OnMovementPlay)
                .OnPause(OnMovementPause)
                .OnComplete(OnMovementComplete);
            if (cts == null)
            {
                Tween.ToUniTask(cancellationToken: this.GetCancellationTokenOnDestroy()).Forget();
            }
            else
            {
                // Captures this tween so the cancel path clears Tween only if no newer fade has
                // replaced it since.
                var t = Tween;
                Tween.ToUniTask(TweenCancelBehaviour.KillWithCompleteCallback, cts.Token).ContinueWith(() =>
                {
                    if (cts.IsCancellationRequested)
                    {
                        if (Tween == t)
                        {
                            Tween = null;
                        }

                        ResetModule();
                    }
                });
            }
        }
    }
}
