/*
 * Shows a character's shield as a value text, a bar and two Spine animations, one for gaining
 * armor and one for losing it. SetData drives everything. A positive value first shows the layout
 * and plays role_armor_start, revealing the bar when it completes. Later positive values only
 * rewrite the text. A zero or negative value after a gain hides it all and plays
 * role_armor_finish. isAddArmor and isPlaying carry state between calls, and Initialization must
 * run before Reset or SetData.
 */
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class CharacterShieldModule : CharacterModule
    {
       
        
        private GameObject img_Bar;
        private Text txt_Shield;
        private RectTransform rect;
        
        private GameObject ArmorLayout;
        private SkeletonGraphic spine_armorAdd;

        /// <summary>
        /// True from a positive value until the break starts; the add animation's completion checks
        /// it, so a shield lost mid-animation never shows the bar.
        /// </summary>
        private bool isAddArmor;
        /// <summary>
        /// True while role_armor_start plays, so further positive values only update the text
        /// instead of restarting it.
        /// </summary>
        private bool isPlaying;
        
        private SkeletonGraphic spine_armorBreak;
        
        
        public override void Initialization()
        {
            base.Initialization();
            ArmorLayout = Utilities.Select(NodeCache, this.transform, "ArmorLayout");
            rect = Utilities.Select(NodeCache, this.transform, "ArmorLayout").GetComponent<RectTransform>();
            img_Bar = Utilities.Select(NodeCache, this.transform, "img_Bar");
            txt_Shield = Utilities.Select(NodeCache, this.transform, "txt_Shield").GetComponent<Text>();
            spine_armorAdd = Utilities.Select(NodeCache, this.transform, "spine_armorAdd").GetComponent<SkeletonGraphic>();
            spine_armorBreak = Utilities.Select(NodeCache, this.transform, "spine_armorBreak").GetComponent<SkeletonGraphic>();
           
            Reset();
        }

        public void Reset()
        {
            isAddArmor = false;
            spine_armorAdd.AnimationState.ClearTrack(0);
            spine_armorBreak.AnimationState.ClearTrack(0);
            spine_armorAdd.Initialize(true);
            spine_armorBreak.Initialize(true);
            spine_armorAdd.gameObject.SetActive(false);
            spine_armorBreak.gameObject.SetActive(false);
            ArmorLayout.SetActive(false);
            img_Bar.SetActive(false);
            txt_Shield.text = "";
            isPlaying = false;
        }

        /// <summary>
        /// Example: 50 starts the add animation, 30 after it finishes only rewrites the text, and 0
        /// then plays the break. A zero that arrives with no shield added does nothing, so repeated
        /// zeros are ignored.
        /// </summary>
        public void SetData(float shield, bool isReconnect = false)
        {
            
            if (shield > 0)
            {
                isAddArmor = true;
                if (img_Bar.activeSelf)
                {
                    
                    // A whole float such as 50 prints as "50", while 12.5 prints with the current
                    // culture's decimal separator.
                    txt_Shield.text = string.Format("{0}", shield);
                }
                else
                {
                    ArmorLayout.SetActive(true);
                    txt_Shield.text = string.Format("{0}", shield);
                    BaseService.LayoutRebuildBatcher.RequestRebuild(rect);

                    
                    if (img_Bar.activeSelf == false)
                    {
                        if (isPlaying == false)
                        {
                            isPlaying = true;

                            spine_armorBreak.AnimationState.ClearTrack(0);
                            spine_armorBreak.gameObject.SetActive(false);
                            spine_armorAdd.gameObject.SetActive(true);
                            spine_armorAdd.AnimationState.ClearTrack(0);
                            spine_armorAdd.Initialize(true);
                            // isReconnect mutes only the sound; the animation still plays.
                            if (isReconnect == false)
                            {
                                SoundEvent.Trigger(SoundEventType.Player,
                                    SceneType.LoadGameScene,
                                    SoundStateType.PlayerSkill,
                                    "shield_generate");
                            }

                            // Complete is attached to the new track entry that SetAnimation
                            // returns, so handlers do not pile up across calls.
                            spine_armorAdd.AnimationState.SetAnimation(0, "role_armor_start", false).Complete +=
                                (v) =>
                                {
                                    if (isAddArmor)
                                    {
                                        img_Bar.SetActive(true);
                                        spine_armorAdd.gameObject.SetActive(false);
                                        isPlaying = false;
                                    }
                                };
                        }
                    }
                }
            }
            else
            {
                //播出破甲動畫
                if (isAddArmor)
                {
                    isPlaying = false;
                    isAddArmor = false;
                    spine_armorAdd.AnimationState.ClearTrack(0);
                    spine_armorAdd.gameObject.SetActive(false);
                    ArmorLayout.SetActive(false);
                    img_Bar.SetActive(false);
                    txt_Shield.text = "";
                    spine_armorBreak.gameObject.SetActive(true);
                    spine_armorBreak.Initialize(true);
                    spine_armorBreak.AnimationState.ClearTrack(0);
                    if (isReconnect == false)
                    {
                        SoundEvent.Trigger(SoundEventType.Player, SceneType.LoadGameScene,
                            SoundStateType.PlayerSkill,
                            "shield_broken");
                    }

                    // Everything else was cleared above, so only the break animation remains and
                    // it hides itself on completion.
                    spine_armorBreak.AnimationState.SetAnimation(0, "role_armor_finish", false).Complete += (v) =>
                    {
                        spine_armorBreak.gameObject.SetActive(false);
                    };
                }
            }
        }
    }
    
}
