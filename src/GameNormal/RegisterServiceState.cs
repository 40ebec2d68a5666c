using UnityEngine;
using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 註冊服務狀態
    /// </summary>
    public class RegisterServiceState : IState
    {

        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public RegisterServiceState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            // Enter and exit are logged with the type name, so state changes can be followed in
            // the log.
            Debugs.StateLog(GetType().Name, "[onEnter]");

            // Entering passes straight on to Addressable. No work of its own happens here.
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
        /// 註冊 監聽器
        /// </summary>
        private void Register()
        {
        }

        /// <summary>
        /// 測試
        /// </summary>
        private void Test()
        {
            
        }

    }
}
