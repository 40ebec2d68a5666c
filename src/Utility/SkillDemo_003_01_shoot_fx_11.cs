/*
 * Plays a single non-looping Spine animation named layer_target on track 0 and hides the canvas
 * when it completes. Whether sound plays depends on the layer, not on the caller's flag. The
 * release ID is stored first so that DestroyByReleaseID can ignore other releases.
 */
using Spine.Unity;
using UnityEngine;
using Spine;
using System;

namespace Utility
{
    public class SkillDemo_003_01_shoot_fx_11 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // This is recorded before the animation check, so it becomes current even when the
            // animation is missing.
            SetReleaseID(releaseID);
            #endregion
            // There is no phase suffix here, so layer "top" with target "a" looks up "top_a".
            string skillAnimationName = layer + "_" + target;
            // The caller's isAudio value is overwritten. Layer "top" plays the skill sound, and
            // any other layer, such as "bottom", stays silent.
            if (layer == "top")
                isAudio = true;
            else
                isAudio = false;

            if (HasAnimation(skillAnimationName)){
                if (isAudio)
                {
                    PlaySkillSource(false);
                }

                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // HideCanvas runs only from this Complete handler, after the single animation
                // ends.
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimationName, false).Complete += (v) =>
                {
                    HideCanvas();
                };
            }
            else { FailAnimation(skillAnimationName); }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Other release IDs are ignored. The callback runs before DestroyUI.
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
