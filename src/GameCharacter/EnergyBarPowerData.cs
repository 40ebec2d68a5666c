/*
 * Holds the data of a power bar: sprites and colors for four tiers, lists of sprites for each
 * level and its background, the current tier, and a percent clamped to the bar's maximum.
 * Initialization marks the bar's Type as Power after the base setup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Spine.Unity;

namespace GameCharacter
{
    public class EnergyBarPowerData : EnergyBarBaseData
    {
        public Sprite SpriteBasic;

        public Sprite SpriteAdvanced;

        public Sprite SpriteElite;

        public Sprite SpriteUltimate;

        public Color ColorBasic = Color.white;

        public Color ColorAdvanced = Color.white;

        public Color ColorElite = Color.white;

        public Color ColorUltimate = Color.white;

        private EnergyBarPowerType _powerType;

        private float _powerPercent;

        public List<Sprite> SpriteLevels = new List<Sprite>();

        public List<Sprite> SpriteLevelsBG = new List<Sprite>();

        public EnergyBarPowerType PowerType
        {
            get
            {
                return _powerType;
            }
            set
            {
                _powerType = value;
            }
        }

        /// <summary>
        /// Clamped to the range 0 to EnergyBarMAX at set time: with a maximum of 100, 130 becomes
        /// 100 and -5 becomes 0. A later change to EnergyBarMAX does not clamp it again.
        /// </summary>
        public float PowerPercent
        {
            get
            {
                return _powerPercent;
            }
            set
            {
                _powerPercent = value;
                if (value < 0f)
                {
                    _powerPercent = 0f;
                }
                else if (value > EnergyBarMAX)
                {
                    _powerPercent = EnergyBarMAX;
                }
            }
        }

        public override void Initialization()
        {
            base.Initialization();
            // Assigned after base.Initialization, so this Type replaces any value the base set.
            Type = EnergyBarType.Power;
        }
    }
}
