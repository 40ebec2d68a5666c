using UnityEngine;
using Utility;
using Utility.FSM;

namespace GameNormal
{
    /// <summary>
    /// 對戰桌狀態-結果狀態
    /// </summary>
    public class TableResultState : IState
    {

        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public TableResultState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            // Stays here until Idle or Uninstall is triggered from outside. SetState gives no
            // direct way back to TableFight.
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
        /// 對戰桌結果 註冊 監聽器
        /// </summary>
        private void Register()
        {
        }

    }
}
