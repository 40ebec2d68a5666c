/*
 * Shows a timed shield on the default Spine graphic. The start animation hands over to a looping
 * one; after the duration, Unity's Invoke calls EndShield, which plays a "_finish" animation and
 * hides the canvas. Skill is empty, so Shield is the only entry. DestroyByReleaseID and Reset
 * cancel the pending EndShield.
 */
using UnityEngine;
using Spine;
using DG.Tweening;

namespace Utility
{
    // 技能14
    public class SkillDemo_001_01_shoot_fx_14 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;
        private string closeAnimationName;

        #region 通用方法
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
        { }
        #endregion

        #region 特規技能動畫
        // 護盾類
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
            SetReleaseID(releaseID);
            // Built from the base class's Layer and Target, not the endAnimation argument: e.g.
            // "L_T_finish".
            endShieldAnimation = Layer + "_" + Target + "_finish";

            if (HasAnimation(startAnimation))
            {
                if (isAudio) PlaySkillSource(shieldStartClip, false);
                _animationName = startAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // When the start completes, the loop takes track 0 and repeats until EndShield
                // replaces it; loop sound plays only when isAudio is set.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += delegate (TrackEntry v)
                {
                    if (HasAnimation(loopAnimation))
                    {
                        if (isAudio) PlaySkillSource(shieldLoopClip, true);
                        _animationName = loopAnimation;
                        GetSpineDefault().AnimationState.SetAnimation(0, loopAnimation, true);
                    }
                    else
                    {
                        FailAnimation(loopAnimation);
                    }
                };

                // Cancelling first makes a repeated Shield restart the countdown. Duration is in
                // milliseconds, so 2500 schedules EndShield after 2.5 seconds.
                CancelInvoke("EndShield");
                Invoke("EndShield", (float)duration / 1000);
            }
            else
            {
                FailAnimation(startAnimation);
            }
        }
        /// <summary>
        /// Called by name through Invoke, so renaming it stops the timer from finding it; the end
        /// clip plays even when Shield was silent.
        /// </summary>
        public void EndShield()
        {
            if (HasAnimation(endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip, false);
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
        #endregion

        #region 技能要提供的方法
        /// <summary>
        /// Only the current release is destroyed; the pending EndShield is cancelled first so it
        /// cannot replay the finish animation after DestroyUI.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() != releaseID) return;
            cb?.Invoke();
            if (IsInvoking("EndShield"))
            {
                CancelInvoke("EndShield");
            }
            DestroyUI(releaseID);
        }
        /// <summary>
        /// Cancels the scheduled end before resetting, so a shield from before the reset cannot
        /// finish on its own later.
        /// </summary>
        public void Reset()
        {
            if (IsInvoking("EndShield"))
            {
                CancelInvoke("EndShield");
            }
            ResetConfig();
        }
        public void CheckUltimate() { }
        public void UltimateEnd() { }
        public void StopEndAnimation() { }
        public void SetAnimtaionTimeScale(float timeScale) { }

        #endregion
    }
}
