/*
 * Plays a timed shield effect on track 0 of the default Spine skeleton. Shield stores the release
 * ID and plays the start animation once; when it completes, the loop animation takes over. Shield
 * also schedules EndShield after the given number of milliseconds. EndShield plays the "finish"
 * animation and hides the canvas once that completes. EndShield reads the name that Shield stores
 * in endShieldAnimation, so Shield must run first. DestroyByReleaseID and Reset cancel a pending
 * EndShield, and Skill is empty.
 */
using System;
using Spine.Unity;
using Spine;

namespace Utility
{ 
    public class SkillDemo_004_01_shoot_fx_14 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Shield plays the start and loop clips only when its isAudio argument is true. EndShield
        /// plays the end clip whenever the finish animation exists.
        /// </summary>
        public UnityEngine.AudioClip shieldStartClip;
        public UnityEngine.AudioClip shieldLoopClip;
        public UnityEngine.AudioClip shieldEndClip;

        string closeAnimationName;
        string _animationName;
        /// <summary>
        /// Shield sets this name and EndShield reads it later, when the timer fires.
        /// </summary>
        string endShieldAnimation;
        public void Initialize(int skillid = 0 ,string target = null, string layer = null, int characterID = 0)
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

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID ,bool isAudio)
        {
            SetReleaseID(releaseID);

            // The name comes from the base's Layer and Target, not from any argument: Layer "L"
            // and Target "T" give "L_T_finish".
            endShieldAnimation = Layer + '_' + Target + '_' + "finish";

            if (HasAnimation(startAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(shieldStartClip, false);
                }
                
                _animationName = startAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The handler is attached to this play's TrackEntry. When the one-shot start
                // animation completes, it puts the loop animation on the same track. The loop
                // repeats until EndShield replaces it.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += delegate (TrackEntry trackEntry)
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
                // Cancelling any pending EndShield first means a repeated Shield call restarts the
                // timer instead of queueing two endings. The timer starts now, not after the start
                // animation, so the start phase counts toward the duration. The duration is in
                // milliseconds: 2500 becomes 2.5 seconds.
                CancelInvoke(nameof(EndShield));
                Invoke(nameof(EndShield), duration / 1000f);
            }
            else
            {
                FailAnimation(startAnimation);
            }
        }

        /// <summary>
        /// Runs from the timer set in Shield. Setting the finish animation on track 0 ends the
        /// loop, and the canvas stays visible until the finish animation completes.
        /// </summary>
        public void EndShield()
        {
            if (HasAnimation(endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip, false);
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += delegate (TrackEntry trackEntry)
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
            // Only the instance whose stored release ID matches acts; calls for other releases are
            // ignored. The callback runs before the timer is cancelled and the UI is torn down.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb.Invoke();
                }

                // Cancelling here stops EndShield from playing its finish animation and sound on
                // an effect that DestroyUI has already torn down.
                if (IsInvoking(nameof(EndShield)))
                {
                    CancelInvoke(nameof(EndShield));
                }

                DestroyUI(releaseID);
            }
        }

        /// <summary>
        /// The pending end is cancelled before ResetConfig, so a reset effect does not play its
        /// finish animation later.
        /// </summary>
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
