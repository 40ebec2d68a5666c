/*
 * Plays a timed shield effect on the default Spine graphic: a start clip, then a looping clip, and
 * after duration milliseconds an end clip, after which the canvas is hidden. Shield starts the
 * sequence and schedules EndShield through Unity's Invoke, which finds the method by its name.
 * DestroyByReleaseID and Reset cancel that scheduled call. The end clip chosen at Shield time is
 * kept in a field for EndShield, and each phase has its own audio clip.
 */
using UnityEngine;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using Spine;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_10 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// The start and end sounds play once; the loop sound is played with looping on while the
        /// loop animation runs.
        /// </summary>
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;

        #region interface
        /// <summary>
        /// Holds the name of the current phase's clip, updated when the start clip gives way to the
        /// loop.
        /// </summary>
        string _animationName;
        /// <summary>
        /// Set by Shield and read later by EndShield, which has no parameters of its own.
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
                // When the start clip completes, the loop clip replaces it on track 0 and repeats
                // until EndShield sets the end clip.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete+=delegate(TrackEntry v)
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
                // queuing a second EndShield. Because Invoke looks the method up by the name
                // "EndShield", renaming that method breaks the timer.
                CancelInvoke("EndShield");
                // duration is in milliseconds and Invoke takes seconds: 2500 becomes 2.5 seconds.
                Invoke("EndShield", (float)duration / 1000);
            }
            else
            {
                FailAnimation(startAnimation);
            }
        }

        /// <summary>
        /// Plays the end clip stored by the last Shield call; the end sound is played without
        /// consulting isAudio.
        /// </summary>
        public void EndShield()
        {
            if (HasAnimation(endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip, false);
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete+=delegate (TrackEntry v)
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
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb();
                }
                // Stops a pending EndShield so it does not fire after DestroyUI.
                if (IsInvoking("EndShield"))
                {
                    CancelInvoke("EndShield");
                }
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
            // Cancels a pending EndShield before the base reset, so no end clip is scheduled
            // against the reset state.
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
        #endregion
    }
}
