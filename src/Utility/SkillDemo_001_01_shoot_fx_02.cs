/*
 * Plays a two-part skill effect on the base class's default Spine. Skill stores the release ID and
 * plays layer_target_1 once. Its completion handler passes to EndSkillEffect, which plays
 * layer_target_2 and hides the canvas when that part finishes. A missing animation at either step
 * goes to FailAnimation, and the chain stops there. The shield and ultimate entry points have
 * empty bodies here.
 */
using System;
using UnityEngine;

namespace Utility
{
    public class SkillDemo_001_01_shoot_fx_02 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // The ID is stored before anything plays, so a later DestroyByReleaseID for this cast
            // can match it.
            SetReleaseID(releaseID);

            // With layer "Front" and target "Enemy" this gives "Front_Enemy_1"; EndSkillEffect
            // builds "Front_Enemy_2" from the same two values.
            var skillAnimation1 = layer + "_" + target + "_1";

            if (HasAnimation(skillAnimation1))
            {
                if (isAudio)
                {
                    PlaySkillSource();
                }
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                // SetAnimation returns a new track entry, so this handler fires once, when part
                // one completes, and not again for part two.
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimation1, false).Complete += v =>
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(skillAnimation1);
            }
        }

        private void EndSkillEffect(string layer, string target)
        {
            // Part two reuses the layer and target captured by the closure in Skill, not fields,
            // so it always pairs with the part one that just finished.
            var skillAnimation2 = layer + "_" + target + "_2";

            if (HasAnimation(skillAnimation2))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimation2, false).Complete += v =>
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(skillAnimation2);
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
            // Calls with any other release ID are ignored. On a match, cb runs before DestroyUI
            // tears the effect down.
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
