/*
 * Sends email verification requests and reports the result as EmailVerifyResponseEvent. Initialize
 * subscribes it to EmailVerifyRequestEvent and OnDestroyEvent removes that subscription. A
 * DoEmailVerifyAPI event posts the carried request data to the configured URL. OnComplete keeps
 * the response and chooses the complete or failed event from the error code e, while OnFailure
 * raises the failed event with no data; both then call Reset.
 */
using Cysharp.Threading.Tasks;
using System;
using Utility;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Email驗證
    /// </summary>
    public class EmailVerifyAPI : APIBase<EmailVerifyConfig, InitializeArgs, EmailVerifyResponseData>, IWebRequestPost<EmailVerifyRequestData>, IDestroyable, IEventListener<EmailVerifyRequestEvent>
    {
        /// <summary>
        /// 外部呼叫
        /// </summary>
        /// <param name="requestData"></param>
        public void CallAPI(EmailVerifyRequestData requestData)
        {
            CallRequest(Config.URL, requestData);
        }

        #region 接收事件
        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(EmailVerifyRequestEvent events)
        {
            EmailVerifyRequestEventType eventtype = (EmailVerifyRequestEventType)events.Type;

            // Other event types are ignored; only DoEmailVerifyAPI triggers a request, and nothing
            // is written to CacheData first.
            switch (eventtype)
            {
                case EmailVerifyRequestEventType.DoEmailVerifyAPI:

                    CallAPI(events.EmailVerifyRequestData);
                    break;
            }
        }
        #endregion

        #region 初始化
        /// <summary>
        /// 初始化
        /// <para>訂閱事件</para>
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);

            EventMGR.Subscribe<EmailVerifyRequestEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<EmailVerifyRequestEvent>(this);
        }
        #endregion

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(EmailVerifyResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            // Only e == 0 counts as verified; any other code, such as 1, raises
            // OnEmailVerifyFailed with the response so listeners can read e.
            if (data.e == 0)
            {
                EmailVerifyResponseEvent.Trigger(EmailVerifyResponseEventType.OnEmailVerifyComplete, data);
            }
            else
            {
                EmailVerifyResponseEvent.Trigger(EmailVerifyResponseEventType.OnEmailVerifyFailed, data);
            }

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();

            // A null payload marks a request that produced no response object at all.
            EmailVerifyResponseEvent.Trigger(EmailVerifyResponseEventType.OnEmailVerifyFailed, null);

            Reset();
        }
        #endregion
    }
}
