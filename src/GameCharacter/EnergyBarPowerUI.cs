/*
 * Renders the energy bar through an EnergyBarPowerItem, turning percentages from
 * EnergyBarPowerData into fill amounts from 0 to 1, and reports finished animations through
 * OnAnimationComplete. That event is raised when the item's fill completes and when a
 * CharacterScale module with ID 500 finishes; this is what lets the energy manager advance its
 * segment queue. The same ID-500 modules are switched on and off for the flashing effect.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Microlight.MicroBar;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Sequence = DG.Tweening.Sequence;

namespace GameCharacter
{
    /// <summary>
    /// 能量条UI
    /// </summary>
    public class EnergyBarPowerUI : CharacterModule
    {
        /// <summary>
        /// 能量条资料
        /// </summary>
        private EnergyBarPowerData _barPowerData;
        /// <summary>
        /// 角色能量条
        /// </summary>
        public EnergyBarPowerItem _powerItem;

        protected CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Subscribed by the energy manager; every invocation passes UpdateAnim.Armor, whichever
        /// source triggered it.
        /// </summary>
        public event Action<UpdateAnim> OnAnimationComplete;

        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            // Data is read from this same GameObject. The item's fillComplete callback is only
            // wired here, so this must run before any fill plays for completions to be reported.
            _barPowerData = GetComponent<EnergyBarPowerData>();
            _powerItem.fillComplete = OnFillComplete;
        }
        
        /// <summary>
        /// Enabling turns on the Animation component and starts it playing. Disabling turns the
        /// component off and resets the Image colour to opaque white.
        /// </summary>
        public void EnergyBarFlashing(bool active = false)
        {
            foreach (var animation in Character.FindModules<CharacterScale>())
            {
                if (animation.CharacterModuleID == 500)
                {
                    animation.GetComponent<Animation>().enabled = active;
                    if (active)
                    {
                        animation.GetComponent<Animation>().playAutomatically = true;
                        animation.GetComponent<Animation>().Play();
                    }
                    else
                    {
                        animation.GetComponent<UnityEngine.UI.Image>().color = new Color32(255, 255, 255, 255);
                    }
                }
            }
        }

        /// <summary>
        /// 注册事件
        /// </summary>
        public override void RegisterEvent()
        {
            // Listeners are attached only to ID-500 modules present at registration time;
            // UnregisterEvent removes them using the same filter.
            base.RegisterEvent();
         
            foreach (var animation in Character.FindModules<CharacterScale>())
            {
                if (animation.CharacterModuleID == 500)
                {
                    animation.OnComplete.AddListener(OnScaleComplete);
                }
            }
        }

        /// <summary>
        /// 反注册事件
        /// </summary>
        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
         
            foreach (var animation in Character.FindModules<CharacterScale>())
            {
                if (animation.CharacterModuleID == 500)
                {
                    animation.OnComplete.RemoveListener(OnScaleComplete);
                }
            }
        }

        /// <summary>
        /// 重置模块
        /// </summary>
        public override void ResetModule()
        {

        }

        public void ResetModulex()
        {
            // Cancels the old token and swaps in a fresh one before resetting the item.
            cts.Cancel();
            cts.Dispose();

            cts = new CancellationTokenSource();

            _powerItem.Reset();
        }
        
        /// <summary>
        /// 关闭最大条
        /// </summary>
        public void CloseMax()
        {

        }

        /// <summary>
        /// 设置变化前状态
        /// </summary>
        /// <param name="fillAmount"></param>
        public void SetBeforeState(float fillAmount = 0)
        {
            // Converts a percentage to a fill amount: 60 becomes 0.6.
            _powerItem.Before(fillAmount / 100);
        }
        
        /// <summary>
        /// 刷新
        /// </summary>
        /// <param name="isHeal"></param>
        public void Refresh(bool isHeal = true)
        {
            // Reads the target from the shared data, so callers set PowerPercent first; 70 becomes
            // 0.7.
            _powerItem.After(_barPowerData.PowerPercent / 100);
        }

        public void RefreshLevel()
        {

        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();

            cts.Cancel();
            cts.Dispose();
        }
        
        private void OnScaleComplete(Character arg0)
        {
            // Raises OnAnimationComplete once for each ID-500 module found on the character,
            // whichever module completed.
            foreach (var animation in Character.FindModules<CharacterScale>())
            {
                if (animation.CharacterModuleID == 500)
                {
                    OnAnimationComplete?.Invoke(UpdateAnim.Armor);  
                }
            }
         }
        
        private void OnFillComplete()
        {
            OnAnimationComplete?.Invoke(UpdateAnim.Armor);
        }

        private Sprite GetSprite(EnergyBarPowerType powerType)
        {
            Sprite returnSprite = null;
            
            switch (powerType)
            {
                case EnergyBarPowerType.Basic:
                    returnSprite = _barPowerData.SpriteBasic;
                    break;
                case EnergyBarPowerType.Advanced:
                    returnSprite = _barPowerData.SpriteAdvanced;
                    break;
                case EnergyBarPowerType.Elite:
                    returnSprite = _barPowerData.SpriteElite;
                    break;
                case EnergyBarPowerType.Ulitimate:
                    returnSprite = _barPowerData.SpriteUltimate;
                    break;
            }
            
            return returnSprite;
        }
    }
}
