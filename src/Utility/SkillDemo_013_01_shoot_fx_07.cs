/*
 * Plays a channelled skill effect as one delayed two-part Spine clip on a child graphic. After the
 * first CHANNELING_SKILL offset, "<animation>_1" plays, then "<animation>_2", and completion of
 * the second part ends the effect. Initialize finds two children and gives them the skeleton data
 * from InitializeUI. Skill shows the canvas and starts the async SkillAnimation without awaiting
 * it. EndAll hides the children and the canvas and swaps in new cancellation sources, which also
 * stops a delay still pending from another run.
 */
using UnityEngine;
using System.Collections.Generic;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using Spine;
using System.Threading;

namespace Utility
{
    public class SkillDemo_013_01_shoot_fx_07 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        /// <summary>
        /// Cancels and disposes all three sources on destroy, so a pending delay in SkillAnimation
        /// does not resume afterwards.
        /// </summary>
        private void OnDestroy()
        {
            CancelAndDisposeToken(ref startToken);
            CancelAndDisposeToken(ref stepToken_0);
            CancelAndDisposeToken(ref stepToken_1);
        }

        /// <summary>
        /// Clears the field through ref after disposing, so repeated calls on the same field do
        /// nothing.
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
        /// spineSkill_0 maps to the child "Spine_Skill_1" and spineSkill_1 to "Spine_Skill_2".
        /// </summary>
        SkeletonGraphic spineSkill_0;
        SkeletonGraphic spineSkill_1;
        public CanvasGroup canvasGroup_0;
        public CanvasGroup canvasGroup_1;

        bool isRank4=false;

        string animation_end;

        AudioClip bgClip;

        #region interface

        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            // Each child supplies both its SkeletonGraphic and its CanvasGroup; both groups start
            // at alpha 0.
            spineSkill_0 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<SkeletonGraphic>();
            spineSkill_1 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<SkeletonGraphic>();
            canvasGroup_0 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_1").GetComponent<CanvasGroup>();
            canvasGroup_1 = Utility.Other.Utilities.Select(RootTransformCache, transform, "Spine_Skill_2").GetComponent<CanvasGroup>();
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;

            // Gives the skeleton data loaded by InitializeUI to the default graphic and both child
            // graphics. Each child graphic also takes the current Spine time scale before being
            // rebuilt.
            InitializeUI(skillid, target, layer, skeletonDataAsset => {
                GetSpineDefault().skeletonDataAsset=skeletonDataAsset;
                GetSpineDefault().Initialize(true);

                spineSkill_0.skeletonDataAsset = skeletonDataAsset;
                spineSkill_0.timeScale = GetSpineTimeScale();
                spineSkill_0.Initialize(true);

                spineSkill_1.skeletonDataAsset = skeletonDataAsset;
                spineSkill_1.timeScale = GetSpineTimeScale();
                spineSkill_1.Initialize(true);
            }, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }

        bool isBreak=false;
        /// <summary>
        /// Only the "middle" layer runs the effect. The base name is
        /// "&lt;layer&gt;_&lt;target&gt;", and SkillAnimation appends "_1" and "_2" to it.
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
                // The canvas is shown here, before the delay, so it is visible while
                // SkillAnimation waits.
                ShowCanvas();
                List<int> durationList = new List<int>();
                // Collects the second value of each CHANNELING_SKILL entry as a millisecond
                // offset.
                foreach (var item in skillClass.CHANNELING_SKILL)
                {
                    durationList.Add(item[1]);
                }

                SkillAnimation(durationList, animation, isAudio).Forget();
            }
        }

        /// <summary>
        /// Reads only durations[0], so one entry is enough: for [300, 800] the clip starts after
        /// 300 ms. Cancelling stepToken_0, which EndAll does, ends the wait before anything plays.
        /// </summary>
        private async UniTaskVoid SkillAnimation(List<int> durations, string animation, bool isAudio)
        {
            await UniTask.Delay(durations[0], cancellationToken: stepToken_0.Token);
            // Both parts are played on spineSkill_0, but only the presence of the "_1" part is
            // checked before starting.
            if (HasAnimation(spineSkill_0, animation + "_1"))
            {
                canvasGroup_0.alpha = 1;
                spineSkill_0.gameObject.SetActive(true);
                spineSkill_0.enabled = true;
                spineSkill_0.Initialize(true);
                // The inner handler is attached to the TrackEntry of the "_2" part, so EndAll
                // waits for both parts to finish in sequence.
                spineSkill_0.AnimationState.SetAnimation(0, animation + "_1", false).Complete+=delegate(TrackEntry v)
                {
                    spineSkill_0.AnimationState.SetAnimation(0, animation + "_2", false).Complete+=delegate(TrackEntry a)
                    {
                        canvasGroup_0.alpha = 0;
                        EndAll();
                    };
                };

                // Sound for the shown clip, in addition to the sound Skill played at the start.
                if (isAudio)
                {
                    PlaySkillSource(false);
                }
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
        /// Hides and disables both child graphics, resets their alpha, replaces the cancellation
        /// sources and hides the canvas.
        /// </summary>
        private void EndAll()
        {
            spineSkill_0.gameObject.SetActive(false);
            spineSkill_1.gameObject.SetActive(false);
            spineSkill_0.enabled = false;
            spineSkill_1.enabled = false;
            canvasGroup_0.alpha = 0;
            canvasGroup_1.alpha = 0;
            ResetCancelToke();
            HideCanvas();
        }

        private CancellationTokenSource startToken = new CancellationTokenSource();
        private CancellationTokenSource stepToken_0 = new CancellationTokenSource();
        private CancellationTokenSource stepToken_1 = new CancellationTokenSource();

        /// <summary>
        /// Cancels each source before disposing it, then creates fresh ones, so later delays always
        /// have a live token.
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

            startToken = new CancellationTokenSource();
            stepToken_0 = new CancellationTokenSource();
            stepToken_1 = new CancellationTokenSource();
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        /// <summary>
        /// For a matching release ID, sets isBreak and runs the callback at once; the effect itself
        /// keeps playing.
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

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
        #endregion
    }
}
