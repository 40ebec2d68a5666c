/*
 * Fades a serialized CanvasGroup in or out with DOTween, killing any running tween on the group
 * first, and ties each fade to this GameObject's lifetime through SetLink.
 */
using DG.Tweening;
using UnityEngine;

namespace Utility
{
    public class LobbyLayoutCanvasGroup : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;

        /// <summary>
        /// Input is re-enabled only in OnComplete, so the group stays non-interactive until the
        /// fade-in has finished.
        /// </summary>
        public void Show(float time = 0)
        {
            _canvasGroup.DOKill();
            _canvasGroup.DOFade(1f,  time)
                .SetLink(gameObject)
                .OnComplete(() =>
                {
                    _canvasGroup.interactable = true;
                    _canvasGroup.blocksRaycasts = true;
                });
        }

        public void Hide(float time = 0)
        {
            // Raycasts are cut off before the fade starts, so clicks stop for the whole fade-out
            // and not only at its end.
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.DOKill();
            _canvasGroup.DOFade(0f, time)
                .SetLink(gameObject)
                .OnComplete(() =>
                {
                    _canvasGroup.interactable = false;
                    _canvasGroup.blocksRaycasts = false;
                });
        }
    }
}
