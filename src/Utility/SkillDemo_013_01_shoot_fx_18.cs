/*
 * Plays a three-stage shoot effect using the default graphic and three children, "Spine_Skill_1"
 * to "Spine_Skill_3". After initialization all four share the loaded asset. Skill launches
 * SkillAnimation, which waits on the skill's CHANNELING_SKILL timings and, at each stage, plays
 * "<layer>_<target>_1" then "_2" on the next child. DestroyByReleaseID only raises isBreak; the
 * running sequence checks that flag between stages and in its completion handlers, then calls
 * EndAll. EndAll hides everything and replaces the cancellation sources, cancelling any pending
 * delay so an ended sequence cannot start a later stage.
 */
using UnityEngine;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using System.Threading;
using Spine;
using Utility.Singleton;
using Utility.Other;
using System.Collections.Generic;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_18 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        SkeletonGraphic spineSkill_0;
        SkeletonGraphic spineSkill_1;
        SkeletonGraphic spineSkill_2;
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;
        public CanvasGroup canvasGroup_2;

        private bool isRank4 = false;
        private string animation_end = null;
        /// <summary>
        /// Set by DestroyByReleaseID and cleared at the start of each Skill. Only SkillAnimation
        /// and its completion handlers read it.
        /// </summary>
        private bool isBreak = false;

        /// <summary>
        /// One source per wait: stepToken_0 to stepToken_2 guard the three stage delays in
        /// SkillAnimation, and startToken guards WaitEnd. EndAll renews all four.
        /// </summary>
        CancellationTokenSource startToken = new CancellationTokenSource();
        CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        CancellationTokenSource stepToken_1 = new CancellationTokenSource();
        CancellationTokenSource stepToken_2 = new CancellationTokenSource();

        /// <summary>
        /// Cancelling here ends any delay still pending when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
            CancelAndDisposeToken(ref stepToken_2);
        }

        /// <summary>
        /// Setting the field to null through ref makes a second call do nothing.
        /// </summary>
        private static void CancelAndDisposeToken(ref CancellationTokenSource cts)
        {
            if (cts == null) return;
            cts.Cancel();
            cts.Dispose();
            cts = null;
        }

        /// <summary>
        /// Looks up each child twice, once for its graphic and once for its CanvasGroup, and hides
        /// the three groups before InitializeUI runs. The callback copies the asset into the
        /// default graphic and all three children. The children get their speed from
        /// GetSpineTimeScale; the default graphic already received it in SetSpineTimeScale.
        /// </summary>
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            spineSkill_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            spineSkill_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<SkeletonGraphic>();
            canvasGroup_0 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_2 = Utilities.Select(RootTransformCache, transform, "Spine_Skill_3").GetComponent<CanvasGroup>();

            canvasGroup_0.alpha = 0f;
            canvasGroup_1.alpha = 0f;
            canvasGroup_2.alpha = 0f;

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
            }, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// Only the "middle", "top" and "bottom" layers play anything; any other layer just records
        /// the release ID. "top" and "bottom" also show and reset the default graphic and remember
        /// the "_finish" name, while "middle" only shows the root canvas. Example: layer "top" with
        /// target "1p" builds "top_1p", and the stages play "top_1p_1" then "top_1p_2".
        /// </summary>
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            isBreak = false;
            SetReleaseID(releaseID);
            string animation_name = layer + "_" + target;

            if (layer == "middle")
            {
                if (isAudio)
                {
                    PlaySkillSource();
                }
                ShowCanvas();
                // The second column of each CHANNELING_SKILL row is a stage start time, and
                // SkillAnimation reads the first three entries.
                List<int> durations = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durations.Add(item[1]);
                }
                SkillAnimation(durations, animation_name, isAudio).Forget();
            }


            if (layer == "top" || layer == "bottom")
            {
                animation_end = animation_name + "_finish";
                ShowDefault();
                ShowCanvas();
                ResetDefault();
                List<int> durations = new List<int>();
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durations.Add(item[1]);
                }
                SkillAnimation(durations, animation_name, isAudio).Forget();
            }

            if (animation_name.Contains("bottom"))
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
        /// Does not stop anything directly; it only flags isBreak. The sequence then ends at its
        /// next check, after a stage delay or when a stage's "_2" finishes. The callback runs at
        /// once, before that.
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


        /// <summary>
        /// Cancels and disposes each source that exists, then creates fresh ones so the next Skill
        /// call waits on uncancelled tokens.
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
            startToken = new CancellationTokenSource();
            stepToken_0 = new CancellationTokenSource();
            stepToken_1 = new CancellationTokenSource();
            stepToken_2 = new CancellationTokenSource();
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
        /// Affects only the default graphic; the three child graphics keep the speed set in
        /// Initialize.
        /// </summary>
        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }

        private async UniTaskVoid WaitEnd()
        {
            await UniTask.Delay(skillClass.CHANNELING_SKILL[skillClass.CHANNELING_SKILL.Count - 1][2], delayTiming: PlayerLoopTiming.Update, cancellationToken: startToken.Token);
            GetSpineDefault().AnimationState.SetAnimation(0, animation_end, false).Complete += delegate (TrackEntry v)
            {
            };
        }


        /// <summary>
        /// durations holds cumulative start times, so each wait is the difference from the previous
        /// stage. Example: durations 200, 500 and 900 give waits of 200, 300 and 400 ms, so the
        /// stages start 200, 500 and 900 ms after Skill. A stage whose "_1" animation is missing is
        /// skipped without hiding anything, and the timing continues.
        /// </summary>
        private async UniTaskVoid SkillAnimation(List<int> durations, string animation, bool isAudio)
        {
            await UniTask.Delay(durations[0], delayTiming: PlayerLoopTiming.Update, cancellationToken: stepToken_0.Token);

            // There is no isBreak check before the first stage. A break raised during the first
            // wait is handled when the next wait ends or when this stage's "_2" finishes.
            if (HasAnimation(spineSkill_0, animation + "_1"))
            {

                canvasGroup_0.alpha = 1f;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                // When "_2" ends, the graphic hides itself. If a break was raised meanwhile,
                // EndAll tears everything down, which also cancels the delay the sequence is
                // awaiting.
                spineSkill_0.AnimationState.SetAnimation(0, animation + "_1", false).Complete += delegate (TrackEntry v)
                {
                    spineSkill_0.AnimationState.SetAnimation(0, animation + "_2", false).Complete += delegate (TrackEntry a)
                    {
                        canvasGroup_0.alpha = 0f;
                        spineSkill_0.gameObject.SetActive(false);
                        spineSkill_0.enabled = false;
                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };
                if (isAudio)
                {
                    PlaySkillSource();
                }
            }


            // isBreak is checked only after each wait, so a break that arrives mid-wait takes
            // effect at the end of that wait.
            await UniTask.Delay(durations[1] - durations[0], delayTiming: PlayerLoopTiming.Update, cancellationToken: stepToken_1.Token);
            if (isBreak)
            {
                EndAll();
                return;
            }

            if (HasAnimation(spineSkill_1, animation + "_1"))
            {

                canvasGroup_1.alpha = 1f;
                spineSkill_1.gameObject.SetActive(true);
                spineSkill_1.enabled = true;
                spineSkill_1.Initialize(true);
                spineSkill_1.AnimationState.SetAnimation(0, animation + "_1", false).Complete += delegate (TrackEntry v)
                {
                    spineSkill_1.AnimationState.SetAnimation(0, animation + "_2", false).Complete += delegate (TrackEntry a)
                    {
                        canvasGroup_1.alpha = 0f;
                        spineSkill_1.gameObject.SetActive(false);
                        spineSkill_1.enabled = false;
                        if (isBreak)
                        {
                            EndAll();
                        }
                    };
                };
                if (isAudio)
                {
                    PlaySkillSource();
                }
            }


            await UniTask.Delay(durations[2] - durations[1], delayTiming: PlayerLoopTiming.Update, cancellationToken: stepToken_2.Token);
            if (isBreak)
            {
                EndAll();
                return;
            }

            if (HasAnimation(spineSkill_2, animation + "_1"))
            {
                if (isAudio)
                {
                    PlaySkillSource();
                }
                canvasGroup_2.alpha = 1f;
                spineSkill_2.enabled = true;
                spineSkill_2.gameObject.SetActive(true);
                spineSkill_2.Initialize(true);
                // The last stage ends the whole effect when its "_2" finishes, whether or not a
                // break was raised.
                spineSkill_2.AnimationState.SetAnimation(0, animation + "_1", false).Complete += delegate (TrackEntry v)
                {
                    spineSkill_2.AnimationState.SetAnimation(0, animation + "_2", false).Complete += delegate (TrackEntry a)
                    {
                        EndAll();
                    };
                };
            }
        }

        /// <summary>
        /// Overload of the base check that takes the graphic to inspect, so each stage can test its
        /// own child.
        /// </summary>
        public bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            return spine != null && spine.Skeleton != null && spine.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// Hides the three stages, renews the tokens and hides the root canvas, which also
        /// deactivates the default graphic.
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
    }
}
