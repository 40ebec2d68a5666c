/*
 * Posts a forgot-password verification request when an EmailForgotPasswordVerifyRequestEvent
 * carries DoEmailForgotPasswordVerifyAPI, and answers with an
 * EmailForgotPasswordVerifyResponseEvent. Initialize must run before any request event is acted
 * on, and OnDestroyEvent stops further handling. A reply is sorted by its e field into complete or
 * failed. A request that fails outright is reported as failed without data, and Reset follows in
 * every case.
 */
using System;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Sends forgot-password verification to the server on DoEmailForgotPasswordVerifyAPI and reports
    /// through EmailForgotPasswordVerifyResponseEvent.
    /// </summary>
    public class EmailForgotPasswordVerifyAPI : APIBase<EmailForgotPasswordVerifyConfig, InitializeArgs, EmailForgotPasswordVerifyResponseData>,
                                                IWebRequestPost<EmailForgotPasswordVerifyRequestData>,
                                                IDestroyable, IEventListener<EmailForgotPasswordVerifyRequestEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            // The subscription is made after base.Initialize, so base initialization has already
            // run before any DoEmailForgotPasswordVerifyAPI event can reach CallAPI.
            EventMGR.Subscribe<EmailForgotPasswordVerifyRequestEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<EmailForgotPasswordVerifyRequestEvent>(this);
        }

        public void CallAPI(EmailForgotPasswordVerifyRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        

        /// <summary>
        /// Only DoEmailForgotPasswordVerifyAPI is handled; any other type is ignored.
        /// </summary>
        public void OnEventTrigger(EmailForgotPasswordVerifyRequestEvent events)
        {
            switch (events.Type)
            {
                case EmailForgotPasswordVerifyRequestEventType.DoEmailForgotPasswordVerifyAPI:
                    CallAPI(events.EmailForgotPasswordVerifyRequestData);
                    break;
            }
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(EmailForgotPasswordVerifyResponseData data)
        {
            base.OnComplete(data);
            // Response is stored on the instance before either event is raised, so a success and a
            // server-reported failure both leave the latest reply there.
            Response = data;
            // e == 0 means success. A reply with e = 1, or any other nonzero value, goes out as
            // OnEmailForgotPasswordVerifyFailed with its data, unlike OnFailure, which sends null.
            if (data.e == 0)
            {
                EmailForgotPasswordVerifyResponseEvent.Trigger(EmailForgotPasswordVerifyResponseEventType.OnEmailForgotPasswordVerifyComplete, data);
            }
            else
            {
                EmailForgotPasswordVerifyResponseEvent.Trigger(EmailForgotPasswordVerifyResponseEventType.OnEmailForgotPasswordVerifyFailed, data);
            }
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            EmailForgotPasswordVerifyResponseEvent.Trigger(EmailForgotPasswordVerifyResponseEventType.OnEmailForgotPasswordVerifyFailed, null);
            Reset();
        }
    }
}
