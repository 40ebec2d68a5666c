/*
 * Burns a Graphic by animating a shader float from 0 to 1 with a DOTween tween, then calls an
 * optional callback. Awake gives the Graphic its own copy of its material, so every other method
 * must run after Awake. Play, SetAmount and ResetBurn each kill any running tween first, so the
 * latest call wins. OnDestroy kills the tween and destroys the copy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Utility.UI
{
    // 爆燃特效，預設播放1.5秒燒掉
    // 掛在Graphic物件上，材質需有 _BurnAmount 參數
    [RequireComponent(typeof(Graphic))]
    public class UIBurnUpEffect : MonoBehaviour
    {
        private static readonly int BurnAmountID = Shader.PropertyToID("_BurnAmount");

        [SerializeField] private float _duration = 1.5f;
        [SerializeField] private Ease _ease = Ease.InQuad;

        private Graphic _graphic;
        private Material _instanceMat;
        private Tween _tween;

        private void Awake()
        {
            _graphic = GetComponent<Graphic>();
            // The copy keeps other Graphics that share the source material from burning along with
            // this one.
            _instanceMat = Instantiate(_graphic.material);
            _graphic.material = _instanceMat;
        }

        private void OnDestroy()
        {
            _tween?.Kill();
            if (_instanceMat != null)
                Destroy(_instanceMat);
        }

        /// <summary>播放燃燒，完成後回調onComplete</summary>
        public void Play(Action onComplete = null)
        {
            _tween?.Kill();
            // The tween's getter reads its start value from the material, so zeroing it first
            // makes every Play run the full range from 0.
            _instanceMat.SetFloat(BurnAmountID, 0);

            _tween = DOTween.To(
                () => _instanceMat.GetFloat(BurnAmountID),
                v => _instanceMat.SetFloat(BurnAmountID, v),
                1f,
                _duration)
                .SetEase(_ease)
                .OnComplete(() => onComplete?.Invoke());
        }

        /// <summary>直接設定燃燒量。0=正常，1=燒完</summary>
        public void SetAmount(float amount)
        {
            _tween?.Kill();
            // Clamp01 keeps out-of-range input inside 0..1: for example, 1.4 becomes 1 and -0.2
            // becomes 0.
            _instanceMat.SetFloat(BurnAmountID, Mathf.Clamp01(amount));
        }

        /// <summary>重設回正常狀態，供池化重用</summary>
        public void ResetBurn()
        {
            SetAmount(0f);
        }
    }
}
