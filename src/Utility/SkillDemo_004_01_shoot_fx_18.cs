/*
 * Plays a channeled skill in three phases on track 0 of the default Spine skeleton. Skill plays
 * "<layer>_<target>_start" once and switches to the looping "_loop" animation when that completes.
 * Skill also schedules EndShield after a time read from the channel data; EndShield plays
 * "_finish" and hides the canvas once it completes. The loopAnimation and endAnimation fields
 * carry the names from Skill to the handler and to EndShield, so Skill must run first.
 * CheckUltimate and UltimateEnd dim and restore the base canvasGroup.
 */
using System;
using UnityEngine;
using Spine.Unity;
using Spine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_004_01_shoot_fx_18 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Initialize fills these by child name: "Spine_Skill_1" to "Spine_Skill_3" go to indices 0
        /// to 2.
        /// </summary>
        SkeletonGraphic spineSkill_0, spineSkill_1, spineSkill_2;
        /// <summary>
        /// These are the canvas groups on the same three children, and Initialize sets each alpha
        /// to 0.
        /// </summary>
        public CanvasGroup canvasGroup_0, canvasGroup_1, canvasGroup_2;
        string loopAnimation;
        string endAnimation;
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // Each child name is looked up twice, once here for the skeleton and once below for
            // its canvas group. The index in the field name is one less than the number in the
            // child name.
            spineSkill_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();

            canvasGroup_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();

            // All three children start fully transparent and with their skeleton components
            // disabled, before InitializeUI does the base setup.
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;

            spineSkill_0.enabled = false;
            spineSkill_1.enabled = false;
            spineSkill_2.enabled = false;

            InitializeUI(skillid, target, layer, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            SetReleaseID(releaseID);

            // All three names share one prefix: layer "L" and target "T" give "L_T_start",
            // "L_T_loop" and "L_T_finish". The last two are kept in fields because the completion
            // handler and EndShield read them later.
            var effect_1 = layer + '_' + target + '_' + "start";
            loopAnimation = layer + '_' + target + '_' + "loop";
            endAnimation = layer + '_' + target + '_' + "finish";

            if (HasAnimation(effect_1))
            {
                // The channel time in milliseconds is index 1 of the last row of CHANNELING_SKILL.
                // A last row whose second value is 3000 ends the channel after 3 seconds. With an
                // empty list, Count - 1 is -1, which no index accepts.
                int time = skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][1];
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // When the one-shot start animation completes, track 0 switches to the loop, which
                // repeats until EndShield replaces it.
                GetSpineDefault().AnimationState.SetAnimation(0, effect_1, false).Complete += delegate (TrackEntry trackEntry)
                {
                    if (HasAnimation(loopAnimation))
                    {
                        GetSpineDefault().AnimationState.SetAnimation(0, loopAnimation, true);
                    }
                    else
                    {
                        FailAnimation(loopAnimation);
                    }
                };

                // The timer starts together with the start animation, so the time covers the start
                // and loop phases combined.
                Invoke(nameof(EndShield), time/1000f);
            }
            else
            {
                FailAnimation(effect_1);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        /// <summary>
        /// Reached through the timer set in Skill. It plays the finish animation without sound and
        /// hides the canvas only when that animation completes.
        /// </summary>
        public void EndShield()
        {
            if (HasAnimation(endAnimation))
            {
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endAnimation, false).Complete += delegate (TrackEntry trackEntry)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(endAnimation);
            }           
        }

        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            // Only the matching release acts. Cancelling the pending EndShield keeps the finish
            // phase from playing after DestroyUI.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb.Invoke();
                }

                if (IsInvoking(nameof(EndShield)))
                {
                    CancelInvoke(nameof(EndShield));
                }

                DestroyUI(releaseID);

            }
        }

        /// <summary>
        /// The pending end is cancelled before ResetConfig, so a reset skill does not finish later.
        /// </summary>
        public void Reset()
        {
            if (IsInvoking(nameof(EndShield)))
            {
                CancelInvoke(nameof(EndShield));
            }
            ResetConfig();
        }

        /// <summary>
        /// Sets the base canvasGroup's alpha to 0.8, and UltimateEnd sets it back to 1.
        /// </summary>
        public void CheckUltimate()
        {
            canvasGroup.alpha = 0.8f;
        }

        public void UltimateEnd()
        {
            canvasGroup.alpha = 1;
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
