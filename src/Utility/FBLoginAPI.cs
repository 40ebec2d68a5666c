/*
 * Posts Facebook login data and reports the outcome through FBLoginResponseEvent. Initialize
 * subscribes to FBLoginRequestEvent and OnDestroyEvent unsubscribes. A DoFBLoginAPI event saves
 * the request's TokenString as the pending mode token in the shared CacheData singleton before
 * sending. OnComplete stores the response and raises the complete event, OnFailure raises the
 * failed event with null, and both finish with Reset.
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
    /// FB登入
    /// </summary>
    public class FBLoginAPI : APIBase<FBLoginConfig, InitializeArgs, FBLoginResponseData>, IWebRequestPost<FBLoginRequestData>, IDestroyable, IEventListener<FBLoginRequestEvent>
    {
        #region 初始化
        /// <summary>
        /// 初始化
        /// <para>訂閱事件</para>
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);

            EventMGR.Subscribe<FBLoginRequestEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<FBLoginRequestEvent>(this);
        }
        #endregion

        /// <summary>
        /// 外部呼叫
        /// </summary>
        /// <param name="requestData"></param>
        public void CallAPI(FBLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData);
        }

        #region 接收事件
        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(FBLoginRequestEvent events)
        {
            FBLoginRequestEventType eventtype = (FBLoginRequestEventType)events.Type;

            switch (eventtype)
            {
                case FBLoginRequestEventType.DoFBLoginAPI:

                    // Set before CallAPI, so the token stays cached even if the request later
                    // fails; a second login event replaces it.
                    Singleton<CacheData>.Inst.PendingModeToken = events.FBLoginRequestData.TokenString;

                    CallAPI(events.FBLoginRequestData);
                    break;
            }
        }
        #endregion

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(FBLoginResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            // Every response reaching here raises OnFBLoginComplete; the error code e is not
            // inspected, so a nonzero e still arrives as a complete event.
            FBLoginResponseEvent.Trigger(FBLoginResponseEventType.OnFBLoginComplete, data);

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();

            // Listeners get null here, so failed handlers cannot read any response fields.
            FBLoginResponseEvent.Trigger(FBLoginResponseEventType.OnFBLoginFailed, null);

            Reset();
        }
        #endregion
    }
}
