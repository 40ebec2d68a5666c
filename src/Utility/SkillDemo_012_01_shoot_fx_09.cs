/*
 * Plays one one-shot Spine animation named "<layer>_<target>" for a skill cast and hides the
 * canvas when it completes. A missing animation is passed to FailAnimation instead, and the canvas
 * is not shown.
 */
using UnityEngine;
using DG.Tweening;
using Spine;
using Spine.Unity;
using System;
using UnityEngine.UI;
using AnimationState = Spine.AnimationState;

namespace Utility
{
    public class SkillDemo_012_01_shoot_fx_09 : SkillDemoSkillBase, SkillDemoSkillInterface 
    {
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
            SetReleaseID(releaseID);
            var animation = layer + "_" + target;
            // The caller's isAudio is overridden, so only the bottom layer plays the skill sound
            // and the other layers stay silent.
            if (layer == "bottom") isAudio = true;
            else isAudio = false;
            // For layer "top" and target "x", the name checked is "top_x".
            if (HasAnimation(animation))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
                ShowDefault();
                ShowCanvas();
                ResetDefault(); 
                // Track 0 plays once, and its Complete handler is the only place this class hides
                // the canvas.
                var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation, false);
                trackEntry.Complete += _ =>
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID,
            bool isAudio)
        {

        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Ignores calls for other release IDs. For a match, the callback runs before DestroyUI.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                cb?.Invoke();
                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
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
            SetTimeScale(timeScale);
        }
    }
}
