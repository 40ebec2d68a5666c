/*
 * Drives two Spine UI graphics, a casting one and a skill one, found under this object as children
 * named Spine_Casting and Spine_Skill. Each child has its own CanvasGroup, and the root object has
 * one as well. InitializeUI must run first: it fills the graphic and group fields and hides
 * everything, and several members use those fields without null checks. Callers load a character's
 * skeleton data for "1p" or the other side, then fetch a graphic, which re-enables it, to play
 * animations on track 0, and later hide or clear them. The stored skill and release IDs tag log
 * messages, and the release ID gates DestroyUI.
 */
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using Utility.Other;
using Utility.Singleton;
using UnityEngine;
using Utility;
using DG.Tweening;

namespace Utility
{
    public class CustomizationActionBase : MonoBehaviour
    {
        /// <summary>
        /// Passed to every Utilities.Select lookup in InitializeUI along with the child name. Being
        /// readonly, the same dictionary instance lasts for the component's lifetime.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private SkeletonGraphic spine_Casting;
        private SkeletonGraphic spine_Skill;
        private int skillID;
        private int releaseID;

        private CanvasGroup canvasGroup;
        private CanvasGroup skillCanvasGroup;
        private CanvasGroup castCanvasGroup;
        public void InitializeUI()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            // The same child is selected twice so that the SkeletonGraphic and the CanvasGroup
            // come from one object; the skill graphic below follows the same pattern.
            spine_Casting = Utilities.Select(RootTransformCache, transform, "Spine_Casting").GetComponent<SkeletonGraphic>();
            castCanvasGroup = Utilities.Select(RootTransformCache, transform, "Spine_Casting").GetComponent<CanvasGroup>();
            spine_Skill = Utilities.Select(RootTransformCache, transform, "Spine_Skill").GetComponent<SkeletonGraphic>();
            skillCanvasGroup = Utilities.Select(RootTransformCache, transform, "Spine_Skill").GetComponent<CanvasGroup>();

            // Leaves both graphics disabled and the root group transparent until a caller shows
            // them.
            HideCanvas();
        }

        /// <summary>
        /// Re-enables the renderer on each call, because HideCanvas, HideCasting and ResetCasting
        /// disable it; fetching the graphic is what makes it draw again.
        /// </summary>
        public SkeletonGraphic GetSpineCasting()
        {
            spine_Casting.enabled = true;
            return spine_Casting;
        }

        public SkeletonGraphic GetSpineSkill()
        {
            spine_Skill.enabled = true;
            return spine_Skill;
        }

        /// <summary>
        /// Lets a completion handler tell whether its entry is still the one on track 0 of the
        /// skill graphic. It returns false once the track has been cleared or given a new
        /// animation, or when the graphic is inactive.
        /// </summary>
        protected bool IsSkillTrackPlaying(TrackEntry entry)
        {
            if (entry == null || spine_Skill == null || !spine_Skill.isActiveAndEnabled)
            {
                return false;
            }

            if (spine_Skill.AnimationState == null)
            {
                return false;
            }

            return spine_Skill.AnimationState.GetCurrent(0) == entry;
        }

        public void SetSkillID(int skillID)
        {
            this.skillID = skillID;
        }

        public void SetReleaseID(int releaseID)
        {
            this.releaseID = releaseID;
        }

        public int GetSkillID()
        {
            return skillID;
        }

        public int GetReleaseID()
        {
            return releaseID;
        }

        /// <summary>
        /// Disables the graphic before resetting the pose through SpineReuse, so it stays hidden
        /// until GetSpineCasting is called again.
        /// </summary>
        public void ResetCasting()
        {
            spine_Casting.enabled = false;
            ResetPose(spine_Casting);
        }

        public void ResetSkill()
        {
            spine_Skill.enabled = false;
            ResetPose(spine_Skill);
        }

