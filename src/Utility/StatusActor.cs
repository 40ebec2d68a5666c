/*
 * Plays one non-looping animation from a given Spine asset on this object's SkeletonGraphic. It
 * ends through Finish when the animation completes, when the asset or animation is missing, or
 * when Stop is called. Finish hands the actor back to the caller's callback, or destroys its
 * GameObject when no callback was given.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using Spine.Unity;
using Public.Tools;
using Utility.Singleton;
using Utility.Other;
using Utility.ServiceLocator;

namespace Utility
{
    /// <summary>
    /// Status Effects：以指定的 Spine 資源一次性播放指定動畫，播完後回呼；沒有回呼時自行銷毀。
    /// </summary>
    public class StatusActor : MonoBehaviour
    {
        
        private AudioSource _audioSource;

        private SkeletonGraphic _spine;

        private System.Action<StatusActor> _onFinished;

        public void InitializeUI()
        {

        }

        /// <summary>
        /// 播放指定資源與動畫。
        /// 若指定資源上找不到指定動畫，log 警告後直接結束，避免 AnimationState.SetAnimation 丟例外。
        /// </summary>
        public void StartPlay(SkeletonDataAsset skeletonDataAsset, string animationName, string clipName = null, SoundListSO soundList = null, Action<StatusActor> onFinished = null)
        {
            // Stored first so that the early exits below still report to the caller.
            _onFinished = onFinished;

            if (skeletonDataAsset == null)
            {
                Finish();
                return;
            }

            if (_spine == null)
            {
                _spine = GetComponent<SkeletonGraphic>();
            }

            // When TryReuse returns false, the asset is assigned and the skeleton rebuilt.
            if (!SpineReuse.TryReuse(_spine, skeletonDataAsset))
            {
                _spine.skeletonDataAsset = skeletonDataAsset;
                _spine.Initialize(true);
            }

            // The null-conditional chain also catches a skeleton or skeleton data that failed to
            // build, not only a missing animation name.
            if (_spine.Skeleton?.Data?.FindAnimation(animationName) == null)
            {
                Debug.LogWarning($"[StatusActor] Animation not found: {animationName}");
                Finish();
                return;
            }

            _spine.AnimationState.SetAnimation(0, animationName, false).Complete += (_) =>
            {
                Finish();
            };
        }

        /// <summary>
        /// 立即停止播放並結束。
        /// </summary>
        public void Stop()
        {
            if (_spine != null && _spine.AnimationState != null)
            {
                _spine.AnimationState.ClearTracks();
            }

            Finish();
        }

        /// <summary>
        /// The callback is cleared before it is invoked, so it runs at most once per StartPlay. It
        /// receives the actor so the caller decides its fate; without it, the object destroys
        /// itself.
        /// </summary>
        private void Finish()
        {
            System.Action<StatusActor> onFinished = _onFinished;
            _onFinished = null;

            if (onFinished != null)
            {
                onFinished.Invoke(this);
                return;
            }

            Destroy(gameObject);
        }
        
        private void PlayAudio(string clipName, SoundListSO soundList)
        {
            ClipInfo sound = soundList.ReadData(clipName);
            _audioSource.loop = false;
            _audioSource.clip = sound.Clip;
            _audioSource.Play();
        }
    }
}
