/*
 * Fills one daily-win bar: the fill Image is the img_fill child if there is one, else this
 * object's own Image. ResetProgress and CompleteProgress snap it to empty or full.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class DailyMissionProgressActor : MonoBehaviour {
        private const string FILL_NODE_NAME = "img_fill";

        private Image _progressImage;

        public void InitializeUI() {
            var fillTransform = transform.Find(FILL_NODE_NAME);
            _progressImage = fillTransform != null ? fillTransform.GetComponent<Image>() : GetComponent<Image>();
            ResetProgress();
        }

        public void ResetProgress() {
            // Killing tweens first keeps a running fill tween from overriding the snapped value.
            _progressImage.DOKill();
            _progressImage.fillAmount = 0;
        }

        public void CompleteProgress() {
            _progressImage.DOKill();
            _progressImage.fillAmount = 1;
        }
    }
}
