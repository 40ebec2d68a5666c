/*
 * Plays one Spine clip, "<layer>_<target>", on the default skeleton and hides the canvas when the
 * clip completes. The release ID is stored at the start of Skill so that DestroyByReleaseID tears
 * down only that run. The shield and ultimate members have empty bodies, and setup and time scale
 * forward to the base class.
 */
using Cysharp.Threading.Tasks;
using Spine;
using Spine.Unity;
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_004_01_shoot_fx_04 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // e.g. layer "top" and target "x" give "top_x".
            string animation = layer + "_" + target;
            // Sound, canvas and clip all depend on the clip existing; otherwise only FailAnimation
            // runs.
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
            FailAnimation(animation);
        }                
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
		{
		}
		public void EndShield()
		{
		}
        /// <summary>
        /// The callback and DestroyUI run only when the ID matches the stored one.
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
			SetTimeScale( timeScale);
		}

		#endregion

	}
}
