/*
 * Plays a two-part skill effect on a Spine skeleton. Skill stores the release ID, builds the first
 * clip name from layer and target, and, if that clip exists, may play the skill sound, shows the
 * canvas and plays the clip once on track 0. When that clip completes, EndSkillEffect plays the
 * matching second clip, and the canvas is hidden only when the second clip completes.
 * DestroyByReleaseID acts only for the release ID stored by the latest Skill call.
 */
using UnityEngine;
using Spine;
using Spine.Unity;
using Cysharp.Threading.Tasks;

namespace Utility
{
    public class SkillDemo_002_01_shoot_fx_09 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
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
            // The ID is stored before the clip check, so a call whose clip is missing can still be
            // matched by DestroyByReleaseID later.
            this.SetReleaseID(releaseID);

            // The first clip is named layer_target_1: layer "top" and target "1p" give "top_1p_1".
            // A null layer or target joins as an empty string, so a null layer gives "_1p_1".
            string animationName = layer + "_" + target + "_1";

            if (HasAnimation(animationName))
            {
                // Sound depends on both the caller's flag and the clip existing, so a missing clip
                // plays no sound.
                if (isAudio)
                {
                    PlaySkillSource();
                }

                // Showing and resetting happen only when the clip is found, so a missing clip
                // leaves the canvas as it was.
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // The handler is attached to the TrackEntry for this one play, not to the whole
                // AnimationState, so only this clip finishing moves on to part two. The captured
                // layer and target rebuild the name there.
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
            // The second clip uses the same parts with suffix _2, so "top_1p_1" is followed by
            // "top_1p_2".
            string animationName = layer + "_" + target + "_2";

            if (HasAnimation(animationName))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (TrackEntry) =>
                {
                    // The canvas stays visible through both parts and is hidden only here. If the
                    // _2 clip is missing, this code never hides it.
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
            // A different ID is ignored, and neither the callback nor DestroyUI runs. A newer
            // Skill call overwrites the stored ID, so an older ID can no longer remove this
            // effect.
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
        }

        /// <summary>
        /// 奧義結束
        /// </summary>
        public void UltimateEnd()
        {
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
            // Speed is applied through the base class; this class keeps no copy of the value.
            SetTimeScale(timeScale);
        }
    }
}
