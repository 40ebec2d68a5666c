/*
 * Plays a two-stage Spine effect on track 0. Skill plays layer_target_1 once, its completion
 * starts layer_target_2, and that stage's completion hides the canvas. Sound, if the caller asks
 * for it, starts only with the first stage. DestroyByReleaseID tears the UI down only for the
 * matching release ID, and SetAnimtaionTimeScale passes the scale on to the base class.
 */
using Spine;

namespace Utility
{
    public class SkillDemo_009_01_shoot_fx_08 : SkillDemoSkillBase , SkillDemoSkillInterface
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

            // Layer "bottom" and target "a" give "bottom_a_1" here and "bottom_a_2" in
            // EndSkillEffect.
            var animationName = layer + "_" + target + "_1";

            if (HasAnimation(animationName))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }

                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // The lambda captures layer and target, so the second stage is built from the same
                // names.
                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += _ =>
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(animationName);
            }
        }

        /// <summary>
        /// HideCanvas is reached only from this stage's completion. A missing "_2" animation goes
        /// to FailAnimation instead.
        /// </summary>
        private void EndSkillEffect(string layer, string target)
        {
            var animationName = layer + "_" + target + "_2";

            if (HasAnimation(animationName))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += _ =>
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animationName);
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
            // Requests for other release IDs are ignored. The callback runs before DestroyUI.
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
