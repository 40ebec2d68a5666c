/*
 * Launch state that listens to LaunchEvent only while it is active, subscribing when the state is
 * entered.
 */
using Utility;
using UnityEngine;
using Utility.Event;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;

namespace Launch
{
    /// <summary>
    /// 讀取Addressable狀態
    /// </summary>
    public class LoadAddressableCheckState : IState, IEventListener<LaunchEvent>
    {
        public FSState State { get; set; }


        /// <summary>
        /// 監聽
        /// </summary>
        /// <param name="events">事件</param>
        public void OnEventTrigger(LaunchEvent events)
        {
            var type = events.Type;
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            EventMGR.Subscribe<LaunchEvent>(this);

        }

        /// <summary>
        /// 離開狀態
        /// </summary>
        public void OnExit(string nextState)
        {
            // Unsubscribing here stops this listener from receiving LaunchEvent after the machine
            // has left the state.
            EventMGR.UnSubscribe<LaunchEvent>(this);
        }

        /// <summary>
        /// 執行狀態
        /// </summary>
        public void OnUpdate()
        {

        }
    }
}
