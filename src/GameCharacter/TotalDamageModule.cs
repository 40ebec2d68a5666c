/*
 * Plays a scale pulse on the character's CharacterScale module with ID 0, growing it to 1.5 with a
 * duration of 1, and resets that module when the pulse completes. Each DoScale refreshes the
 * shared token before starting, and the unregistered state leaves no listener behind.
 */
using System.Threading;
using DG.Tweening;
using UnityEngine;
using Utility;
using Utility.Other;

namespace GameCharacter
{
    /// <summary>
    /// 总伤害数模块
    /// </summary>
    public class TotalDamageModule : CharacterModule
    {
        /// <summary>
        /// 协同取消实例
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// 设置缩放动画
        /// </summary>
        /// <returns></returns>
        public void DoScale()
        {
            if (!Authorized)
            {
                return;
            }
            
            // If there is no matching module, nothing plays and the token is left unchanged.
            CharacterScale iconScale = GetCharacterScale();
            
            if(iconScale == null)
            {
                return;
            }

            // 取消之前的协同
            UniTaskExtension.RefreshToken(ref _cts);
            
            // 设置缩放终点 和 持续时间
            iconScale.SetTargetPoint(new Vector3(1.5f, 1.5f, 1.5f));
            iconScale.SetDuration(1f);
            
            // 播放缩放动画
            iconScale.DoScale(_cts);
        }

        /// <summary>
        /// 绑定事件监听
        /// </summary>
        public override void RegisterEvent()
        {
            base.RegisterEvent();
            
            // With no ID-0 scale module, no listener is attached here and none is removed in
            // UnregisterEvent.
            GetCharacterScale()?.OnComplete.AddListener(OnScaleTxtComplete);
        }

        /// <summary>
        /// 解绑事件监听
        /// </summary>
        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            GetCharacterScale()?.OnComplete.RemoveListener(OnScaleTxtComplete);
        }

        /// <summary>
        /// 重置字串缩放
        /// </summary>
        /// <param name="character"></param>
        private void OnScaleTxtComplete(Character character)
        {
            // Resets the module after each completed pulse so the next DoScale starts from its
            // reset state.
            GetCharacterScale()?.ResetModule();
        }
        
        /// <summary>
        /// 获得角色伸缩效果模块
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private CharacterScale GetCharacterScale(int id = 0)
        {
            // Returns the first module whose ID matches, or null; every caller in this class uses
            // the default ID of 0.
            foreach (var characterScale in Character.FindModules<CharacterScale>())
            {
                if (characterScale.CharacterModuleID == id)
                {
                    return characterScale;
                }
            }
            
            return null;
        }

        /// <summary>
        /// 获得角色倒数计时器模块
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private CharacterCountDown GetCharacterCountDown(int id = 0)
        {
            foreach (var characterScale in Character.FindModules<CharacterCountDown>())
            {
                if (characterScale.CharacterModuleID == id)
                {
                    return characterScale;
                }
            }
            
            return null;
        }
    }
}
