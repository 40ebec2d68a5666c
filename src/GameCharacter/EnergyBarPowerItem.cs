/*
 * Animates a bar Image's fillAmount from a start value to a target value over half a second in
 * Update. It also wraps a MicroBar whose update callback can show a max marker and whose
 * completion callback is re-raised to listeners. Callers run Initialization first, then Before to
 * set the starting fill and After to begin the tween; fillComplete fires once when the tween ends.
 */
using System;
using Microlight.MicroBar;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Extensions;

using System.Collections.Generic;

namespace GameCharacter
{
    public class EnergyBarPowerItem : MonoBehaviour
    {
        public                  Image    imgBar;
        protected readonly Dictionary<string, GameObject> RootTransformCache = new();
        /// <summary>
        /// Tween length in seconds, used by Update.
        /// </summary>
        private readonly float    duration = 0.5f;
        public                  Text     txtEnergyBarLevel;
        public                  bool     isMax = false;

        public CanvasGroup CanvasGroup { get; set; }

        private GameObject objMax;
        public float EnergyBarMAX
        {
            get => _energyBarMAX;
            set => _energyBarMAX = value;
        }

        /// <summary>
        /// Clamped to the range 0 to EnergyBarMAX; for example, -5 becomes 0, and 150 with a max of
        /// 100 becomes 100. Set EnergyBarMAX first, because the clamp uses the max at the moment of
        /// assignment.
        /// </summary>
        public float CurrentEnergyBar
        {
            get => _currentEnergyBar;
            set
            {
                _currentEnergyBar = value;
                if (_currentEnergyBar < 0) _currentEnergyBar = 0;
                else if (_currentEnergyBar > _energyBarMAX)
                {
                    _currentEnergyBar = _energyBarMAX;
                }
            }
        }

        private float    _currentEnergyBar;
        private float    _energyBarMAX;
        private MicroBar _energyBar;
        public event Action<UpdateAnim> OnAnimationComplete;
        float _beforeValue;
        float _afterValue;
        bool isFilling = false;
        float elapsedTime;
        public Action fillComplete;
        
        /// <summary>
        /// Expects a MicroBar on the same GameObject, since it is used without a check. alpha
        /// defaults to 0, so the item starts invisible when a CanvasGroup is present.
        /// </summary>
        public void Initialization(float alpha = 0f)
        {
            CanvasGroup =  GetComponent<CanvasGroup>();
            _energyBar  = GetComponent<MicroBar>();
            _energyBar.Initialize(0f);
            _energyBar.OnBarUpdate        += OnBarUpdate;
            _energyBar.OnAnimationComplete += HandleAnimationComplete;
            imgBar                        =  Utilities.Select(RootTransformCache, transform, "img_Bar").GetOrAddComponent<Image>();
            txtEnergyBarLevel             =  Utilities.Select(RootTransformCache, transform, "txt_EnergyBarLevel").GetOrAddComponent<Text>();
            CloseMax();
            if (CanvasGroup)
            {
                CanvasGroup.alpha = alpha;
            }

        }

        /// <summary>
        /// Pushes EnergyBarMAX into the MicroBar, so call it after setting the max.
        /// </summary>
        public void EnergyBarInit()
        {
            if (_energyBar)
            {
                _energyBar.SetNewMaxHP(_energyBarMAX, false);
            }
            else
            {
                Debug.LogWarning("EnergyBar Null");
            }
        }

        public void CloseMax()
        {
            if (objMax)
            {
                objMax.SetActive(false);
            }
        }
        /// <summary>
        /// Stops any running tween and resets its clock, so the next After starts from this value
        /// with the full 0.5 s.
        /// </summary>
        public void Before(float fillAmount = 0)
        {
            isFilling = false;
            _beforeValue = fillAmount;
            elapsedTime = 0f;
            imgBar.fillAmount = fillAmount;
        }

        public void After(float fillAmount = 0)
        {
            _afterValue = fillAmount;
            isFilling = true;
        }
        void Update()
        {
            if (!isFilling)
                return;

            elapsedTime += Time.deltaTime;
            // Example: going from 0.2 to 0.8 with 0.25 s elapsed gives t = 0.5 and a fill of 0.5.
            float t = Mathf.Clamp01(elapsedTime / duration);
            imgBar.fillAmount = Mathf.Lerp(_beforeValue, _afterValue, t);

            // At t of 1, the tween stops, the fill is set to the target and fillComplete is
            // invoked once.
            if (t >= 1f)
            {
                isFilling = false;
                imgBar.fillAmount = _afterValue;
                fillComplete?.Invoke(); // 若跟 UI 綁定，可用這個
            }
        }
        public void SetState(Sprite sprite, float fillAmount = 0)
        {
            imgBar.sprite = sprite;
        }
        public void DoHeal()
        {
        }

        public void DoDamage()
        {
        }

        /// <summary>
        /// Stops the tween and empties the bar without invoking fillComplete.
        /// </summary>
        public void Reset()
        {
            elapsedTime = 0f;
            isFilling = false;
            imgBar.fillAmount = 0f;
        }

        void OnBarUpdate(bool arg1, UpdateAnim anim)
        {
            // The exact equality check works because CurrentEnergyBar clamps anything above the
            // max down to it.
            if (isMax && objMax &&  CurrentEnergyBar == _energyBarMAX) 
            {
                objMax.SetActive(true);
            }
        }

        private void HandleAnimationComplete(UpdateAnim anim)
        {
            OnAnimationComplete?.Invoke(anim);
        }
    }
}
