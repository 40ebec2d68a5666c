using System;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Sends the forgot-password request on DoEmailForgotPasswordAPI and reports the outcome through
    /// EmailForgotPasswordResponseEvent.
    /// </summary>
    public class EmailForgotPasswordAPI : APIBase<EmailForgotPasswordConfig, InitializeArgs, EmailForgotPasswordResponseData>,
                                                          IWebRequestPost<EmailForgotPasswordRequestData>,
                                                          IDestroyable, IEventListener<EmailForgotPasswordEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            // DoEmailForgotPasswordAPI events are received only after this subscription;
            // OnDestroyEvent removes it.
            EventMGR.Subscribe<EmailForgotPasswordEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<EmailForgotPasswordEvent>(this);
        }

        public void CallAPI(EmailForgotPasswordRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        

        /// <summary>
        /// Only DoEmailForgotPasswordAPI is handled; other types fall through and do nothing.
        /// </summary>
        public void OnEventTrigger(EmailForgotPasswordEvent events)
        {
            switch (events.Type)
            {
                case EmailForgotPasswordEventType.DoEmailForgotPasswordAPI:
                    CallAPI(events.EmailForgotPasswordRequestData);
                    break;
            }
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(EmailForgotPasswordResponseData data)
        {
            base.OnComplete(data);
            // Stored before the event is sent; Reset follows the Trigger calls, never precedes
            // them.
            Response = data;
            // Zero e is success; any nonzero e is reported as Failed with the response data.
            if (data.e == 0)
            {
                EmailForgotPasswordResponseEvent.Trigger(EmailForgotPasswordResponseEventType.OnEmailForgotPasswordComplete, data);
            }
            else
            {
                EmailForgotPasswordResponseEvent.Trigger(EmailForgotPasswordResponseEventType.OnEmailForgotPasswordFailed, data);
            }
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            // Null payload marks a failed request, unlike a server rejection, which carries data.
            EmailForgotPasswordResponseEvent.Trigger(EmailForgotPasswordResponseEventType.OnEmailForgotPasswordFailed, null);
            Reset();
        }
    }
}
