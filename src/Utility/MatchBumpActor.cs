/*
 * Plays a three-stage DOTween move: to targetPosition with InOutCubic easing, then to
 * bumpPosition, then back to targetPosition. InitializeUI must cache the RectTransform first, or
 * Bump does nothing.
 */
using System;
using DG.Tweening;
using UnityEngine;
namespace Utility
{
    public class MatchBumpActor : MonoBehaviour
    {
        private RectTransform rect;
        public Vector3 startPosition = new Vector3(0f, 0f, 0f);
        public float speedStart = 0f;
        public Vector3 targetPosition = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// The speed fields are passed as DOTween durations in seconds, so larger values move
        /// slower.
        /// </summary>
        public float speedTarget = 0f;
        public Vector3 bumpPosition = new Vector3(0f, 0f, 0f);
        public float speedBump = 0f;
        public float speedEnd = 0f;
        /// <summary>
        /// Invoked when the first move arrives, before the bump starts.
        /// </summary>
        public Action Callback;

        public void InitializeUI()
        {
            rect = GetComponent<RectTransform>();
        }

        public void Bump()
        {
            if (rect != null)
            {
                // SetLink ties each tween to this GameObject, so destroying it stops the chain.
                rect.DOLocalMove(targetPosition, speedTarget).SetEase(Ease.InOutCubic).SetLink(this.gameObject).OnComplete(() =>
                {
                    Callback?.Invoke();
                    rect.DOLocalMove(bumpPosition, speedBump).SetLink(this.gameObject).OnComplete(() =>
                    {
                        rect.DOLocalMove(targetPosition, speedEnd).SetLink(this.gameObject);
                    });
                });
            }
        }
    }
}
