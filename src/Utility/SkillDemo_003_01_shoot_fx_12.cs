/*
 * Plays a two-part Spine effect on track 0 for one skill release. Skill starts the layer_target_1
 * animation, and its Complete event hands off to EndSkillEffect, which plays layer_target_2 and
 * hides the canvas once that finishes. DestroyByReleaseID later compares against the release ID
 * that Skill stores first.
 */
using Spine.Unity;
using UnityEngine;
using Spine;
using System;

namespace Utility
{
    public class SkillDemo_003_01_shoot_fx_12 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            #region Check Release Number 
            // This is stored before the animation check, so a release whose animation is missing
            // still becomes the current ID.
            SetReleaseID(releaseID);
            #endregion
            // With layer "top" and target "a", this looks up "top_a_1". If the animation is
            // missing, the name goes to FailAnimation and nothing is shown or played.
            string skillAnimationName = layer + "_" + target + "_1";
            if (HasAnimation(skillAnimationName))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }

                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The animation does not loop, so Complete fires when it ends and passes the
                // captured layer and target to the second phase.
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimationName, false).Complete += (v) =>
                {
                    EndSkillEffect(layer, target);
                };
            }
            else { FailAnimation(skillAnimationName); }
        }

        private void EndSkillEffect( string layer, string target)
        {
            // The second phase, for example "top_a_2", replaces the first animation on track 0.
            // HideCanvas runs only from this animation's Complete handler.
            string animationEndName = layer + "_" + target + "_2";
            if (HasAnimation(animationEndName))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animationEndName, false).Complete += (v) =>
                {
                    HideCanvas();
                };
            }
            else { FailAnimation(animationEndName); }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Requests for any other release ID are ignored, so a late destroy from an earlier
            // cast cannot remove this effect. The callback runs before DestroyUI.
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

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
    }
}
