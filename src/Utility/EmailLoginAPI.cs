/*
 * Sends email login requests and turns the outcome into EmailLoginResponseEvent. Initialize
 * subscribes it to EmailLoginRequestEvent and OnDestroyEvent drops that subscription. A
 * DoEmailLoginAPI event records the email account as the pending mode token in the shared
 * CacheData singleton, then posts the request data to the configured URL. OnComplete keeps the
 * response and picks the event from the error code e, OnFailure raises the failed event with null,
 * and both call Reset.
 */
using Cysharp.Threading.Tasks;
using System;
using Utility;
using Utility.Event;
using Utility.Singleton;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Email登入
    /// </summary>
    public class EmailLoginAPI : APIBase<EmailLoginConfig, InitializeArgs, EmailLoginResponseData>, IWebRequestPost<EmailLoginRequestData>, IDestroyable, IEventListener<EmailLoginRequestEvent>
    {
        /// <summary>
        /// 外部呼叫
        /// </summary>
        /// <param name="requestData"></param>
        public void CallAPI(EmailLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData);
        }

        #region 接收事件
        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(EmailLoginRequestEvent events)
        {
            EmailLoginRequestEventType eventtype = (EmailLoginRequestEventType)events.Type;

            switch (eventtype)
            {
                case EmailLoginRequestEventType.DoEmailLoginAPI:

                    // Written before sending, so the account is already in CacheData when either
                    // response event fires; the next login event overwrites it.
                    Singleton<CacheData>.Inst.PendingModeToken = events.EmailLoginRequestData.EmailAccount;                

                    CallAPI(events.EmailLoginRequestData);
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

            EventMGR.Subscribe<EmailLoginRequestEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<EmailLoginRequestEvent>(this);
        }
        #endregion

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(EmailLoginResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            // A received response still counts as failed unless e is 0; with e = 3, for example,
            // OnEmailLoginFailed fires carrying the data.
            if (data.e == 0)
            {
                EmailLoginResponseEvent.Trigger(EmailLoginResponseEventType.OnEmailLoginComplete, data);
            }
            else
            {
                EmailLoginResponseEvent.Trigger(EmailLoginResponseEventType.OnEmailLoginFailed, data);
            }

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();

            // Null marks a failure with no response object, which listeners can tell apart from a
            // server error that carries data.
            EmailLoginResponseEvent.Trigger(EmailLoginResponseEventType.OnEmailLoginFailed, null);

            Reset();
        }
        #endregion
    }
}
