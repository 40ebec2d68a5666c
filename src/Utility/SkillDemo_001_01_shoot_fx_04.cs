/*
 * Plays a skill effect in three staggered stages, each on its own SkeletonGraphic and CanvasGroup
 * instead of the default Spine. Initialize looks up the three stage spines by name and loads them
 * with one shared skeleton data asset, hidden. Skill reads the stage start times from the skill
 * table and starts SkillAnimation. SkillAnimation waits on a single stopwatch and starts stage 0,
 * 1 and 2 at those offsets, each playing animation1 then animation2. DestroyByReleaseID only
 * raises isBreak. SkillAnimation and the stage completion handlers check that flag and call
 * EndAll, which hides every stage and the canvas.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Spine.Unity;
using UnityEngine;
using Utility.Other;
using Utility.Singleton;
using Debug = UnityEngine.Debug;

namespace Utility
{
    public class SkillDemo_001_01_shoot_fx_04 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// The three stage skeletons, found by name in Initialize. Each one plays the same two
        /// animations at its own start time.
        /// </summary>
        public SkeletonGraphic spineSkill_0;
        public SkeletonGraphic spineSkill_1;
        public SkeletonGraphic spineSkill_2;

        /// <summary>
        /// Each stage is shown or hidden by setting the alpha of its CanvasGroup.
        /// </summary>
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;

        /// <summary>
        /// Raised by a matching DestroyByReleaseID. Checked before stage 1 and stage 2 start, and
        /// when stage 0's or stage 1's second animation completes.
        /// </summary>
        private bool isBreak = false;

        private string animation1 = "";
        private string animation2 = "";

        #region 框架事件
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // These lookups have to run before InitializeUI, because its callback writes to the
            // spine fields.
            spineSkill_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();
            canvasGroup_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();

            // The callback gives all three stages the same skeleton data asset and the base time
            // scale, and leaves each one disabled until its stage starts.
            InitializeUI(skillid, target, layer, SkeletonDataAsset =>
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

            // All stages start hidden; SkillAnimation reveals them one at a time.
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

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            isBreak = false;
            AudioSet();

            SetReleaseID(releaseID);
            animation1 = layer + "_" + target + "_1";
            animation2 = layer + "_" + target + "_2";

            // The default spine is hidden because only the three stage spines draw this effect.
            HideDefault();
            ShowCanvas();

            var skillData = Singleton<SkillTable>.Inst.FindDataByID(skillID);

            List<int> durationList = new List<int>();

            // The second value of each CHANNELING_SKILL entry is a start time in milliseconds.
            // SkillAnimation reads indices 0, 1 and 2, so the list needs at least three entries.
            foreach (var item in skillData.CHANNELING_SKILL)
            {
                durationList.Add(item[1]);
            }

            SkillAnimation(durationList, isAudio).Forget();
        }

        /// <summary>
        /// Waits until the stopwatch passes targetMs, counted from the stopwatch's start, not from
        /// the previous wait. With targetMs 500 and 100 ms elapsed, it delays 390 ms, then yields
        /// one frame at a time until remain is 0 or below.
        /// </summary>
        public async UniTask WaitUntilMs(Stopwatch sw, int targetMs, CancellationToken ct)
        {
            while (true)
            {
                var elapsed = sw.ElapsedMilliseconds;
                var remain = targetMs - elapsed;
                if (remain <= 0) break;

                if (remain > 20f) // 远离目标时，用计时器“接近启动”以降低系统负担
                {
                    await UniTask.Delay((int)(remain - 10f), cancellationToken: ct);
                    // Unity's overloaded == reports a destroyed component as null, so the wait
                    // stops if the object was destroyed during the delay.
                    if (this == null) return;
                }
                else             // 临近目标时，改为按帧检查，尽量不晚于目标
                    await UniTask.Yield(ct);
            }
        }

        private async UniTaskVoid SkillAnimation(List<int> durations, bool isAudio)
        {
            // The token is cancelled when this GameObject is destroyed, which also cancels any
            // pending Delay or Yield in WaitUntilMs.
            var ct = this.GetCancellationTokenOnDestroy();
            // One stopwatch serves all stages, so durations are absolute offsets: [0, 300, 600]
            // starts the stages 0, 300 and 600 ms after Skill.
            var sw = Stopwatch.StartNew();

            await WaitUntilMs(sw, durations[0], ct);

            if (this == null)
            {
                return;
            }

            // If a stage spine lacks animation1, that stage is skipped with no FailAnimation call,
            // and the timeline goes on to the next wait.
            if (HasAnimation(spineSkill_0, animation1))
            {
                canvasGroup_0.alpha = 1;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                // Reinitializing after enabling gives the stage a fresh skeleton state before its
                // animation is set.
                spineSkill_0.Initialize(true);
                // Stage 0 plays animation1, then animation2, then hides itself. It ends the whole
                // effect only if a break has arrived by then.
                spineSkill_0.AnimationState.SetAnimation(0, animation1, false).Complete += v =>
                {
                    spineSkill_0.AnimationState.SetAnimation(0, animation2, false).Complete += a =>
                    {
                        canvasGroup_0.alpha = 0;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;

                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };
            }

            await WaitUntilMs(sw, durations[1], ct);

            if (this == null)
            {
                return;
            }

            // A break before stage 1 starts ends everything at once, so neither later stage plays.
            if (isBreak)
            {
                EndAll();
            }
            else
            {
                if (HasAnimation(spineSkill_1, animation1))
                {
                    canvasGroup_1.alpha = 1;
                    spineSkill_1.gameObject.SetActive(true);
                    spineSkill_1.enabled = true;
                    spineSkill_1.Initialize(true);
                    spineSkill_1.AnimationState.SetAnimation(0, animation1, false).Complete += v =>
                    {
                        spineSkill_1.AnimationState.SetAnimation(0, animation2, false).Complete += a =>
                        {
                            canvasGroup_1.alpha = 0;
                            spineSkill_1.gameObject.SetActive(false);
                            spineSkill_1.enabled = false;
                            if (isBreak)
                            {
                                EndAll();
                            }
                        };
                    };
                }

                await WaitUntilMs(sw, durations[2], ct);

                if (this == null)
                {
                    return;
                }

                if (isBreak)
                {
                    EndAll();
                }
                else if (HasAnimation(spineSkill_2, animation1))
                {
                    canvasGroup_2.alpha = 1;
                    spineSkill_2.gameObject.SetActive(true);
                    spineSkill_2.enabled = true;
                    spineSkill_2.Initialize(true);
                    spineSkill_2.AnimationState.SetAnimation(0, animation1, false).Complete += v =>
                    {
                        spineSkill_2.AnimationState.SetAnimation(0, animation2, false).Complete += a =>
                        {
                            EndAll();
                        };
                    };
                }
                else
                {
                    EndAll();
                }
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
            // A matching release ID only sets isBreak and runs cb; running stages keep playing
            // until SkillAnimation or a stage completion handler next reads the flag.
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;
                if (cb != null) cb();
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

        /// <summary>
        /// Checks a given stage spine rather than the default one. A null spine or null skeleton
        /// counts as having no animation.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            return spine != null && spine.Skeleton != null && spine.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// Hides and disables all three stages, whichever of them played, then hides the canvas.
        /// Calling it again only repeats the same state.
        /// </summary>
        private void EndAll()
        {
            spineSkill_0.gameObject.SetActive(false);
            spineSkill_1.gameObject.SetActive(false);
            spineSkill_2.gameObject.SetActive(false);
            spineSkill_0.enabled = false;
            spineSkill_1.enabled = false;
            spineSkill_2.enabled = false;
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;
            HideCanvas();
        }


        #endregion
    }
}
