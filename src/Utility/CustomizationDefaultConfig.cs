/*
 * Holds the inspector-wired Spine graphics and audio sources for one character side, together with
 * the default behaviour behind them. InitializeUI loads that side's skin data asset into the
 * default, casting and win/lose graphics and records which ones were loaded. HasAnimation reports
 * false for every name until the default graphic is loaded. GameStart clears isFinish, plays the
 * intro and then asks for idle through CharacterSkillEvent, and hits do the same once their
 * one-shot animation completes. Win, Tie and Lose play the voice clips loaded at initialisation,
 * and Again hides all three graphics.
 */
using UnityEngine;
using Spine.Unity;
using DG.Tweening;
using SuperScrollView;
using System;
using Spine;
using Utility.Singleton;
using Utility.Other;

namespace Utility 
{
    public class CustomizationDefaultConfig : MonoBehaviour
    {

        /// <summary>
        /// Hit sets this to "Hit", and its completion handler sends Idle only while the value is
        /// non-empty. Clearing it before the hit ends therefore stops the return to idle.
        /// </summary>
        public string closeAnimationName = "";

        /// <summary>
        /// Used only as a prefix in Log output.
        /// </summary>
        public int _releaseID;
        public SkeletonGraphic spine_Default;
        public SkeletonGraphic spine_Casting;
        public SkeletonGraphic spine_WinLose;
        public SkeletonGraphic spine_LoseEffect;
        public RectTransform rect_LoseEffect;
        public AudioSource audioSource;
        public AudioSource audioVO;
        private AudioClip winClip;
        private AudioClip tieClip;
        private AudioClip loseClip;
        /// <summary>
        /// Set true by the result handlers in subclasses and reset only by GameStart, so after a
        /// match ends Idle, Hit, ShieldHit and Status stay blocked until the next start.
        /// </summary>
        public bool isFinish;
        /// <summary>
        /// Each flag turns true when its graphic receives a data asset in InitializeUI and is never
        /// reset in this class. isDeaultSet also guards HasAnimation.
        /// </summary>
        private bool isDeaultSet;
        private bool isCastSet;
        private bool isWinLoseSet;
        public virtual void InitializeUI(string target)
        {   
            // For both sources, mute is the inverse of GameEffect and volume is GameEffectVolume.
            bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
            audioSource.mute = !soundState;
            audioSource.volume = soundvalue;
            audioVO.mute = !soundState;
            audioVO.volume = soundvalue;

            // 1p reads the user's skin info and 2p calls GetSkinInfo(false); any other target
            // leaves the clips and graphics as they were.
            if (target == "1p")
            {
                winClip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.SOUND_WIN_Clip;
                tieClip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.SOUND_LOSE_Clip;
                loseClip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.SOUND_LOSE_Clip;

                // All three graphics get the same Character_DataAsset and are rebuilt with
                // Initialize(true). A null asset leaves that graphic and its flag unchanged.
                if (Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.Character_DataAsset != null)
                {
                    spine_Default.skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.Character_DataAsset;
                    spine_Default.Initialize(true);
                    isDeaultSet = true;
                }

                if (Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.Character_DataAsset != null)
                {
                    spine_Casting.skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.Character_DataAsset;
                    spine_Casting.Initialize(true);
                    isCastSet = true;
                }
                if (Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.Character_DataAsset != null)
                {
                    spine_WinLose.skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.Character_DataAsset;
                    spine_WinLose.Initialize(true);
                    isWinLoseSet = true;
                }
            }


            if (target == "2p")
            {
                winClip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.SOUND_WIN_Clip;
                tieClip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.SOUND_LOSE_Clip;
                loseClip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.SOUND_LOSE_Clip;

                if (Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.Character_DataAsset != null)
                {
                    spine_Default.skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.Character_DataAsset;
                    spine_Default.Initialize(true);
                    isDeaultSet = true;
                }

                if (Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.Character_DataAsset != null)
                {
                    spine_Casting.skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.Character_DataAsset;
                    spine_Casting.Initialize(true);
                    isCastSet = true;
                }
                if (Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.Character_DataAsset != null)
                {
                    spine_WinLose.skeletonDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.Character_DataAsset;
                    spine_WinLose.Initialize(true);
                    isWinLoseSet = true;
                }

                if(target == "2p"){
                    // For a Monster or Faker enemy account, the skin name comes from
                    // GameData.MonsterSkin(). initialSkinName is read when a graphic initialises,
                    // and these graphics were initialised above, so the name applies at their next
                    // Initialize(true).
                    if (Singleton<GameData>.Inst.EnemyPlayerData.Account == "Monster" || Singleton<GameData>.Inst.EnemyPlayerData.Account == "Faker")
                    {
                        spine_Default.initialSkinName = Singleton<GameData>.Inst.MonsterSkin();
                        spine_Casting.initialSkinName = Singleton<GameData>.Inst.MonsterSkin();
                        spine_WinLose.initialSkinName = Singleton<GameData>.Inst.MonsterSkin();
                    }
                }

            }

            // Bind runs only for graphics that received a data asset.
            if(isDeaultSet)
            {
                CharacterFormSkin.Bind(spine_Default, target);
            }

            if(isCastSet)
            {
                CharacterFormSkin.Bind(spine_Casting, target);
            }

            if(isWinLoseSet)
            {
                CharacterFormSkin.Bind(spine_WinLose, target);
            }
        }
        
