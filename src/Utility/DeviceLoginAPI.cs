using System;
using Utility.Event;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// Forwards DoDeviceLoginAPI to the server and reports through DeviceLoginResponseEvent.
    /// </summary>
    public class DeviceLoginAPI : APIBase<DeviceLoginConfig, InitializeArgs, DeviceLoginResponseData>,
                             IWebRequestPost<DeviceLoginRequestData>,
                             IDestroyable, IEventListener<DeviceLoginRequestEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            // DoDeviceLoginAPI events are not received until this runs; OnDestroyEvent removes the
            // subscription.
            EventMGR.Subscribe<DeviceLoginRequestEvent>(this);
        }

        /// <summary>
        /// 해제시 호출
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<DeviceLoginRequestEvent>(this);
        }


        public void CallAPI(DeviceLoginRequestData requestData)
        {
            CallRequest(Config.URL, requestData, true, false, true);
        }

        /// <summary>
        /// Other request types are ignored.
        /// </summary>
        public void OnEventTrigger(DeviceLoginRequestEvent events)
        {
            switch (events.Type)
            {
                case DeviceLoginRequestEventType.DoDeviceLoginAPI:
                    CallAPI(events.DeviceLoginRequestData);
                    break;
            }
        }

        /// <summary>
        /// API 응답 성공시 호출될 이벤트
        /// </summary>
        protected override void OnComplete(DeviceLoginResponseData data)
        {
            base.OnComplete(data);
            Response = data;
            // No response field is checked before reporting Complete; listeners must read the
            // data.
            DeviceLoginResponseEvent.Trigger(DeviceLoginResponseEventType.OnDeviceLoginComplete, data);
            Reset();
        }

        /// <summary>
        /// API 응답 실패시 호출될 이벤트 
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();
            // Listeners get null here, never response data.
            DeviceLoginResponseEvent.Trigger(DeviceLoginResponseEventType.OnDeviceLoginFailed, null);
            Reset();
        }
    }
}
