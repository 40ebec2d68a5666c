/*
 * Shows a timed shield on the default Spine graphic. It plays a start animation, then a looping
 * animation, and after the given duration an end animation whose completion hides the canvas.
 * Shield schedules EndShield with Invoke and stores the end animation name for it;
 * DestroyByReleaseID and Reset cancel that scheduled call. Each phase has its own audio clip. The
 * start and loop clips depend on isAudio, but the end clip does not.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using System;
using Spine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_14 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Clips for the start, loop and end phases. The loop clip is played with looping on.
        /// </summary>
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;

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
            
        }

        // 보호막
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
            string targetLayer = startAnimation.Split("_")[0];
            SetReleaseID(releaseID);
            if (HasAnimation(startAnimation))
            {
                if (isAudio)
                    PlaySkillSource(shieldStartClip, false);

                _animationName = startAnimation;
                endShieldAnimation = endAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // The loop phase is chained from the start animation's completion. It runs with
                // looping on until EndShield replaces it with the end animation.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete
                    += delegate (TrackEntry v)
                    {
                        if (HasAnimation(loopAnimation))
                        {
                            if (isAudio)
                                PlaySkillSource(shieldLoopClip, true);

                            _animationName = loopAnimation;
                            GetSpineDefault().AnimationState.SetAnimation(0, loopAnimation, true);
                        }
                        else
                        {
                            FailAnimation(loopAnimation);
                        }
                    };

                // Cancelling first means a repeated Shield call restarts the timer instead of
                // scheduling a second EndShield. The duration is in milliseconds, so 2500
                // schedules EndShield after 2.5 seconds. Invoke finds EndShield by its name, so
                // renaming the method breaks the timer.
                CancelInvoke("EndShield");
                Invoke("EndShield", duration / 1000f);
            }
            else
            {
                FailAnimation(startAnimation);
            }
        }

        public void EndShield()
        {
            if (HasAnimation(endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip, false);
                // The end animation replaces the loop on track 0. The canvas is hidden only when
                // that animation completes.
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += delegate (TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(endShieldAnimation);
            }
        }

        // 스킬 중간에 break됐을 경우엔 조기 종료요

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                    cb();

                // Stops the scheduled EndShield so the end animation does not play after this
                // release is destroyed.
                if (IsInvoking("EndShield"))
                    CancelInvoke("EndShield");

                DestroyUI(releaseID);
            }
        }
        public void Reset()
        {
            if (IsInvoking("EndShield"))
                CancelInvoke("EndShield");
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
        }

        /// <summary>
        /// Name of the shield phase started most recently: the start animation, then the loop
        /// animation.
        /// </summary>
        private string _animationName = null;
        /// <summary>
        /// Set by Shield only when the start animation exists, and read later by EndShield.
        /// </summary>
        private string endShieldAnimation = null;
    }
}
