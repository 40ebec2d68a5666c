/*
 * Gives other code one entry point to the skill presentation on this object. Most methods forward
 * to the SkillController component, reached through GetController as a
 * CustomizationControllerBase. When no controller is found, forwarded calls do nothing and queries
 * fall back to 0 or false. A few members instead read or configure a CustomizationAction component
 * on the same object directly. InitializeSkillUI alone routes through shootFxActor, and it
 * initializes the controller only from the callback it passes there.
 */
using System;
using Spine;
using Spine.Unity;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class CustomizationActor : MonoBehaviour
    {
        public ShootFxActor shootFxActor;
        public void SetSkillID(int id)
        {
        }

        public int GetSkillID()
        {
            return GetController()?.GetSkillID() ?? 0;
        }

        public bool GetState()
        {
            return GetController()?.GetState() ?? false;
        }

        public void InitializeActionUI(int skillID = 0)
        {
            GetController()?.InitializeActionUI(skillID);
        }

        public void InitializeCastUI()
        {
            GetController()?.InitializeCastUI();
        }

        /// <summary>
        /// Looks up the SHOOT_FX entry for this skill in the chosen side's skin info; "1p" selects
        /// the first player and any other target selects the opponent. A missing skin info or no
        /// matching skill leaves v null, and that null is still handed to AddInterface.
        /// </summary>
        public void InitializeSkillUI(int skillID, string layer, string target)
        {
            var v = "";
            if (target == "1p")
            {
                v = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true)?.SkillSkeletonInfo.Find(x=>x.ID == skillID)?.SHOOT_FX;
            }
            else
            {
                v = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.SkillSkeletonInfo.Find(x=>x.ID == skillID)?.SHOOT_FX;
            }
            // SetSkillID runs before InitializeSkillUI, and both run only when this callback
            // fires. If shootFxActor is null, neither call happens and the controller's skill UI
            // is never initialized.
            shootFxActor?.AddInterface(v,()=>{
                GetController()?.SetSkillID(skillID);
                GetController()?.InitializeSkillUI(skillID, layer, target);
            });
        }

        public void Idle(string animation)
        {
            GetController()?.Idle(animation);
        }

        public void Casting(string startAnimation, string endAnimation, bool isAudio = false, int skillID = 0,
            int releaseID = 0)
        {
            // The controller takes the IDs first, so the arguments are reordered here; the default
            // IDs of 0 are passed through unchanged.
            GetController()?.Casting(skillID, releaseID, startAnimation, endAnimation, isAudio);
        }

        public void CastingSkill(string startAnimation, string endAnimation, bool isAudio = false, int skillID = 0,
            int releaseID = 0)
        {
            GetController()?.CastingSkill(skillID, releaseID, startAnimation, endAnimation, isAudio);
        }

        public void CastingAction(int skillID = 0, int releaseID = 0, string target = null, string layer = null)
        {
            GetController()?.CastingAction(skillID, releaseID, target, layer);
        }

        public void SkillAction(int skillID = 0, int releaseID = 0, string target = null)
        {
            GetController()?.SkillAction(skillID, releaseID, target);
        }

        public void EndCasting(int skillID, string animation)
        {
            GetController()?.EndCasting(skillID, animation);
        }

        public void EndAction(int skillID, string animation)
        {
            // Maps onto the controller's EndCastingAction, not EndCasting.
            GetController()?.EndCastingAction(skillID, animation);
        }

        public void Hit(string animation)
        {
            GetController()?.Hit(animation);
        }

        public void ShieldHit(string animation)
        {
            GetController()?.ShieldHit(animation);
        }

        public void Status(string animation, bool loop = true)
        {
            GetController()?.Status(animation, loop);
        }

        public void Clear()
        {
            GetController()?.Clear();
        }

        public void Eye(string animation, int skillID, int releaseID)
        {
            GetController()?.Eye(animation, skillID, releaseID);
        }

        public void Skill(int skillID, int releaseID, bool isAudio = false, string layer = null, string target = null)
        {
            GetController()?.Skill(skillID, releaseID, isAudio, layer, target);
        }

        public void Shield(int skillID, string startAnimation, string loopAnimation, string endAnimation, int duration,
            int releaseID, bool isAudio = false)
        {
            GetController()?.Shield(skillID, startAnimation, loopAnimation, endAnimation, duration, releaseID, isAudio);
        }

        public void EndShield(int skillID)
        {
            GetController()?.EndShield(skillID);
        }

        public void ShieldAction(int skillID, string startAnimation, string loopAnimation, string endAnimation,
            int duration, int releaseID, bool isAudio = false)
        {
            GetController()
                ?.ShieldAction(skillID, startAnimation, loopAnimation, endAnimation, duration, releaseID, isAudio);
        }

        public void EndShieldAction(int skillID)
        {
            GetController()?.EndShieldAction(skillID);
        }

        public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
        {
            GetController()?.DestroyByReleaseID(releaseID, breakType, cb);
        }

        public void Reset()
        {
            GetController()?.Reset();
        }

        public void CheckUltimate()
        {
            GetController()?.CheckUltimate();
        }

        public void UltimateEnd()
        {
            GetController()?.UltimateEnd();
        }

        public void StopEndAnimation()
        {
            GetController()?.StopEndAnimation();
        }

        public void SetAnimationTimeScale(float timeScale)
        {
            // Forwards to the controller method spelled SetAnimtaionTimeScale.
            GetController()?.SetAnimtaionTimeScale(timeScale);
        }

        /// <summary>
        /// Reads the CustomizationAction component directly instead of going through the
        /// controller; with no such component it reports false.
        /// </summary>
        public bool IsActionActPlaying()
        {
            var action = GetComponent<CustomizationAction>();
            return action != null && action.IsActPlaying;
        }

        public bool IsActionStarted()
        {
            var action = GetComponent<CustomizationAction>();
            return action != null && action.ActionStarted;
        }

        /// <summary>
        /// Assigns the callback to the action's OnActComplete; when no CustomizationAction is
        /// attached, the callback is dropped.
        /// </summary>
        public void SetActionActComplete(Func<bool> callback)
        {
            var action = GetComponent<CustomizationAction>();
            if (action != null)
            {
                action.OnActComplete = callback;
            }
        }

        /// <summary>
        /// Sets the action's UseActQueue flag; a missing CustomizationAction makes this a no-op.
        /// </summary>
        public void SetActionActQueue(bool enable)
        {
            var action = GetComponent<CustomizationAction>();
            if (action != null)
            {
                action.UseActQueue = enable;
            }
        }

        public void AudioVO(int skillID = 0, string audioName = null)
        {
            GetController()?.AudioVO(skillID, audioName);
        }

        /// <summary>
        /// Any exception from GetComponent is caught and turned into null, which the callers'
        /// null-conditional calls treat as no controller.
        /// </summary>
        private CustomizationControllerBase GetController()
        {
            try
            {
                return GetComponent<SkillController>();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
