using System;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Forwards DoDiscordStateAPI to the server and reports through DiscordStateResponseEvent.
    /// </summary>
    public class DiscordStateAPI : APIBase<DiscordStateConfig, InitializeArgs, DiscordStateResponseData>,
                             IWebRequestPost<DiscordStateRequestData>,
                             IDestroyable, IEventListener<DiscordStateRequestEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            // DoDiscordStateAPI events are not received until this runs; OnDestroyEvent removes the
            // subscription.
            EventMGR.Subscribe<DiscordStateRequestEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<DiscordStateRequestEvent>(this);
        }


        public void CallAPI(DiscordStateRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        /// <summary>
        /// Other request types are ignored.
        /// </summary>
        public void OnEventTrigger(DiscordStateRequestEvent events)
        {
            switch (events.Type)
            {
                case DiscordStateRequestEventType.DoDiscordStateAPI:
                    CallAPI(events.DiscordStateRequestData);
                    break;
            }
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(DiscordStateResponseData data)
        {
            base.OnComplete(data);
            Response = data;
            // No response field is checked before reporting Complete; listeners must read the
            // data.
            DiscordStateResponseEvent.Trigger(DiscordStateResponseEventType.OnDiscordStateComplete, data);
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            // Listeners get null here, never response data.
            DiscordStateResponseEvent.Trigger(DiscordStateResponseEventType.OnDiscordStateFailed, null);
            Reset();
        }
    }
}
