/*
 * Plays a four-stage channeling skill effect. The default Spine graphic plays one animation named
 * from layer and target, while four child Spine graphics each play a two-part stage at times taken
 * from the skill's CHANNELING_SKILL table. Skill clears any earlier run through EndAll, then
 * starts SkillAnimation, which waits between stages on cancellation tokens. A break only sets
 * isBreak, which the sequence reads after each wait and when a stage finishes. EndAll hides every
 * stage, cancels and recreates the tokens and hides the canvas, so it both ends a run and prepares
 * the next one.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System;
using Spine.Unity;
using Spine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_12 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Stage graphics, found as children Spine_Skill_1 to Spine_Skill_4 in Initialize; stage N
        /// plays "&lt;animation&gt;_N_1" and then "&lt;animation&gt;_N_2".
        /// </summary>
        private SkeletonGraphic spineSkill_0 = null;
        private SkeletonGraphic spineSkill_1 = null;
        private SkeletonGraphic spineSkill_2 = null;
        private SkeletonGraphic spineSkill_3 = null;


        /// <summary>
        /// Canvas groups on the same four children; a stage is shown by setting alpha to 1 together
        /// with activating its GameObject, and hidden by the reverse.
        /// </summary>
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;
        public CanvasGroup canvasGroup_3;

        private bool isRank4 = false;

        private string animation_end;

        /// <summary>
        /// Set by DestroyByReleaseID when the release ID matches and cleared at the start of Skill.
        /// SkillAnimation checks it after each wait and when a stage finishes, so a break ends the
        /// effect at the next such point rather than at once.
        /// </summary>
        private bool isBreak = false;
        /// <summary>
        /// Cancels every pending delay before the object goes away, so an awaiting SkillAnimation
        /// or WaitEnd stops at its await instead of resuming against destroyed graphics.
        /// </summary>
        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
            CancelAndDisposeToken(ref stepToken_2);
            CancelAndDisposeToken(ref stepToken_3);
        }

        /// <summary>
        /// The null check makes repeated calls harmless, and passing by ref clears the field itself
        /// so a later call skips it.
        /// </summary>
        private static void CancelAndDisposeToken(ref CancellationTokenSource cts)
        {
            if (cts == null) return;

            cts.Cancel();
            cts.Dispose();
            cts = null;
        }

        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // Each child name is looked up once per component, so a stage's graphic and its canvas
            // group always come from the same child.
            spineSkill_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();
            spineSkill_3 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_4").GetComponent<SkeletonGraphic>();

            canvasGroup_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();
            canvasGroup_3 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_4").GetComponent<CanvasGroup>();

            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;
            canvasGroup_3.alpha = 0;

            // The callback hands the skeleton data chosen by InitializeUI to the default graphic
            // and to all four stage graphics, so stage animations are looked up in the same data.
            // Each stage copies the time scale from GetSpineTimeScale at this point.
            InitializeUI(skillid, target, layer, SkeletonDataAsset =>
            {
                GetSpineDefault().skeletonDataAsset = SkeletonDataAsset;
                GetSpineDefault().Initialize(true);


                spineSkill_0.skeletonDataAsset = SkeletonDataAsset;
                spineSkill_0.timeScale = GetSpineTimeScale();
                spineSkill_0.Initialize(true);

                spineSkill_1.skeletonDataAsset = SkeletonDataAsset;
                spineSkill_1.timeScale = GetSpineTimeScale();
                spineSkill_1.Initialize(true);

                spineSkill_2.skeletonDataAsset = SkeletonDataAsset;
                spineSkill_2.timeScale = GetSpineTimeScale();
                spineSkill_2.Initialize(true);

                spineSkill_3.skeletonDataAsset = SkeletonDataAsset;
                spineSkill_3.timeScale = GetSpineTimeScale();
                spineSkill_3.Initialize(true);


            }, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        // 스킬 사용시 타이밍

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            // Ends any run still in progress: hides the stages, cancels the previous run's pending
            // delay and creates the tokens this run will wait on.
            EndAll();
            // Cleared only after EndAll, so a break left over from the previous run cannot end
            // this one.
            isBreak = false;
            SetReleaseID(releaseID);
            // Base name, e.g. layer "middle" and target "1p" give "middle_1p"; the stage names
            // append "_N_1" and "_N_2" to it.
            string name_animation = layer + "_" + target;

            // The caller's isAudio is replaced. For target "1p" sound plays only on layer
            // "middle", and for any other target only on layer "top". So ("middle", "1p") plays
            // sound, ("top", "1p") does not, and ("top", "2p") does.
            if (target == "1p")
            {
                if (layer == "middle")
                    isAudio = true;
                else
                    isAudio = false;
            }
            else if (layer == "top")
                isAudio = true;
            else
                isAudio = false;


            if (isAudio)
                PlaySkillSource(false);

            ShowDefault();
            ShowCanvas();
            ResetDefault();

            GetSpineDefault().AnimationState.SetAnimation(0, name_animation, false);
            
            // The second value of each CHANNELING_SKILL entry is a stage start time in
            // milliseconds. SkillAnimation reads indices 0 to 3, so the table needs at least four
            // entries.
            List<int> durations = new List<int>();

            foreach (var item in skillClass.CHANNELING_SKILL)
            {
                durations.Add(item[1]);
            }

            // SkillAnimation runs synchronously up to its first await, so stage 1 has started when
            // Skill returns.
            SkillAnimation(durations, name_animation, isAudio).Forget();
        }

        // 보호막
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        // 스킬 중간에 break됐을 경우엔 조기 종료요

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Only marks the break; nothing is hidden here. The callback runs synchronously, and
            // only when the ID matches.
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;

                if (cb != null)
                    cb();
            }
        }

        private CancellationTokenSource startToken = new CancellationTokenSource();
        private CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_1 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_2 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_3 = new CancellationTokenSource();
        /// <summary>
        /// Cancelling makes a pending wait of an older SkillAnimation throw at its await. New
        /// sources are then created because a cancelled source stays cancelled and could not guard
        /// the next run.
        /// </summary>
        private void ResetCancelToke()
        {
            if (startToken != null)
            {
                startToken.Cancel();
                startToken.Dispose();
                startToken = null;
            }

            if (stepToken_0 != null)
            {
                stepToken_0.Cancel();
                stepToken_0.Dispose();
                stepToken_0 = null;
            }

            if (stepToken_1 != null)
            {
                stepToken_1.Cancel();
                stepToken_1.Dispose();
                stepToken_1 = null;
            }

            if (stepToken_2 != null)
            {
                stepToken_2.Cancel();
                stepToken_2.Dispose();
                stepToken_2 = null;
            }

            if (stepToken_3 != null)
            {
                stepToken_3.Cancel();
                stepToken_3.Dispose();
                stepToken_3 = null;
            }

            startToken = new CancellationTokenSource();
            stepToken_0 = new CancellationTokenSource();
            stepToken_1 = new CancellationTokenSource();
            stepToken_2 = new CancellationTokenSource();
            stepToken_3 = new CancellationTokenSource();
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
        /// Waits for the third value of the last CHANNELING_SKILL entry, in milliseconds, and then
        /// plays animation_end on the default graphic. Cancelling startToken stops it before the
        /// animation starts.
        /// </summary>
        private async UniTaskVoid WaitEnd()
        {
            await UniTask.Delay(skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][2], cancellationToken: startToken.Token);

            GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false).Complete += delegate (TrackEntry v)
            {
                if (isRank4)
                {
                    animation_end.Contains("bottom");
                }
            };
        }
        /// <summary>
        /// Ends the whole effect through EndAll once the animation completes. A missing animation
        /// goes to FailAnimation and nothing plays.
        /// </summary>
        private void MiddleAnimation(string animation, bool isAudio)
        {
            if (HasAnimation(animation))
            {
                if (isAudio)
                    PlaySkillSource(false);

                GetSpineDefault().AnimationState.SetAnimation(0, animation, false).Complete += delegate (TrackEntry v)
                {
                    EndAll();
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        /// <summary>
        /// Stage 1 starts at once. Each later stage starts after the difference between consecutive
        /// start times: durations 0, 300, 700 and 1200 give waits of 300, 400 and 500 ms. A stage
        /// whose first part is missing is skipped, but the timing continues. A set isBreak after a
        /// wait ends the effect before the next stage.
        /// </summary>
        private async UniTaskVoid SkillAnimation(List<int> durations, string animation, bool isAudio)
        {
            //처음
            if (HasAnimation(spineSkill_0, animation + "_1_1"))
            {
                // Initialize(true) after activating rebuilds the skeleton and its animation state,
                // so the stage starts fresh on every run.
                canvasGroup_0.alpha = 1;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                                              
                //한번만
                spineSkill_0.AnimationState.SetAnimation(0, animation + "_1_1", false).Complete += delegate (TrackEntry v)
                {
                    //한번만
                    spineSkill_0.AnimationState.SetAnimation(0, animation + "_1_2", false).Complete += delegate (TrackEntry a)
                    {
                        // The stage hides itself after its second part. If a break arrived
                        // meanwhile, the whole effect ends here as well.
                        canvasGroup_0.alpha = 0;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;

                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };

                if (isAudio)
                    PlaySkillSource(false);
            }

            // When EndAll cancels stepToken_1, this await throws, and nothing below it runs.
            await UniTask.Delay(durations[1] - durations[0], cancellationToken: stepToken_1.Token);

            if (isBreak)
            {
                EndAll();

                return;
            }

            //두번
            if (HasAnimation(spineSkill_1, animation + "_2_1"))
            {
                canvasGroup_1.alpha = 1;
                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);

                //한번만
                spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_1", false).Complete += delegate (TrackEntry v)
                {
                    //한번만
                    spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_2", false).Complete += delegate (TrackEntry a)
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

                if (isAudio)
                    PlaySkillSource(false);
            }

            await UniTask.Delay(durations[2] - durations[1], cancellationToken: stepToken_2.Token);

            if (isBreak)
            {
                EndAll();

                return;
            }

            //세번
            if (HasAnimation(spineSkill_2, animation + "_3_1"))
            {
                canvasGroup_2.alpha = 1;
                spineSkill_2.gameObject.SetActive(true);
                spineSkill_2.enabled = true;
                spineSkill_2.Initialize(true);

                //한번만
                spineSkill_2.AnimationState.SetAnimation(0, animation + "_3_1", false).Complete += delegate (TrackEntry v)
                {
                    //한번만
                    spineSkill_2.AnimationState.SetAnimation(0, animation + "_3_2", false).Complete += delegate (TrackEntry a)
                    {
                        canvasGroup_2.alpha = 0;
                        spineSkill_2.gameObject.SetActive(false);
                        spineSkill_2.enabled = false;

                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };

                if (isAudio)
                    PlaySkillSource(false);
            }

            await UniTask.Delay(durations[3] - durations[2], cancellationToken: stepToken_3.Token);

            if (isBreak)
            {
                EndAll();

                return;
            }

            //네번
            if (HasAnimation(spineSkill_3, animation + "_4_1"))
            {
                if (isAudio)
                    PlaySkillSource(false);

                canvasGroup_3.alpha = 1;

                spineSkill_3.enabled = true;
                spineSkill_3.gameObject.SetActive(true);
                spineSkill_3.Initialize(true);
                //한번만
                spineSkill_3.AnimationState.SetAnimation(0, animation + "_4_1", false).Complete += delegate (TrackEntry v)
                {
                    //한번만
                    spineSkill_3.AnimationState.SetAnimation(0, animation + "_4_2", false).Complete += delegate (TrackEntry a)
                    {
                        // The final stage always ends the effect when it completes, whether or not
                        // a break occurred.
                        EndAll();
                    };
                };
            }

        }

        /// <summary>
        /// Checks a given stage graphic rather than the default one. A null graphic or an unbuilt
        /// skeleton counts as missing.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            return spine != null && spine.Skeleton != null && spine.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// Shared teardown, used when Skill starts, on a break and after the last stage. Through
        /// ResetCancelToke it also stops any pending wait of the running SkillAnimation.
        /// </summary>
        private void EndAll()
        {
            spineSkill_0.gameObject.SetActive(false);
            spineSkill_1.gameObject.SetActive(false);
            spineSkill_2.gameObject.SetActive(false);
            spineSkill_3.gameObject.SetActive(false);

            spineSkill_0.enabled = false;
            spineSkill_1.enabled = false;
            spineSkill_2.enabled = false;
            spineSkill_3.enabled = false;


            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;
            canvasGroup_3.alpha = 0;

            ResetCancelToke();
            HideCanvas();
        }
    }
}
