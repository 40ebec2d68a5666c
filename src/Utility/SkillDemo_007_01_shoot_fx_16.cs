/*
 * Drives a timed shield effect on the default Spine skeleton. Skill does nothing here; the work
 * happens in Shield. Shield plays startAnimation once, switches to a looping loopAnimation when
 * that completes, and uses Unity's Invoke to schedule EndShield after duration milliseconds.
 * EndShield plays the animation named Layer_Target_finish and hides the canvas when it completes.
 * Each stage can have its own audio clip. DestroyByReleaseID and Reset cancel a pending EndShield
 * so it cannot fire afterwards.
 */
using Spine;
using Spine.Unity;
using System;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_007_01_shoot_fx_16 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// These are public so Unity serializes them and they can be assigned on the component;
        /// there is one clip per shield stage.
        /// </summary>
        public UnityEngine.AudioClip shieldStartClip;
        public UnityEngine.AudioClip shieldLoopClip;
        public UnityEngine.AudioClip shieldEndClip;

        /// <summary>
        /// Holds the name of the shield animation most recently started: first the start animation,
        /// then the loop animation.
        /// </summary>
        string _animationName;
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
            // Built from the Layer and Target properties, for example "top_1p_finish". It is kept
            // in a field because EndShield runs later through Invoke and takes no arguments.
            endShieldAnimation = Layer + "_" + Target + "_finish";
            if (HasAnimation(startAnimation))
            {
                if (isAudio) PlaySkillSource(shieldStartClip, false);

                _animationName = startAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += (v) =>
                {
                    if (HasAnimation(loopAnimation))
                    {
                        // The loop clip is played with looping on, to match the looping animation.
                        if (isAudio) PlaySkillSource(shieldLoopClip, true);

                        _animationName = loopAnimation;
                        GetSpineDefault().AnimationState.SetAnimation(0, loopAnimation, true);
                    }
                    else
                    {
                        FailAnimation(loopAnimation);
                    }
                };

                // Cancelling first means a repeated Shield call restarts the timer instead of
                // queuing a second EndShield. Duration is in milliseconds, so 2500 becomes a 2.5
                // second delay.
                CancelInvoke("EndShield");
                Invoke("EndShield", duration / 1000.0f);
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

                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += (v) =>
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

                // Stops a pending EndShield from running against a destroyed effect.
                if (IsInvoking("EndShield")) CancelInvoke("EndShield");
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
            if (IsInvoking("EndShield")) CancelInvoke("EndShield");

            ResetConfig();
        }

        public void CheckUltimate() { }

        public void UltimateEnd() { }

        public void StopEndAnimation() { }

        public void SetAnimtaionTimeScale(float timeScale)
        {

        }
    }
}
