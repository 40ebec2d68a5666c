/*
 * Plays a two-part one-shot skill effect on track 0 of the default Spine skeleton. Skill stores
 * the release ID and plays "<layer>_<target>_1" once. When that completes, EndSkillEffect plays
 * "<layer>_<target>_2" and hides the canvas once it finishes. If either animation is missing,
 * FailAnimation gets its name and the chain stops at that step. DestroyByReleaseID tears the UI
 * down only for the matching release ID, and the shield members are empty.
 */
using System;
using UnityEngine;
using Spine.Unity;
using Spine;

namespace Utility
{ 
    public class SkillDemo_004_01_shoot_fx_17 : SkillDemoSkillBase, SkillDemoSkillInterface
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

            // '1' is a char, but the left side is already a string, so layer "L" and target "T"
            // give "L_T_1".
            var effect_1 = layer + '_' + target + '_' + '1';

            if (HasAnimation(effect_1))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The handler belongs to this play's TrackEntry, so the second phase starts only
                // after this non-looping animation completes.
                GetSpineDefault().AnimationState.SetAnimation(0, effect_1, false).Complete += delegate (TrackEntry trackEntry)
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(effect_1);
            }
        }

        /// <summary>
        /// Runs only from the first phase's completion handler. It does not repeat ShowCanvas or
        /// ResetDefault, so it relies on the state Skill left.
        /// </summary>
        void EndSkillEffect(string layer, string target)
        {
            var effect_2 = layer + '_' + target + '_' + '2';
            if (HasAnimation(effect_2))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, effect_2, false).Complete += delegate (TrackEntry trackEntry)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(effect_2);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID,bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Acts only when releaseID matches the ID that Skill stored. The callback runs before
        /// DestroyUI.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb.Invoke();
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
