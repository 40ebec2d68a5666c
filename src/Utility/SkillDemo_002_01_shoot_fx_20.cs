/*
 * Plays a two-part skill effect on a Spine skeleton. Skill stores the release ID, replaces the
 * caller's audio flag with a check on the layer, may start the sound, and, if the first clip
 * exists, shows the canvas and plays that clip once on track 0. When it completes, EndSkillEffect
 * plays the second clip, and the canvas is hidden after that one completes. CheckUltimate and
 * UltimateEnd move canvasGroup alpha between 0.8 and 1, and DestroyByReleaseID acts only for the
 * ID from the latest Skill call.
 */
using UnityEngine;
using Spine;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_002_01_shoot_fx_20 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Animation
        /// </summary>
        private string _animationName;
        private bool isRank4;

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="skillid"></param>
        /// <param name="target"></param>
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            InitializeUI(skillid, target, layer, characterID);
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// 技能
        /// </summary>
        /// <param name="skillID"></param>
        /// <param name="releaseID"></param>
        /// <param name="isAudio"></param>
        /// <param name="layer"></param>
        /// <param name="target"></param>
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            // The ID is set first, so even a missing clip leaves a release that DestroyByReleaseID
            // can match.
            SetReleaseID(releaseID);

            // The first clip is layer_target_1: "bottom" with "1p" gives "bottom_1p_1". A null
            // part joins as empty text.
            string animationName = layer + "_" + target + "_1";

            var index = skillID;
            var skillTable = Singleton<SkillTable>.Inst.FindDataByID(index);

            if (animationName.Contains("bottom"))
            {
                isRank4 = true;
            }

            // Whatever the caller passed, sound follows the layer alone. Only an exact,
            // case-sensitive "bottom" turns it on, so "top" with isAudio true stays silent.
            if (layer == "bottom")
            {
                isAudio = true;
            }
            else
            {
                isAudio = false;
            }

            // The sound starts before the clip check, so the bottom layer plays it even when the
            // _1 clip is missing.
            if (isAudio)
            {
                PlaySkillSource();
            }

            if (HasAnimation(animationName))
            {
                _animationName = animationName;

                // The canvas is shown only for a found clip.
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // The handler is bound to this play's TrackEntry, so part two starts only when
                // this clip finishes on track 0. The captured layer and target build its name.
                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (TrackEntry) =>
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
        /// 技能
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="target"></param>
        void EndSkillEffect(string layer, string target)
        {
            // Part two uses _2, so "bottom_1p_1" is followed by "bottom_1p_2".
            string animationName = layer + "_" + target + "_2";

            if (HasAnimation(animationName))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (TrackEntry) =>
                {
                    // Hiding waits until part two ends. If the _2 clip is missing, the canvas
                    // stays shown.
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animationName);
            }
        }

        /// <summary>
        /// 技能 >> 護盾持續狀態
        /// </summary>
        /// <param name="startAnimation"></param>
        /// <param name="loopAnimation"></param>
        /// <param name="endAnimation"></param>
        /// <param name="duration"></param>
        /// <param name="releaseID"></param>
        /// <param name="isAudio"></param>
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        /// <summary>
        /// 技能 >> 護盾結束狀態
        /// </summary>
        public void EndShield()
        {
        }

        /// <summary>
        /// 發送訊息，根據 releaseID 來銷毀物件
        /// </summary>
        /// <param name="releaseID"></param>
        /// <param name="cb"></param>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Any other ID does nothing, and the callback is skipped too. Each Skill call replaces
            // the stored ID.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    // The callback runs before DestroyUI, while the effect still exists.
                    cb();
                }

                DestroyUI(releaseID);
            }
        }

        /// <summary>
        /// Reset
        /// </summary>
        public void Reset()
        {
            ResetConfig();
        }

        /// <summary>
        /// 奧義開始
        /// </summary>
        public void CheckUltimate()
        {
            // Alpha drops to 0.8 during the ultimate and stays there until UltimateEnd sets it
            // back to 1, so the two calls must be paired.
            canvasGroup.alpha = 0.8f;
        }

        /// <summary>
        /// 奧義結束
        /// </summary>
        public void UltimateEnd()
        {
            canvasGroup.alpha = 1f;
        }

        /// <summary>
        /// 結束技能
        /// </summary>
        public void StopEndAnimation()
        {
        }

        /// <summary>
        /// 設置速度
        /// </summary>
        /// <param name="timeScale"></param>
        public void SetAnimtaionTimeScale(float timeScale)
        {
            // Speed is passed through to the base class.
            SetTimeScale(timeScale);
        }
    }
}
