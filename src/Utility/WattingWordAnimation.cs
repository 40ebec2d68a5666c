/*
 * Bounces a RectTransform up by WaveHeight and back down, each leg taking AnimationDuration, then
 * invokes Callback. Init must run first to cache the RectTransform. PlayAnimation first kills
 * running tweens and snaps local Y and Z to zero.
 */
using UnityEngine;
using DG.Tweening;

namespace Utility
{
    public class WattingWordAnimation : MonoBehaviour
    {
        public System.Action Callback;

        private RectTransform _rect;
        private const float AnimationDuration = 0.1f;
        private const float WaveHeight = 20;

        public void Init()
        {
            _rect = GetComponent<RectTransform>();
        }

        public void Reset()
        {
            _rect.DOKill();
            _rect.localPosition = new Vector3(_rect.localPosition.x, 0, 0);
        }

        public void PlayAnimation()
        {
            Reset();
            _rect.DOLocalMoveY(WaveHeight, AnimationDuration).onComplete +=
            () =>
            {
                _rect.DOLocalMoveY(0, AnimationDuration).onComplete +=
                () =>
                {
                    Callback();
                };
            };
        }
    }
}
