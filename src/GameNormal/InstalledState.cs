/*
 * First state of the normal-mode entry chain: on entering, it logs, registers GamePacketHandler
 * with GameNormalServiceLocator, and then triggers Addressable.
 */
using QUAMEDOR;
using UnityEngine;
using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 安裝狀態
    /// </summary>
    public class InstalledState : IState
    {

        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public InstalledState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            Debugs.StateLog(GetType().Name, "[onEnter]");

            // The handler is registered before the transition so that it exists for the states
            // that follow; UnInstallState later fetches it, calls OnDestroyEvent on it, and
            // unregisters it.
            RegisterTool();
           
            State.Trigger(GameNormalState.Addressable.ToString());
        }

        /// <summary>
        /// 離開狀態
        /// </summary>
        public void OnExit(string nextState)
        {
            Debugs.StateLog(GetType().Name, "[onExit]");
        }

        /// <summary>
        /// 執行狀態
        /// </summary>
        public void OnUpdate()
        {

        }

        /// <summary>
        /// 安裝 註冊 監聽器
        /// </summary>
        private void Register()
        {
        }


        /// <summary>
        /// 註冊工具
        /// </summary>
        private void RegisterTool()
        {
            MonoSingleton<GameNormalServiceLocator>.Inst.Register<GamePacketHandler>();
        }
    }
}
