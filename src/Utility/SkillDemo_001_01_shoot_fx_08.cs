/*
 * Plays a three-part skill effect on three separate Spine graphics. Each part starts at a time
 * offset read from the skill table and plays an "_1" animation followed by an "_2" animation.
 * Initialize finds the graphics and their CanvasGroups and loads the shared skeleton data through
 * the base class. Skill then records the release ID, builds the animation names and starts the
 * async sequence. The isBreak flag and a release ID captured at the start let DestroyByReleaseID,
 * or a newer cast, stop the sequence between parts. The last part's end tears everything down
 * through EndAll.
 */
using System.Collections.Generic;
using Spine;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Event = Spine.Event;

namespace Utility
{
    // 技能08
    public class SkillDemo_001_01_shoot_fx_08 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region 通用方法  
        /// <summary>
        /// Set by DestroyByReleaseID and cleared at each Skill call; the async sequence checks it
        /// after every wait, so a cancelled cast starts no further parts.
        /// </summary>
        private bool isBreak;
        public Spine.Unity.SkeletonGraphic spineSkill_0;
        public Spine.Unity.SkeletonGraphic spineSkill_1;
        public Spine.Unity.SkeletonGraphic spineSkill_2;
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // Each part's graphic and CanvasGroup sit on the same child object, so each name is
            // looked up twice, once per component.
            spineSkill_0 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<Spine.Unity.SkeletonGraphic>();
            spineSkill_1 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<Spine.Unity.SkeletonGraphic>();
            spineSkill_2 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<Spine.Unity.SkeletonGraphic>();
            canvasGroup_0 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();

            // The callback gets the skeleton data asset and applies it to all three graphics. Each
            // graphic is disabled first and rebuilt with Initialize(true), so it holds the new
            // skeleton at the base class's time scale but draws nothing until its part starts.
            InitializeUI(skillid, target, layer, (SkeletonDataAsset) =>
            {
                spineSkill_0.enabled = false;
                spineSkill_0.skeletonDataAsset = SkeletonDataAsset;
                spineSkill_0.timeScale = GetSpineTimeScale();
                spineSkill_0.Initialize(true);

                spineSkill_1.enabled = false;
                spineSkill_1.skeletonDataAsset = SkeletonDataAsset;
                spineSkill_1.timeScale = GetSpineTimeScale();
                spineSkill_1.Initialize(true);

                spineSkill_2.enabled = false;
                spineSkill_2.skeletonDataAsset = SkeletonDataAsset;
                spineSkill_2.timeScale = GetSpineTimeScale();
                spineSkill_2.Initialize(true);
            }, characterID);

            AudioSet();

