/*
 * Launch state that, on entry, unregisters every service held by LaunchServiceLocator; it does
 * nothing on exit or update and triggers no further transition.
 */
using UnityEngine;
using Utility;
using Utility.FSM;
using Utility.Singleton;
using Addressables = UnityEngine.AddressableAssets.Addressables;

namespace Launch
{
    /// <summary>
    /// 反安裝狀態
    /// </summary>
    public class UnInstallState : IState
    {

        public FSState State { get; set; }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            MonoSingleton<LaunchServiceLocator>.Inst.UnregisterAll();
        }

        /// <summary>
        /// 離開狀態
        /// </summary>
        public void OnExit(string nextState)
        {

        }

        /// <summary>
        /// 執行狀態
        /// </summary>
        public void OnUpdate()
        {

        }
    }

}
