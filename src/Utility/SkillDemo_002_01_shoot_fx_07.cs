/*
 * Plays one layer_target Spine animation once on the base graphic, with sound only when the caller
 * passes isAudio, and hides the canvas when it completes. A missing animation is passed to
 * FailAnimation and nothing is shown. DestroyByReleaseID must match the release ID set in Skill
 * before it calls DestroyUI.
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
    public class SkillDemo_002_01_shoot_fx_07 : SkillDemoSkillBase, SkillDemoSkillInterface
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

            // There is no suffix: layer "bottom" with target "2p" gives bottom_2p.
            string buffAnimation = layer + "_" + target;

            if (HasAnimation(buffAnimation))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }

                ShowDefault();
                this.ShowCanvas();
                ResetDefault();
                // The canvas hides only when this one-shot animation completes on track 0.
                this.GetSpineDefault().AnimationState.SetAnimation(0, buffAnimation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(buffAnimation);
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
        /// Calls for any other release ID do nothing. For the matching one, the callback runs
        /// before DestroyUI.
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
