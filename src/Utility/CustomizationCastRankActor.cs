/*
 * Drives a one-shot Spine effect on spine_Eye and two audio sources for one side of a match.
 * InitializeUI must run first: it finds the child AudioSources and the SkeletonGraphic and applies
 * the effect-sound settings, and IsPlaying, PlayVoiceOverSource and Eye use what it stores. Eye
 * picks 1p or 2p from the animation name and finds that side's skill skeleton for the skill ID. It
 * loads that skeleton into the graphic and plays the animation once with the rank clip, then hides
 * the graphic and raises ShowTopBackground when the animation completes. When either the skeleton
 * or the animation is missing, an Idle event is sent for the side instead.
 */
using System.Collections.Generic;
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
    public class CustomizationCastRankActor : MonoBehaviour
    {
        /// <summary>
        /// Optional; when left null, Eye plays the animation without sound.
        /// </summary>
        public AudioClip rankClip;
        private AudioSource rankSound;
        private SkeletonGraphic spine_Eye;
        private AudioSource voiceOverSoure;
        /// <summary>
        /// The same dictionary is passed to every Utilities.Select lookup in InitializeUI.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public void InitializeUI()
        {   
            // Child names are matched exactly as spelled here, including RankSoure and
            // VoiceOverSoure, and GetComponent is called on each result directly.
            rankSound = Utilities.Select(RootTransformCache, transform, "RankSoure").GetComponent<AudioSource>();
            spine_Eye = Utilities.Select(RootTransformCache, transform, "Spine_Eye").GetComponent<SkeletonGraphic>();
            voiceOverSoure = Utilities.Select(RootTransformCache, transform, "VoiceOverSoure").GetComponent<AudioSource>();
            // For both sources, mute is the inverse of the GameEffect toggle and volume is
            // GameEffectVolume as stored.
            bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
            voiceOverSoure.mute = !soundState;
            voiceOverSoure.volume = soundvalue;
            rankSound.mute = !soundState;
            rankSound.volume = soundvalue;
         }

        public bool IsPlaying()
        {
            return voiceOverSoure.isPlaying;
        }
        public void PlayVoiceOverSource(AudioClip voiceOverClip = null)
        {   
            // A null clip is ignored, and any voice-over already playing keeps playing.
            if(voiceOverClip != null)
            {
                // Settings are read again on every play, so a change made after InitializeUI still
                // applies.
                bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
                float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
                voiceOverSoure.mute = !soundState;
                voiceOverSoure.volume = soundvalue;
                voiceOverSoure.loop = false;
                // Assigning a new clip and calling Play restarts the source, which cuts off a
                // voice-over already in progress.
                voiceOverSoure.clip = voiceOverClip;
                voiceOverSoure.Play();
            }
        }

        public void Eye(string animation, int skillID, int releaseID)
        {
            // Any name without "1p" counts as 2p, so a name with neither tag still gives "2p".
            string player = animation.Contains("1p") ? "1p" : "2p";

            SkeletonDataAsset skeletonDataAsset = null;
            if (player == "1p")
            {
                // The first SkillSkeletonInfo entry whose ID equals skillID supplies the effect
                // skeleton, and the 2p branch does the same with GetSkinInfo(false).
                var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo();
                if (skinInfo != null)
                {
                    foreach (var info in skinInfo.SkillSkeletonInfo)
                    {
                        if (info.ID == skillID)
                        {
                            skeletonDataAsset = info.SHOOT_FX_DataAsset;
                            break;
                        }
                    }
                }
            }
            else
            {
                var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(false);
                if (skinInfo != null)
                {
                    foreach (var info in skinInfo.SkillSkeletonInfo)
                    {
                        if (info.ID == skillID)
                        {
                            skeletonDataAsset = info.SHOOT_FX_DataAsset;
                            break;
                        }
                    }
                }
            }

            if (skeletonDataAsset != null)
            {
                // The asset is assigned and the graphic re-initialised only when
                // SpineReuse.TryReuse reports that it could not reuse the current skeleton.
                if (!SpineReuse.TryReuse(spine_Eye, skeletonDataAsset))
                {
                    spine_Eye.skeletonDataAsset = skeletonDataAsset;
                    spine_Eye.Initialize(true);
                }

                // The name is looked up on the skeleton just loaded, so it must exist in that
                // skill's data.
                if (HasRankAnimation(animation))
                {
                    //聲音
                    if (rankClip != null)
                    {   
                        bool soundState = Singleton<LocalConfig>.Inst.GetData().GameEffect;
                        float soundvalue = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
                        rankSound.mute = !soundState;
                        rankSound.volume = soundvalue;
                        rankSound.loop = false;
                        rankSound.clip = rankClip;
                        rankSound.Play();
                    }
                    
                    spine_Eye.gameObject.SetActive(true);
                    // The Complete handler is attached to the new TrackEntry from this call, so
                    // handlers from earlier calls do not fire again. The graphic is hidden only
                    // after the one-shot animation finishes.
                    spine_Eye.AnimationState.SetAnimation(0, animation, false).Complete += delegate (Spine.TrackEntry obj)
                    {
                        GameBackgroundEvent.Trigger(GameBackgroundEventType.ShowTopBackground);
                        spine_Eye.gameObject.SetActive(false);
                    };

                }
                else
                {   
                    FailRankAnimation(animation, player);                    
                }
            }
            else
            {   
                //找不到就播待機動作,避免角色固定結束動作
                CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target:player);
            }
        }
        public void SetAnimationTimeScale(float timeScale)
        {
            // This does nothing until InitializeUI has assigned spine_Eye.
            if (spine_Eye != null)
            {
                spine_Eye.timeScale = timeScale;
            }
        }

        //FUNC ---------------------------------------
        private bool HasRankAnimation(string animationName)
        {
            // This is an exact-name lookup, and it returns false when spine_Eye is unset.
            return spine_Eye != null && spine_Eye.Skeleton.Data.FindAnimation(animationName) != null;
        }
        private void FailRankAnimation(string animationName, string target)
        {   
            //找不到就播待機動作,避免角色固定結束動作
            Log("查詢不到動畫名稱 : " + animationName);
            CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target:target);
        }
        //FUNC ---------------------------------------
        private void Log(string msg)
        {
            // Errors go through EditLog prefixed with the runtime type name, so a subclass is
            // reported under its own type.
            Singleton<EditLog>.Inst.ErrorLog("Name:" + GetType().Name + "\nmsg:" + msg);
        }
    }
}
