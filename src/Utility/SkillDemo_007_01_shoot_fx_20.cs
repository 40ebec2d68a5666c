/*
 * Plays a channelled skill as four staggered Spine pieces, each on its own SkeletonGraphic child
 * with its own CanvasGroup, plus the default skeleton for the top and bottom layers. Initialize
 * finds the children and gives all five skeletons the same data asset. Skill reads start times
 * from skillClass.CHANNELING_SKILL and hands them to SkillAnimation, which waits, then shows each
 * piece, plays its _1 and _2 animations and hides it. DestroyByReleaseID only raises isBreak; the
 * running sequence checks it between steps and when pieces finish, and calls EndAll to hide
 * everything and replace the cancellation tokens.
 */
using Cysharp.Threading.Tasks;
using Spine.Unity;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_007_01_shoot_fx_20 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// The four effect pieces, indexed 0 to 3.
        /// </summary>
        SkeletonGraphic spineSkill_0;
        SkeletonGraphic spineSkill_1;
        SkeletonGraphic spineSkill_2;
        SkeletonGraphic spineSkill_3;

        /// <summary>
        /// Reassigned in Initialize from the same children as the skeletons, which replaces any
        /// value set on the component. Alpha 0 hides a piece and alpha 1 shows it.
        /// </summary>
        [SerializeField] public CanvasGroup canvasGroup_0;
        [SerializeField] public CanvasGroup canvasGroup_1;
        [SerializeField] public CanvasGroup canvasGroup_2;
        [SerializeField] public CanvasGroup canvasGroup_3;
        bool isRank4;
        string animation_end;

        /// <summary>
        /// Each awaited delay gets its own token source. Cancelling one ends its pending
        /// UniTask.Delay with an OperationCanceledException, so the rest of that async method does
        /// not run.
        /// </summary>
        private CancellationTokenSource startToken = new CancellationTokenSource();
        private CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_1 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_2 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_3 = new CancellationTokenSource();

        /// <summary>
        /// Cancels pending delays when the object is destroyed, so the sequence stops before it
        /// touches destroyed components.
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
        /// The null guard makes a second call on the same field harmless, and the ref parameter
        /// lets the method clear the caller's field.
        /// </summary>
        private static void CancelAndDisposeToken(ref CancellationTokenSource cts)
        {
            if (cts == null) return;
            cts.Cancel(); // 관련된 작업 중지
            cts.Dispose(); // 리소스 반환
            cts = null;    // 참조 해제
        }

        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // spineSkill_n is bound to the child named Spine_Skill_{n+1}, so each child name is
            // one higher than its field index.
            spineSkill_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();
            spineSkill_3 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_4").GetComponent<SkeletonGraphic>();

            canvasGroup_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();
            canvasGroup_3 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_4").GetComponent<CanvasGroup>();
            // Pieces start invisible; SkillAnimation raises each alpha to 1 only when that piece's
            // step begins.
            canvasGroup_0.alpha = 0.0f;
            canvasGroup_1.alpha = 0.0f;
            canvasGroup_2.alpha = 0.0f;
            canvasGroup_3.alpha = 0.0f;

            AudioSet();

            // The callback gives the default skeleton and all four pieces the same
            // SkeletonDataAsset, so every piece can play the same animation names.
            // Initialize(true) rebuilds each skeleton with the new asset, and the pieces take
            // their time scale from GetSpineTimeScale.
            InitializeUI(skillid, target, layer, (SkeletonDataAsset SkeletonDataAsset) =>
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

        private void AudioSet()
        {

        }

        public void Clear()
        {
            ClearConfig();
        }
        /// <summary>
        /// Set by DestroyByReleaseID and cleared at the start of each Skill. SkillAnimation reads
        /// it between steps and when a piece finishes, to decide whether to call EndAll.
        /// </summary>
        bool isBreak = false;
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            isBreak = false;
            AudioSet();
            SetReleaseID(releaseID);
            var animation = layer + "_" + target;
            // The middle layer only shows the canvas and runs the pieces. The default skeleton is
            // neither shown nor reset, and no finish animation name is stored.
            if (layer == "middle")
            {
                ShowCanvas();
                var durations = new List<int>();
                // Entry [1] of each CHANNELING_SKILL row is used as a start time in milliseconds,
                // counted from this call. SkillAnimation reads the first four entries.
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durations.Add(item[1]);
                }
                SkillAnimation(durations, animation, isAudio).Forget();
            }

            // Any layer other than middle, top or bottom starts nothing, although the release ID
            // is still stored.
            if (layer == "top" || layer == "bottom")
            {
                animation_end = animation + "_finish";
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                var durations = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durations.Add(item[1]);
                }
                SkillAnimation(durations, animation, isAudio).Forget();
            }
            if (animation.Contains("bottom"))
            {
                isRank4 = true;
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio) { }

        public void EndShield() { }

        async UniTaskVoid WaitEnd()
        {
            await UniTask.Delay(skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][2], cancellationToken: startToken.Token);
            if (this == null) { return; }
            GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false).Complete += (v) =>
            {
                if (isRank4)
                {
                    if (animation_end.Contains("bottom"))
                    {
                    }
                }
            };
        }
        async UniTaskVoid SkillAnimation(List<int> durations, string animation, bool isAudio)
        {
            // Delays are cumulative: each wait is the gap to the next start time. With durations
            // [0, 300, 700, 1200] the waits are 0, 300, 400 and 500 ms, so the pieces start at 0,
            // 300, 700 and 1200 ms. A list with fewer than four entries throws
            // ArgumentOutOfRangeException when a missing index is read.
            await UniTask.Delay(durations[0], cancellationToken: stepToken_0.Token);
            // Unity's overloaded == reports a destroyed component as null, so this stops the
            // sequence if the object was destroyed during the wait.
            if (this == null) { return; }
            // A piece whose skeleton lacks the _1 animation is skipped, but the timeline still
            // moves on to the next step.
            if (HasAnimation(spineSkill_0, animation + "_1"))
            {
                canvasGroup_0.alpha = 1.0f;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                // Each piece plays _1 and then _2 once. When _2 completes, the piece hides itself
                // and, if a break was requested in the meantime, tears down everything.
                spineSkill_0.AnimationState.SetAnimation(0, animation + "_1", false).Complete += (v) =>
                {
                    spineSkill_0.AnimationState.SetAnimation(0, animation + "_2", false).Complete += (v) =>
                    {
                        canvasGroup_0.alpha = 0.0f;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;
                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };
            }
            await UniTask.Delay(durations[1] - durations[0], cancellationToken: stepToken_1.Token);
            if (this == null) { return; }
            // A break requested during the wait ends the sequence here instead of starting the
            // next piece.
            if (isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_1, animation + "_1"))
            {
                canvasGroup_1.alpha = 1.0f;
                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);
                spineSkill_1.AnimationState.SetAnimation(0, animation + "_1", false).Complete += (v) =>
                {
                    spineSkill_1.AnimationState.SetAnimation(0, animation + "_2", false).Complete += (v) =>
                    {
                        canvasGroup_1.alpha = 0.0f;
                        spineSkill_1.gameObject.SetActive(false);
                        spineSkill_1.enabled = false;
                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };
            }
            await UniTask.Delay(durations[2] - durations[1], cancellationToken: stepToken_2.Token);
            if (this == null) { return; }
            if (isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_2, animation + "_1"))
            {
                canvasGroup_2.alpha = 1.0f;
                spineSkill_2.gameObject.SetActive(true);
                spineSkill_2.enabled = true;
                spineSkill_2.Initialize(true);
                spineSkill_2.AnimationState.SetAnimation(0, animation + "_1", false).Complete += (v) =>
                {
                    spineSkill_2.AnimationState.SetAnimation(0, animation + "_2", false).Complete += (v) =>
                    {
                        canvasGroup_2.alpha = 0.0f;
                        spineSkill_2.gameObject.SetActive(false);
                        spineSkill_2.enabled = false;
                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };
            }
            // In this last step, unlike the earlier pieces, EndAll runs when _2 completes whether
            // or not a break was requested, which ends the whole effect.
            await UniTask.Delay(durations[3] - durations[2], cancellationToken: stepToken_3.Token);
            if (this == null) { return; }
            if (isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_3, animation + "_1"))
            {
                canvasGroup_3.alpha = 1.0f;
                spineSkill_3.enabled = true;
                spineSkill_3.gameObject.SetActive(true);
                spineSkill_3.Initialize(true);
                spineSkill_3.AnimationState.SetAnimation(0, animation + "_1", false).Complete += (v) =>
                {
                    spineSkill_3.AnimationState.SetAnimation(0, animation + "_2", false).Complete += (v) =>
                    {
                        EndAll();
                    };
                };
            }
        }
        private void StopAudio()
        {
        }
        /// <summary>
        /// Cancels and disposes every token source, then creates fresh ones. Any still-pending wait
        /// of the old sequence ends, and the next Skill call starts with uncancelled tokens.
        /// </summary>
        void ResetCancelToke()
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
        /// <summary>
        /// Nothing is torn down at once. The flag takes effect at the next step boundary or when a
        /// running piece's _2 animation completes. Calls for other release IDs are ignored.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;
                cb?.Invoke();
            }
        }

        public void Reset()
        {
            StopAudio();
            ResetConfig();
        }

        public void CheckUltimate() { }

        public void UltimateEnd() { }

        public void StopEndAnimation() { }

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
        /// <summary>
        /// Checks one given skeleton rather than the default one. It returns false for a null
        /// graphic, a skeleton not yet built, or a name missing from the skeleton's data.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            if (spine == null) return false;
            if (spine.Skeleton == null) return false;
            if (spine.Skeleton.Data.FindAnimation(animationName) == null) return false;
            return true;
        }
        /// <summary>
        /// Hides and disables all four pieces whatever their state, replaces the token sources so
        /// no later step of the current sequence runs, and hides the canvas.
        /// </summary>
        void EndAll()
        {
            spineSkill_0.gameObject.SetActive(false);
            spineSkill_1.gameObject.SetActive(false);
            spineSkill_2.gameObject.SetActive(false);
            spineSkill_3.gameObject.SetActive(false);
            spineSkill_0.enabled = false;
            spineSkill_1.enabled = false;
            spineSkill_2.enabled = false;
            spineSkill_3.enabled = false;
            StopAudio();
            canvasGroup_0.alpha = 0.0f;
            canvasGroup_1.alpha = 0.0f;
            canvasGroup_2.alpha = 0.0f;
            canvasGroup_3.alpha = 0.0f;
            ResetCancelToke();
            HideCanvas();
        }
    }
}
