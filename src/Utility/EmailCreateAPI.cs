/*
 * Sends an account-creation request to the server when an EmailCreateRequestEvent of type
 * DoEmailCreateAPI arrives, and reports the outcome through EmailCreateResponseEvent. Listening
 * starts with Initialize and ends with OnDestroyEvent. A reply that arrives is judged by its e
 * field, while a failed request is reported with no data. Reset runs last in either case.
 */
using System;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    public class EmailCreateAPI : APIBase<EmailCreateConfig, InitializeArgs, EmailCreateResponseData>,
                                        IWebRequestPost<EmailCreateRequestData>,
                                        IDestroyable, IEventListener<EmailCreateRequestEvent>
    {
        public void CallAPI(EmailCreateRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        /// <summary>
        /// Only DoEmailCreateAPI is handled; other types are ignored.
        /// </summary>
        public void OnEventTrigger(EmailCreateRequestEvent events)
        {
            switch (events.Type)
            {
                case EmailCreateRequestEventType.DoEmailCreateAPI:
                    CallAPI(events.EmailCreateRequestData);
                    break;
            }
        }

        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            // DoEmailCreateAPI events are not received until this subscription; OnDestroyEvent
            // removes it.
            EventMGR.Subscribe<EmailCreateRequestEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<EmailCreateRequestEvent>(this);
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(EmailCreateResponseData data)
        {
            base.OnComplete(data);
            Response = data;
            // Only e == 0 counts as success. Any other value, say e = 2, raises
            // OnEmailCreateFailed with the reply attached, so a listener can tell a rejected
            // request (non-null data) from one that got no reply (null, sent by OnFailure).
            if (data.e == 0)
            {
                EmailCreateResponseEvent.Trigger(EmailCreateResponseEventType.OnEmailCreateComplete, data);
            }
            else
            {
                EmailCreateResponseEvent.Trigger(EmailCreateResponseEventType.OnEmailCreateFailed, data);
            }
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            EmailCreateResponseEvent.Trigger(EmailCreateResponseEventType.OnEmailCreateFailed, null);
            Reset();
        }
    }
}
