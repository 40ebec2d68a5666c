/*
 * Fetches the spec tables and announces them through SpecListResponseEvent. Initialize subscribes
 * to SpecListEvent and OnDestroyEvent unsubscribes; a DoSpecListAPI event triggers CallAPI.
 * OnComplete stores the response and raises OnSpecListComplete, OnFailure raises OnSpecListFailed
 * with null, and both call Reset.
 */
using Cysharp.Threading.Tasks;
using System;
using Utility;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// 取得規格表
    /// </summary>
    public class SpecListAPI : APIBase<SpecListConfig, InitializeArgs, SpecListResponseData>, IWebRequestGet, IDestroyable, IEventListener<SpecListEvent>
    {
        #region 初始化
        /// <summary>
        /// 初始化
        /// <para>訂閱事件</para>
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            
            EventMGR.Subscribe<SpecListEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<SpecListEvent>(this);
        }
        #endregion

        /// <summary>
        /// 外部呼叫
        /// </summary>
        public void CallAPI()
        {
            // A fresh SpecListRequestData is built on every call, so each request carries its
            // default ClubPlanUpLvIDs of 1 through 5 and nothing set earlier.
            CallRequest(Config.URL, new SpecListRequestData());
        }

        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(SpecListEvent events)
        {
            SpecListRequestEventType eventtype = (SpecListRequestEventType)events.Type;

            switch (eventtype)
            {
                case SpecListRequestEventType.DoSpecListAPI:

                    CallAPI();
                    break;
            }
        }

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(SpecListResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            // Any response delivered to OnComplete is raised as complete; nothing here validates
            // c.
            SpecListResponseEvent.Trigger(SpecListResponseEventType.OnSpecListComplete, data);

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();

            // No retry happens; one failure goes straight to the failed event.
            SpecListResponseEvent.Trigger(SpecListResponseEventType.OnSpecListFailed, null);

            Reset();
        }
        #endregion
    }
}
