/*
 * Runs a timed shield effect on track 0. Shield plays the start animation once, switches to a
 * looping animation when it completes, and schedules EndShield by name after the given duration.
 * EndShield plays the stored end animation and hides the canvas when it finishes.
 * DestroyByReleaseID and Reset cancel a pending EndShield so it cannot fire after teardown.
 */
using System;
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    public class SkillDemo_003_01_shoot_fx_03 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public AudioClip shieldStartClip;//盾牌出现音效
        public AudioClip shieldLoopClip;//盾牌循环音效
        public AudioClip shieldEndClip;//盾牌结束音效
        string _animationName;
        /// <summary>
        /// Shield saves this name because EndShield is called through Invoke with no arguments.
        /// </summary>
        string endShieldAnimation;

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
            
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
            // This is set before the start-animation check, so DestroyByReleaseID matches this
            // release even when the start animation is missing.
            SetReleaseID(releaseID);

            if (HasAnimation(startAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(shieldStartClip, false);
                }
                _animationName = startAnimation;
                endShieldAnimation = endAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The loop is started only from this Complete handler. Because it loops, it keeps
                // playing until EndShield replaces it on track 0.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += (v) =>
                {
                    if (HasAnimation(loopAnimation))
                    {
                        if (isAudio)
                        {
                            PlaySkillSource(shieldLoopClip, true);
                        }
                        _animationName = loopAnimation;
                        GetSpineDefault().AnimationState.SetAnimation(0, loopAnimation, true);                     
                    }
                    else { FailAnimation(loopAnimation); }
                };
                // Cancelling first means a second Shield call restarts the countdown instead of
                // queueing a second EndShield.
                CancelInvoke("EndShield");
                // The duration is in milliseconds and counts from this call, not from the start of
                // the loop. For example, 3000 gives 3.0 seconds, and the start animation falls
                // inside that time.
                Invoke("EndShield",duration / 1000f);
            }
            else { FailAnimation(startAnimation); }
        }

        public void EndShield()
        {
            if (HasAnimation(endShieldAnimation))
            {
                // The end clip plays without checking any audio flag, because Shield does not keep
                // its isAudio value.
                PlaySkillSource(shieldEndClip, false);
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += (v) =>
                {
                    HideCanvas();
                };
            }
            else { FailAnimation(endShieldAnimation); }
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb();
                }
                // Only the matching release gets here. This stops a scheduled EndShield from
                // starting its end animation after DestroyUI.
                if (IsInvoking("EndShield"))
                {
                    CancelInvoke("EndShield");
                }
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
            // A pending EndShield is cancelled before ResetConfig, so the timer cannot fire after
            // the reset.
            if (IsInvoking("EndShield"))
            {
                CancelInvoke("EndShield");
            }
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
    }
}
