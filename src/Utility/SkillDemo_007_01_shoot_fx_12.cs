/*
 * Plays a two-step, one-shot effect on a Spine skeleton. Skill shows the canvas and plays
 * "<layer>_<target>_1" on track 0. Its Complete handler calls EndSkillEffect, which plays
 * "<layer>_<target>_2" and hides the canvas when that step finishes. If either animation is
 * missing, the chain stops at FailAnimation. The release ID stored by Skill gates
 * DestroyByReleaseID.
 */
using UnityEngine;
using DG.Tweening;
using Spine.Unity;

namespace Utility
{
    public class SkillDemo_007_01_shoot_fx_12 : SkillDemoSkillBase, SkillDemoSkillInterface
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

            // Example: layer "A" and target "B" give "A_B_1".
            string skillAnimation = layer + "_" + target + "_1";
            if(HasAnimation(skillAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource();
                }

                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The closure captures layer and target, so the second step uses the same pair as
                // the first.
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(skillAnimation);
            }
        }

        /// <summary>
        /// Runs only from the first animation's Complete handler. It calls neither ShowCanvas nor
        /// ResetDefault, so it relies on the state Skill left behind.
        /// </summary>
        void EndSkillEffect(string layer, string target)
        {
            string endAnimation = layer + "_" + target + "_2";
            if(HasAnimation(endAnimation))
            {
                // Not looping, so Complete fires when the closing animation ends and the canvas is
                // hidden then.
                GetSpineDefault().AnimationState.SetAnimation(0, endAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(endAnimation);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }
        public void EndShield()
        {
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Calls carrying another release ID are ignored. On a match, the callback runs before
            // DestroyUI.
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
            // Forwards to the base class time scale; it affects whichever animation step is
            // playing.
            SetTimeScale(timeScale);
        }
    }
}
