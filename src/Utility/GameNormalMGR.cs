/*
 * Listens for launch events. When the event that starts loading the game content arrives, it
 * initializes the battle canvas UI and then marks the Game launch phase as complete.
 */
using UnityEngine;
using Utility.Event;

namespace Utility
{
    public class GameNormalMGR : BaseUIController, IEventListener<LaunchEvent>
    {
        public GameCanvasController actorScript;

        public void OnEventTrigger(LaunchEvent events)
        {
            if (events.Type == LaunchEventType.StartLoadGameAddressable)
            {
                CloneGame();
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscribing here and unsubscribing in UnregisterEvent keeps the listener registered
            // only while this controller is.
            EventMGR.Subscribe<LaunchEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LaunchEvent>(this);
        }
        /// <summary>
        /// 初始化戰鬥畫面UI，並回報載入進度
        /// </summary>
        private void CloneGame()
        {
            // 戰鬥主管理器執行初始化
            if (actorScript != null)
            {
                actorScript.InitializeUI();
            }
            // Progress is reported as finished even when actorScript is not assigned.
            LaunchProgress.Report(LaunchPhase.Game, 1f);
        }
    }
}
