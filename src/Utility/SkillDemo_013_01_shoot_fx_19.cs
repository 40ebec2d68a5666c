/*
 * Shows a timed shield on the default Spine graphic. Shield plays the start animation, switches to
 * the looping animation when it completes, and schedules EndShield through Unity's Invoke after
 * the given duration. EndShield plays the end animation and hides the canvas when it finishes.
 * DestroyByReleaseID and Reset cancel the pending EndShield, so a stopped shield never plays its
 * end animation later.
 */
using Spine;
using System;
using UnityEngine;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_19 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;

        string _animationName;
        string endShieldAnimation;

        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            //Init Spine
            InitializeUI(skillid, target, layer, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {

        }

        /// <summary>
        /// duration is in milliseconds and is divided by 1000 to give Invoke seconds; for example,
        /// 2500 becomes 2.5 s. Any pending EndShield is cancelled first, so repeating a shield
        /// restarts the timer rather than ending early.
        /// </summary>
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
            string target = startAnimation.Split("_")[0];
            SetReleaseID(releaseID);
            // The end animation name is stored only when the start animation exists, so EndShield
            // uses the name from the last shield that actually started.
            if (HasAnimation(startAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(shieldStartClip);
                }
                _animationName = startAnimation;
                endShieldAnimation = endAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += delegate (TrackEntry v)
                {
                    // A missing loop animation hides the shield at once, but the EndShield timer
                    // set below still fires.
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

                //Destroy Shield Time
                CancelInvoke("EndShield");
                Invoke("EndShield", duration / 1000f);
            }
            else
            {
                FailAnimation(startAnimation);
            }
        }

        /// <summary>
        /// Invoke calls this by its name string, so renaming it breaks the timer. ResetDefault
        /// clears the loop before the end animation starts.
        /// </summary>
        public void EndShield()
        {
            if (HasAnimation(endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip);
                ResetDefault();
                //재생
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

        /// <summary>
        /// The callback runs before the shield is hidden. Cancelling the pending EndShield keeps
        /// the end animation from playing after the shield is removed.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb();
                }
                if (IsInvoking("EndShield"))
                {
                    CancelInvoke("EndShield");
                }
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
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
