/*
 * Holds the casting effect graphic and its sound for a cast display, and is extended by
 * CustomizationCast. InitializeUI must run first to find the CastingSound and Spine_Casting
 * children and apply the game-effect sound settings. SetCasttingData or SetChannelingData then
 * records the side, loads the matching skill's effect skeleton and takes its sound clips from that
 * side's skin info. The isCastSet flag they set decides whether HasAnimation can report true.
 * enableFX and Log read the side and the skill ID set through SetSkillID.
 */
using System.Collections.Generic;
using Spine.Unity;
using Utility.Other;
using Utility.Singleton;
using UnityEngine;
using Utility.Localization;

namespace Utility
{
    public class CustomizationCastBase : MonoBehaviour
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Both clips are overwritten by SetCasttingData and SetChannelingData whenever they find
        /// the skill, possibly with null.
        /// </summary>
        public AudioClip castingClip;
        public AudioClip castingClip_loop;

        /// <summary>
        /// Side tag set by the data loaders. enableFX recognises only "1p" and "2p" and returns
        /// false for anything else, including the value before any loader has run.
        /// </summary>
        private string target = "";
        private AudioSource castingSound;
        public SkeletonGraphic spine_Casting;
        
        private int skillID;
        private CanvasGroup canvasGroup;
        /// <summary>
        /// True only when the last matching skill had an effect asset of the kind the loader reads;
        /// HasAnimation requires it. A loader that finds no matching skill leaves it unchanged.
        /// </summary>
        private bool isCastSet = false;
        public void InitializeUI()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            castingSound = Utilities.Select(RootTransformCache, transform, "CastingSound").GetComponent<AudioSource>();
            spine_Casting = Utilities.Select(RootTransformCache, transform, "Spine_Casting").GetComponent<SkeletonGraphic>();

            // Sound settings are read here and again on every PlayCastingSound, so a change in
            // LocalConfig takes effect on the next play.
            bool enabled = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            float volumeDB = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;

            castingSound.mute = !enabled;
            castingSound.volume = volumeDB;