        /// <summary>
        /// Only raises the root alpha; the graphics themselves stay disabled until they are fetched
        /// through GetSpineCasting or GetSpineSkill.
        /// </summary>
        public void ShowCanvas()
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1;
            }
        }

        /// <summary>
        /// Tolerates being called before InitializeUI because each field is null-checked. It
        /// disables both graphics as well as zeroing the root alpha.
        /// </summary>
        public void HideCanvas()
        {
            if (spine_Casting != null) spine_Casting.enabled = false;
            if (spine_Skill != null) spine_Skill.enabled = false;
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0;
            }
        }

        public void ShowCasting()
        {
            if (castCanvasGroup != null)
            {
                castCanvasGroup.alpha = 1;
            }
        }

        public void HideCasting()
        {
            if (spine_Casting != null) spine_Casting.enabled = false;
            if (castCanvasGroup != null)
            {
                castCanvasGroup.alpha = 0;
            }
        }

        public void ShowSkill()
        {
            if (skillCanvasGroup != null)
            {
                skillCanvasGroup.alpha = 1;
            }
        }

        public void HideSkill()
        {

            if (spine_Skill != null) spine_Skill.enabled = false;
            if (skillCanvasGroup != null)
            {
                skillCanvasGroup.alpha = 0;
            }
        }

        /// <summary>
        /// Checks the casting skeleton only; HasSkillAnimation covers the skill graphic. Any
        /// missing link in the chain, such as no skeleton data loaded, yields false rather than an
        /// exception.
        /// </summary>
        public bool HasAnimation(string animationName)
        {
            return (spine_Casting != null)
                && (spine_Casting.Skeleton != null)
                && (spine_Casting.Skeleton.Data != null)
                && spine_Casting.Skeleton.Data.FindAnimation(animationName) != null;
        }

        public bool HasSkillAnimation(string animationName)
        {
            return (spine_Skill != null)
                && (spine_Skill.Skeleton != null)
                && (spine_Skill.Skeleton.Data != null)
                && spine_Skill.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// Logs the missing name through Log, then hides both graphics and the root group.
        /// </summary>
        public void FailAnimation(string animationName)
        {
            Log("查詢不到動畫名稱 : " + animationName);
            HideCanvas();
        }

        /// <summary>
        /// Resets both poses first, then hides the root and both child groups, so everything ends
        /// disabled with alpha 0 at every level.
        /// </summary>
        public void ClearConfig()
        {
            ResetCasting();
            ResetSkill();
            HideCanvas();
            HideCasting();
            HideSkill();
        }

        /// <summary>
        /// Unlike ClearConfig, this does not reset poses. It clears track 0 of each graphic so a
        /// pending animation stops, and it leaves the child group alphas as they were.
        /// </summary>
        public void ResetConfig()
        {
            HideCanvas();

            if (spine_Casting != null && spine_Casting.AnimationState != null)
                spine_Casting.AnimationState.ClearTrack(0);

            if (spine_Skill != null && spine_Skill.AnimationState != null)
                spine_Skill.AnimationState.ClearTrack(0);
        }

        /// <summary>
        /// Acts only when the ID matches the one stored by SetReleaseID, so a late teardown from an
        /// older release is ignored. For example, with 7 stored, DestroyUI(6) does nothing, while
        /// DestroyUI(7) hides and clears both graphics.
        /// </summary>
        public void DestroyUI(int _releaseID)
        {
            if (releaseID == _releaseID)
            {
                HideSkill();
                if (spine_Casting != null && spine_Casting.AnimationState != null)
                    spine_Casting.AnimationState.ClearTrack(0);

                if (spine_Skill != null && spine_Skill.AnimationState != null)
                    spine_Skill.AnimationState.ClearTrack(0);

                HideCanvas();
            }
        }

        public void SetTimeScale(float timescale)
        {
            if (spine_Casting != null) spine_Casting.timeScale = timescale;
            if (spine_Skill != null) spine_Skill.timeScale = timescale;
        }

        /// <summary>
        /// Target "1p" selects the first player's skin info; any other string, including null,
        /// selects the other side. With no skin info or no character data asset, the method returns
        /// before the graphic is enabled.
        /// </summary>
        public void SetCastingDataAsset(string target)
        {
            SkeletonDataAsset data = null;
            if (target == "1p")
            {
                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
                data = S?.Character_DataAsset;
            }
            else
            {
                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
                data = S?.Character_DataAsset;
            }

            if (data == null) return;

            SkeletonGraphic spine = GetSpineCasting();
            ApplyCharacterDataAsset(spine, data);
            CharacterFormSkin.Bind(spine, target);
        }

        /// <summary>
        /// Same lookup as SetCastingDataAsset, but applied to the skill graphic. The callback
        /// receives the data asset only when one was found and applied.
        /// </summary>
        public void SetSkeletonDataAsset(string target,System.Action<SkeletonDataAsset> callback = null)
        {
            SkeletonDataAsset data = null;
            if (target == "1p")
            {
                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
                data = S?.Character_DataAsset;
            }
            else
            {
                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
                data = S?.Character_DataAsset;
            }

            if (data == null) return;

            SkeletonGraphic spine = GetSpineSkill();
            ApplyCharacterDataAsset(spine, data);
            CharacterFormSkin.Bind(spine, target);
            callback?.Invoke(data);
        }

        /// <summary>
        /// When the graphic already holds this asset and is valid, only the pose is reset and no
        /// rebuild happens. A different asset clears initialSkinName first, so a skin name from the
        /// previous skeleton is not applied during Initialize(true). The rebuild also runs when the
        /// asset is unchanged but the graphic is not valid.
        /// </summary>
        private static void ApplyCharacterDataAsset(SkeletonGraphic spine, SkeletonDataAsset dataAsset)
        {
            if (spine.skeletonDataAsset == dataAsset && spine.IsValid)
            {
                ResetPose(spine);
                return;
            }

            if (spine.skeletonDataAsset != dataAsset)
            {
                spine.initialSkinName = null;
            }

            spine.skeletonDataAsset = dataAsset;
            spine.Initialize(true);
        }

        private static void ResetPose(SkeletonGraphic spine)
        {
            SpineReuse.ResetPose(spine, false);
        }

        /// <summary>
        /// Reports through EditLog's ErrorLog, prefixed with the concrete type name and the current
        /// skill and release IDs.
        /// </summary>
        public void Log(string msg)
        {
            Singleton<EditLog>.Inst.ErrorLog(
                $"Name:{GetType().Name} skillID:{skillID} releaseID:{releaseID}\n" +
                $"msg:{msg}"
            );
        }
    }
}
