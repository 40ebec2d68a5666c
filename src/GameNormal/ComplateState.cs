using UnityEngine;
using Utility.FSM;

namespace GameNormal
{
    /// <summary>
    /// 進入遊戲完成狀態
    /// </summary>
    public class ComplateState : IState
    {
        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public ComplateState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            // Moves on to Idle as soon as it is entered, so setup ends in Idle without waiting.
            // SetState also allows Uninstall from here.
            State.Trigger(GameNormalState.Idle.ToString());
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

        /// <summary>
        /// 註冊 監聽
        /// </summary>
        private void Register()
        {
        }
    }
}