            HideCanvas();
        }

        /// <summary>
        /// Does nothing when castingClip is null, even if a loop clip exists. With loop set and a
        /// loop clip present, the loop clip plays; with loop set but no loop clip, castingClip
        /// plays on repeat.
        /// </summary>
        public void PlayCastingSound(bool loop = false)
        {
            if (castingClip != null)
            {
                bool enabled = Singleton<LocalConfig>.Inst.GetData().GameEffect;
                float volumeDB = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;

                castingSound.mute = !enabled;
                castingSound.volume = volumeDB;

                castingSound.loop = loop;
                castingSound.clip = loop && castingClip_loop != null ? castingClip_loop : castingClip;
                castingSound.Play();
            }
        }

        /// <summary>
        /// Called from HideCanvas, so every hide also silences the casting sound. It clears the
        /// loop flag as well as stopping the source.
        /// </summary>
        public void StopCastingSound()
        {
            if (castingSound != null)
            {
                castingSound.loop = false;
                castingSound.Stop();
            }
        }

        /// <summary>
        /// Starts from the graphic's current asset, so with no skin info or no matching skill the
        /// same asset is passed on and isCastSet keeps its earlier value. A match replaces it with
        /// the cast-time effect asset, which may be null, and takes that skill's sound clips. "1p"
        /// selects the first player and any other target selects the opponent.
        /// </summary>
        public void SetCasttingData(string target, int skillID = 0)
        {
            this.target = target;
            
            var dataAsset = spine_Casting.skeletonDataAsset;
            if (target == "1p")
            {
                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
                if (S != null)
                {
                    foreach (var info in S.SkillSkeletonInfo)
                    {
                        if (info.ID == skillID)
                        {
                            isCastSet = info.CASTTIME_FX_DataAsset != null;
                            dataAsset = info.CASTTIME_FX_DataAsset;
                            castingClip = info.SOUND_CASTTIME_ACT_Clip;
                            castingClip_loop = info.SOUND_CASTTIME_ACT_LOOP_Clip;
                            break;
                        }
                    }
                }
            }
            else
            {

                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
                if (S != null)
                {
                    foreach (var info in S.SkillSkeletonInfo)
                    {
                        if (info.ID == skillID)
                        {
                            isCastSet = info.CASTTIME_FX_DataAsset != null;
                            dataAsset = info.CASTTIME_FX_DataAsset;
                            castingClip = info.SOUND_CASTTIME_ACT_Clip;
                            castingClip_loop = info.SOUND_CASTTIME_ACT_LOOP_Clip;
                            break;
                        }
                    }
                }
            }

            // When SpineReuse.TryReuse reports success, the graphic is left as it is; otherwise
            // the asset is assigned and the skeleton rebuilt with Initialize(true).
            if (SpineReuse.TryReuse(spine_Casting, dataAsset)) return;

            spine_Casting.skeletonDataAsset = dataAsset;
            spine_Casting.Initialize(true);
        }

        /// <summary>
        /// Like SetCasttingData, but it loads the channeling effect asset and returns at the first
        /// matching skill. The callback receives that asset, possibly null, and is invoked only on
        /// a match. Unlike SetCasttingData, nothing is reapplied when there is no match.
        /// </summary>
        public void SetChannelingData(string target, int skillID = 0, System.Action<SkeletonDataAsset> cb = null)
        {
            this.target = target;

            if (target == "1p")
            {
                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
                if (S != null)
                {
                    foreach (var info in S.SkillSkeletonInfo)
                    {
                        if (info.ID == skillID)
                        {
                            isCastSet = info.CHANNELING_FX_DataAsset != null;
                            ApplyCastingDataAsset(info.CHANNELING_FX_DataAsset);
                            castingClip = info.SOUND_CASTTIME_ACT_Clip;
                            castingClip_loop = info.SOUND_CASTTIME_ACT_LOOP_Clip;
                            cb?.Invoke(info.CHANNELING_FX_DataAsset);
                            return;
                        }
                    }
                }
            }
            else
            {
                var S = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
                if (S != null)
                {
                    foreach (var info in S.SkillSkeletonInfo)
                    {
                        if (info.ID == skillID)
                        {
                            isCastSet = info.CHANNELING_FX_DataAsset != null;
                            ApplyCastingDataAsset(info.CHANNELING_FX_DataAsset);
                            castingClip = info.SOUND_CASTTIME_ACT_Clip;
                            castingClip_loop = info.SOUND_CASTTIME_ACT_LOOP_Clip;
                            cb?.Invoke(info.CHANNELING_FX_DataAsset);
                            return;
                        }
                    }
                }                
            }
        }

        /// <summary>
        /// Dereferences spine_Casting without a check, so InitializeUI must run first.
        /// </summary>
        public void SetTimeScale(float timescale)
        {
            spine_Casting.timeScale = timescale;
        }

        public void ShowCanvas()
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1;
            }
        }

        /// <summary>
        /// Disables the graphic, hides the group and stops the sound; Reset and FailAnimation both
        /// end here.
        /// </summary>
        public void HideCanvas()
        {
            spine_Casting.enabled = false;
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0;
            }

            StopCastingSound();
        }
        
        /// <summary>
        /// Goes through GetSpineCasting, so the graphic is enabled even when TryReuse handles the
        /// asset and returns early.
        /// </summary>
        private void ApplyCastingDataAsset(SkeletonDataAsset dataAsset)
        {
            var spine = GetSpineCasting();
            if (SpineReuse.TryReuse(spine, dataAsset))
            {
                return;
            }

            spine.skeletonDataAsset = dataAsset;
            spine.Initialize(true);
        }


        public SkeletonGraphic GetSpineCasting()
        {
            spine_Casting.enabled = true;
            return spine_Casting;
        }

        public void SetSkillID(int skillID)
        {
            this.skillID = skillID;
        }

        public int GetSkillID()
        {
            return skillID;
        }
        
        /// <summary>
        /// Resets the pose before disabling the graphic; callers re-enable it through
        /// GetSpineCasting.
        /// </summary>
        public void ResetCasting()
        {
            SpineReuse.ResetPose(spine_Casting, false);
            spine_Casting.enabled = false;
        }

        /// <summary>
        /// A loaded skeleton still reports false for a skill without the expected effect asset,
        /// because isCastSet is checked first.
        /// </summary>
        public bool HasAnimation(string animationName)
        {
            return  isCastSet && (spine_Casting.Skeleton != null) && spine_Casting.Skeleton.Data.FindAnimation(animationName) != null;
        }

        public void FailAnimation(string animationName)
        {
            Log("查詢不到動畫名稱 : " + animationName);
            HideCanvas();
        }

        public virtual void Reset()
        {
            HideCanvas();
        }

        public void Log(string msg)
        {
            Singleton<EditLog>.Inst.ErrorLog(
                $"Name:{GetType().Name} skillID:{skillID}\n" +
                $"msg:{msg}"
            );
        }

        /// <summary>
        /// Tries the clip for LocalizationMGR's current voice suffix. A missing or null entry falls
        /// back to the "_JP" key, and null is returned when that is absent too.
        /// </summary>
        public  AudioClip GetClip(Dictionary<string, AudioClip> voiceOverClips)
        {
            if (voiceOverClips == null)
            {
                return null;
            }

            if (voiceOverClips.TryGetValue(MonoSingleton<LocalizationMGR>.Inst.CurrentVoiceSuffix,
                    out AudioClip audioClip) && audioClip != null)
            {
                return audioClip;
            }

            voiceOverClips.TryGetValue("_JP", out audioClip);
            return audioClip;
        }

        
        /// <summary>
        /// Looks up the performance row for the side's character skin and the stored skill ID,
        /// using the user's skin for "1p" and the enemy's for "2p". Effects are enabled only when
        /// ENABLE_CHARACTER_FX equals the fixed enabling text; a missing row or any other side
        /// gives false.
        /// </summary>
        public bool enableFX()
        {
            var enable = false;
            if (target == "1p")
            {
                enable = Singleton<SkillPerformanceTable>.Inst.FindDataBySkinAndSkillID(
                    Singleton<GameData>.Inst.UserPlayerData.CharacterSkinID, skillID)?.ENABLE_CHARACTER_FX == "啟用";
            }
            if (target == "2p")
            {
                enable = Singleton<SkillPerformanceTable>.Inst.FindDataBySkinAndSkillID(
                    Singleton<GameData>.Inst.EnemyPlayerData.CharacterSkinID, skillID)?.ENABLE_CHARACTER_FX == "啟用";
            }
            
            return enable;
        }

    }
}
