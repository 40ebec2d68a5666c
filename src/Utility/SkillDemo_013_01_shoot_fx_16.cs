/*
 * Plays a single skill animation named "<layer>_<target>" on the default Spine graphic and hides
 * the canvas when it completes. Unlike the two-part effects, the caller's isAudio decides whether
 * sound plays. A matching break runs the callback and then DestroyUI.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using System;
using Spine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_16 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // Stored before the animation check, so a break can match this call even when nothing
            // plays.
            SetReleaseID(releaseID);

            // For example, layer "middle" and target "1p" give "middle_1p"; no part suffix is
            // added.
            string name_animation = layer + "_" + target;

            // A missing animation shows nothing and passes the name to FailAnimation.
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
            // The callback runs before DestroyUI, and only for the matching release.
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
