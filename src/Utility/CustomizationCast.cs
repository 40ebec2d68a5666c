/*
 * Plays the pre-skill casting animation on the casting graphic inherited from
 * CustomizationCastBase, and implements CustomizationCastInterface. Casting picks a side from the
 * animation name, loads that skill's cast-time effect data and records the skill ID. It then
 * optionally plays casting audio and a rank voice, and runs a start animation that hands over to a
 * looping end animation. CastingSkill does the same with the channeling effect data, continuing
 * inside the callback it passes to SetChannelingData. Skill IDs whose decimal text starts with "4"
 * also trigger rank audio and effect events through CharacterSkillEvent when enableFX allows.
 */
using System;
using Spine;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    public class CustomizationCast : CustomizationCastBase, CustomizationCastInterface
    {
        private const string PLAYER_1P = "1p";
        private const string PLAYER_2P = "2p";
        /// <summary>
        /// Compared with the first character of the skill ID's decimal text. For example, 4012
        /// gives '4' and matches, while 1402 gives '1' and does not.
        /// </summary>
        private const string SKILL_FIRST_DIGIT_RANK = "4";
        private const string ANIMATION_KEY_TOP = "top";
        private const string ANIMATION_CAST_TIME_TOP_PREFIX = "cast_time_top_";
        private const int CAST_TIME_INSTANT = 0;
        
        public void Initialize()
        {
            InitializeUI();
        }

        public void Casting(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio)
        {
            // The side is chosen before SetSkillID. enableFX, used later by the audio and rank
            // steps, reads the skill ID field, so SetSkillID must stay ahead of those steps.
            string target = DetermineTargetAndSetData(startAnimation, skillID);
            
            SetSkillID(skillID);
            
            // HasAnimation also returns false when the skill has no cast-time effect asset, so
            // such skills end here with a logged failure and a hidden canvas.
            if (!HasAnimation(startAnimation))
            {
                FailAnimation(startAnimation);
                return;
            }

            if (isAudio)
            {
                HandleCastingAudio(skillID, target);
            }

            TryTriggerRankCastSpine(startAnimation, target, skillID, releaseID);
            PlayCastingSequence(startAnimation, endAnimation);
        }
        
        public  void CastingDefault(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio)
        {
            Casting(skillID, releaseID, startAnimation, endAnimation, isAudio);
        }

        public void CastingSkill(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio)
        {
            // Checks for "2p" first, whereas Casting checks for "1p". A name containing neither
            // goes to the first player here and to the second player in Casting.
            string target = startAnimation.Contains(PLAYER_2P) ? PLAYER_2P : PLAYER_1P;
            // The callback runs only when the side's skin info has an entry for this skill. A null
            // asset on that entry resets the display; no entry at all leaves the callback unrun.
            SetChannelingData(target, skillID,v=>
            {
               if (v != null)
                {
                    if (HasAnimation(startAnimation))
                    {
                        PlayCastingSequence(startAnimation, endAnimation);
                    }
                    else
                    {
                        FailAnimation(startAnimation);
                    }
                }
                else
                {
                    Reset();
                }
            });
        }

        public void EndCasting(int skillID, string animation)
        {
            // Ignores end requests for any skill other than the one last stored by SetSkillID.
            if (skillID != GetSkillID())
            {
                return;
            }

            if (HasAnimation(animation))
            {
                ResetCasting();
                if (GetSpineCasting().AnimationState != null)
                {
                    GetSpineCasting().AnimationState.SetAnimation(0, animation, false);
                }

                // Disables the graphic, zeroes the group alpha and stops the casting sound
                // straight after the end animation is set.
                HideCanvas();
            }
            else
            {
                FailAnimation(animation);
            }
        }

        /// <summary>
        /// Hides the casting display for whatever release ID is passed.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, Action cb = null)
        {
            HideCanvas();
        }

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }


        private string DetermineTargetAndSetData(string startAnimation, int skillID)
        {
            if (startAnimation.Contains(PLAYER_1P))
            {
                SetCasttingData(PLAYER_1P, skillID);
                return PLAYER_1P;
            }
            else
            {
                SetCasttingData(PLAYER_2P, skillID);
                return PLAYER_2P;
            }
        }

        private void HandleCastingAudio(int skillID, string target)
        {
            SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            
            // A skill of type 10 with a cast time of CAST_TIME_INSTANT gets the looping casting
            // sound; every other skill plays it once.
            if (skill.SKILL_TYPE == 10 && skill.CAST_TIME == CAST_TIME_INSTANT)
            {
                PlayCastingSound(true);
            }   
            else
            {
                PlayCastingSound();
            }
            
            // The rank voice needs both an ID starting with "4" and enableFX, which reads the
            // target and skill ID fields set earlier in Casting.
            if (skillID.ToString()[0].ToString() == SKILL_FIRST_DIGIT_RANK && enableFX())
            {
                AudioClip rankSkillVoiceClip = GetRankSkillVoiceClip(skillID, target);
                if (rankSkillVoiceClip != null)
                {
                    CharacterSkillEvent.Trigger(CharacterSkillEventType.CastSkillRankAudio, 0, 0, 0, 0, false, target, false,
                        null, null, null, null, null, null, null, null, null, null, null, rankSkillVoiceClip);
                }
            }
        }

        
        /// <summary>
        /// Returns the voice clip of the first skin entry that has this skill ID and at least one
        /// clip, chosen by GetClip for the current language. It returns null when there is no skin
        /// info or no such entry.
        /// </summary>
        private AudioClip GetRankSkillVoiceClip(int skillID, string target)
        {
            bool isPlayer1 = (target == PLAYER_1P);
            GameSkinInfo info = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(isPlayer1);
            
            if (info == null)
                return null;

            foreach (GameSkeletonInfo skill in info.SkillSkeletonInfo)
            {
                if (skill.SOUND_VOICE_Clips != null && skill.ID == skillID && skill.SOUND_VOICE_Clips.Count > 0)
                {
                    return GetClip(skill.SOUND_VOICE_Clips);
                }
            }

            return null;
        }
        
        private void TryTriggerRankCastSpine(string startAnimation, string target, int skillID, int releaseID)
        {
            if (skillID.ToString()[0].ToString() != SKILL_FIRST_DIGIT_RANK)
                return;
            
            // Takes the third underscore-separated segment of the start animation. For example,
            // "a_b_top_1p" yields "top", which fires the rank effect event with the prefix plus
            // the side, here "cast_time_top_1p".
            string animationName = startAnimation.Split("_")[2];
            if (animationName == ANIMATION_KEY_TOP && enableFX())
            {
                CharacterSkillEvent.Trigger(
                    CharacterSkillEventType.CastSkillRankFx,
                    0,
                    skillID,
                    releaseID,
                    0,
                    false,
                    target,
                    false,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    ANIMATION_CAST_TIME_TOP_PREFIX + target,
                    null
                );
            }
        }

        /// <summary>
        /// ResetCasting disables the graphic after the canvas is shown, and the next
        /// GetSpineCasting call enables it again before the animation is set. The start animation
        /// plays once. Its Complete handler then swaps in the end animation on loop, or logs and
        /// hides when the end animation is missing.
        /// </summary>
        private void PlayCastingSequence(string startAnimation, string endAnimation)
        {
            GetSpineCasting().gameObject.SetActive(true);
            ShowCanvas();
            ResetCasting();
            
            GetSpineCasting().AnimationState.SetAnimation(0, startAnimation, false).Complete += (entry =>
            {
                if (HasAnimation(endAnimation))
                {
                    ResetCasting();
                    GetSpineCasting().AnimationState.SetAnimation(0, endAnimation, true);
                }
                else
                {
                    FailAnimation(endAnimation);
                }
            });
        }
    }
}
