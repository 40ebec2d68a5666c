/*
 * Shows a timed shield on the default Spine graphic. A start animation plays once and hands over
 * to a looping one; after the given duration, EndShield plays a finish animation and hides the
 * canvas. The timer is a coroutine that counts time only while isPaused is false, and
 * OnEventTrigger sets isPaused from TimeScaleEvent messages. Skill is empty, so the effect runs
 * only through Shield.
 */
using UnityEngine;
using Spine;
using System.Collections;
using DG.Tweening;
using Cysharp.Threading.Tasks;

namespace Utility
{
    // 技能11
    // 特規類
    public class SkillDemo_001_01_shoot_fx_11 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Played once at the start, repeatedly during the loop, and once at the finish.
        /// </summary>
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;
        private string closeAnimationName;

        #region 通用方法
        private string _animationName;
        private string endShieldAnimation;
        bool isPaused = false;
        private Coroutine shieldCoroutine;

        /// <summary>
        /// UpdateTimeScale resumes the shield timer and StopTimeScale pauses it; other event types
        /// leave the flag as it is.
        /// </summary>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.UpdateTimeScale:
                    isPaused = false;
                    break;
                case TimeScaleEventType.StopTimeScale:
                    isPaused = true;
                    break;
            }
        }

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
            // The finish name comes from the base class's Layer and Target plus "_finish", not
            // from the endAnimation argument: e.g. "L_T_finish".
            endShieldAnimation = Layer + "_" + Target + "_finish";

            if (HasAnimation(startAnimation))
            {
                if (isAudio) PlaySkillSource(shieldStartClip, false);
                _animationName = startAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // When the start animation completes, the loop takes track 0 and repeats until
                // EndShield replaces it; a missing loop goes to FailAnimation.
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

                // Any earlier timer is stopped first, so a repeated Shield restarts the countdown.
                // Duration is in milliseconds: 3000 gives 3 seconds of unpaused time.
                StopShieldCoroutine();
                shieldCoroutine = StartCoroutine(DelayedMethod((float)duration / 1000));
            }
            else
            {
                FailAnimation(startAnimation);
            }
        }
        /// <summary>
        /// Plays the end clip whatever isAudio was given to Shield; the canvas is hidden once the
        /// finish animation completes.
        /// </summary>
        public void EndShield()
        {
            if (HasAnimation(endShieldAnimation))
            {
                PlaySkillSource(shieldEndClip, false);
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += delegate (TrackEntry v)
                {
                    OnDestroyEvent();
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
        /// Acts only for the current release. It stops any pending EndShield, then hides the canvas
        /// straight away without the finish animation.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() != releaseID) return;
            cb?.Invoke();
            if (IsInvoking("EndShield"))
            {
                CancelInvoke("EndShield");
            }
            StopShieldCoroutine();

            OnDestroyEvent();
        }
        public void Reset()
        {
            if (IsInvoking("EndShield"))
            {
                CancelInvoke("EndShield");
            }
            StopShieldCoroutine();
        }
        public void CheckUltimate() { }
        public void UltimateEnd() { }
        public void StopEndAnimation() { }
        public void SetAnimtaionTimeScale(float timeScale) { }

        #endregion

        # region 技能自己特規 方法 
        /// <summary>
        /// Adds Time.deltaTime only while not paused, so a pause lengthens the shield by the
        /// pause's length. The handle is cleared before EndShield, so a later StopShieldCoroutine
        /// does not try to stop a finished coroutine.
        /// </summary>
        private IEnumerator DelayedMethod(float delay)
        {
            float elapsedTime = 0f;

            while (elapsedTime < delay)
            {
                if (!isPaused)
                {
                    elapsedTime += Time.deltaTime;
                }

                yield return null;
            }

            shieldCoroutine = null;
            EndShield();
        }

        private void StopShieldCoroutine()
        {
            if (shieldCoroutine != null)
            {
                StopCoroutine(shieldCoroutine);
                shieldCoroutine = null;
            }
        }

        private void OnDestroyEvent()
        {
            HideCanvas();
        }

        #endregion
    }

}
