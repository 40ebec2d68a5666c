/*
 * Plays a two-part skill effect on the default Spine graphic. Skill starts "<layer>_<target>_1",
 * and its completion starts "_2" through EndSkillEffect, whose completion hides the canvas. A
 * missing animation at either step hides the effect instead.
 */
using UnityEngine;
using System;
using Spine;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_20 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            //Init Spine
            InitializeUI(skillid, target, layer, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// The isAudio argument is overridden: sound is requested only for the "bottom" layer.
        /// Example: layer "top" with target "2p" plays "top_2p_1" silently, then "top_2p_2".
        /// </summary>
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            SetReleaseID(releaseID);
            string animation_name = layer + "_" + target + "_1";
            if(layer == "bottom")
            {
                isAudio = true;
            }else{
                isAudio = false;
            }
            if (HasAnimation(animation_name))
            {
                if (isAudio)
                {
                    PlaySkillSource();
                }
                ShowDefault();
                ShowCanvas();
                // ResetDefault deactivates the graphic; the GetSpineDefault call below reactivates
                // it before the animation is set.
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, animation_name, false).Complete += delegate (TrackEntry v)
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(animation_name);
            }
        }

        /// <summary>
        /// Runs only from the completion of the "_1" animation, so "_2" never overlaps it.
        /// </summary>
        private void EndSkillEffect(string layer, string target)
        {
            string animation_name = layer + "_" + target + "_2";
            if (HasAnimation(animation_name))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animation_name, false).Complete += delegate (TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animation_name);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {

        }

        public void EndShield()
        {

        }

        /// <summary>
        /// Stops only the effect started with the same release ID. The callback runs before the
        /// effect is hidden, and DestroyUI repeats the ID check.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb();
                }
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

        /// <summary>
        /// Passing 1 restores the speed derived from the skill table rather than setting exactly 1.
        /// </summary>
        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
    }
}
