/*
 * Turns combat results into character effect events. Strike reads the skill from SkillTable, picks
 * a hit effect skeleton and sound from the GameSkinCacheData skin of the chosen side, and raises a
 * powerful, normal or buff strike event. Shield scans hit results for the first shield that was
 * broken or lost points and raises BreakShield or HitShield with the effect and sound of the skill
 * that made the shield. The class keeps no state of its own, and Strike and Shield map the 1p and
 * 2p targets to opposite GetSkinInfo arguments.
 */
using System.Collections.Generic;

using Spine.Unity;

using UnityEngine;
using UnityEngine.UI;

using Utility.Singleton;

namespace Utility
{
    public class StrikeMGR
    {
        private const string Target1P = "1p";
        private const string Target2P = "2p";
        /// <summary>
        /// Only checked when skillID is -1; it selects the buff strike events.
        /// </summary>
        private const int BuffIdCounterAttack = -300205;

        public void Strike(int hitStatus, string target, int skillID, int buffID)
        {
            // FindDataByID can return null; in that case only the counter-attack path below can
            // raise an event.
            SkillClass skillClass = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            SkeletonDataAsset dataAsset = null;
            AudioClip clip = null;
            var isDecision = false;
            
            // Matches a non-null skill whose SKILL_TYPE is neither 22 nor 23; for such skills a
            // hit status of 4 or 7, or a skill rank of 4, selects the strike clip instead of the
            // normal hit clip.
            if (skillClass is { SKILL_TYPE: not (22 or 23) })
            {
                if (hitStatus == 4 || hitStatus == 7)
                {
                    isDecision = true;
                }
                else if (skillClass.SKILL_RANK == 4)
                {
                    isDecision = true;
                }
            }

            // With a real skill ID, the asset and clip come from the skin's per-skill entry whose
            // ID matches; if no entry matches, both stay null and the event below still fires with
            // nulls.
            if (skillID != -1)
            {
                if (target == Target1P)
                {
                    // Strike uses GetSkinInfo(false) for 1p and GetSkinInfo(true) for 2p.
                    var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
               
                    if (skinInfo != null)
                    {
                        foreach (GameSkeletonInfo skeletonInfo in skinInfo.SkillSkeletonInfo)
                        {
                            if (skeletonInfo.ID == skillID)
                            {
                                dataAsset = skeletonInfo.HIT_FX_DataAsset;
                                clip = isDecision ? skeletonInfo.SOUND_HIT_STRIKE_Clip : skeletonInfo.SOUND_HIT_NORMAL_Clip;
                                break;
                            }
                        }
                    }
                }

                // This is a separate if, not an else, so a target other than "1p" or "2p" gets no
                // asset on this path.
                if (target == Target2P)
                {
                    var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
               
                    if (skinInfo != null)
                    {
                        foreach (GameSkeletonInfo skeletonInfo in skinInfo.SkillSkeletonInfo)
                        {
                            if (skeletonInfo.ID == skillID)
                            {
                                dataAsset = skeletonInfo.HIT_FX_DataAsset;
                                clip = isDecision ? skeletonInfo.SOUND_HIT_STRIKE_Clip : skeletonInfo.SOUND_HIT_NORMAL_Clip;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // With skillID -1, the skin-level hit asset and clips are used instead of a
                // per-skill entry.
                if (target == Target1P)
                {
                    var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);

                    if (skinInfo != null)
                    {
                        dataAsset = skinInfo.HIT_FX_DataAsset;
                        clip = isDecision ? skinInfo.SOUND_HIT_STRIKE_Clip : skinInfo.SOUND_HIT_NORMAL_Clip;
                    }
                }
                else
                {
                    // This else takes every target other than "1p", not only "2p".
                    var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);

                    if (skinInfo != null)
                    {
                        dataAsset = skinInfo.HIT_FX_DataAsset;
                        clip = isDecision ? skinInfo.SOUND_HIT_STRIKE_Clip : skinInfo.SOUND_HIT_NORMAL_Clip;
                    }
                }
            }

            if (skillClass != null)
            {
                // Types 22 and 23 raise no event, even though the lookup above has already run.
                if (skillClass.SKILL_TYPE == 22 || skillClass.SKILL_TYPE == 23)
                {
                    return;
                }
                
                // Example: hit status 4 at rank 2 raises PowerfulStrike, status 1 at rank 4 also
                // raises PowerfulStrike, and status 1 at rank 2 raises NormalStrike.
                if (hitStatus == 4 || hitStatus == 7)
                {
                    PowerfulStrike(target, skillID, dataAsset, clip);
                }
                else if (skillClass.SKILL_RANK == 4)
                {
                    PowerfulStrike(target, skillID, dataAsset, clip);
                }
                else
                {
                    NormalStrike(target, skillID, dataAsset, clip);
                }
            }
            else if (skillID == -1 && buffID == BuffIdCounterAttack)
            {
                if (hitStatus == 4 || hitStatus == 7)
                {
                    PowerBuffStrike(target, dataAsset, clip);
                }
                else
                {
                    NormalBuffStrike(target, dataAsset, clip);
                }
            }
        }

        /// <summary>
        /// Stops at the first result that raises an event, so each call sends at most one shield
        /// event.
        /// </summary>
        public void Shield(int skillID, string target, List<HitResult> hitResult)
        {
            foreach (HitResult result in hitResult)
            {
                var beforeTmpShieldSkillID = result.BeforeTmpShieldSkillID;
                var skillClass = Singleton<SkillTable>.Inst.FindDataByID(beforeTmpShieldSkillID);
                // Holds the shield skill's SKILL_TYPE, or 0 when the skill is not found, and is
                // sent as skillType.
                var isDecision = 0;

                if (skillClass != null)
                {
                    isDecision = skillClass.SKILL_TYPE;
                }

                // A positive shield value before the hit and -1 after it raises BreakShield.
                if (result.BeforeTmpShield > 0 && result.AffterTmpShield == -1)
                {
                    SkeletonDataAsset dataAsset = null;
                    AudioClip clip = null;

                    if (target == Target1P)
                    {
                        // Shield uses GetSkinInfo(true) for 1p and GetSkinInfo(false) for 2p, the
                        // reverse of Strike.
                        var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
                    
                        if (skinInfo != null)
                        {
                            foreach (GameSkeletonInfo skeletonInfo in skinInfo.SkillSkeletonInfo)
                            {
                                if (skeletonInfo.ID == result.BeforeTmpShieldSkillID)
                                {
                                    dataAsset = skeletonInfo.HIT_SHIELD_FX_DataAsset;
                                    clip = skeletonInfo.SOUND_BREAK_SHIELD_Clip;
                                    break;
                                }
                            }
                        }
                    }
                    
                    if (target == Target2P)
                    {
                        var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
                
                        if (skinInfo != null)
                        {
                            foreach (GameSkeletonInfo skeletonInfo in skinInfo.SkillSkeletonInfo)
                            {
                                if (skeletonInfo.ID == result.BeforeTmpShieldSkillID)
                                {
                                    dataAsset = skeletonInfo.HIT_SHIELD_FX_DataAsset;
                                    clip = skeletonInfo.SOUND_BREAK_SHIELD_Clip;
                                    break;
                                }
                            }
                        }
                    }

                    // The shield effect asset goes into the squelch slot, and hitShield is false.
                    CharacterSkillEvent.Trigger(CharacterSkillEventType.BreakShield, target: target, 
                        hitShield: false, squelchSkeletonDataAsset: dataAsset, soundList: null, audioClip: clip, skillType: isDecision);
                    return;
                }
                else if (result.BeforeTmpShield > 0 && result.AffterTmpShield > 0)
                {
                    // Example: before 50 and after 30 raises HitShield; before 50 and after 50, or
                    // an after value of 0 (which matches neither branch), sends nothing and moves
                    // on to the next result.
                    if (result.AffterTmpShield < result.BeforeTmpShield)
                    {
                        SkeletonDataAsset dataAsset = null;
                        AudioClip clip = null;

                        if (target == Target1P)
                        {
                            var skinInfo= Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
                            if (skinInfo != null)
                            {
                                foreach (GameSkeletonInfo skeletonInfo in skinInfo.SkillSkeletonInfo)
                                {
                                    if (skeletonInfo.ID == result.BeforeTmpShieldSkillID)
                                    {
                                        dataAsset = skeletonInfo.HIT_SHIELD_FX_DataAsset;
                                        // A damaged shield uses the hit-shield sound, where a
                                        // broken shield uses the break-shield sound.
                                        clip = skeletonInfo.SOUND_HIT_SHIELD_Clip;
                                        break;
                                    }
                                }
                            }
                        }
                    
                        if (target == Target2P)
                        {
                            var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
                            if (skinInfo != null)
                            {
                                foreach (GameSkeletonInfo skeletonInfo in skinInfo.SkillSkeletonInfo)
                                {
                                    if (skeletonInfo.ID == result.BeforeTmpShieldSkillID)
                                    {
                                        dataAsset = skeletonInfo.HIT_SHIELD_FX_DataAsset;
                                        clip = skeletonInfo.SOUND_HIT_SHIELD_Clip;
                                        break;
                                    }
                                }
                            }
                        }

                        CharacterSkillEvent.Trigger(CharacterSkillEventType.HitShield, target: target, 
                            hitShield: false, squelchSkeletonDataAsset: dataAsset, soundList: null, audioClip: clip, skillType: isDecision);
                        return;
                    }
                }
            }
        }
        
        /// <summary>
        /// The four helpers only wrap Trigger; all of them put the asset in the powerful-strike
        /// slot, and the two buff variants leave the skill ID at 0.
        /// </summary>
        private void PowerfulStrike(string target, int skillID, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            CharacterSkillEvent.Trigger(CharacterSkillEventType.PowerfulStrike, skillID: skillID, target: target, powerfulStrikeSkeletonDataAsset: dataAsset, audioClip: clip);
        }

        private void NormalStrike(string target, int skillID, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            CharacterSkillEvent.Trigger(CharacterSkillEventType.NormalStrike, skillID: skillID, target: target, powerfulStrikeSkeletonDataAsset: dataAsset, audioClip: clip);
        }

        private void PowerBuffStrike(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            CharacterSkillEvent.Trigger(CharacterSkillEventType.PowerBuffStrike, target: target, powerfulStrikeSkeletonDataAsset: dataAsset, audioClip: clip);
        }

        private void NormalBuffStrike(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            CharacterSkillEvent.Trigger(CharacterSkillEventType.NormalBuffStrike, target: target, powerfulStrikeSkeletonDataAsset: dataAsset, audioClip: clip);
        }
    }
}
