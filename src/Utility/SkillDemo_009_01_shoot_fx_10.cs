/*
 * Plays a timed shield effect as Spine animations on track 0. Shield plays a one-shot start
 * animation, switches to a looping one when it completes, and starts a coroutine that calls
 * EndShield after the duration. The start and loop sounds play only when Layer is "top". EndShield
 * always plays its clip, then hides the canvas once the Layer_Target_finish animation completes.
 * DestroyByReleaseID and Reset stop the timer, so no end sequence follows them.
 */
using System.Collections;
using UnityEngine;

namespace Utility
{
    public class SkillDemo_009_01_shoot_fx_10 : SkillDemoSkillBase , SkillDemoSkillInterface
    {
        public AudioClip shieldStartClip;
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;

        private string _animationName;
        private string endShieldAnimation;

        /// <summary>
        /// Set by OnEventTrigger. While it is true, DelayedMethod stops adding frame time, so the
        /// countdown freezes.
        /// </summary>
        private bool isPaused;

        /// <summary>
        /// The running DelayedMethod coroutine, kept so that a later Shield, DestroyByReleaseID or
        /// Reset can stop it.
        /// </summary>
        private Coroutine shieldTimer;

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
        {
        }

        /// <summary>
        /// duration is in milliseconds, so 3000 gives a 3 second timer. The release ID is stored
        /// first, so it is set even when the start animation is missing.
        /// </summary>
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
            SetReleaseID(releaseID);

            // Built from the base-class Layer and Target, not from the arguments. For example,
            // Layer "top" and Target "a" give "top_a_finish".
            endShieldAnimation = Layer + "_" + Target + "_finish";

            // The caller's isAudio is overwritten here. Only a Layer that is exactly "top"
            // (case-sensitive) enables the start and loop sounds.
            if (Layer == "top")
            {
                isAudio = true;
            }
            else
            {
                isAudio = false;
            }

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

                // Runs once the one-shot start animation completes. The lambda sees the
                // overwritten isAudio, so the loop sound follows the same Layer rule.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += _ =>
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

                // Stopping an earlier timer leaves only one countdown, so calling Shield again
                // restarts the full duration.
                if (shieldTimer != null) StopCoroutine(shieldTimer);
                // StartCoroutine runs the coroutine up to its first yield straight away, so a
                // duration of zero or less calls EndShield before Shield returns.
                shieldTimer = StartCoroutine(DelayedMethod((float)duration / 1000));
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
                // This clip plays whatever the Layer is, unlike the start and loop sounds.
                PlaySkillSource(shieldEndClip, false);

                ResetDefault();

                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += _ =>
                {
                    OnDestroyEvent();
                };
            }
            else
            {
                FailAnimation(endShieldAnimation);
            }
        }

        /// <summary>
        /// Only a matching release ID has any effect. The canvas is hidden at once, with no finish
        /// animation, because the timer that would call EndShield is stopped.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                cb?.Invoke();

                if (this.IsInvoking("EndShield"))
                    this.CancelInvoke("EndShield");

                if (shieldTimer != null)
                {
                    StopCoroutine(shieldTimer);
                    shieldTimer = null;
                }

                OnDestroyEvent();
            }
        }

        public void Reset()
        {
            if (this.IsInvoking("EndShield"))
                this.CancelInvoke("EndShield");

            if (shieldTimer != null)
            {
                StopCoroutine(shieldTimer);
                shieldTimer = null;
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
            float elapsedTime = 0f; // タイマーを初期化
            // At 60 frames per second, a 3 second delay takes about 180 unpaused frames. Paused
            // frames add nothing.
            while (elapsedTime < delay)
            {
                if (!isPaused)
                {
                    elapsedTime += Time.deltaTime; // スローダウンの影響を受けるように時間を計算
                }
                yield return null; // 次のフレームまで待機
            }
            EndShield(); // EndShield()を呼び出す
        }

        private void OnDestroyEvent()
        {
            HideCanvas();
        }

        
    }
}
