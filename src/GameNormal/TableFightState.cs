using UnityEngine;
using Utility;
using Utility.FSM;

namespace GameNormal
{
    /// <summary>
    /// 對戰桌狀態-戰鬥狀態
    /// </summary>
    public class TableFightState : IState
    {

        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public TableFightState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary> 
        public void OnEnter(string prevState)
        {
            // Unlike the setup states, entering triggers nothing. The machine stays here until
            // TableResult, Idle or Uninstall is triggered from outside.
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
        /// 進入桌子 註冊 監聽器
        /// </summary>
        private void Register()
        {
        }

    }
}
