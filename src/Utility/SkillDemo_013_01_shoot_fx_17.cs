/*
 * Plays a two-part skill effect on the default Spine graphic. The first part,
 * "<layer>_<target>_1", is followed on completion by "<layer>_<target>_2", and the canvas is
 * hidden when the second part ends. Sound depends only on layer being "middle". A matching break
 * runs the callback and then DestroyUI.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using System;
using Spine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_17 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            InitializeUI(skillid, target, layer, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        // 스킬 사용시 타이밍

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            // Setting the ID before the check means DestroyByReleaseID can match this call even
            // when the animation is missing.
            SetReleaseID(releaseID);

            string name_animation = layer + "_" + target + "_1";

            // Replaces the caller's isAudio. For example, layer "middle" plays sound for
            // "middle_1p_1", and "bottom" would not.
            if (layer == "middle")
                isAudio = true;
            else
                isAudio = false;

            // Showing the canvas happens only inside this branch, so a missing first part leaves
            // the effect hidden and calls FailAnimation.
            if (HasAnimation(name_animation))
            {
                if (isAudio)
                    PlaySkillSource(false);

                ShowDefault();
                ShowCanvas();
                ResetDefault();

                GetSpineDefault().AnimationState.SetAnimation(0, name_animation, false).Complete
                    += delegate (TrackEntry v)
                    {
                        EndSkillEffect(layer, target);
                    };
            }
            else
            {
                FailAnimation(name_animation);
            }
        }


        /// <summary>
        /// Started by the first part's completion. If the second part is missing, FailAnimation
        /// receives the name and the canvas is not hidden here.
        /// </summary>
        private void EndSkillEffect(string layer, string target)
        {
            string name_animation = layer + "_" + target + "_2";

            if (HasAnimation(name_animation))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, name_animation, false).Complete
                    += delegate (TrackEntry v)
                    {
                        HideCanvas();
                    };

            }
            else
            {
                FailAnimation(name_animation);
            }
        }


        // 보호막
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {

        }

        public void EndShield()
        {
        }

        // 스킬 중간에 break됐을 경우엔 조기 종료요

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Nothing happens for another release ID. For a match, the callback runs first and
            // DestroyUI follows.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                    cb();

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
