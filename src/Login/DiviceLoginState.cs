/*
 * Performs the guest login. On entry it hides the login canvases, builds a request from a
 * persistent device id plus the device model, records that combination as the local ModeToken, and
 * sends the request. The response event either stores the WebSocket token and the quick-login
 * token with mode 0 and moves to WebSocketConnect, or moves to Failed, recording the server code
 * when one is returned. GetPersistentDeviceId supplies the id through a three-step fallback.
 */
using Utility.Analytics;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;
using UnityEngine;
namespace Login
{
    public class DiviceLoginState : IState, IEventListener<DeviceLoginResponseEvent>
    {
        //0裝置，3蘋果登入
        private const int LoginModeDevice = 0;

        #region == IState ==
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            //關閉CanvasLogin
            MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasLogin>().HideCanvas();
            // The account, register and forgot-password canvases are hidden only in the Dev and QA
            // environments.
            if (Singleton<StaticData>.Inst.Environment == Environment.Dev ||
            Singleton<StaticData>.Inst.Environment == Environment.QA)
            {
                MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasAccountLogin>().HideCanvas();
                MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasRegister>().HideCanvas();
                MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasForgotPassword>().HideCanvas();
            }

            EventMGR.Subscribe<DeviceLoginResponseEvent>(this);

            // The id and model are concatenated without a separator; for id "abc" and model "X1"
            // the token becomes "abcX1".
            string deviceID = GetPersistentDeviceId();
            string deviceModel = SystemInfo.deviceModel;

            DeviceLoginRequestData data = new DeviceLoginRequestData
            {
                DeviceID = deviceID,               //裝置唯一碼
                DeviceToken = deviceID + deviceModel, //帳號名稱
                OsDevice = Singleton<StaticData>.Inst.OsDevice(),
                OsVersion = Singleton<StaticData>.Inst.OsVersion()
            };

            //遊客登入寫入本地資料
            Singleton<LocalConfig>.Inst.UpdateConfig(config =>
            {
                // Written before the request is sent, so it is stored whether or not the login
                // later succeeds.
                config.ModeToken = deviceID + deviceModel;
            });

            DeviceLoginRequestEvent.Trigger(DeviceLoginRequestEventType.DoDeviceLoginAPI, data);
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe<DeviceLoginResponseEvent>(this);
        }

        public void OnUpdate()
        {

        }
        #endregion

        #region == event ==
        public void OnEventTrigger(DeviceLoginResponseEvent events)
        {
            switch (events.Type)
            {
                case DeviceLoginResponseEventType.OnDeviceLoginComplete:
                    if (events.DeviceLoginResponseData.e != (int)E_ERROR_CODE.Success)
                    {
                        LoginSession.LastErrorCode = events.DeviceLoginResponseData.e;
                        AnalyticsAccountTracker.LogLoginResult("guest", false, events.DeviceLoginResponseData.e);
                        this.State.Trigger(LoginState.Failed.ToString());
                    }
                    else
                    {
                        AnalyticsAccountTracker.LogLoginResult("guest", true);

                        Singleton<CacheData>.Inst.WebSocketToken = events.DeviceLoginResponseData.WsToken;

                        //快速登入的
                        Singleton<LocalConfig>.Inst.UpdateConfig(config =>
                        {
                            config.Token = events.DeviceLoginResponseData.QuicklyToken;
                            config.LoginMode = LoginModeDevice;
                        });

                        this.State.Trigger(LoginState.WebSocketConnect.ToString());
                    }
                    break;

                // No code accompanies this event, so LastErrorCode is left unchanged.
                case DeviceLoginResponseEventType.OnDeviceLoginFailed:
                    AnalyticsAccountTracker.LogLoginResult("guest", false);
                    this.State.Trigger(LoginState.Failed.ToString());
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Tries the native persistent UUID first; only when it is null or empty does it fall back
        /// to the platform identifiers.
        /// </summary>
        public string GetPersistentDeviceId()
        {
            string uuid = NativeDeviceBridge.GetPersistentUuid();
            if (!string.IsNullOrEmpty(uuid))
                return uuid;

            return GetPlatformFallback();
        }

        /// <summary>
        /// Uses the value from NativeDeviceBridge.GetIdfv when it is non-empty, otherwise Unity's
        /// SystemInfo.deviceUniqueIdentifier.
        /// </summary>
        public string GetPlatformFallback()
        {
            string idfv = NativeDeviceBridge.GetIdfv();
            if (!string.IsNullOrEmpty(idfv))
                return idfv;

            return SystemInfo.deviceUniqueIdentifier;
        }
    }
}
