/*
 * Holds one character's energy bar values. Setting the maximum also refills the current value.
 * Every write to either value refreshes a display string through CurrencyConverter.
 */
using UnityEngine;
using Utility;

namespace GameCharacter
{
    [System.Serializable]
    public class EnergyBarBaseData : CharacterModule
    {
        public EnergyBarType Type;
        public Sprite SprieHPDamage, SprieHPHeal;

        private float _energyBarMAX;
        public float EnergyBarMAX
        {
            get => _energyBarMAX;
            // A new maximum also fills the bar to that value. Set the maximum first, because
            // setting it afterwards overwrites the current value.
            set
            {
                _energyBarMAX = value;
                _currentEnergyBar = value;
                _currentEnergyBarStr = CurrencyConverter.Inst.FormatConversion(value);
            }
        }

        private float _currentEnergyBar;
        public float CurrentEnergyBar
        {
            get => _currentEnergyBar;
            set
            {
                _currentEnergyBar = value;

                // Values below zero clamp to 0. Values above the maximum clamp to the maximum,
                // except on Shield bars, which can hold more than the maximum.
                if (_currentEnergyBar < 0)
                {
                    _currentEnergyBar = 0;
                }
                else if (_currentEnergyBar > _energyBarMAX && Type != EnergyBarType.Shield)
                {
                    _currentEnergyBar = _energyBarMAX;
                }
                _currentEnergyBarStr = CurrencyConverter.Inst.FormatConversion(_currentEnergyBar);
            }
        }

        string _currentEnergyBarStr = "0";
        public string CurrentEnergyBarStr
        {
            get => _currentEnergyBarStr;
        }

        public override void ResetModule()
        {
            base.ResetModule();

            EnergyBarMAX = 0;
            // Writes the field directly, so the display string keeps the "0" produced by the
            // EnergyBarMAX assignment above.
            _currentEnergyBar = 0;
        }
    }
}
