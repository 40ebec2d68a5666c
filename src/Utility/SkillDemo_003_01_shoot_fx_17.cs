/*
 * Plays one Spine clip, named "<layer>_<target>", on the default skeleton and hides the canvas
 * when it completes. Skill stores the release ID first so that DestroyByReleaseID tears down only
 * the matching run. The remaining members forward to the base class or have empty bodies.
 */
using Cysharp.Threading.Tasks;
using Spine;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_003_01_shoot_fx_17 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // No suffix is added here, e.g. layer "top" and target "x" give "top_x".
            string animation = layer + "_" + target;
            // The caller's isAudio is overwritten, so sound plays only for the "top" layer and any
            // other layer runs silently even when audio was requested.
            if (layer == "top")
            {
                isAudio = true;
            }
            else
            {
                isAudio = false;
            }
            if (HasAnimation(animation))
            {
                if (isAudio) PlaySkillSource(false);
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
            // A missing clip goes to FailAnimation, and nothing is shown or played.
            FailAnimation(animation);
        }        
        /// <summary>
        /// Shield and EndShield have empty bodies, so calls to them change nothing for this effect.
        /// </summary>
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
