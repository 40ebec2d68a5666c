/*
 * Plays a channeled skill on the default Spine graphic, plus three timed step effects on child
 * graphics. Skill sets a start-then-loop animation on the default graphic and launches WaitEnd,
 * which plays the finish animation once the channel time has passed. For the middle layer it also
 * launches SkillAnimation, which shows each step at times from skillClass.CHANNELING_SKILL.
 * isBreak and _hasStepPlayed link these paths: a break stops later steps and skips the timed
 * finish, and once any step has played, EndAll hides the canvas instead of the finish handler. The
 * four token sources let Reset, EndAll and OnDestroy cancel pending delays.
 */
using UnityEngine;
using DG.Tweening;
using Spine;
using Spine.Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using AnimationState = Spine.AnimationState;
using UniTask = Cysharp.Threading.Tasks.UniTask;
using Cysharp.Threading.Tasks;
using Firebase.Analytics;
using Screen = UnityEngine.Screen;
using SuperScrollView;
using Utility.Other;

namespace Utility
{
    public class SkillDemo_012_01_shoot_fx_08 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// The three step graphics come from the children Spine_Skill_1 to Spine_Skill_3. Index 0
        /// pairs with Spine_Skill_1 and with canvasGroup_0.
        /// </summary>
        private SkeletonGraphic spineSkill_0;
        private SkeletonGraphic spineSkill_1;
        private SkeletonGraphic spineSkill_2;

        /// <summary>
        /// Set by Skill and read later by WaitEnd and DestroyByReleaseID, so those two rely on
        /// Skill having run first for the current cast.
        /// </summary>
        private string animation_end;
        private string target;

        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;

