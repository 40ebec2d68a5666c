using UnityEngine;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 閒置狀態
    /// </summary>
    public class IdleState : IState
    {

        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public IdleState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            // Idle only logs. Leaving it needs a TableFight, TableResult or Uninstall trigger from
            // elsewhere, such as QuitRoom in GameNormalSystem.
            Debugs.StateLog(GetType().Name, "[onEnter]");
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
        /// 註冊 監聽
        /// </summary>
        private void Register()
        {
        }
    }
}
