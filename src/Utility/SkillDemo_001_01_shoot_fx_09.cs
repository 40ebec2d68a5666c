/*
 * Plays one Spine animation, named from layer and target, on the base class's default graphic and
 * hides the canvas when it finishes; sound plays only for the bottom layer.
 */
using Spine;

namespace Utility
{


    // 技能09
    public class SkillDemo_001_01_shoot_fx_09 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region 通用方法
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

            // The name has no numeric suffix: layer "L" and target "T" give "L_T".
            var skeletonAnimation = layer + "_" + target;

            // The caller's isAudio is overridden: sound plays only when the layer is "bottom", and
            // every other layer is silent.
            if (layer == "bottom") isAudio = true;
            else isAudio = false;

            if (HasAnimation(skeletonAnimation))
            {
                if (isAudio) PlaySkillSource(false);
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // Plays once; the Complete handler hides the canvas and so ends the effect.
                GetSpineDefault().AnimationState.SetAnimation(0, skeletonAnimation, false).Complete += delegate (TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(skeletonAnimation);
            }
        }
        #endregion

        #region 技能要提供的方法
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio) { }
        public void EndShield() { }
        /// <summary>
        /// Only the current release can be destroyed; the callback runs before the UI is torn down.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() != releaseID) return;
            cb?.Invoke();
            DestroyUI(releaseID);
        }
        public void Reset()
        {
            ResetConfig();

        }
        public void CheckUltimate() { }
        public void UltimateEnd() { }
        public void StopEndAnimation() { }
        public void SetAnimtaionTimeScale(float timeScale) { SetTimeScale(timeScale); }
        #endregion
    }
}
