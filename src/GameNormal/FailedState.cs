using UnityEngine;
using Utility;
using Utility.FSM;

namespace GameNormal
{
    /// <summary>
    /// 進入遊戲失敗狀態
    /// </summary>
    public class FailedState : IState
    {
        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary> 
        public FailedState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            // Failure has no handling of its own. Entering passes straight to Uninstall, the only
            // transition SetState gives Failed, so the room is still torn down.
            State.Trigger(GameNormalState.Uninstall.ToString());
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
        /// 進入失敗 註冊
        /// </summary>
        private void Register()
        {
        }       
    }
}