        /// <summary>
        /// Cleared by Skill and set by DestroyByReleaseID when the release ID matches.
        /// SkillAnimation and WaitEnd read it after their delays to stop early.
        /// </summary>
        private bool isBreak;
        /// <summary>
        /// startToken cancels the WaitEnd delay, and stepToken_0 to stepToken_2 cancel the three
        /// step delays in SkillAnimation. ResetCancelToke replaces all four.
        /// </summary>
        private System.Threading.CancellationTokenSource startToken = new ();
        private System.Threading.CancellationTokenSource stepToken_0 = new ();
        private System.Threading.CancellationTokenSource stepToken_1 = new ();
        private System.Threading.CancellationTokenSource stepToken_2 = new ();
        /// <summary>
        /// Set as soon as any step effect starts. While it is true, the finish animation's
        /// completion leaves hiding the canvas to EndAll.
        /// </summary>
        private bool _hasStepPlayed = false;

        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
            CancelAndDisposeToken(ref stepToken_2);
        }

        /// <summary>
        /// Setting the field to null through ref makes a repeated call return at once instead of
        /// touching a disposed source.
        /// </summary>
        private static void CancelAndDisposeToken(ref System.Threading.CancellationTokenSource cts)
        {
            if (cts == null) return;
            cts.Cancel();
            cts.Dispose();
            cts = null;
        }
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // Each step child supplies both the SkeletonGraphic and the CanvasGroup. Setting alpha
            // to 0 keeps the steps invisible until SkillAnimation shows one.
            spineSkill_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();
            canvasGroup_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();
            canvasGroup_0.alpha = 0f;
            canvasGroup_1.alpha = 0f;
            canvasGroup_2.alpha = 0f;
            // The callback gives all three step graphics the skeleton data asset passed to it and
            // keeps them disabled. It also applies the current Spine time scale and rebuilds each
            // skeleton, so HasAnimation can look up animation names in it.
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
        }

        public void Clear()
        {
            ClearConfig();
        }

        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            // Clearing both flags here means a new cast is not stopped by break or step state left
            // over from the previous cast.
            isBreak = false;
            _hasStepPlayed = false;
            SetReleaseID(releaseID);
            this.target = target;
            // For layer "top" and target "x", the names become "top_x_start", "top_x_loop" and
            // "top_x_finish".
            var animation = layer + '_' + target;
            var animation_start = animation + "_start";
            var animation_loop = animation + "_loop";
            animation_end = animation + "_finish";
            ShowDefault();
            ShowCanvas();
            ResetDefault();
            // WaitEnd runs alongside the animations and replaces the loop with the finish
            // animation once the channel time has passed.
            WaitEnd().Forget();
            var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation_start, false);
            // When the one-shot start completes, the loop repeats on track 0. It keeps repeating
            // until WaitEnd or DestroyByReleaseID sets the finish animation on the same track.
            trackEntry.Complete += _ => {
                ResetDefault();
                GetSpineDefault().AnimationState.SetAnimation(0, animation_loop, true);
            };
            // Only the middle layer plays the skill sound and the step effects.
            if (layer == "middle" && isAudio)
            {
                PlaySkillSource(false);
            }
            if (layer == "middle")
            {
                // The second value of each CHANNELING_SKILL entry is a step time in milliseconds,
                // counted from the cast. SkillAnimation reads the first three.
                List<int> list = new List<int>();
                foreach(var item in skillClass.CHANNELING_SKILL)
                {
                    list.Add(item[1]);
                }
                SkillAnimation(list, animation).Forget();
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID,
            bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        /// <summary>
        /// Acts only for the current release ID. It marks the cast as broken, so SkillAnimation and
        /// WaitEnd stop after their next delay. When Layer is top or bottom, the finish animation
        /// plays at once and hides the canvas afterwards unless a step has played. For any other
        /// Layer value, nothing is played here.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                isBreak = true;
                cb?.Invoke();
                if (isBreak)
                {
                    if (Layer == "top" || Layer == "bottom")
                    {
                        var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false);
                        trackEntry.Complete += _ => {
                            if (!_hasStepPlayed) HideCanvas();
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Cancels and disposes all four sources, which ends any pending WaitEnd or step delay. It
        /// then creates fresh sources so the next cast can await again.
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
            startToken = new System.Threading.CancellationTokenSource();
            stepToken_0 = new System.Threading.CancellationTokenSource();
            stepToken_1 = new System.Threading.CancellationTokenSource();
            stepToken_2 = new System.Threading.CancellationTokenSource();
        }
        public void Reset()
        {
            ResetCancelToke();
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
        /// The total channel time is the third value of the last CHANNELING_SKILL entry, in
        /// milliseconds, so the list needs at least one entry. Cancelling startToken makes the
        /// delay throw OperationCanceledException, which is caught so the finish is skipped
        /// quietly.
        /// </summary>
        async UniTaskVoid WaitEnd()
        {
            var total = skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][2];
            try {
                await UniTask.Delay(total, cancellationToken: startToken.Token);
                if (isBreak) return;
                // The finish replaces the loop on track 0. If a step effect has played, this
                // handler leaves the canvas alone and EndAll hides it instead.
                var trackEntry = GetSpineDefault().AnimationState.SetAnimation(0,animation_end, false);
                trackEntry.Complete += _ => {
                    if (!_hasStepPlayed) HideCanvas();
                };
            } catch (OperationCanceledException) {}
        }

        /// <summary>
        /// Shows up to three step effects in turn. durations are cumulative times from the cast, so
        /// each wait is the gap since the previous step: for [300, 800, 1500] the waits are 300,
        /// 500 and 700 ms. The list needs at least three entries. Each step plays
        /// "&lt;animation&gt;_N_1" and then "_N_2" on its own graphic, but only if "_N_1" exists,
        /// and hides that graphic when done.
        /// </summary>
        async UniTaskVoid SkillAnimation(List<int> durations, string animation)
        {
            await UniTask.Delay(durations[0], cancellationToken: stepToken_0.Token);
            // No break check comes before this first step; isBreak is first read after the second
            // wait.
            if (HasAnimation(spineSkill_0, animation + "_1_1"))
            {
                _hasStepPlayed = true;
                canvasGroup_0.alpha = 1f;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                // Re-initializing rebuilds the skeleton, so the step starts fresh rather than from
                // the state a previous cast left.
                spineSkill_0.Initialize(true);
                var trackEntry_0 = spineSkill_0.AnimationState.SetAnimation(0, animation + "_1_1", false);
                trackEntry_0.Complete += _ =>
                {
                    var trackEntry_a = spineSkill_0.AnimationState.SetAnimation(0, animation + "_1_2", false);
                    trackEntry_a.Complete += _ =>
                    {
                        canvasGroup_0.alpha = 0f;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;
                        // After a break, the step that finishes while the next step's canvas is
                        // hidden is the last one showing, so it runs EndAll to clean up.
                        if (canvasGroup_1.alpha == 0f && isBreak) EndAll();
                    };
                };
            }
            await UniTask.Delay(durations[1] - durations[0], cancellationToken: stepToken_1.Token);
            // A break during the wait ends everything at once, including a step that is still
            // playing.
            if (isBreak) {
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
                var trackEntry_0 = spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_1", false);
                trackEntry_0.Complete += _ =>
                {
                    var trackEntry_a = spineSkill_1.AnimationState.SetAnimation(0, animation + "_2_2", false);
                    trackEntry_a.Complete += _ =>
                    {
                        canvasGroup_1.alpha = 0f;
                        spineSkill_1.gameObject.SetActive(false);
                        spineSkill_1.enabled = false;
                        if (canvasGroup_2.alpha == 0f && isBreak) EndAll();
                    };
                };
            }
            await UniTask.Delay(durations[2] - durations[1], cancellationToken: stepToken_2.Token);
            if (isBreak) {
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
                var trackEntry_0 = spineSkill_2.AnimationState.SetAnimation(0, animation + "_3_1", false);
                trackEntry_0.Complete += _ =>
                {
                    var trackEntry_a = spineSkill_2.AnimationState.SetAnimation(0, animation + "_3_2", false);
                    trackEntry_a.Complete += _ =>
                    {
                        // The end of the third step always runs EndAll, which hides all steps and
                        // the canvas.
                        EndAll();
                    };
                };
            } else if (_hasStepPlayed)
            {
                // With no third step but an earlier one played, EndAll runs straight away. The
                // finish handler will not hide the canvas once _hasStepPlayed is set.
                EndAll();
            }
        }
        
        /// <summary>
        /// Returns false instead of throwing when the graphic or its skeleton is missing, for
        /// example before Initialize's callback has set the data asset.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName) 
        {
            return spine != null && spine.Skeleton != null && spine.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// Hides and disables all three steps. ResetCancelToke then cancels any pending WaitEnd and
        /// step delays, and HideCanvas hides the whole effect.
        /// </summary>
        private void EndAll()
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
    }
}
