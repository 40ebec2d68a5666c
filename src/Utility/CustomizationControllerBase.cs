/*
 * Declares a MonoBehaviour whose members are all virtual no-op hooks for character and skill
 * animation control: casting, shields, hits, status, clearing, reset, ultimates, time scale and
 * voice-over. A subclass overrides only the hooks it uses. Any other call returns without effect,
 * GetSkillID yields 0 and GetState yields false.
 */
using UnityEngine;

namespace Utility
{
    public class CustomizationControllerBase : MonoBehaviour
    {   
        /// <summary>
        /// cast defaults to false, so callers that pass only a skill ID get the non-cast form.
        /// </summary>
        public virtual void InitializeUI(int skillID , bool cast = false)
        {
        }

        public virtual void InitializeActionUI(int skillID)
        {
        }

        public virtual void InitializeCastUI()
        {
        }

        public virtual void InitializeSkillUI(int skillID,string layer,string target)
        {
        }
        //Character
 
        public virtual void Idle(string animation)
        {
        }

        /// <summary>
        /// Casting and CastingSkill take the same arguments, so which one a caller uses decides
        /// which override runs.
        /// </summary>
        public virtual void Casting(int skillID,int releaseID, string startAnimation, string endAnimation, bool isAudio)
        {
        }

        public virtual void CastingSkill(int skillID,int releaseID, string startAnimation, string endAnimation, bool isAudio)
        {
        }

        /// <summary>
        /// target and layer default to null, so an override must handle both being absent.
        /// </summary>
        public virtual void CastingAction(int skillID,int releaseID, string target = null, string layer = null)
        {
        }

        public virtual void EndCasting(int skillID, string animation)
        {
        }

        public virtual void EndCastingAction(int skillID, string animation)
        {
        }

        public virtual void Hit(string animation)
        {
        }

        public virtual void ShieldHit(string animation)
        {
        }

        public virtual void Status(string animation,bool loop = true) { }

        public virtual void Clear()
        {
        }

        public virtual void Eye(string animation,int skillID,int releaseID)
        {
        }
        //Skill

        public virtual void Skill(int skillID, int releaseID, bool isAudio , string layer , string target)
        {
        }

        public virtual void SkillAction(int skillID, int releaseID, string target = null)
        {
        }

        /// <summary>
        /// The base keeps no shield state, so EndShield and EndShieldAction have nothing to stop
        /// unless they are overridden.
        /// </summary>
        public virtual void Shield(int skillID, string startAnimation, string loopAnimation,string endAnimation, int duration, int releaseID , bool isAudio)
        {
        }

        public virtual void EndShield(int skillID)
        {
        }

        public virtual void ShieldAction(int skillID, string startAnimation, string loopAnimation,string endAnimation, int duration, int releaseID  , bool isAudio)
        {

        }

        public virtual void EndShieldAction(int skillID)
        {

        }

        /// <summary>
        /// The base never invokes cb, so a caller waiting for the callback gets it only from an
        /// override that calls it.
        /// </summary>
        public virtual void DestroyByReleaseID(int releaseID, string breakType , System.Action cb = null)
        {
        }

        //reset
        public virtual void Reset()
        {
        }

        //ultimate
        public virtual void CheckUltimate()
        {

        }

        public virtual void UltimateEnd()
        {
        }
        public virtual void StopEndAnimation()
        {
        }
        public virtual void SetAnimtaionTimeScale(float timeScale)
        {
        }
        public virtual void AudioVO(int skillID,string audioName)
        {

        }
        public virtual void SetSkillID(int skillID)
        {
        }
        /// <summary>
        /// 0 is returned whenever no override tracks a skill ID.
        /// </summary>
        public virtual int GetSkillID()
        {
            return 0;
        }
        public virtual bool GetState()
        {
            return false;
        }

        //FUNC---------------------------
        public void Log(string msg)
        {
        }
    }
}
