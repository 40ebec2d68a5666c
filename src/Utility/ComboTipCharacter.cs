/*
 * Drives one combo tip box. Initialization finds the box's child icons and texts by name, ShowTip
 * fills them in and makes the box visible, and ResetTip hides the box by setting the CanvasGroup
 * alpha to 0 and clearing the texts. CanvasCombo picks a box by the CharacterModuleID inherited
 * from CharacterModule, and Initialization must run before either of the other calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class ComboTipCharacter : CharacterModule
    {
        /// <summary>
        /// Same codes as in CanvasCombo; the two sets must agree.
        /// </summary>
        private const int SPECIAL_EFFECT_SUPERARMOR = 1;
        private const int SPECIAL_EFFECT_IMMUNITY = 7;

        #region Private Fields
        // UI Components
        private CanvasGroup _canvasGroup;
        
        // Text Components for values
        private Text _txtDamage;
        private Text _txtDef;
        private Text _txtHeal;
        private Text _txtAntiBreak;
        private Text _txtInterrupt;
        
        // Image showing/hiding components
        private GameObject _imgDamage;
        private GameObject _imgDef;
        private GameObject _imgHeal;
        private GameObject _imgAntiBreak;
        private GameObject _imgInterrupt;
        
        #region RootTransform
        
        // The RootTransform caching Dictionary
        protected readonly Dictionary<string,GameObject> RootTransformCache = 
            new Dictionary<string, GameObject>();
        #endregion
        #endregion

        #region Public Methods
        /// <summary>
        /// Displays the tip.
        /// </summary>
        public void ShowTip(SkillClass skillClass, int damage, int heal, int def, int interrupt, int antiBreak)
        {
            // Icons are toggled before the all-zero check, so an empty result leaves every icon
            // off as well as the box hidden.
            _imgDamage.SetActive(damage != 0);
            _imgDef.SetActive(def != 0);
            _imgHeal.SetActive(heal != 0);
            _imgInterrupt.SetActive(interrupt != 0);
            _imgAntiBreak.SetActive(antiBreak != 0);

            if (damage == 0 && interrupt == 0 && antiBreak == 0 && heal == 0 && def == 0)
            {
                ResetTip();
                return;
            }

            _txtDamage.text = string.Format("{0}", damage);
            _txtHeal.text = string.Format("{0}", heal);
            _txtInterrupt.text = string.Format("{0}", interrupt);
            
            // Immunity shows a caret in place of the defence number.
            if (skillClass.SPECIAL_EFFECT.Contains(SPECIAL_EFFECT_IMMUNITY))
            {
                _txtDef.text = "^";
            }
            else
            {
                _txtDef.text = string.Format("{0}", def);
            }
            // Either effect shows a caret instead of the anti-break number, matching the 9999 that
            // CanvasCombo sends for them.
            _txtAntiBreak.text = skillClass.SPECIAL_EFFECT.Contains(SPECIAL_EFFECT_SUPERARMOR) || 
                                 skillClass.SPECIAL_EFFECT.Contains(SPECIAL_EFFECT_IMMUNITY)
                ? "^"
                : string.Format("{0}", antiBreak);
            // Alpha is raised last, so the box appears with every text already filled.
            _canvasGroup.alpha = 1;
        }

        /// <summary>
        /// Resets the tip.
        /// </summary>
        public void ResetTip()
        {
            // Only alpha and texts change here; the icon objects keep their last active state
            // until the next ShowTip.
            _canvasGroup.alpha = 0;

            _txtDamage.text = string.Empty;
            _txtDef.text = string.Empty;
            _txtHeal.text = string.Empty;
            _txtInterrupt.text = string.Empty;
            _txtAntiBreak.text = string.Empty;
        }
        #endregion
        
        public override void Initialization()
        {
            base.Initialization();
            // The CanvasGroup must sit on this same object, since ShowTip and ResetTip drive
            // visibility only through its alpha.
            _canvasGroup = GetComponent<CanvasGroup>();
            _imgDamage = Utilities.Select(RootTransformCache, transform, "img_Damage");
            _imgDef = Utilities.Select(RootTransformCache, transform, "img_Def");
            _imgHeal = Utilities.Select(RootTransformCache, transform, "img_Heal");
            _imgInterrupt = Utilities.Select(RootTransformCache, transform, "img_Interrupt");
            _imgAntiBreak = Utilities.Select(RootTransformCache, transform, "img_AntiBreak");
            _txtDamage = Utilities.Select(RootTransformCache, transform, "txt_Damage").GetComponent<Text>();
            _txtDef = Utilities.Select(RootTransformCache, transform, "txt_Def").GetComponent<Text>();
            _txtHeal = Utilities.Select(RootTransformCache, transform, "txt_Heal").GetComponent<Text>();
            _txtInterrupt = Utilities.Select(RootTransformCache, transform, "txt_Interrupt").GetComponent<Text>();
            _txtAntiBreak = Utilities.Select(RootTransformCache, transform, "txt_AntiBreak").GetComponent<Text>();
        }
    }
}
