/*
 * Plays scale-and-spin entrance tweens on its own transform through one DOTween Sequence, which
 * each play method kills and replaces so only the latest animation runs. Both start from zero
 * scale and a negative Z rotation, spin to 0 while scaling past 1, then squash and stretch through
 * alternating X/Y scales before settling at 1. The second variant spins further, overshoots more,
 * adds a punch and runs a callback partway. OnDestroy kills the sequence and any tweens on the
 * transform.
 */
using DG.Tweening;
using UnityEngine;

namespace Utility
{
    public class JellyEffect : MonoBehaviour
    {
        private Sequence _seq;

        private const float SpinStartRotation = -720f;
        private const float SpinEnterDuration = 0.5f;
        private const float SpinScalePeak = 1.2f;
        private const float SpinScalePeakDuration = 0.45f;
        private const float SpinJellyDuration1 = 0.15f;
        private const float SpinJellyDuration2 = 0.15f;
        private const float SpinJellyDuration3 = 0.12f;
        private const float SpinJellyDuration4 = 0.12f;
        
        private const float Spin2StartRotation = -900f;
        private const float Spin2EnterRotateDuration = 0.7f;
        private const float Spin2ScalePeak = 1.35f;
        private const float Spin2ScalePeakDuration = 0.65f;
        private const float Spin2JellyDuration1 = 0.18f;
        private const float Spin2JellyDuration2 = 0.18f;
        private const float Spin2JellyDuration3 = 0.15f;
        private const float Spin2JellyDuration4 = 0.12f;
        private const float Spin2JellyDuration5 = 0.15f;
        private const float Spin2PunchDuration = 0.3f;
        private const int Spin2PunchVibrato = 5;
        private const float Spin2PunchElasticity = 0.3f;

        public void PlayUltraJellyWithSpin()
        {
            transform.localScale = Vector3.zero;
            // Starting at -720° with FastBeyond360 makes the object turn two full rotations back
            // to 0 instead of taking the shortest path.
            transform.localRotation = Quaternion.Euler(0, 0, SpinStartRotation);

            _seq?.Kill();
            _seq = DOTween.Sequence();

            _seq.Append(
                transform.DORotate(Vector3.zero, SpinEnterDuration, RotateMode.FastBeyond360)
                    .SetEase(Ease.OutBack)
            );
            // Join runs the scale-up alongside the 0.5 s rotation, so the first phase ends at 0.5
            // s; the four jelly steps add 0.54 s, about 1.04 s in total.
            _seq.Join(
                transform.DOScale(SpinScalePeak, SpinScalePeakDuration)
                    .SetEase(Ease.OutExpo)
            );

            // Squash and stretch with shrinking amplitude: tall and thin, wide and short, then
            // near even, before the elastic settle to 1.
            _seq.Append(transform.DOScale(new Vector3(0.80f, 1.30f), SpinJellyDuration1));
            _seq.Append(transform.DOScale(new Vector3(1.15f, 0.85f), SpinJellyDuration2));
            _seq.Append(transform.DOScale(new Vector3(0.95f, 1.05f), SpinJellyDuration3));
            _seq.Append(
                transform.DOScale(Vector3.one, SpinJellyDuration4)
                    .SetEase(Ease.OutElastic)
            );
        }
        
        public void PlayUltraJellyWithSpin2(System.Action cb)
        {
            transform.localScale = Vector3.zero;
            // -900° gives two and a half turns before landing at 0.
            transform.localRotation = Quaternion.Euler(0, 0, Spin2StartRotation);

            _seq?.Kill();
            _seq = DOTween.Sequence();

            _seq.Append(
                transform.DORotate(Vector3.zero, Spin2EnterRotateDuration, RotateMode.FastBeyond360)
                    .SetEase(Ease.OutCubic)
            );
            // The callback fires when this 0.65 s scale-up completes, 0.05 s before the rotation
            // ends and before any jelly step; the whole sequence runs about 1.78 s.
            _seq.Join(
                transform.DOScale(Spin2ScalePeak, Spin2ScalePeakDuration)
                    .SetEase(Ease.OutExpo)
                    .OnComplete(() => { cb(); })
            );

            _seq.Append(transform.DOScale(new Vector3(0.75f, Spin2ScalePeak), Spin2JellyDuration1));
            // The X value reuses the first animation's 1.2 peak constant.
            _seq.Append(transform.DOScale(new Vector3(SpinScalePeak, 0.8f), Spin2JellyDuration2));
            _seq.Append(transform.DOScale(new Vector3(0.95f, 1.08f), Spin2JellyDuration3));
            _seq.Append(transform.DOScale(new Vector3(1.02f, 0.98f), Spin2JellyDuration4));
            _seq.Append(
                transform.DOScale(Vector3.one, Spin2JellyDuration5)
                    .SetEase(Ease.OutElastic)
            );
            // A small punch of 0.02 on X and 0.03 on Y with 5 vibrations returns to the scale it
            // started from, leaving the object at 1.
            _seq.Append(
                transform.DOPunchScale(new Vector3(0.02f, 0.03f, 0), Spin2PunchDuration, Spin2PunchVibrato, Spin2PunchElasticity)
            );
        }

        private void OnDestroy()
        {
            _seq?.Kill();
            // Also kills tweens started on the transform outside the sequence.
            transform.DOKill();
        }
    }
}
