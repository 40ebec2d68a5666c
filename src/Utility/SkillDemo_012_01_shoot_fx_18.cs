/*
 * Plays a channelled skill effect. The default Spine graphic runs a start animation and then a
 * loop. On the "middle" layer, up to three extra SkeletonGraphic children also play timed two-part
 * steps scheduled from skillClass.CHANNELING_SKILL. WaitEnd waits for the channel's total time and
 * then plays the finish animation. Four CancellationTokenSource fields gate these waits, and
 * ResetCancelToke cancels and renews them. A break delivered through DestroyByReleaseID sets
 * isBreak; pending steps read it to end early, and WaitEnd reads it to leave the "top" and
 * "bottom" finish to DestroyByReleaseID.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Spine;
using Spine.Unity;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_012_01_shoot_fx_18 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Unity calls this on destruction; cancelling every token ends any delay still pending in
        /// WaitEnd or SkillAnimation.
        /// </summary>
        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
            CancelAndDisposeToken(ref stepToken_2);
        }

        private static void CancelAndDisposeToken(ref CancellationTokenSource cts)
        {
            if (cts == null) return;
            cts.Cancel();
            cts.Dispose();
            cts = null;
        }

        /// <summary>
        /// startToken gates the wait in WaitEnd; each stepToken gates the wait before the matching
        /// step in SkillAnimation.
        /// </summary>
        private CancellationTokenSource startToken = new CancellationTokenSource();
        private CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_1 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_2 = new CancellationTokenSource();

        private SkeletonGraphic spineSkill_0;
        private SkeletonGraphic spineSkill_1;
        private SkeletonGraphic spineSkill_2;
        private bool isRank4;

        private string animation_end;
        private string target;

        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;
        private bool isBreak;

        /// <summary>
        /// Set once any step starts. From then on, the finish animation's Complete handler no
        /// longer hides the canvas, and EndAll hides it instead.
        /// </summary>
        private bool _hasStepPlayed = false;

        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // The children are numbered from 1 while the fields count from 0, so spineSkill_0 is
            // "Spine_Skill_1". Each child needs both a SkeletonGraphic and a CanvasGroup, and
            // alpha 0 keeps it invisible until its step runs.
            spineSkill_0 = RootTransformCache.Select(transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = RootTransformCache.Select(transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = RootTransformCache.Select(transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();
            canvasGroup_0 = RootTransformCache.Select(transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = RootTransformCache.Select(transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = RootTransformCache.Select(transform, "Spine_Skill_3").GetComponent<CanvasGroup>();
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            canvasGroup_2.alpha = 0;

            // In the callback, each step graphic gets the skeleton data asset that InitializeUI
            // hands back, stays disabled, and is rebuilt with Initialize(true) at the current
            // Spine time scale.
            InitializeUI(skillid, target, layer, (skeletonDataAsset) =>
            {
                spineSkill_0.enabled = false;
                spineSkill_0.skeletonDataAsset = skeletonDataAsset;
                spineSkill_0.timeScale = GetSpineTimeScale();
                spineSkill_0.Initialize(true);
                spineSkill_1.enabled = false;
                spineSkill_1.skeletonDataAsset = skeletonDataAsset;
                spineSkill_1.timeScale = GetSpineTimeScale();
                spineSkill_1.Initialize(true);
                spineSkill_2.enabled = false;
                spineSkill_2.skeletonDataAsset = skeletonDataAsset;
                spineSkill_2.timeScale = GetSpineTimeScale();
                spineSkill_2.Initialize(true);
            }, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            // These fields persist between casts, so a stale isBreak left over from an earlier
            // cast would end the new steps at once.
            isBreak = false;
            _hasStepPlayed = false;
            SetReleaseID(releaseID);
            this.target = target;
            // For layer "middle" and target "x", the names are "middle_x_start", "middle_x_loop"
            // and "middle_x_finish". Only the finish name is kept in a field, because WaitEnd and
            // DestroyByReleaseID need it later.
            var effectName = layer + "_" + target;
            var animation_start = effectName + "_start";
            var animation_loop = effectName + "_loop";
            animation_end = effectName + "_finish";
            ShowDefault();
            ShowCanvas();
            ResetDefault();
            
            WaitEnd().Forget();

            GetSpineDefault().AnimationState.SetAnimation(0, animation_start, false).Complete += delegate(TrackEntry v)
            {
                // Once the start animation finishes, the loop runs on track 0 until a finish
                // animation replaces it.
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, animation_loop, true);
            };
            if(layer == "middle" && isAudio) PlaySkillSource(false);
            if (layer == "middle")
            {
                // Index 1 of each CHANNELING_SKILL entry gives a step time. SkillAnimation reads
                // the first three, so the list needs at least three entries here.
                List<int> durations = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durations.Add(item[1]);
                }
                SkillAnimation(durations, effectName).Forget();
            }
            

            if (effectName.Contains("bottom"))
                isRank4 = true;
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;
                if (cb != null) cb();
                if (isBreak)
                {
                    // Only "top" and "bottom" play the finish here. For "middle", SkillAnimation
                    // sees isBreak at its next check and calls EndAll.
                    if (Layer == "top" || Layer == "bottom")
                    {
                        GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false).Complete += delegate (TrackEntry v)
                        {
                            // If a step has already played, the canvas is left for EndAll to hide.
                            if (!_hasStepPlayed) HideCanvas();
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Cancels every pending delay, then creates fresh sources so later casts await on live
        /// tokens. Because EndAll calls this, finishing the steps also stops WaitEnd's finish from
        /// playing.
        /// </summary>
        private void ResetCancelToke()
        {
            if (startToken != null)
            {
                startToken.Cancel();
                startToken.Dispose();
                startToken = null;
            };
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
            ResetCancelToke();
            ResetConfig();
        }

        public void CheckUltimate()
        {
            // Drops the base canvas group to 80% opacity; UltimateEnd puts it back to 1.
            canvasGroup.alpha = 0.8f;
        }

        public void UltimateEnd()
        {
            canvasGroup.alpha = 1f;
        }

        public void StopEndAnimation()
        {
        }
        
        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }

        private async UniTaskVoid WaitEnd()
        {
            // Index 2 of the last channel entry is the delay in milliseconds; a value of 3000
            // starts the finish 3 seconds after the cast.
            var totalTime = skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][2];
            try
            {
                // Cancellation from ResetCancelToke or OnDestroy lands in the empty catch, so no
                // finish plays.
                await UniTask.Delay(totalTime, cancellationToken: startToken.Token);
                // After a break, DestroyByReleaseID handles the "top" and "bottom" finish instead.
                if(isBreak && (Layer == "top" || Layer == "bottom"))
                    return;
                GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false).Complete += delegate (TrackEntry v)
                {
                    if (!_hasStepPlayed) HideCanvas();
                };
            }
            catch (OperationCanceledException)
            {
            }
        }
        
        private async UniTaskVoid SkillAnimation(List<int> durations, string animation)
        {
            // Step times are cumulative from the cast, so each later wait is the gap to the
            // previous step. Times of 500, 1200 and 2000 give waits of 500, 700 and 800 ms.
            await UniTask.Delay(durations[0], cancellationToken: stepToken_0.Token);
            // A step whose "_1_1" animation is missing is skipped, and the schedule moves on to
            // the next wait.
            if (HasAnimation(spineSkill_0, animation + "_1_1"))
            {
                _hasStepPlayed = true;
                canvasGroup_0.alpha = 1f;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                spineSkill_0.AnimationState.SetAnimation(0, animation + "_1_1", false).Complete += delegate(TrackEntry v)
                {
                    spineSkill_0.AnimationState.SetAnimation(0, animation + "_1_2", false).Complete += delegate(TrackEntry a)
                    {
                        canvasGroup_0.alpha = 0f;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;
                        // After a break, the step that finishes last ends everything, but only
                        // while the next step's group is still hidden, so a later step that is
                        // already running is not cut off.
                        if (canvasGroup_1.alpha == 0 && isBreak)
                        {
                            EndAll();
                        }
                    };
                };
            }
            
            await UniTask.Delay(durations[1] - durations[0], cancellationToken: stepToken_1.Token);
            // The first step has no isBreak check. Steps 2 and 3 end the whole effect at once if a
            // break arrived during their wait.
            if (isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_1, animation + "_2_1"))
            {
                _hasStepPlayed = true;
                canvasGroup_1.alpha = 1f;
                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);
                spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_1", false).Complete += delegate(TrackEntry v)
                {
                    spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_2", false).Complete += delegate(TrackEntry a)
                    {
                        canvasGroup_1.alpha = 0f;
                        spineSkill_1.gameObject.SetActive(false);
                        spineSkill_1.enabled = false;
                        if (canvasGroup_2.alpha == 0 && isBreak)
                        {
                            EndAll();
                        }
                    };
                };
            }
            
            await UniTask.Delay(durations[2] - durations[1], cancellationToken: stepToken_2.Token);
            if (isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_2, animation + "_3_1"))
            {
                _hasStepPlayed = true;
                canvasGroup_2.alpha = 1f;
                spineSkill_2.gameObject.SetActive(true);
                spineSkill_2.enabled = true;
                spineSkill_2.Initialize(true);
                spineSkill_2.AnimationState.SetAnimation(0, animation + "_3_1", false).Complete += delegate(TrackEntry v)
                {
                    spineSkill_2.AnimationState.SetAnimation(0, animation + "_3_2", false).Complete += delegate(TrackEntry a)
                    {
                        EndAll();
                    };
                };
            }
            else if (_hasStepPlayed)
            {
                EndAll();
            }
        }
        
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            // Looks in the given step graphic's own skeleton data, unlike the one-argument
            // HasAnimation used for the default graphic. A null graphic or null skeleton counts as
            // missing.
            return spine != null && spine.Skeleton != null && spine.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// Every step graphic is deactivated and made transparent before the canvas hides, so the
        /// next cast starts with all three hidden.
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
