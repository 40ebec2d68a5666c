using System;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Forwards DoDiscordLoginAPI to the server and reports through DiscordLoginResponseEvent.
    /// </summary>
    public class DiscordLoginAPI : APIBase<DiscordLoginConfig, InitializeArgs, DiscordLoginResponseData>,
                             IWebRequestPost<DiscordLoginRequestData>,
                             IDestroyable, IEventListener<DiscordLoginRequestEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            // DoDiscordLoginAPI events are not received until this runs; OnDestroyEvent removes the
            // subscription.
            EventMGR.Subscribe<DiscordLoginRequestEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<DiscordLoginRequestEvent>(this);
        }


        public void CallAPI(DiscordLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        /// <summary>
        /// Other request types are ignored.
        /// </summary>
        public void OnEventTrigger(DiscordLoginRequestEvent events)
        {
            switch (events.Type)
            {
                case DiscordLoginRequestEventType.DoDiscordLoginAPI:
                    CallAPI(events.DiscordLoginRequestData);
                    break;
            }
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(DiscordLoginResponseData data)
        {
            base.OnComplete(data);
            Response = data;
            // No response field is checked before reporting Complete; listeners must read the
            // data.
            DiscordLoginResponseEvent.Trigger(DiscordLoginResponseEventType.OnDiscordLoginComplete, data);
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            // Listeners get null here, never response data.
            DiscordLoginResponseEvent.Trigger(DiscordLoginResponseEventType.OnDiscordLoginFailed, null);
            Reset();
        }
    }
}
