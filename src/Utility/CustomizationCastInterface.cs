/*
 * Declares the casting operations a cast component exposes, implemented by CustomizationCast on
 * top of CustomizationCastBase. Reset has an empty default body, and CustomizationCast satisfies
 * it with the base class's public virtual Reset.
 */
using System;
using Spine;
using Spine;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    public interface CustomizationCastInterface
    {
        public void Initialize();
        public void Casting(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio);
        public void CastingDefault(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio);
        public void CastingSkill(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio);
        public void EndCasting(int skillID, string animation);
        public void DestroyByReleaseID(int releaseID, Action cb = null);
        public void Reset(){}
        public void SetAnimtaionTimeScale(float timeScale);
    }
}
