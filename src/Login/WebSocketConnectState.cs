/*
 * Opens the WebSocket connection that follows a successful login and reacts to its outcome. On
 * entry it subscribes to CanvasLoginEvent, sets the service domain and connects with the token
 * that the login states stored in CacheData; if there is no token, it goes straight to Failed.
 * Success updates analytics and shows the auth loading canvas with a full progress bar. A
 * connection failure raises LoginPacketFail, which this same state receives and turns into a move
 * to Failed. A LoginAborted event cancels the connection and restores the login screen in Idle.
 */
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Login
{
    public class WebSocketConnectState : IState, IEventListener<CanvasLoginEvent>
    {
        /// <summary>
        /// Value sent with SetProgressbar once the connection succeeds.
        /// </summary>
        private const float ProgressComplete = 100f;
        //====================================================================================================
        // Properties
        //====================================================================================================
        public FSState State { get; set; }

        //====================================================================================================
        // Events
        //====================================================================================================
        public void OnEventTrigger(CanvasLoginEvent events)
        {
            switch (events.Type)
            {
                case CanvasLoginEventType.LoginPacketFail:
                    // Raised by the connection's failure callback below, so this subscription is
                    // what turns a failed connection into the Failed state.
                    State.Trigger(LoginState.Failed.ToString());
                    break;

                case CanvasLoginEventType.LoginAborted:
                    AbortToIdle();
                    break;
            }
        }

        private void AbortToIdle()
        {
            MonoSingleton<WebSocketService>.Inst.AbortConnecting();
            AnalyticsLoadingTracker.Retry("login");
            AnalyticsLoadingTracker.Retry("lobby");
            // The move to Idle runs OnExit here, which unsubscribes this listener; the steps after
            // it still run within this call.
            State.Trigger(LoginState.Idle.ToString());
            // The touch-to-start canvas is optional; it is shown and animated only if the locator
            // has it.
            if (MonoSingleton<LoginServiceLocator>.Inst.TryGetService(out CanvasTouchToStart touchToStart))
            {
                touchToStart.ShowCanvas();
                touchToStart.EnsureAnimation();
            }

            LoginCanvasEvent.Trigger(LoginCanvasEventType.ShowCanvas);
            SoundEvent.Trigger(SoundEventType.PlayBGM, SceneType.Login, SoundStateType.None, null);
            AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas);
            BlockEvent.Trigger(BlockEventType.HideBlock);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        }

        //====================================================================================================
        // Public Functions - IState
        //====================================================================================================
        public void OnEnter(string prevState)
        {
            EventMGR.Subscribe(this);
            MonoSingleton<WebSocketService>.Inst.SetDomain(Singleton<StaticData>.Inst.Domain);

            if (Singleton<CacheData>.Inst.WebSocketToken != null)
                MonoSingleton<WebSocketService>.Inst.ConnectWebsocket(Singleton<CacheData>.Inst.WebSocketToken, () =>
                {
                    AnalyticsLoadingTracker.Complete("login", true);
                    AnalyticsLoadingTracker.Start("lobby");
                    if (MonoSingleton<BaseServiceLocator>.Inst.TryGetService(out CanvasNetworkReachabilityMGR networkMGR))
                        networkMGR.SetCallBack();

                    AuthLoadingEvent.Trigger(AuthLoadingEventType.EnterLobby, 0f);

                    // A speed login shows the loading canvas with default arguments and clears the
                    // flag so that it applies to one connection only; otherwise ShowCanvas gets
                    // extra arguments.
                    if (Singleton<CacheData>.Inst.IsSpeedLogin)
                    {
                        AuthLoadingEvent.Trigger(AuthLoadingEventType.ShowCanvas);
                        Singleton<CacheData>.Inst.IsSpeedLogin = false;
                    }
                    else
                    {
                        AuthLoadingEvent.Trigger(AuthLoadingEventType.ShowCanvas, 0f, null, true);
                    }

                    AuthLoadingEvent.Trigger(AuthLoadingEventType.SetProgressbar, ProgressComplete);
                }, () =>
                {
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.LoginPacketFail, LoginEventType.Agree,
                        LoginEventType.Agree);
                });
            else
                State.Trigger(LoginState.Failed.ToString());
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe(this);
        }

        public void OnUpdate()
        {
        }
    }
}
