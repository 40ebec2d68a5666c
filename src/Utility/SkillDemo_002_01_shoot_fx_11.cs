/*
 * Runs a timed shield effect. Shield plays a start clip once, switches to a looping clip when the
 * start clip completes, and schedules EndShield after duration milliseconds. EndShield plays the
 * end clip remembered from Shield and hides the canvas once that clip completes. The pending
 * EndShield call is state that other methods share: Shield restarts it, and DestroyByReleaseID and
 * Reset cancel it before they tear down or reset.
 */
using UnityEngine;
using Spine;
using Spine.Unity;
using Cysharp.Threading.Tasks;

namespace Utility
{
    public class SkillDemo_002_01_shoot_fx_11 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Audio
        /// </summary>
        public AudioClip shieldStartClip;
        /// <summary>
        /// There is one clip for each shield phase. The start and loop clips play only when Shield
        /// receives isAudio true, but shieldEndClip plays in EndShield regardless of that flag.
        /// </summary>
        public AudioClip shieldLoopClip;
        public AudioClip shieldEndClip;
    
        /// <summary>
        /// Animation
        /// </summary>
        private string _animationName;
        /// <summary>
        /// EndShield takes no parameters, so it reads the end clip name from here. The value is set
        /// only by a Shield call whose start clip was found, and it stays null until then.
        /// </summary>
        private string endShieldAnimation;
        
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="skillid"></param>
        /// <param name="target"></param>
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            bool isPlayer1 = (target == "1p");

            InitializeUI(skillid, target, layer, characterID);
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// 技能
        /// </summary>
        /// <param name="skillID"></param>
        /// <param name="releaseID"></param>
        /// <param name="isAudio"></param>
        /// <param name="layer"></param>
        /// <param name="target"></param>
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
        }

        /// <summary>
        /// 技能 >> 護盾持續狀態
        /// </summary>
        /// <param name="startAnimation"></param>
        /// <param name="loopAnimation"></param>
        /// <param name="endAnimation"></param>
        /// <param name="duration"></param>
        /// <param name="releaseID"></param>
        /// <param name="isAudio"></param>
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
            string animationName = startAnimation;
            string loopAnimationName = loopAnimation;
            string shieldName = animationName.Split("_")[0];

            // The ID is stored before the start clip check, so DestroyByReleaseID can match it
            // even when the shield fails to start.
            SetReleaseID(releaseID);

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

                // The handler sits on this play's TrackEntry, so the loop starts only after this
                // start clip completes on track 0.
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += (TrackEntry) =>
                {
                    // The loop clip is checked only after the start clip ends, so a missing loop
                    // name is reported at that point, not when Shield is called.
                    if (HasAnimation(loopAnimationName))
                    {
                        if (isAudio)
                        {
                            PlaySkillSource(shieldLoopClip, true);
                        }

                        _animationName = loopAnimationName;
                        // The clip loops so the shield stays on screen for as long as the timer
                        // runs. It is replaced only when EndShield sets the end clip on the same
                        // track 0.
                        GetSpineDefault().AnimationState.SetAnimation(0, loopAnimationName, true);
                    }
                    else
                    {
                        FailAnimation(loopAnimationName);
                    }
                };

                // Cancelling first means a second Shield call before the timer fires restarts the
                // countdown instead of queuing two EndShield calls.
                CancelInvoke("EndShield");
                // Duration is in milliseconds. Dividing by the float 1000f avoids integer
                // division, so 2500 becomes 2.5 seconds, not 2. The countdown starts with the
                // start clip, not when the loop begins.
                Invoke("EndShield", duration / 1000f);
            }
            else
            {
                // No timer is scheduled on this path, so EndShield will not run for this call.
                FailAnimation(startAnimation);
            }
        }

        /// <summary>
        /// 技能 >> 護盾結束狀態
        /// </summary>
        public void EndShield()
        {
            string animationName = endShieldAnimation;

            if (HasAnimation(animationName))
            {
                PlaySkillSource(shieldEndClip);
                // The reset runs before the end clip is set, in the same order Shield uses before
                // its start clip.
                ResetDefault();

                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (TrackEntry) =>
                {
                    // The canvas is hidden only after the end clip finishes. If the end clip is
                    // missing, this code never hides it.
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animationName);
            }
        }

        /// <summary>
        /// 發送訊息，根據 releaseID 來銷毀物件
        /// </summary>
        /// <param name="releaseID"></param>
        /// <param name="breakType"></param>
        /// <param name="cb"></param>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // A different ID is ignored, so the callback does not run and the timer keeps going.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb();
                }

                if (IsInvoking("EndShield"))
                {
                    // Cancelling stops a pending EndShield from starting the end clip and its
                    // sound for a shield that is being removed.
                    CancelInvoke("EndShield");
                }

                DestroyUI(releaseID);
            }
        }

        /// <summary>
        /// Reset
        /// </summary>
        public void Reset()
        {
            // A pending EndShield is cancelled before ResetConfig, so the timer cannot play the
            // end clip after the reset.
            if (IsInvoking("EndShield"))
            {
                CancelInvoke("EndShield");
            }

            ResetConfig();
        }

        /// <summary>
        /// 奧義開始
        /// </summary>
        public void CheckUltimate()
        {
        }

        /// <summary>
        /// 奧義結束
        /// </summary>
        public void UltimateEnd()
        {
        }

        /// <summary>
        /// 結束技能
        /// </summary>
        public void StopEndAnimation()
        {
        }

        /// <summary>
        /// 設置速度
        /// </summary>
        /// <param name="timeScale"></param>
        public void SetAnimtaionTimeScale(float timeScale)
        {
        }
    }
}