            // All three parts start invisible; SkillAnimation raises each alpha to 1 only once
            // that part's wait has passed.
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;
        }

        private void AudioSet()
        {
        }

        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// Shared by every part: layer "L" and target "T" give "L_T_1" and "L_T_2", and all three
        /// graphics play these same two names.
        /// </summary>
        string animation1 = "";
        string animation2 = "";

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            // Cleared before the new release ID is stored, so a break from an earlier cast does
            // not stop this one.
            isBreak = false;
            AudioSet();

            // 技能取消機制
            SetReleaseID(releaseID);

            // 技能動畫
            animation1 = layer + "_" + target + "_1";
            animation2 = layer + "_" + target + "_2";

            HideDefault();
            ShowCanvas();

            // Only the first value of each CHANNELING_SKILL entry is kept; SkillAnimation reads
            // indexes 0 to 2, so the entry needs at least three items.
            SkillClass SkillTableEntity = SkillTable.Inst.FindDataByID(skillID);
            List<int> durations = new();
            foreach (var item in SkillTableEntity.CHANNELING_SKILL)
            {
                durations.Add(item[0]);
            }

            SkillAnimation(durations, isAudio).Forget();
        }

        /// <summary>
        /// The durations are offsets in milliseconds from the cast, so each wait is the gap to the
        /// previous offset. With durations 200, 500 and 900, the waits are 200, 300 and 400 ms, and
        /// the parts start at 200, 500 and 900 ms.
        /// </summary>
        private async UniTaskVoid SkillAnimation(List<int> durations, bool isAudio)
        {
            // The token cancels the waits if this object is destroyed. The release ID captured
            // here is compared after each wait, so a newer cast or a destroy for this release
            // stops the old sequence.
            var ct = this.GetCancellationTokenOnDestroy();
            var releaseID = GetReleaseID();

            await UniTask.Delay(durations[0], delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
            // Unity's overloaded equality makes this true once the component has been destroyed,
            // so no field is touched afterwards.
            if (this == null) return;
            if (isBreak || GetReleaseID() != releaseID) return;



            // A graphic without the "_1" animation is skipped, and the sequence still goes on to
            // the next part.
            if (HasAnimation(spineSkill_0, animation1))
            {
                canvasGroup_0.alpha = 1;

                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                spineSkill_0.AnimationState.SetAnimation(0, animation1, false).Complete += delegate (TrackEntry v)
                {
                    spineSkill_0.AnimationState.SetAnimation(0, animation2, false).Complete += delegate (TrackEntry a)
                    {
                        // The part is hidden as soon as "_2" completes. The object is deactivated
                        // only if no newer release has taken over, since a newer cast may already
                        // be using this graphic.
                        canvasGroup_0.alpha = 0;
                        if (GetReleaseID() != releaseID) return;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;
                    };
                };
            }







            await UniTask.Delay(durations[1] - durations[0], delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
            if (this == null) return;
            if (isBreak || GetReleaseID() != releaseID) return;

            if (HasAnimation(spineSkill_1, animation1))
            {
                canvasGroup_1.alpha = 1;

                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);
                spineSkill_1.AnimationState.SetAnimation(0, animation1, false).Complete += delegate (TrackEntry v)
                {
                    spineSkill_1.AnimationState.SetAnimation(0, animation2, false).Complete += delegate (TrackEntry a)
                    {
                        canvasGroup_1.alpha = 0;
                        if (GetReleaseID() != releaseID) return;
                        spineSkill_1.gameObject.SetActive(false);
                        spineSkill_1.enabled = false;
                    };
                };
            }



            await UniTask.Delay(durations[2] - durations[1], delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
            if (this == null) return;
            if (isBreak || GetReleaseID() != releaseID) return;
            // The third part ends the whole effect: after its "_2" completes, EndAll hides every
            // part and the canvas. If this graphic lacks "_1", EndAll runs at once.
            if (HasAnimation(spineSkill_2, animation1))
            {
                canvasGroup_2.alpha = 1;

                spineSkill_2.gameObject.SetActive(true);
                spineSkill_2.enabled = true;
                spineSkill_2.Initialize(true);
                spineSkill_2.AnimationState.SetAnimation(0, animation1, false).Complete += delegate (TrackEntry v)
                {
                    spineSkill_2.AnimationState.SetAnimation(0, animation2, false).Complete += delegate (TrackEntry a)
                    {
                        if (GetReleaseID() != releaseID) return;
                        EndAll();
                    };
                };
            }
            else
            {
                EndAll();
            }
        }
        #endregion

        #region 技能要提供的方法
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio) { }
        public void EndShield() { }
        /// <summary>
        /// Ignores any release but the current one. isBreak is set first so the pending sequence
        /// stops at its next check, and the callback runs before the parts and UI are torn down.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() != releaseID) return;
            isBreak = true;
            cb?.Invoke();
            StopSegments();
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

        /// <summary>
        /// True only when the graphic and its skeleton exist and the skeleton data holds the named
        /// animation; a graphic not yet initialised gives false.
        /// </summary>
        public bool HasAnimation(Spine.Unity.SkeletonGraphic spine, string animationName)
        {
            if (spine != null && spine.Skeleton != null && spine.Skeleton.Data.FindAnimation(animationName) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hides all three parts whichever ones ran, by deactivating each graphic, zeroing its
        /// alpha and disabling it.
        /// </summary>
        private void StopSegments()
        {
            spineSkill_0.gameObject.SetActive(false);
            spineSkill_1.gameObject.SetActive(false);
            spineSkill_2.gameObject.SetActive(false);
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;
            spineSkill_0.enabled = false;
            spineSkill_1.enabled = false;
            spineSkill_2.enabled = false;
        }

        private void EndAll()
        {
            StopSegments();
            HideCanvas();
        }
    }
}
