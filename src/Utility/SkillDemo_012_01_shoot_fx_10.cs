/*
 * Plays a timed shield on the default Spine graphic. Shield plays the start animation once, then
 * repeats the loop animation, and schedules EndShield through Unity's Invoke after the given
 * duration. EndShield plays the end animation and hides the canvas when it completes.
 * DestroyByReleaseID and Reset cancel a pending EndShield, so it cannot fire after the shield has
 * been removed.
 */
using UnityEngine;
using DG.Tweening;
using Spine;
using Spine.Unity;
using System;
using UnityEngine.UI;
using AnimationState = Spine.AnimationState;

namespace Utility
{
    public class SkillDemo_012_01_shoot_fx_10 : SkillDemoSkillBase, SkillDemoSkillInterface 
    {
        /// <summary>
        /// Clips for the three shield phases. The start and loop clips depend on Shield's isAudio
        /// flag, but the end clip plays on every EndShield.
        /// </summary>
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;

        private string _animationName;
        /// <summary>
        /// Stored by Shield for the later EndShield call, so EndShield relies on a Shield call
        /// having set it.
        /// </summary>
        private string endShieldAnimation;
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

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID,
            bool isAudio)
        {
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
                // When the start completes, the loop takes over track 0 with its looping clip and
                // repeats until EndShield sets the end animation. A missing loop goes to
                // FailAnimation.
                var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false);
                trackEntry.Complete += _ =>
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
                    else
                    {
                        FailAnimation(loopAnimation);
                    }
                };
                // Cancelling first makes a repeated Shield call restart the timer instead of
                // queuing a second EndShield. duration is in milliseconds, so 2500 becomes an
                // Invoke delay of 2.5 seconds.
                CancelInvoke(nameof(EndShield));
                Invoke(nameof(EndShield), duration / 1000f);
            }
            else
            {
                FailAnimation(startAnimation);
            }
        }

        public void EndShield()
        {
            // A missing end animation goes to FailAnimation, and this method then does not call
            // HideCanvas.
            if (HasAnimation(endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip, false);
                ResetDefault();
                var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false);
                trackEntry.Complete += _ =>
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(endShieldAnimation);
            }
        }

        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                cb?.Invoke();
                // Stops a scheduled EndShield, so it does not replay the end animation after
                // DestroyUI.
                if (IsInvoking(nameof(EndShield)))
                {
                    CancelInvoke(nameof(EndShield));
                }
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
            if (IsInvoking(nameof(EndShield)))
            {
                CancelInvoke(nameof(EndShield));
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
