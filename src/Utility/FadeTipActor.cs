/*
 * Fades a standalone tip in, holds it and fades it out with a DOTween sequence, then runs a
 * callback.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class FadeTipActor : MonoBehaviour
    {
        public Text TxtMessage;
        public RectTransform rect_text;
        public RectTransform rectTransform;
        public CanvasGroup CanvasGroup;

        private Sequence fadeSequence;

        private void OnDestroy()
        {
            fadeSequence?.Kill();
        }

        public void SetMessage(string msg)
        {
            TxtMessage.text = msg;
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect_text);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        }

        public void Fade(System.Action cb)
        {
            // Killing the running sequence does not fire its OnComplete, so a restarted fade drops
            // the earlier callback and only the newest one runs.
            if (fadeSequence != null)
            {
                fadeSequence.Kill();
            }
            CanvasGroup.alpha = 0;
            fadeSequence = DOTween.Sequence();
            // Fades in over 0.5s, holds 0.5s and fades out over 0.5s; SetUpdate(true) makes it
            // ignore Time.timeScale.
            fadeSequence.Append(CanvasGroup.DOFade(1, 0.5f)).AppendInterval(0.5f).Append(CanvasGroup.DOFade(0, 0.5f)).SetUpdate(true).OnComplete(() =>
            {
                fadeSequence = null;
                CanvasGroup.alpha = 0;
                cb?.Invoke();
            });
        }
    }
}
