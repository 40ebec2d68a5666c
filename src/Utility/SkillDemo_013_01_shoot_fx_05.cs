/*
 * Plays a channelled skill effect as up to three Spine clips, each started on its own child
 * graphic after a delay taken from the skill's CHANNELING_SKILL table. Initialize finds the three
 * children and gives them the skeleton data that InitializeUI hands back. Skill clears any earlier
 * run and then starts the async SkillAnimation without awaiting it. Two pieces of state are
 * shared: the isBreak flag, which DestroyByReleaseID sets, and the cancellation sources. EndAll
 * hides everything, then cancels and replaces those sources, which stops whatever delay is still
 * pending.
 */
using UnityEngine;
using System.Collections.Generic;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using Spine;
using System.Threading;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_05 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Cancels and disposes every cancellation source when the object is destroyed, so a delay
        /// still pending in SkillAnimation stops instead of resuming on destroyed graphics.
        /// </summary>
        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
            CancelAndDisposeToken(ref stepToken_2);
        }

        /// <summary>
        /// Cancels, then disposes, then clears the field through ref, so a second call on the same
        /// field does nothing.
        /// </summary>
        private static void CancelAndDisposeToken(ref CancellationTokenSource cts)
        {
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
                cts = null;
            }
        }
        /// <summary>
        /// Step graphics for the three timed steps; index 0 maps to the child "Spine_Skill_1", 1 to
        /// "Spine_Skill_2" and 2 to "Spine_Skill_3".
        /// </summary>
        SkeletonGraphic spineSkill_0;
        SkeletonGraphic spineSkill_1;
        SkeletonGraphic spineSkill_2;
        /// <summary>
        /// Canvas groups on the same three children; alpha 0 hides a step and 1 shows it, together
        /// with toggling the graphic's game object.
        /// </summary>
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;

        bool isRank4=false;

        string animation_end;

        #region interface

        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // Each child is looked up twice, once for its SkeletonGraphic and once for its
            // CanvasGroup, so both components must sit on the same child.
            spineSkill_0 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();
            canvasGroup_0 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();
            // All three steps start hidden until SkillAnimation reveals them.
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;

            // The callback receives the skeleton data loaded by InitializeUI and assigns it to the
            // default graphic and to all three step graphics. Each step graphic also takes the
            // current Spine time scale before Initialize(true) rebuilds it.
            InitializeUI(skillid, target, layer, skeletonDataAsset => {
                GetSpineDefault().skeletonDataAsset=skeletonDataAsset;
                GetSpineDefault().Initialize(true);

                spineSkill_0.skeletonDataAsset = skeletonDataAsset;
                spineSkill_0.timeScale = GetSpineTimeScale();
                spineSkill_0.Initialize(true);

                spineSkill_1.skeletonDataAsset = skeletonDataAsset;
                spineSkill_1.timeScale = GetSpineTimeScale();
                spineSkill_1.Initialize(true);

                spineSkill_2.skeletonDataAsset = skeletonDataAsset;
                spineSkill_2.timeScale = GetSpineTimeScale();
                spineSkill_2.Initialize(true);
            }, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// Set by DestroyByReleaseID to ask a running sequence to stop. It is read after each delay
        /// and in the completion handlers of steps 0 and 1, and Skill clears it at the start of
        /// every run.
        /// </summary>
        bool isBreak=false;
        /// <summary>
        /// Only the "middle" layer starts the sequence; other layers just record the release ID.
        /// The clip name is "&lt;layer&gt;_&lt;target&gt;", so layer "middle" with target "enemy"
        /// gives "middle_enemy".
        /// </summary>
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            isBreak=false;
            SetReleaseID(releaseID);
            string animation = layer + "_" + target;
            
            if (layer == "middle")
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
                // Stops and hides any earlier sequence that is still waiting or playing.
                EndAll();
                // Must come after EndAll, because EndAll finishes by hiding the canvas.
                ShowCanvas();
                // Takes the second value of each CHANNELING_SKILL entry, in entry order, as a time
                // offset in milliseconds.
                List<int> durationList = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durationList.Add(item[1]);
                }

                // Fire-and-forget: Skill returns at once while the steps run on later frames.
                SkillAnimation(durationList, animation, isAudio).Forget();
            }
        }

        /// <summary>
        /// durations are offsets from the start, so each wait is the gap to the previous offset:
        /// for [200, 500, 900] the steps begin after 200 ms, then 300 ms more, then 400 ms more.
        /// The list needs at least three entries. Each wait uses its own cancellation source, so
        /// EndAll stops the sequence at whichever delay is pending.
        /// </summary>
        private async UniTaskVoid SkillAnimation(List<int> durations, string animation, bool isAudio)
        {
            await UniTask.Delay(durations[0], cancellationToken: stepToken_0.Token);
            // If a step's graphic lacks the clip, that step is skipped but the timeline still
            // moves on to the next delay.
            if (HasAnimation(spineSkill_0, animation))
            {
                canvasGroup_0.alpha = 1;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                // Plays the clip once on track 0. On completion only this step is hidden, unless a
                // break was requested meanwhile, in which case the whole effect is torn down.
                spineSkill_0.AnimationState.SetAnimation(0, animation, false).Complete+=delegate(TrackEntry v)
                {
                    canvasGroup_0.alpha = 0;
                    spineSkill_0.gameObject.SetActive(false);
                    spineSkill_0.enabled = false;
                    if(isBreak)
                    {
                        EndAll();
                    }
                };

                // One sound per shown step, in addition to the sound Skill already played at the
                // start.
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
            }

            await UniTask.Delay(durations[1] - durations[0], cancellationToken: stepToken_1.Token);
            // Checked after the wait, so a break requested during the gap stops the sequence
            // before the next step appears.
            if(isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_1, animation))
            {
                canvasGroup_1.alpha = 1;
                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);
                spineSkill_1.AnimationState.SetAnimation(0, animation, false).Complete+=delegate(TrackEntry v)
                {
                    canvasGroup_1.alpha = 0;
                    spineSkill_1.gameObject.SetActive(false);
                    spineSkill_1.enabled = false;
                    if(isBreak)
                    {
                        EndAll();
                    }
                };

                if (isAudio)
                {
                    PlaySkillSource(false);
                }
            }

            await UniTask.Delay(durations[2] - durations[1], cancellationToken: stepToken_2.Token);
            if(isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_2, animation))
            {
                // Unlike the first two steps, this step starts its sound before the graphic is
                // shown.
                if (isAudio)
                {
                    PlaySkillSource(false);
                }

                canvasGroup_2.alpha = 1;
                spineSkill_2.enabled = true;
                spineSkill_2.gameObject.SetActive(true);
                spineSkill_2.Initialize(true);
                // Completion of the third step ends the whole effect, whether or not a break was
                // requested.
                spineSkill_2.AnimationState.SetAnimation(0, animation, false).Complete+=delegate(TrackEntry v)
                {
                    EndAll();
                };
            }
            else
            {
                // Without a third clip the effect ends as soon as the last delay elapses,
                // including any earlier clip still playing.
                EndAll();
            }
        }

        /// <summary>
        /// Returns false when the graphic, its skeleton or the named animation is missing.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            return spine != null && spine.Skeleton != null && spine.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// Hides and disables every step graphic, replaces the cancellation sources and hides the
        /// canvas. It runs before each new run, on a break, and when the last step finishes.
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
            // Cancelling here ends any delay an earlier SkillAnimation is still awaiting; the
            // fresh sources let the next run wait again.
            ResetCancelToke();
            HideCanvas();
        }

        /// <summary>
        /// ResetCancelToke replaces these as a set. SkillAnimation reads a source's Token only when
        /// it reaches that delay, so it always picks up the current source.
        /// </summary>
        private CancellationTokenSource startToken = new CancellationTokenSource();
        private CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_1 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_2 = new CancellationTokenSource();

        /// <summary>
        /// Each source is cancelled before it is disposed, so waiters are woken before it is
        /// released. New sources are created at the end, so after this call no field is left null.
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

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Does not stop the effect directly. For a matching release ID it raises isBreak and runs
        /// the callback at once; the running sequence acts on the flag at its next check.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;
                if (cb != null)
                {
                    cb();
                }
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

        /// <summary>
        /// Forwards to SetTimeScale; the step graphics got their time scale from GetSpineTimeScale
        /// only when Initialize ran.
        /// </summary>
        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
        #endregion
    }
}
