/*
 * Drives one lobby main button's on and off look. SwitchOn receives the selected target: a button
 * whose own target matches switches to its on sprites and decoration and plays a scale pulse,
 * while any other button resets to its off sprites and normal scale. Running tweens are always
 * killed first, so rapid switching does not stack animations.
 */
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class MainButtonStatusSwitch : MonoBehaviour
    {
        /// <summary>
        /// Compared with the SwitchOn argument to decide whether this button is the selected one.
        /// </summary>
        [SerializeField] private LobbyTarget _target;

        // 固定圖案骨架動畫
        [SerializeField] private SkeletonGraphic _skeletonGraphic;

        // 按鈕底圖 Image
        [SerializeField] private Image _image;

        // 按鈕底圖 Sprite
        [SerializeField] private Sprite _spriteOn;
        [SerializeField] private Sprite _spriteOff;

        // 按鈕圖示 Image
        [SerializeField] private Image _icon;

        // 按鈕圖示 Sprite
        [SerializeField] private Sprite _iconOn;
        [SerializeField] private Sprite _iconOff;

        [SerializeField] private GameObject _onDecoration;

        /// <summary>
        /// The pulse grows to 1.1 scale over 0.3 seconds and then returns to 1 over another 0.3
        /// seconds, 0.6 seconds in total.
        /// </summary>
        private const float PULSE_SCALE_PEAK = 1.1f;
        private const float PULSE_DURATION  = 0.3f;
        
        private const float BREATH_SCALE_PEAK = 1.1f;
        private const float BREATH_DURATION = 1f;

        public void SwitchOn(LobbyTarget lobbyTarget)
        {
            if (_target != lobbyTarget)
            {
                Reset();
                return;
            }

            // The sequence below is tagged with SetTarget(transform), so this kill also stops a
            // previous pulse before a new one starts.
            DOTween.Kill(transform);
            SetSprite(true);
            
            DOTween.Sequence()
                .SetTarget(transform)
                .Append(transform.DOScale(PULSE_SCALE_PEAK, PULSE_DURATION))
                .Append(transform.DOScale(1f, PULSE_DURATION));
        }

        private void Reset()
        {
            DOTween.Kill(transform);
            // Scale is restored explicitly, because a pulse killed midway can leave the button
            // enlarged, for example at 1.05.
            transform.localScale = Vector3.one;
            SetSprite(false);
        }

        private void SetSprite(bool isOn)
        {
            Apply(_image, isOn ? _spriteOn : _spriteOff);
            Apply(_icon,  isOn ? _iconOn  : _iconOff);

            if (_onDecoration != null)
            {
                _onDecoration.SetActive(isOn);
            }
        }

        private static void Apply(Image image, Sprite sprite)
        {
            // An unassigned image or sprite leaves the image unchanged, so a button may omit its
            // icon or either sprite.
            if (image != null && sprite != null)
            {
                image.sprite = sprite;
            }
        }
    }
}
