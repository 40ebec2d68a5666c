/*
 * Plays a single one-shot skill effect. Skill stores the release ID and plays the animation named
 * "<layer>_<target>" once on track 0 of the default Spine skeleton, then hides the canvas when it
 * completes. If the skeleton has no such animation, FailAnimation gets the name instead.
 * DestroyByReleaseID tears the UI down only for the matching release ID, and the shield and
 * ultimate members are empty.
 */
using System;
using Spine.Unity;
using Spine;

namespace Utility
{ 
    public class SkillDemo_004_01_shoot_fx_10 : SkillDemoSkillBase, SkillDemoSkillInterface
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

            // No suffix is added here: layer "L" and target "T" give "L_T".
            var effect = layer + '_' + target;

            if (HasAnimation(effect))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The canvas stays shown until this non-looping animation completes and its
                // TrackEntry raises Complete.
                GetSpineDefault().AnimationState.SetAnimation(0, effect, false).Complete += delegate (TrackEntry trackEntry)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(effect);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            // Calls for other releases are ignored. The callback runs before DestroyUI.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb.Invoke();
                }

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