        public virtual void GameStart(string target)
        {   
            isFinish = false;
            // For example, target "2p" looks for "2p_game_start" on the default graphic.
            string playAnimation = target + "_game_start";
            if (HasAnimation(playAnimation))
            {
                if(target == "1p"){
                    bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
                    float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
                    audioVO.mute = !soundState;
                    audioVO.volume = soundvalue;
                    audioVO.clip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo()?.SOUND_STARTIN_Clip;
                }
                if(target == "2p"){
                    bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
                    // The 2p intro voice plays at one fifth of the setting, so a volume of 0.5
                    // gives 0.1.
                    float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume * 0.2f;
                    audioVO.mute = !soundState;
                    audioVO.volume = soundvalue;
                    audioVO.clip = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false)?.SOUND_STARTIN_Clip;
                }
                audioVO.Play();
                spine_Default.gameObject.SetActive(true);
                ResetDefault();
                // ResetDefault clears track 0 and Initialize(true) then rebuilds the skeleton, so
                // the intro starts from the setup pose.
                spine_Default.Initialize(true);
                spine_Default.AnimationState.SetAnimation(0, playAnimation, false).Complete += delegate (Spine.TrackEntry obj)
                {
                    // Idle is requested only after the intro finishes.
                    CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: target);
                };
            }
            else
            {
                FailAnimation(playAnimation);
                // A missing intro is logged and idle is requested at once, so the side still
                // reaches its idle loop.
                CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: target);
            }
        }
        public virtual void Idle(string animation, string endAnimation)
        {   
            if (isFinish) {
                return;
            }
            // Idle loops and uses ResetDefaultPose, whereas Hit only clears the track.
            if (HasAnimation(animation))
            {
                spine_Default.gameObject.SetActive(true);
                ResetDefaultPose();
                spine_Default.AnimationState.SetAnimation(0, animation, true);
            }
            else
            {
                FailAnimation(animation);
            }
        }

        public virtual void Casting(string startAnimation, string endAnimation, bool isAudio = false, int skillID = 0)
        {   
        }

        public virtual void PlayWin(string target)
        {
        }

        public virtual void PlayTie(string target)
        {
        }

        public virtual void PlayLose(string target)
        {
        }

        public void Win()
        {
            bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
            audioVO.mute = !soundState;
            audioVO.volume = soundvalue;
            audioVO.loop = false;
            audioVO.clip = winClip;
            audioVO.Play();
        }

        public void Tie()
        {   
            bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
            audioVO.mute = !soundState;
            audioVO.volume = soundvalue;
            audioVO.loop = false;
            audioVO.clip = tieClip;
            audioVO.Play();
        }

        public void Lose()
        {   
            bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
            audioVO.mute = !soundState;
            audioVO.volume = soundvalue;
            audioVO.loop = false;
            audioVO.clip = loseClip;
            audioVO.Play();
        }

        public virtual void Again()
        {   
            spine_Casting.gameObject.SetActive(false);
            spine_Default.gameObject.SetActive(false);
            spine_WinLose.gameObject.SetActive(false);
        }
        
        public virtual void Hit(string animation)
        {   
            string target;
            if (isFinish) {
                return;
            }
            if (HasAnimation(animation))
            {
                closeAnimationName = "Hit";
                // The side is the text before the first underscore, so "2p_hit" gives "2p"; the
                // completion handler captures this value.
                var results = animation.Split('_');
                target = results[0];
                spine_Default.gameObject.SetActive(true);
                ResetDefault();
                spine_Default.AnimationState.SetAnimation(0, animation, false).Complete += delegate (Spine.TrackEntry obj)
                {
                    if(closeAnimationName != "")
                    {
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: target);
                    }
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        public virtual void ShieldHit(string animation)
        {
            if (isFinish) {
                return;
            }
            if (HasAnimation(animation))
            {
                spine_Default.gameObject.SetActive(true);
                ResetDefault();
                spine_Default.AnimationState.SetAnimation(0, animation, false).Complete += delegate (Spine.TrackEntry obj)
                {
                    // When the shield-hit animation ends, the side named before the first
                    // underscore returns to idle, as after a hit.
                    CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: animation.Split('_')[0]);
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }
        
        public virtual void Status(string animation,bool loop = true)
        {
            if (isFinish) {
                return;
            }
            if (HasAnimation(animation))
            {
                spine_Default.gameObject.SetActive(true);
                ResetDefaultPose();
                // loop defaults to true, and passing false plays the status animation once with no
                // follow-up request.
                spine_Default.AnimationState.SetAnimation(0, animation, loop);
            }
            else
            {
                FailAnimation(animation);
            }
        }
        
        public virtual void Clear()
        {   
            // Clearing track 0 before hiding means the next show does not resume the old
            // animation.
            ResetDefault();
            spine_Default.gameObject.SetActive(false);
        }
        
        public virtual void SetAnimtaionTimeScale(float timescale)
        {
            // spine_WinLose and spine_LoseEffect keep their own time scale.
            spine_Default.timeScale = timescale;
            spine_Casting.timeScale = timescale;
        }

        //FUNC ---------------------------------------
        protected void ResetDefaultPose()
        {
            // IsValid is checked first, so SpineReuse.ResetPose is called only on a built graphic.
            // If either check fails, a full Initialize(true) rebuilds the graphic.
            if (spine_Default.IsValid && SpineReuse.ResetPose(spine_Default, true))
            {
                return;
            }

            spine_Default.Initialize(true);
        }

        private void ResetDefault()
        {   
            // Skipped when the graphic has no animation state yet. Unlike ResetDefaultPose, this
            // leaves the skeleton's pose as it is.
            if(spine_Default.AnimationState != null){
                spine_Default.AnimationState.ClearTrack(0);
            }
        }
        private bool HasAnimation(string animationName)
        {
            // Short-circuits on isDeaultSet, so before any data asset is loaded every name reports
            // missing without touching Skeleton.
            return isDeaultSet && spine_Default.Skeleton.Data.FindAnimation(animationName) != null;
        }
        private void FailAnimation(string animationName)
        {
            Log("查詢不到動畫名稱 : " + animationName);
        }
        private void Log(string msg)
        {
            // Each error is prefixed with _releaseID.
            Singleton<EditLog>.Inst.ErrorLog($"|releaseID:{_releaseID} {msg}");
        }
    }
}
