/*
 * Plays an endlessly looping wave across the text labels, with each label rising by _amplitude and
 * falling back. Play joins every label's sub-sequence into one parent sequence and registers it
 * with a parent BaseUIController if one exists. Init and Reset kill the sequence.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class WattingWordMGR : MonoBehaviour
    {
        [SerializeField] private Text[] _texts = new Text[13];

        [SerializeField] private float _amplitude = 20f;
        [SerializeField] private float _upDuration = 0.4f;
        [SerializeField] private float _downDuration = 0.4f;
        [SerializeField] private float _delayBetweenChars = 0.08f;

        private Sequence _waveSequence;

        public void Init()
        {
            Reset();
        }


        public void Play()
        {
            _waveSequence = DOTween.Sequence();

            for (int i = 0; i < _texts.Length; i++)
            {
                // Null slots are skipped but still use up their index, so the delays of later
                // labels do not shift.
                if (_texts[i] == null)
                    continue;

                RectTransform rect = _texts[i].rectTransform;

                // Y is snapped to 0 before the tweens are built, so a wave starts from rest even
                // if an earlier run was killed mid-motion.
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, 0f);

                Sequence charSeq = DOTween.Sequence();

                charSeq.Append(
                    rect.DOAnchorPosY(_amplitude, _upDuration)
                        .SetEase(Ease.OutQuad)
                );

                charSeq.Append(
                    rect.DOAnchorPosY(0f, _downDuration)
                        .SetEase(Ease.InQuad)
                );

                charSeq.SetDelay(i * _delayBetweenChars);
                _waveSequence.Join(charSeq);
            }

            // -1 means infinite loops, so the sequence only stops when it is killed, for example
            // through Reset.
            _waveSequence.SetLoops(-1);

            var baseUIController = GetComponentInParent<BaseUIController>(true);
            if (baseUIController != null)
            {
                baseUIController.RegisterManagedTween(_waveSequence);
            }
        }

        public void Reset()
        {
            _waveSequence?.Kill();
        }
    }
}
