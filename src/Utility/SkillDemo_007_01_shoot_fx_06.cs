/*
 * Plays a three-phase shield effect on a Spine skeleton. Shield shows the canvas and plays a
 * one-shot start animation. That animation's Complete handler switches to a looping animation. A
 * timed EndShield call then plays the finish animation and hides the canvas when it completes. The
 * finish animation's name comes from the base class's Layer and Target, so those must already hold
 * the right values when Shield runs. DestroyByReleaseID and Reset both cancel any pending
 * EndShield, so no finish plays after teardown.
 */
using UnityEngine;
using DG.Tweening;
using Spine.Unity;

namespace Utility
{
    public class SkillDemo_007_01_shoot_fx_06 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Clips for the three shield phases. The start and loop clips play only when Shield
        /// receives isAudio true; the end clip plays whenever EndShield finds its animation.
        /// </summary>
        [Space(10)]
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;

        string _animationName;

        /// <summary>
        /// Set on every Shield call and read later by EndShield, which takes no arguments and
        /// depends on this stored name.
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
            string shoot = startAnimation.Split("_")[0];
            SetReleaseID(releaseID);

            // Example: Layer "A" and Target "B" give "A_B_finish".
            endShieldAnimation = Layer + "_" + Target + "_finish";

            if(HasAnimation(startAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(shieldStartClip);
                }

                _animationName = startAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // Plays on track 0 without looping. The handler runs when the start animation
                // completes and replaces it on the same track with the looping animation.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    if(HasAnimation(loopAnimation))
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
                // queueing a second EndShield. Invoke finds the method by its name, so renaming
                // EndShield breaks the timer. duration is in milliseconds: 2500 / 1000f gives 2.5
                // seconds, and the float divisor keeps the fraction that integer division would
                // drop.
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
                // No audio check here, because no isAudio flag reaches this method.
                PlaySkillSource(shieldEndClip);
                ResetDefault();
                // HideCanvas runs only after the finish animation completes. When the animation is
                // missing, this method does not hide the canvas and leaves the case to
                // FailAnimation.
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(endShieldAnimation);
            }
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Only the instance whose stored release ID matches reacts; every other instance
            // ignores the call. The callback runs before the pending EndShield is cancelled and
            // the UI is destroyed.
            if(GetReleaseID() == releaseID)
            {
                cb?.Invoke();
                // Stops the timed finish from firing after DestroyUI.
                if (IsInvoking("EndShield"))
                {
                    CancelInvoke("EndShield");
                }
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
            // Cancelled before ResetConfig, so a shield timer started earlier cannot play its
            // finish on the reset state.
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
