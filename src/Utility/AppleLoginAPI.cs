/*
 * Turns an Apple sign-in request event into a server POST and reports the outcome as an Apple
 * login response event. Initialize subscribes the instance to AppleLoginRequestEvent and
 * OnDestroyEvent unsubscribes it, so requests are handled only between those two calls. On a
 * request it first notifies the login canvas and stores the identity token in the shared
 * CacheData, then posts to the configured URL. OnComplete or OnFailure raises the matching
 * response event and then calls Reset.
 */
using System;
using Login;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    public class AppleLoginAPI : APIBase<AppleLoginConfig, InitializeArgs, AppleLoginResponseData>,
                             IWebRequestPost<AppleLoginRequestData>,
                             IDestroyable, IEventListener<AppleLoginRequestEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            EventMGR.Subscribe<AppleLoginRequestEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<AppleLoginRequestEvent>(this);
        }


        public void CallAPI(AppleLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        public void OnEventTrigger(AppleLoginRequestEvent events)
        {
            switch (events.Type)
            {
                case AppleLoginRequestEventType.DoAppleLogin:
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoAppleLogin, LoginEventType.Agree, LoginEventType.Agree);
                    // The identity token is cached before the request is sent, so it is already in
                    // CacheData whether the call later completes or fails.
                    CacheData.Inst.PendingModeToken = events.AppleLoginRequestData.IdentityToken;
                    CallAPI(events.AppleLoginRequestData);
                    break;
            }
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(AppleLoginResponseData data)
        {
            base.OnComplete(data);
            Response = data;
            AppleLoginResponseEvent.Trigger(AppleLoginResponseEventType.OnAppleLoginComplete, data);
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            AppleLoginResponseEvent.Trigger(AppleLoginResponseEventType.OnAppleLoginFailed, null);
            Reset();
        }
    }
}
