/*
 * Draws one energy bar with a MicroBar, a count label and a ghost image, and drives the effect
 * modules of the owning character. The sibling EnergyBarBaseData's Type decides whether the bar
 * acts as HP or as shield. Damage and heal choose the ghost sprite, then either start or stop the
 * HP flashing or pass the value to the shield module. For HP without a reconnect they also start
 * the scale effect (damage only) and a fader, and only then update the bar. Effect modules are
 * picked by CharacterModuleID: 100 for flashing and scale, 101 faded in on damage and 102 on heal.
 */
using System.Threading;
using DG.Tweening;
using Microlight.MicroBar;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;

namespace GameCharacter
{
    public class EnergyBarBaseUI : Utility.CharacterModule
    {
        protected EnergyBarBaseData barBaseData;

        /// <summary>
        /// Shared with the flashing and scale effects. Reset cancels it and replaces it with a new
        /// source; OnDestroy cancels it and disposes it.
        /// </summary>
        protected CancellationTokenSource cts = new CancellationTokenSource();

        protected Utility.CharacterScale characterScale;

        private Text _txtEnergyBarCount;

        private Image _imgGhostBar;

        private MicroBar _energyBar;

        public override void Initialization()
        {
            base.Initialization();
            _txtEnergyBarCount = NodeCache.Select(base.transform, "txt_EnergyBar").GetComponent<Text>();
            _imgGhostBar = NodeCache.Select(base.transform, "img_GhostBar").GetComponent<Image>();
            _energyBar = NodeCache.Select(base.transform, "EnergyBar").GetComponent<MicroBar>();
            // Data from the same GameObject. Its Type must be set before RegisterEvent and the
            // damage or heal calls, because all of them branch on it.
            barBaseData = base.GetComponent<EnergyBarBaseData>();
        }

        /// <summary>
        /// Cancels first, which stops effects bound to the old token, then creates a new source for
        /// later effects. An HP bar resets its module-100 flashing and hides both faders; a shield
        /// bar resets its data and the shield module.
        /// </summary>
        public void Reset()
        {
            cts.Cancel();
            cts.Dispose();
            cts = new CancellationTokenSource();
            if (barBaseData.Type == EnergyBarType.HP)
            {
                EnergyBarFlashing[] flashings = Character.FindModules<EnergyBarFlashing>();
                for (int i = 0; i < flashings.Length; i++)
                {
                    if (flashings[i].CharacterModuleID == 100)
                    {
                        flashings[i].ResetModule();
                    }
                }
                OnFaderComplete(Character);
            }
            if (barBaseData.Type == EnergyBarType.Shield)
            {
                barBaseData.ResetModule();
                GetComponent<Utility.CharacterShieldModule>().Reset();
            }
        }

        /// <summary>
        /// Only HP bars subscribe. UnregisterEvent uses the same filters, so each listener added
        /// here is removed there.
        /// </summary>
        public override void RegisterEvent()
        {
            base.RegisterEvent();
            if (barBaseData.Type != EnergyBarType.HP)
            {
                return;
            }
            Utility.CharacterScale[] scales = Character.FindModules<Utility.CharacterScale>();
            for (int i = 0; i < scales.Length; i++)
            {
                if (scales[i].CharacterModuleID == 100)
                {
                    scales[i].OnComplete.AddListener(OnScaleComplete);
                }
            }
            Utility.CharacterFader[] faders = Character.FindModules<Utility.CharacterFader>();
            for (int i = 0; i < faders.Length; i++)
            {
                if (faders[i].CharacterModuleID == 101 || faders[i].CharacterModuleID == 102)
                {
                    faders[i].OnComplete.AddListener(OnFaderComplete);
                }
            }
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
            if (barBaseData.Type != EnergyBarType.HP)
            {
                return;
            }
            Utility.CharacterScale[] scales = Character.FindModules<Utility.CharacterScale>();
            for (int i = 0; i < scales.Length; i++)
            {
                if (scales[i].CharacterModuleID == 100)
                {
                    scales[i].OnComplete.RemoveListener(OnScaleComplete);
                }
            }
            Utility.CharacterFader[] faders = Character.FindModules<Utility.CharacterFader>();
            for (int i = 0; i < faders.Length; i++)
            {
                if (faders[i].CharacterModuleID == 101 || faders[i].CharacterModuleID == 102)
                {
                    faders[i].OnComplete.RemoveListener(OnFaderComplete);
                }
            }
        }

        /// <summary>
        /// Shows the data's CurrentEnergyBarStr, so the label follows whatever value was last
        /// written to the data.
        /// </summary>
        public virtual void RefreshText()
        {
            if (_txtEnergyBarCount)
            {
                _txtEnergyBarCount.text = barBaseData.CurrentEnergyBarStr;
            }
            else
            {
                Debug.LogWarning("txt_EnergyBar Null");
            }
        }

        /// <summary>
        /// A maximum of zero or below is replaced by 1 and the bar is emptied at once, so a maximum
        /// of 0 yields a bar with maximum 1 at value 0.
        /// </summary>
        public virtual void EnergyBarInit()
        {
            if (_energyBar)
            {
                bool hasNoMax = barBaseData.EnergyBarMAX <= 0f;
                _energyBar.Initialize(hasNoMax ? 1f : barBaseData.EnergyBarMAX);
                if (hasNoMax)
                {
                    _energyBar.UpdateBar(0f, true, UpdateAnim.Damage);
                }
            }
            else
            {
                Debug.LogWarning("EnergyBar Null");
            }
        }

