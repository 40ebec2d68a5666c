/*
 * Posts quick-login data and reports the outcome as QuicklyLoginResponseEvent. Initialize
 * subscribes it to QuicklyLoginRequestEvent and OnDestroyEvent removes the subscription. A
 * DoQuicklyLoginAPI event sends the carried request data to the configured URL without writing
 * anything to CacheData first. OnComplete saves the response and raises the complete event,
 * OnFailure raises the failed event with null, and both call Reset.
 */
using Cysharp.Threading.Tasks;
using System;
using Utility;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// 快速登入
    /// </summary>
    public class QuicklyLoginAPI : APIBase<QuicklyLoginConfig, InitializeArgs, QuicklyLoginResponseData>, IWebRequestPost<QuicklyLoginRequestData>, IDestroyable, IEventListener<QuicklyLoginRequestEvent>
    {
        #region 初始化
        /// <summary>
        /// 初始化
        /// <para>訂閱事件</para>
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);

            EventMGR.Subscribe<QuicklyLoginRequestEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<QuicklyLoginRequestEvent>(this);
        }
        #endregion

        /// <summary>
        /// 外部呼叫
        /// </summary>
        /// <param name="requestData"></param>
        public void CallAPI(QuicklyLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData);
        }

        #region 接收事件
        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(QuicklyLoginRequestEvent events)
        {
            QuicklyLoginRequestEventType eventtype = (QuicklyLoginRequestEventType)events.Type;

            // Event types other than DoQuicklyLoginAPI are silently ignored.
            switch (eventtype)
            {
                case QuicklyLoginRequestEventType.DoQuicklyLoginAPI:

                    CallAPI(events.QuicklyLoginRequestData);
                    break;
            }
        }
        #endregion

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(QuicklyLoginResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            // The error code e is not examined here, so a response with a nonzero e is still
            // announced as complete.
            QuicklyLoginResponseEvent.Trigger(QuicklyLoginResponseEventType.OnQuicklyLoginComplete, data);

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();

            // Null payload, because no response object exists to pass along.
            QuicklyLoginResponseEvent.Trigger(QuicklyLoginResponseEventType.OnQuicklyLoginFailed, null);

            Reset();
        }
        #endregion
    }
}
