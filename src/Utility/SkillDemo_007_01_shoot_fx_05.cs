/*
 * Plays a single one-shot Spine animation named "<layer>_<target>" on track 0 and hides the canvas
 * when it completes. Skill stores the release ID first, so DestroyByReleaseID can later tear down
 * only this release. A missing animation goes to FailAnimation, and the canvas is never shown in
 * that case.
 */
using UnityEngine;
using DG.Tweening;
using Spine.Unity;

namespace Utility
{
    public class SkillDemo_007_01_shoot_fx_05 : SkillDemoSkillBase, SkillDemoSkillInterface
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

            // Unlike the two-step effects, there is no numeric suffix: layer "A" and target "B"
            // give "A_B".
            string skillAnimation = layer + "_" + target;
            if(HasAnimation(skillAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource();
                }

                // The order matters: the default skeleton and canvas are shown and reset before
                // the animation starts on track 0.
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // Not looping, so Complete fires once at the end, and the canvas is hidden then.
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(skillAnimation);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }
        public void EndShield()
        {
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Calls carrying another release ID are ignored. On a match, the callback runs before
            // DestroyUI.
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
            // Forwards to the base class time scale, which changes the playback speed of the
            // running animation.
            SetTimeScale(timeScale);
        }
    }
}
