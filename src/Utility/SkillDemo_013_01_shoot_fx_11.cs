/*
 * Plays a two-part skill effect on the default Spine graphic: "<layer>_<target>_1", then on its
 * completion "<layer>_<target>_2", and finally hides the canvas. Skill starts the first part, and
 * EndSkillEffect, called from that part's completion handler, plays the second. Either missing
 * part is handed to FailAnimation. The skill sound plays only for the "middle" layer, regardless
 * of the isAudio value passed in.
 */
using UnityEngine;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using Spine;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_11 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region interface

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
            // For layer "middle" and target "enemy" this gives "middle_enemy_1".
            string animation = layer + "_" + target + "_1";
            // Replaces the caller's isAudio so sound depends only on the layer.
            if (layer == "middle")
            {
                isAudio = true;
            }
            else
            {
                isAudio = false;
            }

            if (HasAnimation(animation))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
                // Makes the default graphic and the canvas visible, and calls ResetDefault before
                // setting the first part on track 0.
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                GetSpineDefault().AnimationState.SetAnimation(0, animation, false).Complete+=delegate (TrackEntry v)
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        /// <summary>
        /// Only reached from the first part's completion; it builds the "_2" name from the same
        /// layer and target.
        /// </summary>
        private void EndSkillEffect(string layer, string target)
        {
            string animation = layer + "_" + target + "_2";
            if (HasAnimation(animation))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animation, false).Complete+=delegate(TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Acts only when releaseID equals the one stored by Skill; the callback runs before
        /// DestroyUI.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    cb();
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
        #endregion
    }
}
