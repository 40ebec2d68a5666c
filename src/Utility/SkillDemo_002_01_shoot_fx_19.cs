/*
 * Plays a single Spine clip for the skill and hides the canvas when that clip completes. Skill
 * ignores the caller's audio flag and decides sound from the layer alone, and it starts that sound
 * before checking that the clip exists. CheckUltimate and UltimateEnd move canvasGroup alpha
 * between 0.8 and 1, and DestroyByReleaseID acts only for the ID from the latest Skill call.
 */
using UnityEngine;
using Spine;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_002_01_shoot_fx_19 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // The ID is stored before anything else, so a failed play can still be matched and
            // destroyed.
            SetReleaseID(releaseID);

            // The clip name has no part suffix: "bottom" with "1p" gives "bottom_1p". A null layer
            // or target joins as empty text.
            string animationName = layer + "_" + target;

            // The caller's isAudio is overwritten. Only an exact, case-sensitive match on "bottom"
            // plays sound, so "top" stays silent even when true was passed.
            if (layer == "bottom")
            {
                isAudio = true;
            }
            else
            {
                isAudio = false;
            }

            var index = skillID;
            var skillTable = Singleton<SkillTable>.Inst.FindDataByID(index);

            if (animationName.Contains("bottom"))
            {
                isRank4 = true;
            }

            // The sound starts before the clip check, so the bottom layer plays it even when the
            // clip is missing.
            if (isAudio)
            {
                PlaySkillSource();
            }

            if (HasAnimation(animationName))
            {
                _animationName = animationName;

                // The canvas is shown only when the clip exists.
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // The handler is tied to this play's TrackEntry, so the canvas hides when this
                // single clip finishes on track 0.
                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (TrackEntry) =>
                {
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
            // A different ID does nothing, so the callback does not run. Each Skill call replaces
            // the stored ID.
            if (GetReleaseID() == releaseID)
            {
                if (cb != null)
                {
                    // The callback runs before the effect is destroyed.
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
            // Alpha is lowered to 0.8 for the ultimate and stays there until UltimateEnd restores
            // it to 1.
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
            // Speed goes to the base class, and this class keeps no time scale.
            SetTimeScale(timeScale);
        }
    }
}
