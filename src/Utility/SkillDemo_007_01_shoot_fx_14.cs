/*
 * Plays one non-looping effect named layer_target, for example "top_1p", on the default Spine
 * skeleton and hides the canvas when it completes. Skill decides from layer and target whether the
 * skill sound plays, overriding the caller's isAudio. DestroyByReleaseID tears the effect down
 * only for the release ID that Skill stored.
 */
using Spine;
using Spine.Unity;
using System;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_007_01_shoot_fx_14 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            string animation = layer + "_" + target;

            // Sound plays for one layer per side. With target "1p" only the "top" layer plays it,
            // and with any other target only "middle" does, so "middle_1p" is silent.
            if (target == "1p")
            {
                if (layer == "top")
                {
                    isAudio = true;
                }
                else
                {
                    isAudio = false;
                }

            }
            else
            {
                if (layer == "middle")
                {
                    isAudio = true;
                }
                else
                {
                    isAudio = false;
                }

            }

            // When the animation is missing, nothing is shown and FailAnimation receives the name.
            if (HasAnimation(animation))
            {
                if (isAudio) PlaySkillSource(false);

                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // Because the animation does not loop, Complete fires once and the canvas is
                // hidden right after the effect.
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
            // Other release IDs are ignored; the callback runs before DestroyUI.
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
