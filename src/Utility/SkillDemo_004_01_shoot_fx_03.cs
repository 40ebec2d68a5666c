/*
 * Plays a two-part Spine effect on the default skeleton. Skill starts "<layer>_<target>_1", its
 * completion calls EndSkillEffect to play "<layer>_<target>_2", and the end of that clip hides the
 * canvas. The release ID set at the start of Skill is what DestroyByReleaseID matches before
 * destroying the UI. The remaining members delegate to the base class or have empty bodies.
 */
using Cysharp.Threading.Tasks;
using Spine;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_004_01_shoot_fx_03 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region Initialize / Clear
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
            // e.g. layer "bottom" and target "x" give "bottom_x_1". If that clip is missing,
            // FailAnimation runs and nothing is shown or heard.
            string start = layer + "_" + target + "_1";
            if (HasAnimation(start))
            {
                if (isAudio) PlaySkillSource(false);
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, start, false);
                trackEntry.Complete += delegate (TrackEntry v)
                {
                    EndSkillEffect(layer, target);
                    return;
                };
                return;
            }
            FailAnimation(start);
        } 
        /// <summary>
        /// Runs only from the first clip's Complete handler, so the clips play in sequence on track
        /// 0. A missing "_2" reaches FailAnimation without hiding the canvas.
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
        /// <summary>
        /// Matching ID only: the callback runs first, then DestroyUI.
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
        public void CheckUltimate() { }
        public void UltimateEnd() { }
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
