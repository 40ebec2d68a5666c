/*
 * Plays animations on a SkeletonGraphic child and limits its update mode: the mode stays at
 * UpdateMode.Nothing while idle or disabled, and Play switches it to FullUpdate. For a non-looping
 * animation, the Complete handler drops back to Nothing when the track finishes; a looping one
 * keeps FullUpdate until the object is disabled.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 角色Spine
    /// </summary>
    public class CharacterSpine : CharacterModule
    {
        /// <summary>
        /// Passed to Utilities.Select when finding the weapon skeleton child.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        void Awake()
        {
            Initialization();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            _character = gameObject.GetComponent<Character>();
            _spine = Utilities.Select(RootTransformCache, transform, "spine_weapon").GetComponent<SkeletonGraphic>();
            if (_spine != null)
            {
                // Starts idle so the skeleton does no work until Play is called.
                _spine.updateWhenInvisible = UpdateMode.Nothing;
            }
        }
        /// <summary>
        /// Spine播放
        /// </summary>
        /// <param name="animName"></param>
        /// <param name="isLoop"></param>
        public void Play(string animName, bool isLoop = false)
        {
            if (_spine == null) return;
            _spine.updateWhenInvisible = UpdateMode.FullUpdate;
            // Track 0 replaces whatever animation is currently playing there.
            var track = _spine.AnimationState.SetAnimation(0, animName, isLoop);
            if (!isLoop)
            {
                // Only one-shot tracks get the handler, so looping ones keep FullUpdate.
                track.Complete += OnWeaponAnimComplete;
            }
        }

        void OnWeaponAnimComplete(TrackEntry a)
        {
            if (_spine == null) return;
            _spine.updateWhenInvisible = UpdateMode.Nothing;
        }
        
        /// <summary>
        /// 武器畫示隱藏
        /// </summary>
        private void OnDisable()
        {
            // Disabling always returns the skeleton to no updates, covering looping animations
            // that never reset it.
            if (_spine == null) return;
            _spine.updateWhenInvisible = UpdateMode.Nothing;
        }
        
        /// <summary>
        /// callback
        /// </summary>
        /// <param name="trackEntry"></param>
        void OnComplete(TrackEntry trackEntry)
        {
            _completeAction?.Invoke(_character);
        }
        
        #region Variables
        /// <summary>
        /// 角色類型
        /// </summary>
        private Character _character;
        /// <summary>
        /// 物件
        /// </summary>
        private SkeletonGraphic _spine;
        /// <summary>
        /// Complete
        /// </summary>
        private Action<Character> _completeAction;
        #endregion
    }
}
