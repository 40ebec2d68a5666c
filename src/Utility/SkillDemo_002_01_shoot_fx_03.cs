/*
 * Plays a timed shield. Shield runs a start animation, switches to a looping animation when it
 * completes, and schedules EndShield after duration milliseconds through Unity's Invoke. EndShield
 * plays the end animation with its own clip and hides the canvas when it completes. The end
 * animation name is kept in a field because Invoke calls EndShield with no arguments.
 * DestroyByReleaseID and Reset cancel any pending EndShield, and Skill does nothing in this class.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using Utility.Other;
using Image = UnityEngine.UI.Image;
using UnityEngine.UI;

namespace Utility
{
    public class SkillDemo_002_01_shoot_fx_03 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Clips for the three phases. The start and loop clips play only when Shield gets isAudio,
        /// while the end clip plays on every EndShield that finds its animation.
        /// </summary>
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;

        /// <summary>
        /// _animationName holds the phase last set on the track, first start and then loop.
        /// endShieldAnimation is read later by EndShield.
        /// </summary>
        private string _animationName;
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

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
            string effectName = startAnimation.Split("_")[0];

            SetReleaseID(releaseID);

            // Everything, including the timer, depends on the start animation existing. Otherwise
            // only FailAnimation runs and no EndShield is scheduled.
            if (HasAnimation(startAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(shieldStartClip, false);
                }

                this._animationName = startAnimation;
                this.endShieldAnimation = endAnimation;

                this.ShowDefault();
                this.ShowCanvas();
                this.ResetDefault();
                // If the loop animation is missing, FailAnimation receives its name, but the timer
                // set below still runs EndShield.
                this.GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    if (HasAnimation(loopAnimation))
                    {
                        if (isAudio)
                        {
                            PlaySkillSource(shieldLoopClip, true);
                        }

                        this._animationName = loopAnimation;
                        GetSpineDefault().AnimationState.SetAnimation(0, loopAnimation, true);
                    }
                    else
                    {
                        FailAnimation(loopAnimation);
                    }
                };

                // Any EndShield still pending from an earlier Shield call is dropped first, so a
                // repeated call restarts the countdown. For example, 2500 ms becomes a 2.5 second
                // Invoke delay. The string must match the method name exactly.
                CancelInvoke("EndShield");
                Invoke("EndShield", duration / 1000f);
            }
            else
            {
                this.FailAnimation(startAnimation);
            }
        }

        /// <summary>
        /// ResetDefault runs before the end animation replaces the loop on track 0. The canvas
        /// hides only when that end animation completes.
        /// </summary>
        public void EndShield()
        {
            if (HasAnimation(this.endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip, false);
                ResetDefault();
                this.GetSpineDefault().AnimationState.SetAnimation(0, this.endShieldAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                this.FailAnimation(this.endShieldAnimation);
            }
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                    cb();

                // Cancelling the timer before DestroyUI keeps EndShield from running on a
                // torn-down shield.
                if (IsInvoking("EndShield"))
                {
                    CancelInvoke("EndShield");
                }

                DestroyUI(releaseID);
            }
        }

        /// <summary>
        /// Stops a pending EndShield before the base configuration is reset.
        /// </summary>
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
