/*
 * Posts Google sign-in data and reports the result as GoogleLoginResponseEvent. It subscribes to
 * GoogleLoginRequestEvent in Initialize and unsubscribes in OnDestroyEvent. On DoGoogleLoginAPI
 * the request's IdToken is stored as the pending mode token in the CacheData singleton, then the
 * data is posted to the configured URL. OnComplete keeps the response and raises the complete
 * event, OnFailure raises the failed event with null, and both call Reset.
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
    /// Google登入
    /// </summary>
    public class GoogleLoginAPI : APIBase<GoogleLoginConfig, InitializeArgs, GoogleLoginResponseData>, IWebRequestPost<GoogleLoginRequestData>, IDestroyable, IEventListener<GoogleLoginRequestEvent>
    {
        #region 初始化
        /// <summary>
        /// 初始化
        /// <para>訂閱事件</para>
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);

            EventMGR.Subscribe<GoogleLoginRequestEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<GoogleLoginRequestEvent>(this);
        }
        #endregion

        /// <summary>
        /// 外部呼叫
        /// </summary>
        /// <param name="requestData"></param>
        public void CallAPI(GoogleLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData);
        }

        #region 接收事件
        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(GoogleLoginRequestEvent events)
        {
            GoogleLoginRequestEventType eventtype = (GoogleLoginRequestEventType)events.Type;

            switch (eventtype)
            {
                case GoogleLoginRequestEventType.DoGoogleLoginAPI:

                    // Cached before sending, so the token stays in CacheData whatever the call's
                    // outcome; the next login event overwrites it.
                    Singleton<CacheData>.Inst.PendingModeToken = events.GoogleLoginRequestData.IdToken;

                    CallAPI(events.GoogleLoginRequestData);
                    break;
            }
        }
        #endregion

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(GoogleLoginResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            // The error code e is not checked here; every response delivered to OnComplete is
            // announced as complete.
            GoogleLoginResponseEvent.Trigger(GoogleLoginResponseEventType.OnGoogleLoginComplete, data);

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();

            // A null payload tells listeners that no response data exists.
            GoogleLoginResponseEvent.Trigger(GoogleLoginResponseEventType.OnGoogleLoginFailed, null);

            Reset();
        }
        #endregion
    }
}
