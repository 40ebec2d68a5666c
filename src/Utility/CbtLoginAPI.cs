using System;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Forwards DoCbtLoginAPI to the server and reports through CbtLoginResponseEvent.
    /// </summary>
    public class CbtLoginAPI : APIBase<CbtLoginConfig, InitializeArgs, CbtLoginResponseData>,
                             IWebRequestPost<CbtLoginRequestData>,
                             IDestroyable, IEventListener<CbtLoginRequestEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            // DoCbtLoginAPI events are not received until this runs; OnDestroyEvent removes the
            // subscription.
            EventMGR.Subscribe<CbtLoginRequestEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<CbtLoginRequestEvent>(this);
        }


        public void CallAPI(CbtLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        /// <summary>
        /// Other request types are ignored.
        /// </summary>
        public void OnEventTrigger(CbtLoginRequestEvent events)
        {
            switch (events.Type)
            {
                case CbtLoginRequestEventType.DoCbtLoginAPI:
                    CallAPI(events.CbtLoginRequestData);
                    break;
            }
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(CbtLoginResponseData data)
        {
            base.OnComplete(data);
            Response = data;
            // No response field is checked before reporting Complete.
            CbtLoginResponseEvent.Trigger(CbtLoginResponseEventType.OnCbtLoginComplete, data);
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            // Listeners get null here, never response data.
            CbtLoginResponseEvent.Trigger(CbtLoginResponseEventType.OnCbtLoginFailed, null);
            Reset();
        }
    }
}
