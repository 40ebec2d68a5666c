using UnityEngine;
using Utility.FSM;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 讀取Addressable狀態
    /// </summary>
    public class AddressableState : IState
    {
        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public AddressableState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            // Entering hands on to Complate at once. Per SetState, the only other way out of this
            // state is Failed.
            State.Trigger(GameNormalState.Complate.ToString());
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
        /// 註冊
        /// </summary>
        private void Register()
        {
        }
    }
}
