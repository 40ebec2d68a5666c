/*
 * Fetches system information with a GET request and reports it as SystemInfoResponseEvent.
 * Initialize subscribes to SystemInfoRequestEvent and OnDestroyEvent unsubscribes; a
 * DoSystemInfoAPI event calls CallAPI. OnComplete stores the response and raises the complete
 * event, OnFailure raises the failed event with null, and both end with Reset.
 */
using Cysharp.Threading.Tasks;
using System;
using Utility;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// 取得BM系統訊息
    /// </summary>
    public class SystemInfoAPI : APIBase<SystemInfoConfig, InitializeArgs, SystemInfoResponseData>, IWebRequestGet, IDestroyable, IEventListener<SystemInfoRequestEvent>
    {
        #region 初始化
        /// <summary>
        /// 初始化
        /// <para>訂閱事件</para>
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);

            EventMGR.Subscribe<SystemInfoRequestEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<SystemInfoRequestEvent>(this);
        }

        #endregion

        /// <summary>
        /// 外部呼叫
        /// </summary>
        public void CallAPI()
        {
            // No request body is sent; only the configured URL is requested.
            CallRequest(Config.URL);
        }

        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(SystemInfoRequestEvent events)
        {
            SystemInfoRequestEventType eventtype = (SystemInfoRequestEventType)events.Type;

            switch (eventtype)
            {
                case SystemInfoRequestEventType.DoSystemInfoAPI:

                    CallAPI();
                    break;
            }
        }

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(SystemInfoResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            // Every response reaching OnComplete counts as complete; its c field is passed on
            // unchecked.
            SystemInfoResponseEvent.Trigger(SystemInfoResponseEventType.OnSystemInfoComplete, data);

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            // Unlike GameVersionAPI there is no retry, so a single failure reaches listeners as
            // null data.
            SystemInfoResponseEvent.Trigger(SystemInfoResponseEventType.OnSystemInfoFailed, null);

            Reset();
        }
        #endregion
    }
}
