/*
 * Plays a single one-shot skill animation named layer_target on the base's default Spine and hides
 * the canvas when it completes. A missing animation goes to FailAnimation instead. The release ID
 * stored in Skill decides whether DestroyByReleaseID acts; the shield and ultimate entry points
 * have empty bodies.
 */
using System;
using UnityEngine;

namespace Utility
{
    public class SkillDemo_001_01_shoot_fx_05 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region 框架事件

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

            // There is no numbered suffix here: layer "Front" and target "Enemy" give
            // "Front_Enemy".
            var skillAnimation = layer + "_" + target;

            if (HasAnimation(skillAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource();
                }
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // The canvas is hidden from this completion handler only, so it stays visible for
                // the animation's full length.
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimation, false).Complete += v =>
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

        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            // Only the release ID stored by the last Skill call runs cb and DestroyUI; any other
            // ID is ignored.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null) cb();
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

        #endregion
    }
}