        /// <summary>
        /// isReconnect is passed to UpdateBar as its second argument, the same slot SetBarImmediate
        /// fills with true. A reconnect also skips the scale and fader effects.
        /// </summary>
        public void DoDamage(bool isReconnect = false)
        {
            Log("DoDamage");
            if (barBaseData.SprieHPDamage != null)
            {
                _imgGhostBar.sprite = barBaseData.SprieHPDamage;
            }
            ShowFlashing(isDamage: true, isReconnect);
            if (barBaseData.Type == EnergyBarType.HP && !isReconnect)
            {
                ShowScale();
                Utility.CharacterFader[] faders = Character.FindModules<Utility.CharacterFader>();
                for (int i = 0; i < faders.Length; i++)
                {
                    if (faders[i].CharacterModuleID == 101)
                    {
                        faders[i].gameObject.SetActive(true);
                        faders[i].DoFadeIn(null);
                        // Only the first fader with ID 101 is activated and faded in.
                        break;
                    }
                }
            }
            _energyBar.UpdateBar(barBaseData.CurrentEnergyBar, isReconnect, UpdateAnim.Damage);
        }

        public void DoHeal(bool isReconnect = false)
        {
            Log("DoHeal");
            if (barBaseData.SprieHPHeal != null)
            {
                _imgGhostBar.sprite = barBaseData.SprieHPHeal;
            }
            ShowFlashing(isDamage: false, isReconnect);
            if (barBaseData.Type == EnergyBarType.HP && !isReconnect)
            {
                Utility.CharacterFader[] faders = Character.FindModules<Utility.CharacterFader>();
                for (int i = 0; i < faders.Length; i++)
                {
                    if (faders[i].CharacterModuleID == 102)
                    {
                        faders[i].gameObject.SetActive(true);
                        faders[i].DoFadeIn(null);
                        break;
                    }
                }
            }
            _energyBar.UpdateBar(barBaseData.CurrentEnergyBar, isReconnect, UpdateAnim.Heal);
        }

        /// <summary>
        /// Moves the bar to the data's current value with the second UpdateBar argument set to true
        /// and the Damage animation type, whatever direction the change had.
        /// </summary>
        public void SetBarImmediate()
        {
            _energyBar.UpdateBar(barBaseData.CurrentEnergyBar, true, UpdateAnim.Damage);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            cts.Cancel();
            cts.Dispose();
        }

        /// <summary>
        /// Hides and resets both the 101 and 102 faders, whichever of them finished, using the
        /// character passed in.
        /// </summary>
        private void OnFaderComplete(Utility.Character character)
        {
            Utility.CharacterFader[] faders = character.FindModules<Utility.CharacterFader>();
            for (int i = 0; i < faders.Length; i++)
            {
                if (faders[i].CharacterModuleID == 101)
                {
                    faders[i].ResetModule();
                    faders[i].gameObject.SetActive(false);
                }
                else if (faders[i].CharacterModuleID == 102)
                {
                    faders[i].ResetModule();
                    faders[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// A shield bar hands its current value to the shield module and returns. For HP, the
        /// ID-100 flashing fades in only on damage without a reconnect; otherwise it is reset, so a
        /// heal or a reconnect stops an earlier flash.
        /// </summary>
        private void ShowFlashing(bool isDamage = true, bool isReconnect = false)
        {
            if (barBaseData.Type == EnergyBarType.Shield)
            {
                GetComponent<Utility.CharacterShieldModule>().SetData(barBaseData.CurrentEnergyBar, isReconnect);
                return;
            }
            EnergyBarFlashing[] flashings = Character.FindModules<EnergyBarFlashing>();
            for (int i = 0; i < flashings.Length; i++)
            {
                if (barBaseData.Type == EnergyBarType.HP && flashings[i].CharacterModuleID == 100)
                {
                    if (isDamage && !isReconnect)
                    {
                        flashings[i].DoFadeIn(cts);
                    }
                    else
                    {
                        flashings[i].ResetModule();
                    }
                }
            }
        }

        /// <summary>
        /// Scales the ID-100 modules with the shared cts, so Reset can cancel a running scale.
        /// </summary>
        private void ShowScale(bool isDamage = true)
        {
            Utility.CharacterScale[] scales = Character.FindModules<Utility.CharacterScale>();
            for (int i = 0; i < scales.Length; i++)
            {
                if (isDamage && barBaseData.Type == EnergyBarType.HP && scales[i].CharacterModuleID == 100)
                {
                    scales[i].DoScale(cts);
                }
            }
        }

        /// <summary>
        /// Resets every scale module on the character, not only those with ID 100.
        /// </summary>
        private void OnScaleComplete(Utility.Character character)
        {
            Utility.CharacterScale[] scales = Character.FindModules<Utility.CharacterScale>();
            for (int i = 0; i < scales.Length; i++)
            {
                scales[i].ResetModule();
            }
        }

        private void Log(string msg)
        {
        }
    }
}
