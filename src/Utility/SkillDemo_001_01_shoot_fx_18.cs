/*
 * Plays a channelled skill effect made of one base Spine animation and three timed child Spine
 * effects, and ends it either on schedule or when the release is broken. Initialize binds the
 * three children and loads the shared skeleton data into each one. Skill starts the base start and
 * loop animation for the top and bottom layers, then launches SkillAnimation, which waits on
 * cumulative offsets from CHANNELING_SKILL before showing each child in turn. WaitEnd plays the
 * finish animation after the last entry's interval. DestroyByReleaseID raises isBreak, which makes
 * both async paths stop and lets EndAll hide everything. Each wait has its own
 * CancellationTokenSource, and ResetCancelToke cancels and replaces all four.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using DG.Tweening;
using Spine.Unity;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using Utility.Other;
using Image = UnityEngine.UI.Image;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// Per-run state lives in fields, so a second Skill call overwrites the finish name and the
    /// flags that the first run's pending callbacks still read.
    /// </summary>
    public class SkillDemo_001_01_shoot_fx_18 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Skill sets this to true when the combined layer and target name contains "bottom". It is
        /// read only inside the finish-animation completion handlers.
        /// </summary>
        private bool isRank4 = false;

        /// <summary>
        /// The three child effect skeletons, found under Spine_Skill_1 to Spine_Skill_3 in
        /// Initialize. They share one SkeletonDataAsset and play the _1_x, _2_x and _3_x animations
        /// respectively.
        /// </summary>
        private SkeletonGraphic spineSkill_0;
        private SkeletonGraphic spineSkill_1;
        private SkeletonGraphic spineSkill_2;
        /// <summary>
        /// Finish animation name (layer_target_finish), saved by Skill so that WaitEnd and
        /// DestroyByReleaseID can play it later. Skill sets it only for the top and bottom layers.
        /// </summary>
        private string animation_end;

        private string target;

        /// <summary>
        /// startToken guards the delay in WaitEnd, and stepToken_0 to stepToken_2 guard the three
        /// waits in SkillAnimation. Cancelling one source stops only the await it was passed to.
        /// </summary>
        private CancellationTokenSource startToken = new CancellationTokenSource();
        private CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_1 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_2 = new CancellationTokenSource();

        /// <summary>
        /// Each group's alpha doubles as the visibility flag for its child effect. SkillAnimation's
        /// completion handlers test it for 0 to see whether the next effect is still showing.
        /// </summary>
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;

        /// <summary>
        /// Cancels any pending delays before the object goes away, so WaitEnd and SkillAnimation
        /// stop at their awaits instead of reaching destroyed components.
        /// </summary>
        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
            CancelAndDisposeToken(ref stepToken_2);
        }

        /// <summary>
        /// Takes the field by ref so it can be set to null. A second call on the same field then
        /// returns at the null check instead of touching a disposed source.
        /// </summary>
        private static void CancelAndDisposeToken(ref CancellationTokenSource cts)
        {
            if (cts == null)
                return;

            // Cancel comes before Dispose so that any await still registered on the token is
            // released with cancellation.
            cts.Cancel();
            cts.Dispose();
            cts = null;
        }


        /// <summary>
        /// Each of the three children must carry both a SkeletonGraphic and a CanvasGroup.
        /// Otherwise GetComponent returns null here and the alpha lines below throw.
        /// </summary>
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            spineSkill_0 = Utility.Other.Utilities.Select(RootTransformCache,transform, "Spine_Skill_1")
                .GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utility.Other.Utilities.Select(RootTransformCache,transform, "Spine_Skill_2")
                .GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utility.Other.Utilities.Select(RootTransformCache,transform, "Spine_Skill_3")
                .GetComponent<SkeletonGraphic>();

            canvasGroup_0 = Utility.Other.Utilities.Select(RootTransformCache,transform, "Spine_Skill_1")
                .GetComponent<CanvasGroup>();
            canvasGroup_1 = Utility.Other.Utilities.Select(RootTransformCache,transform, "Spine_Skill_2")
                .GetComponent<CanvasGroup>();
            canvasGroup_2 = Utility.Other.Utilities.Select(RootTransformCache,transform, "Spine_Skill_3")
                .GetComponent<CanvasGroup>();

            // All three effects start invisible. SkillAnimation raises each alpha to 1 only when
            // that effect's step begins.
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;

            // The callback receives the skeleton data chosen by the base class and pushes it, with
            // the base time scale, into all three children. Each child stays disabled after
            // Initialize(true) rebuilds it, so nothing renders until SkillAnimation enables it.
            InitializeUI(skillid, target, layer, (SkeletonDataAsset SkeletonDataAsset) =>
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

        }

        public void Clear()
        {
            ClearConfig();
        }

        private bool isBreak = false;
        /// <summary>
        /// Expects skillClass.CHANNELING_SKILL to be filled in by InitializeUI, and reads its
        /// entries by index. Value [1] of each entry is the start offset of a child effect in
        /// milliseconds. Value [2] of the last entry is the finish delay.
        /// </summary>
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            // Cleared at the start of every run, so a break from the previous release does not cut
            // this one short.
            isBreak = false;

            SetReleaseID(releaseID);

            this.target = target;

            // For example, layer "top" and target "1p" give "top_1p". That becomes top_1p_start,
            // top_1p_loop and top_1p_finish below, and top_1p_1_1 and so on in SkillAnimation.
            string _target = layer + "_" + target;

            // The middle layer shows only the timed child effects and is the only branch that
            // plays the skill sound. It starts no base animation and no WaitEnd, so its end comes
            // from SkillAnimation alone.
            if (layer == "middle")
            {
                ShowCanvas();

                // Only the second value of each entry is kept, giving the cumulative offsets
                // SkillAnimation waits on. SkillAnimation indexes durations[0] to durations[2], so
                // at least three entries are needed.
                List<int> durations = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durations.Add(item[1]);
                }

                SkillAnimation(durations, _target).Forget();

                if (isAudio)
                {
                    PlaySkillSource(false);
                }
            }

            if (layer == "top"|| layer=="bottom")
            {
                string animation_start = _target + "_start";
                string animation_loop = _target + "_loop";
                animation_end = _target + "_finish";

                ShowDefault();
                ShowCanvas();
                ResetDefault();

                // Started before the start animation, so the finish delay counts from the cast
                // itself and does not depend on how long the start and loop animations play.
                WaitEnd().Forget();

                // When the one-shot start animation completes, track 0 switches to the looping
                // animation. The loop keeps playing until WaitEnd or DestroyByReleaseID sets the
                // finish animation on the same track.
                GetSpineDefault()
                    .AnimationState
                    .SetAnimation(0, animation_start, false).Complete += delegate (Spine.TrackEntry v)
                    {
                        ResetDefault();
                        GetSpineDefault().AnimationState.SetAnimation(0, animation_loop, true);
                    };

                List<int> durations = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durations.Add(item[1]);
                }

                SkillAnimation(durations, _target).Forget();
            }

            // This test runs on the combined name, so it matches "bottom" in either the layer or
            // the target.
            if (_target.Contains("bottom"))
            {
                isRank4 = true;
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Acts only for the release recorded by Skill. Setting isBreak makes WaitEnd skip its own
        /// finish and makes SkillAnimation end everything at its next check. For the top and bottom
        /// layers the finish animation is also set right away, after the callback has run.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;

                if (cb != null)
                    cb();

                if (isBreak)
                {
                    if (Layer == "top" || Layer == "bottom")
                    {
                        GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false).Complete += delegate (Spine.TrackEntry v)
                        {
                            if (isRank4)
                            {
                                if (animation_end.Contains("bottom"))
                                {
                                }
                            }
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Unlike CancelAndDisposeToken, this leaves fresh sources behind so the object can start
        /// another run. Any await still holding an old token ends with cancellation. EndAll and
        /// Reset both call it.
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

            startToken = new CancellationTokenSource();
            stepToken_0 = new CancellationTokenSource();
            stepToken_1 = new CancellationTokenSource();
            stepToken_2 = new CancellationTokenSource();
        }

        public void Reset()
        {
            // Tokens are replaced first, so pending waits from the earlier run are stopped before
            // the base configuration is reset.
            ResetCancelToke();

            ResetConfig();
        }

        public void CheckUltimate()
        {
            // Dims the whole effect through the base canvas group. UltimateEnd restores full
            // opacity.
            canvasGroup.alpha = 0.8f;
        }

        public void UltimateEnd()
        {
            canvasGroup.alpha = 1;
        }

        public void StopEndAnimation()
        {
        }

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }

        /// <summary>
        /// The delay is the third value of the last CHANNELING_SKILL entry, in milliseconds, so the
        /// list must not be empty. Cancellation through startToken is caught here and ends the
        /// method quietly.
        /// </summary>
        async UniTaskVoid WaitEnd()
        {
            int interval = skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][2];

            try
            {
                await UniTask.Delay(interval,
                                   false,
                                   PlayerLoopTiming.Update,
                                   startToken.Token);

                // Unity's overloaded equality reports true once this component has been destroyed,
                // so nothing below touches a destroyed object.
                if (this == null)
                {
                    return;
                }

                // After a break, DestroyByReleaseID has already set the finish animation for these
                // layers, so it is not set a second time here.
                if (isBreak)
                    return;

                GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false).Complete += delegate (Spine.TrackEntry v)
                {
                    if (isRank4)
                    {
                        if (animation_end.Contains("bottom"))
                        {
                        }
                    }
                };
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Runs the three child effects on a timeline where durations holds cumulative offsets, so
        /// each wait is the gap to the next offset. For durations [200, 700, 1500] it waits 200 ms
        /// before effect 1, 500 ms before effect 2 and 800 ms before effect 3. Each effect plays
        /// its _N_1 and then its _N_2 animation once and then hides itself. A child lacking its
        /// _N_1 animation is skipped for that step.
        /// </summary>
        async UniTaskVoid SkillAnimation(List<int> durations, string animation)
        {
            await UniTask.Delay(durations[0],
                                false,
                                PlayerLoopTiming.Update,
                                stepToken_0.Token);

            if (this == null)
            {
                return;
            }

            // durations[0] 먼저 실행
            if (HasAnimation(spineSkill_0, animation+ "_1_1"))
            {
                canvasGroup_0.alpha = 1;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                // Initialize(true) rebuilds the skeleton and its animation state before the first
                // animation is set.
                spineSkill_0.Initialize(true);
                spineSkill_0.AnimationState.  SetAnimation(0, animation + "_1_1", false).Complete += delegate (Spine.TrackEntry v)
                {
                    spineSkill_0.AnimationState.SetAnimation(0, animation + "_1_2", false).Complete += delegate (Spine.TrackEntry a)
                    {
                        canvasGroup_0.alpha = 0;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;

                        // Ends the whole skill only if effect 2 is not showing and a break has
                        // happened. Otherwise the later steps decide when to end.
                        if (canvasGroup_1.alpha == 0)
                        {
                            if (isBreak)
                            {
                                EndAll();
                            }
                        }
                    };
                };
            }

            await UniTask.Delay(durations[1] - durations[0],
                                false,
                                PlayerLoopTiming.Update,
                                stepToken_1.Token);

            if (this == null)
            {
                return;
            }

            // A break noticed between steps ends all effects at once and returns, so the remaining
            // steps never start.
            if (isBreak)
            {
                EndAll();
                return;
            }

            if (HasAnimation(spineSkill_1, animation + "_2_1"))
            {
                canvasGroup_1.alpha = 1;
                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);
                spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_1", false).Complete += delegate (Spine.TrackEntry v)
                {
                    spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_2", false).Complete += delegate (Spine.TrackEntry a)
                    {
                        canvasGroup_1.alpha = 0;
                        spineSkill_1.gameObject.SetActive(false);
                        spineSkill_1.enabled = false;

                        if (canvasGroup_2.alpha == 0)
                        {
                            if (isBreak)
                            {
                                EndAll();
                            }
                        }
                    };
                };
            }

            await UniTask.Delay(durations[2] - durations[1],
                                false,
                                PlayerLoopTiming.Update,
                                stepToken_2.Token);

            if (this == null)
            {
                return;
            }

            if (isBreak)
            {
                EndAll();
                return;
            }

            if (HasAnimation(spineSkill_2, animation + "_3_1"))
            {
                canvasGroup_2.alpha = 1;
                spineSkill_2.gameObject.SetActive(true);
                spineSkill_2.enabled = true;
                spineSkill_2.Initialize(true);
                // Completing effect 3 ends the whole display whether or not a break happened,
                // since it is the last step.
                spineSkill_2.AnimationState.SetAnimation(0, animation+ "_3_1", false).Complete += delegate (Spine.TrackEntry v)
                {
                    spineSkill_2.AnimationState.SetAnimation(0, animation + "_3_2", false).Complete += delegate (Spine.TrackEntry a)
                    {
                        {
                            EndAll();
                        }
                    };
                };
            }
            else
            {
                // Without a third animation, the display ends as soon as the third offset is
                // reached.
                EndAll();
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the child or its skeleton has not been built yet,
        /// for example before InitializeUI's callback has run.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            if (spine == null)
                return false;

            if (spine.Skeleton == null)
                return false;

            return spine.Skeleton.Data.FindAnimation(animationName) != null;
        }

        

        /// <summary>
        /// Hides and disables all three children and zeros their alphas. It then replaces every
        /// token, which cancels WaitEnd and any pending step wait, and hides the canvas. Several
        /// completion handlers can reach it, and running it again repeats the same settings.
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

            ResetCancelToke();
            HideCanvas();
        }

    }
}
