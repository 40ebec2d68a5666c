/*
 * Drives a channelled Spine effect across the default skeleton and three child SkeletonGraphics.
 * For "top" and "bottom", Skill plays a start clip and then a loop, and WaitEnd swaps in the
 * finish clip after the last channeling entry's delay. "middle" and "top" also run SkillAnimation,
 * which times "_1"/"_2" steps on the children from the channeling table. DestroyByReleaseID sets
 * isBreak, which ends later steps through EndAll. Each delay waits on one of four
 * CancellationTokenSources, which ResetCancelToke renews and OnDestroy cancels.
 */
using Cysharp.Threading.Tasks;
using Spine;
using Spine.Unity;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemo_004_01_shoot_fx_05 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region Controller
        /// <summary>
        /// Child skeletons that Initialize fetches from "Spine_Skill_1" to "Spine_Skill_3", all fed
        /// the same SkeletonDataAsset.
        /// </summary>
        SkeletonGraphic spineSkill_0;
        SkeletonGraphic spineSkill_1;
        SkeletonGraphic spineSkill_2;

        /// <summary>
        /// "&lt;layer&gt;_&lt;target&gt;_finish", which Skill sets for "top" and "bottom", and
        /// which WaitEnd or DestroyByReleaseID plays.
        /// </summary>
        string animation_end;
        string target;

        /// <summary>
        /// startToken guards WaitEnd's delay, and stepToken_0 and stepToken_1 guard the two waits
        /// in SkillAnimation.
        /// </summary>
        private CancellationTokenSource startToken = new CancellationTokenSource();
        private CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_1 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_2 = new CancellationTokenSource();

        /// <summary>
        /// Alpha 1 only while a child step plays. Step 0's completion reads canvasGroup_1.alpha to
        /// tell whether step 1 has started.
        /// </summary>
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;

        /// <summary>
        /// Skill clears both flags. _hasStepPlayed turns true once a child step starts, after which
        /// the finish clip's handler leaves hiding the canvas to EndAll.
        /// </summary>
        bool isBreak = false;
        bool _hasStepPlayed = false;

        /// <summary>
        /// Cancelling here stops pending UniTask delays after Unity destroys the object.
        /// </summary>
        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
            CancelAndDisposeToken(ref stepToken_2);
        }

        /// <summary>
        /// The field is passed by ref so it can be nulled, and a null source is skipped.
        /// </summary>
        private static void CancelAndDisposeToken(ref CancellationTokenSource cts)
        {
            if (cts == null)
                return;

            cts.Cancel();
            cts.Dispose();
            cts = null;
        }
        #endregion
        #region Initialize / Clear
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            spineSkill_0 = RootTransformCache.Select(transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = RootTransformCache.Select(transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = RootTransformCache.Select(transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();

            canvasGroup_0 = RootTransformCache.Select(transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = RootTransformCache.Select(transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = RootTransformCache.Select(transform, "Spine_Skill_3").GetComponent<CanvasGroup>();
            canvasGroup_0.alpha = 0f;
            canvasGroup_1.alpha = 0f;
            canvasGroup_2.alpha = 0f;

            // Each child is disabled, given the loaded asset and the current spine time scale, and
            // rebuilt with Initialize(true). It stays undrawn until SkillAnimation enables it.
            InitializeUI(skillid, target, layer, delegate (SkeletonDataAsset SkeletonDataAsset)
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
        #endregion
        #region Skill / Shield
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            string start;
            string animation_loop;
            // Reset before starting, so a previous run's break or step state does not leak into
            // this one.
            isBreak = false;
            _hasStepPlayed = false;
            SetReleaseID(releaseID);
            this.target = target;
            // e.g. layer "top" and target "x" give "top_x_start", "top_x_loop" and "top_x_finish"
            // on the default skeleton, and "top_x_1"/"top_x_2" on the children.
            string animation = layer + "_" + target;
            if (layer == "middle")
            {
                ShowCanvas();
                // Element [1] of each channeling entry is a millisecond offset from the start, and
                // SkillAnimation reads only the first two.
                List<int> _skillChannelingTime = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    _skillChannelingTime.Add(item[1]);
                }
                SkillAnimation(_skillChannelingTime, animation).Forget();
                if (isAudio) PlaySkillSource(false);
            }
            if (layer == "top" || layer == "bottom")
            {
                start = animation + "_start";
                animation_loop = animation + "_loop";
                animation_end = animation + "_finish";

                // WaitEnd starts together with the start clip, so its delay counts from the same
                // moment. The loop then repeats until a finish clip replaces it.
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                WaitEnd().Forget();
                TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, start, false);
                trackEntry.Complete += delegate (TrackEntry v)
                {
                    ResetDefault();
                    TrackEntry trackEntry2 = GetSpineDefault().AnimationState.SetAnimation(0, animation_loop, true);
                };
            }
            // "top" runs both sequences, "bottom" runs only the default one, and any other layer
            // shows nothing.
            if(layer == "top")
            {
                List<int> _skillChannelingTime = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    _skillChannelingTime.Add(item[1]);
                }
                SkillAnimation(_skillChannelingTime, animation).Forget();

            }

        }                
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }
        public void EndShield()
        {
        }
        /// <summary>
        /// For "top" and "bottom", the finish clip replaces the loop at once. For "middle", nothing
        /// stops immediately, and SkillAnimation ends the effect at its next isBreak check.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;
                if (cb != null) cb();
                if (isBreak)
                {
                    if (Layer == "top" || Layer == "bottom")
                    {
                        TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false);
                        trackEntry.Complete += delegate (TrackEntry v)
                        {
                            if (!_hasStepPlayed)
                            {
                                HideCanvas();
                            }
                            return;
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Cancels and disposes all four sources, then creates fresh ones, so an earlier run's
        /// delays end and the next run has live tokens.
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
        #endregion
        #region Reset
        public void Reset()
        {
            ResetCancelToke();
            ResetConfig();
        }        
        public void CheckUltimate() {
            canvasGroup.alpha = 0.8f;
        }
        public void UltimateEnd() {
            canvasGroup.alpha = 1;
        }
        public void StopEndAnimation() { }
        #endregion
        #region Utility Function

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
        /// <summary>
        /// Waits element [2] of the last channeling entry, e.g. 1500 means 1500 ms after Skill,
        /// then plays the finish clip unless a break already did. A cancellation through startToken
        /// is caught and ends the wait quietly.
        /// </summary>
        async UniTaskVoid WaitEnd()
        {
            int delay = skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][2];
            try
            {
                await UniTask.Delay(delay, cancellationToken: startToken.Token);
                // Unity's equality treats a destroyed component as null.
                if (this == null) return;
                if (isBreak) return;
                TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false);
                trackEntry.Complete += delegate (TrackEntry v)
                {
                    if (!_hasStepPlayed)
                    {
                        HideCanvas();
                    }
                    return;
                };
            }
            catch (OperationCanceledException) { }

        }
        /// <summary>
        /// Needs at least two durations. For example, [300, 800] starts step 0 at 300 ms and step 1
        /// at 800 ms, because the second wait is 500 ms and begins right after step 0 starts.
        /// </summary>
        async UniTaskVoid SkillAnimation(List<int> durations, string animation)
        {
            await UniTask.Delay(durations[0], cancellationToken: stepToken_0.Token);
            if (this == null) return;
            if (HasAnimation(spineSkill_0, animation + "_1"))
            {
                _hasStepPlayed = true;
                canvasGroup_0.alpha = 1f;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                TrackEntry trackEntry = spineSkill_0.AnimationState.SetAnimation(0, animation + "_1", false);
                trackEntry.Complete += delegate (TrackEntry v)
                {
                    TrackEntry trackEntry2 = spineSkill_0.AnimationState.SetAnimation(0, animation + "_2", false);
                    trackEntry2.Complete += delegate (TrackEntry a)
                    {
                        canvasGroup_0.alpha = 0f;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;
                        // EndAll runs here only if a break was requested and step 1 never raised
                        // its alpha.
                        if (canvasGroup_1.alpha == 0 && isBreak)
                        {
                            EndAll();
                        }
                        return;
                    };
                    return;
                };
            }
            await UniTask.Delay(durations[1] - durations[0], cancellationToken: stepToken_1.Token);
            if (this == null) return;
            if (isBreak)
            {
                EndAll();
                return;
            }
            if (HasAnimation(spineSkill_1, animation + "_1"))
            {
                _hasStepPlayed = true;
                canvasGroup_1.alpha = 1f;
                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);
                TrackEntry trackEntry = spineSkill_1.AnimationState.SetAnimation(0, animation + "_1", false);
                trackEntry.Complete += delegate (TrackEntry v)
                {
                    TrackEntry trackEntry2 = spineSkill_1.AnimationState.SetAnimation(0, animation + "_2", false);
                    trackEntry2.Complete += delegate (TrackEntry a)
                    {
                        EndAll();
                        return;
                    };
                    return;
                };
            }
            else
            {
                // If step 1's clip is missing, EndAll runs when step 0 played. When no step
                // played, only "middle" hides the canvas here, because "top" relies on its finish
                // clip's handler.
                if (_hasStepPlayed)
                {
                    EndAll();
                }
                else if (Layer == "middle")
                {
                    HideCanvas();
                }
            }
        }
        /// <summary>
        /// Checks the given SkeletonGraphic instead of the default skeleton, and returns false if
        /// that graphic or its skeleton is not built.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            if (spine == null) return false;
            if (spine.Skeleton == null) return false;
            if (spine.Skeleton.Data.FindAnimation(animationName) == null)
                return false;

            return true;
        }
        /// <summary>
        /// Renewing the tokens also cancels WaitEnd's pending delay.
        /// </summary>
        void EndAll()
        {
            spineSkill_0.gameObject.SetActive(false);
            spineSkill_1.gameObject.SetActive(false);
            spineSkill_2.gameObject.SetActive(false);
            spineSkill_0.enabled = false;
            spineSkill_1.enabled = false;
            spineSkill_2.enabled = false;
            canvasGroup_0.alpha = 0f;
            canvasGroup_1.alpha = 0f;
            canvasGroup_2.alpha = 0f;
            ResetCancelToke();
            HideCanvas();
        }
        #endregion
    }
}
