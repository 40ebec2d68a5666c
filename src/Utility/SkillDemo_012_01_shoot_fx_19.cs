/*
 * Runs a timed shield effect on the default Spine graphic. Shield plays the start animation,
 * switches to the looping animation when the start completes, and schedules EndShield after
 * duration milliseconds through Unity's Invoke. EndShield plays the stored end animation and hides
 * the canvas when it finishes. DestroyByReleaseID and Reset cancel a pending EndShield, so a
 * shield removed early never plays its end animation. Skill and the remaining hooks, time scale
 * included, do nothing.
 */
using UnityEngine;

namespace Utility
{
    
    
    public class SkillDemo_012_01_shoot_fx_19 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public AudioClip shieldStartClip;
        
        public AudioClip shieldLoopClip;
        
        public AudioClip shieldEndClip;
        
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
            // The id is stored even when the start animation is missing, so a later
            // DestroyByReleaseID with this id still matches.
            SetReleaseID(releaseID);
            if (HasAnimation(startAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(shieldStartClip, false);
                }
                _animationName = startAnimation;
                // EndShield runs later without arguments, so the end animation's name has to be
                // kept in this field.
                endShieldAnimation = endAnimation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += delegate(Spine.TrackEntry v)
                {
                    // The loop animation is checked only after the start completes. If the loop is
                    // missing, the EndShield timer set below still runs.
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
                // Cancelling first makes a shield recast before the previous one ended restart the
                // timer instead of ending twice. A duration of 1500 ms becomes a 1.5 second delay.
                CancelInvoke("EndShield");
                Invoke("EndShield", (float)duration / 1000f);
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
                // The end clip plays whatever isAudio was for the start and loop clips.
                PlaySkillSource(shieldEndClip, false);
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, endShieldAnimation, false).Complete += delegate(Spine.TrackEntry v)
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
                if (IsInvoking("EndShield"))
                {
                    CancelInvoke("EndShield");
                }
                DestroyUI(releaseID);
            }
        }
        
        public void Reset()
        {
            // Clearing the timer here keeps a pending EndShield from firing after the config has
            // been reset.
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
