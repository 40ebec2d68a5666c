/*
 * Runs a timed shield on the default Spine. Shield plays the start animation once, switches to the
 * loop animation when it completes, and starts a pausable countdown. When the countdown runs out
 * it calls EndShield, which plays Layer_Target_finish and hides the canvas on completion.
 * StopShieldTimer is the single place the countdown is stopped; Shield, DestroyByReleaseID and
 * Reset all call it. TimeScaleEvent pause and resume events freeze or resume the countdown.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Utility
{
    public class SkillDemo_001_01_shoot_fx_06 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public AudioClip shieldStartClip = null;

        public AudioClip shieldLoopClip = null;

        public AudioClip shieldEndClip = null;

        private string closeAnimationName = null;

        private string _animationName = string.Empty;

        private string endShieldAnimation = null;

        private bool isPaused = false;

        private Coroutine shieldCoroutine = null;

        /// <summary>
        /// Stops the countdown and clears its handle; when no countdown is running it does nothing.
        /// </summary>
        private void StopShieldTimer()
        {
            if (shieldCoroutine != null)
            {
                StopCoroutine(shieldCoroutine);
                shieldCoroutine = null;
            }
        }

        /// <summary>
        /// A stop event freezes the countdown in DelayedMethod, and an update event lets it
        /// continue; other event types leave isPaused as it is.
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

        #region 框架事件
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
            // Taken from the base's Layer and Target rather than the endAnimation argument, e.g.
            // "Front_Enemy_finish".
            endShieldAnimation = Layer + "_" + Target + "_finish";

            if (HasAnimation(startAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(shieldStartClip);
                }
                _animationName = startAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The one-shot start animation hands over to the looping animation on completion,
                // and looping audio plays if isAudio is set.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += v =>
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
                // Replacing the old countdown keeps a single timer, so a second Shield call
                // restarts the wait instead of adding a second EndShield. 3000 ms becomes 3
                // seconds.
                StopShieldTimer();
                shieldCoroutine = StartCoroutine(DelayedMethod(duration / 1000f));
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
                // The end clip is not gated by isAudio, because that flag is not stored past
                // Shield.
                PlaySkillSource(shieldEndClip);
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += v =>
                {
                    OnDestroyEvent();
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
                if (cb != null) cb();
                // After cb runs, the countdown and any pending Invoke of EndShield are cancelled,
                // so the finish cannot play later. The canvas is then hidden at once, without the
                // finish animation.
                StopShieldTimer();
                if (IsInvoking("EndShield"))
                {
                    CancelInvoke("EndShield");
                }
                OnDestroyEvent();
            }
        }

        public void Reset()
        {
            StopShieldTimer();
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

        private IEnumerator DelayedMethod(float delay)
        {
            float elapsedTime = 0f;
            // Paused frames add nothing, so with a 2 s delay and a 1 s pause, EndShield runs about
            // 3 s after the shield began. A delay of 0 or below never enters the loop, and because
            // StartCoroutine runs to the first yield at once, EndShield then runs inside Shield.
            while (elapsedTime < delay)
            {
                if (!isPaused)
                {
                    elapsedTime += Time.deltaTime; // 增加经过的时间
                }
                yield return null; // 等待下一帧
            }

            EndShield();
        }

        private void OnDestroyEvent()
        {
            HideCanvas();
        }

        #endregion
    }
}
