/*
 * Plays a two-part Spine effect on the default skeleton. Skill starts "<layer>_<target>_1", and
 * its Complete handler passes control to EndSkillEffect, which plays "<layer>_<target>_2" and
 * hides the canvas once that finishes. Sound is requested before the clip lookup, so it plays even
 * if the first clip fails. The release ID stored first lets DestroyByReleaseID act only on the
 * matching run, and CheckUltimate and UltimateEnd adjust the base canvasGroup alpha.
 */
using Cysharp.Threading.Tasks;
using Spine;
using System;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_003_01_shoot_fx_20 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region Initialize / Clear
        /// <summary>
        /// Holds the first clip's name, and is written only after HasAnimation succeeds.
        /// </summary>
        string _animationName;
        /// <summary>
        /// Becomes true when the built name contains "bottom".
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
            // e.g. layer "top" and target "x" give "top_x_1"; the follow-up clip would be
            // "top_x_2".
            string animation = layer + "_" + target + "_1";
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
                    EndSkillEffect(layer, target);
                    return;
                };
                return;
            }
            FailAnimation(animation);
        }
        /// <summary>
        /// Reached only after "_1" completes, so the two clips play back to back on track 0. A
        /// missing "_2" calls FailAnimation and leaves the canvas shown.
        /// </summary>
        void EndSkillEffect(string layer, string target)
        {
            string end = layer + "_" + target + "_2";
            if (HasAnimation(end))
            {
                TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, end, false);
                trackEntry.Complete += delegate (TrackEntry v)
                {
                    HideCanvas();
                    return;
                };
                return;
            }
            FailAnimation(end);
        }
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio) { }
        public void EndShield() { }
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
        /// <summary>
        /// Sets the base canvasGroup alpha to 0.8, and UltimateEnd returns it to 1.
        /// </summary>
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
