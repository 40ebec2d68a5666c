/*
 * Plays a two-step skill effect on the default Spine graphic. Skill runs "<layer>_<target>_1"
 * once, its completion hands off to EndSkillEffect for "<layer>_<target>_2", and the end of that
 * second step hides the canvas. If either animation is missing, FailAnimation is called instead.
 */
using UnityEngine;
using DG.Tweening;
using Spine;
using Spine.Unity;
using System;
using UnityEngine.UI;
using AnimationState = Spine.AnimationState;

namespace Utility
{
    public class SkillDemo_012_01_shoot_fx_15 : SkillDemoSkillBase, SkillDemoSkillInterface 
    {
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            InitializeUI(skillid, target, layer, characterID); 
        }

        public void Clear()
        {
            ClearConfig(); 
        }

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            SetReleaseID(releaseID);
            // For layer "top" and target "x", Skill checks "top_x_1" and EndSkillEffect checks
            // "top_x_2".
            var animation = layer + '_' + target + "_1" ;
            // The passed isAudio is overwritten, so the skill sound plays only on the middle
            // layer.
            if (layer == "middle") isAudio = true;
            else isAudio = false;
            if (HasAnimation(animation))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation, false);
                // Chaining through Complete starts the second step only after the first has
                // finished on track 0.
                trackEntry.Complete += _ => {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }
        /// <summary>
        /// Reached only from the first step's completion. A missing "_2" animation goes to
        /// FailAnimation, and the canvas is then not hidden here.
        /// </summary>
        private void EndSkillEffect(string layer, string target)
        {
            var animation = layer + '_' + target + "_2";
            if (HasAnimation(animation))
            {
                var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation, false);
                trackEntry.Complete += _ => {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID,
            bool isAudio)
        {

        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Reacts only to its own release ID, running the callback before DestroyUI.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                cb?.Invoke();
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
            ResetConfig();
        }

        public void CheckUltimate()
        {
        }
        
        public void UltimateEnd()
        {
        }

        public void StopEndAnimation()
        {
        }
        
        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
    }
}
