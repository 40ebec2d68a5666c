/*
 * Decides whether the player must choose a language before launch completes. If the config value
 * is unset (-1), it raises StartSetLanguage and waits for SetLanguageFinish; otherwise it moves
 * straight to Complate. Either way, leaving the state applies the configured language to
 * LocalizationMGR.
 */
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;

namespace Launch
{
    /// <summary>
    /// 語系檢查狀態
    /// </summary>
    public class LanguageCheckState : IState, IEventListener<LaunchEvent>
    {
        const int LanguageUnset = -1;
        public FSState State { get; set; }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {
            // Subscribing comes first, so that a SetLanguageFinish raised in response to
            // StartSetLanguage reaches OnEventTrigger.
            EventMGR.Subscribe<LaunchEvent>(this);

            if (Singleton<LocalConfig>.Inst.GetData().Language == LanguageUnset)
            {
                LaunchEvent.Trigger(LaunchEventType.StartSetLanguage);
            }
            else
            {
                State.Trigger(LaunchState.Complate.ToString());
            }
        }

        /// <summary>
        /// 離開狀態
        /// </summary>
        public void OnExit(string nextState)
        {
            // This runs on every exit, so the language is applied whichever path led out; the
            // unsubscribe pairs with the subscribe in OnEnter.
            MonoSingleton<LocalizationMGR>.Inst.SetLanguage(Singleton<LocalConfig>.Inst.GetData().Language);

            EventMGR.UnSubscribe<LaunchEvent>(this);
        }

        /// <summary>
        /// 執行狀態
        /// </summary>
        public void OnUpdate()
        {

        }

        /// <summary>
        /// 監聽
        /// </summary>
        /// <param name="events">事件</param>
        public void OnEventTrigger(LaunchEvent events)
        {
            if(events.Type == LaunchEventType.SetLanguageFinish)
            {
                State.Trigger(LaunchState.Complate.ToString());
            }
        }
    }
}
