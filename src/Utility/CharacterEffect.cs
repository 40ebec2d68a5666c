using System;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 角色特效
    /// </summary>
    public class CharacterEffect: CharacterModule
    {
        /// <summary>
        /// Completed action
        /// </summary>
        public Action<CharacterEffect> CompleteAction;
        
        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            _ps = GetComponent<ParticleSystem>();
            _mainModule = _ps.main;
            // The Callback stop action makes Unity send OnParticleSystemStopped to this object's
            // scripts, and that raises CompleteAction.
            _mainModule.stopAction = ParticleSystemStopAction.Callback;
        }

        /// <summary>
        /// 設置位置
        /// </summary>
        /// <param name="target"></param>
        public void SetPosition(Vector3 target)
        {
            this.transform.position = target;
        }

        /// <summary>
        /// Callback when system stopped
        /// </summary>
        private void OnParticleSystemStopped()
        {
            // Passes itself so a listener can tell which effect finished.
            CompleteAction?.Invoke(this);
        }

        #region Variables
        /// <summary>
        /// 粒子
        /// </summary>
        [SerializeField] ParticleSystem _ps;
        /// <summary>
        /// 主模組
        /// </summary>
        ParticleSystem.MainModule _mainModule;
        #endregion
    }
}
