/*
 * Plays a buff as two one-shot Spine animations on the base graphic, layer_target_1 and then
 * layer_target_2, and hides the canvas after the second. For layer "top" and target "2p" that is
 * top_2p_1 followed by top_2p_2. Skill plays sound and shows the graphic only when the first name
 * exists. EndSkillEffect is reached from the first animation's completion and checks the second
 * name the same way. Missing names go to FailAnimation, and DestroyByReleaseID acts only on the
 * release ID recorded by Skill.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using Utility.Other;
using Image = UnityEngine.UI.Image;
using UnityEngine.UI;

namespace Utility
{
    public class SkillDemo_002_01_shoot_fx_04 : SkillDemoSkillBase, SkillDemoSkillInterface
    {

        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            InitializeUI(skillid, target, layer, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// Sound depends only on the caller's isAudio and on the first animation being present.
        /// </summary>
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            SetReleaseID(releaseID);

            string buffAnimation = layer + "_" + target + "_1";

            if (HasAnimation(buffAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }

                ShowDefault();
                this.ShowCanvas();
                ResetDefault();
                // Chaining through Complete keeps the two phases strictly in order on track 0.
                this.GetSpineDefault().AnimationState.SetAnimation(0, buffAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(buffAnimation);
                //Skill effect fail
            }
        }

        /// <summary>
        /// The same layer and target prefix gets a _2 suffix. Only this phase hides the canvas.
        /// </summary>
        private void EndSkillEffect(string layer, string target)
        {
            string animationName = layer + "_" + target + "_2";

            if (HasAnimation(animationName))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += delegate (Spine.TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animationName);
                //Skill effect fail
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Nothing happens for a different release ID. For the matching one, the callback runs
        /// first and then DestroyUI.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                    cb();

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
