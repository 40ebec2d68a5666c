/*
 * Plays one Spine clip, named "<layer>_<target>", on the default skeleton and hides the canvas
 * when it completes. Audio starts before the clip lookup, so a requested sound plays even when the
 * clip is missing. CheckUltimate and UltimateEnd dim and restore the base canvasGroup, and the
 * other members forward to the base class.
 */
using Cysharp.Threading.Tasks;
using Spine;
using System;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_003_01_shoot_fx_19 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region Initialize / Clear
        /// <summary>
        /// Records the clip name started by the last Skill call that found its clip.
        /// </summary>
        string _animationName;
        /// <summary>
        /// Skill sets this to true when layer or target puts "bottom" in the clip name.
        /// </summary>
        bool isRank4 = false;
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            InitializeUI(skillid, target, layer, characterID);
        }       
        public void Clear()
        {
            ClearConfig();
        }
        #endregion
        #region Skill / Shield
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            SetReleaseID(releaseID);
            // No suffix is added, e.g. layer "bottom" and target "x" give "bottom_x".
            string animation = layer + "_" + target;
            var skillClass = SkillTable.Inst.FindDataByID(skillID);
            if (animation.Contains("bottom"))
            {
                isRank4 = true;
            }
            if (isAudio) PlaySkillSource(false);
            if (HasAnimation(animation))
            {
                _animationName = animation;
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation, false);
                trackEntry.Complete += delegate (TrackEntry v)
                {
                    HideCanvas();
                    return;
                };
                return;
            }
            FailAnimation(animation);
        }    
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio) { }
        public void EndShield() { }
        /// <summary>
        /// Only a matching release ID runs the callback and then DestroyUI; other IDs are ignored.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null) cb();
                DestroyUI(releaseID);
            }
        }
        #endregion
        #region Reset
        public void Reset()
        {
            ResetConfig();
        }        
        public void CheckUltimate() {
            canvasGroup.alpha = 0.8f;
        }
        public void UltimateEnd() {
            canvasGroup.alpha = 1;
        }
        public void StopEndAnimation() { }
        #endregion
        #region Utility Function

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
        #endregion
    }
}
