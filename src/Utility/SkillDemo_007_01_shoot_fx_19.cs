/*
 * Runs a two-part Spine effect on the default skeleton. Skill plays layer_target_1, whose Complete
 * event calls EndSkillEffect; that method plays layer_target_2 and hides the canvas when it
 * finishes. For example, "top" and "1p" produce "top_1p_1" and then "top_1p_2". DestroyByReleaseID
 * responds only to the release ID that Skill stored.
 */
using Spine;
using Spine.Unity;
using System;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_007_01_shoot_fx_19 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // Stored ahead of the lookup, so a break for this release still matches when the first
            // animation is missing.
            SetReleaseID(releaseID);
            var animation = layer + "_" + target + "_1";
            if (HasAnimation(animation))
            {
                if (isAudio) PlaySkillSource(false);

                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // Looping is off, so Complete fires once and moves on to the second part.
                GetSpineDefault().AnimationState.SetAnimation(0, animation, false).Complete += (v) =>
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        private void EndSkillEffect(string layer, string target)
        {
            var animation = layer + "_" + target + "_2";
            // A missing second animation goes to FailAnimation, and the canvas is left shown.
            if (HasAnimation(animation))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animation, false).Complete += (v) =>
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio) { }

        public void EndShield() { }

        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            // Other release IDs are ignored; on a match the callback runs before DestroyUI.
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

        public void CheckUltimate() { }

        public void UltimateEnd() { }

        public void StopEndAnimation() { }

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
    }
}
