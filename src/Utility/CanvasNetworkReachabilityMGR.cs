/*
 * Watches network reachability and drives the reconnect canvas: a countdown, a quick-login
 * request, then a websocket reconnect. Failed attempts back off through RETRY_DELAYS_SEC, and from
 * the third failure a retry prompt is shown. While there is no internet, an offline grace loop
 * rechecks every 10 seconds. The steps share several fields. _reconnectAttemptInFlight and
 * _reconnectAttemptId drop stale callbacks, _isCountDown gates StartCountDown so only one attempt
 * starts, and _retryPending marks a countdown as a backoff wait rather than an attempt timer.
 * SetCallBack must be called for websocket timeouts and closes to reach this class.
 */
using BaseService;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CanvasNetworkReachabilityMGR : BaseUIController, IEventListener<QuicklyLoginResponseEvent>, IEventListener<NetworkEvent>
    {
        /// <summary>
        /// Length in seconds of the countdown shown while an attempt runs, also reused by
        /// RestartCountdownOnly.
        /// </summary>
        public int Time = 3;

        Character _countDown;
        /// <summary>
        /// True means StartCountDown may begin a new attempt; it is set false once a countdown
        /// starts, and StopCountDown only acts while it is false.
        /// </summary>
        bool _isCountDown = true;

        /// <summary>
        /// Counts failures since the last HideCanvas or InitializeData and indexes
        /// RETRY_DELAYS_SEC.
        /// </summary>
        int _failCount;

        /// <summary>
        /// Index is clamped to the last entry: failure 1 waits 3 s, failure 2 waits 5 s, and
        /// failure 5 or later waits 30 s.
        /// </summary>
        static readonly int[] RETRY_DELAYS_SEC = { 3, 5, 10, 20, 30 };
        const int RETRY_PROMPT_AFTER_FAILS = 3;

        /// <summary>
        /// Set while the countdown is a backoff wait, so OnCountdownComplete starts a new attempt
        /// instead of treating it as an attempt timer.
        /// </summary>
        bool _retryPending;

        /// <summary>
        /// Currently open retry prompt, or null; ShowRetryPrompt uses it to avoid opening a second
        /// one.
        /// </summary>
        MessageBox _retryBox;

        /// <summary>
        /// Prompt body, from the localization key with fallback strings passed in.
        /// </summary>
        static string TxtRetryBody
        {
            get
            {
                return FallbackText.Get(LocalizationKeys.RetryBody,
                    "連線中斷，正在嘗試重新連線。\n請確認網路後按「重試」。",
                    "连线中断，正在尝试重新连线。\n请确认网路后按「重试」。",
                    "Connection lost. Reconnecting...\nCheck your network and tap Retry.");
            }
        }

        static string TxtRetryButton
        {
            get { return FallbackText.Get(LocalizationKeys.Retry, "重試", "重试", "Retry"); }
        }

        public bool IsReconnecting { get { return IsCanvasShown; } }

        /// <summary>
        /// Last reachability seen by the poll; RefreshInternetFlag also writes it so the poll does
        /// not call NetworkConnection again for a change it already handled.
        /// </summary>
        UnityEngine.NetworkReachability _lastReachability;

        /// <summary>
        /// An attempt runs from OnReconnect until it succeeds, fails, times out or is cleared; the
        /// id increments per attempt so a late websocket failure callback from an older attempt is
        /// ignored.
        /// </summary>
        bool _reconnectAttemptInFlight;
        float _reconnectAttemptStartedAt;
        int _reconnectAttemptId;
        /// <summary>
        /// With Time = 3 the attempt countdown is restarted about ten times before the attempt is
        /// declared failed.
        /// </summary>
        const float RECONNECT_ATTEMPT_TIMEOUT_SEC = 30f;

        const int OFFLINE_RECHECK_MS = 10000;
        /// <summary>
        /// Generation counter: CancelOfflineGrace bumps it, so a waiting grace loop returns at its
        /// next wake-up.
        /// </summary>
        int _offlineGraceId;
        bool _offlineGraceActive;

        void Start()
        {
            _lastReachability = Application.internetReachability;
            // Polls every 3 seconds starting immediately, by method name.
            InvokeRepeating("CheckNetworkReachability", 0f, 3f);
        }

        void CheckNetworkReachability()
        {
            var current = Application.internetReachability;
            // Acts only on transitions, and each branch also checks CacheData.IsInternet so a
            // state already recorded is not handled twice.
            if (current == _lastReachability) return;
            _lastReachability = current;

            if (current == UnityEngine.NetworkReachability.NotReachable && CacheData.Inst.IsInternet)
            {
                NetworkDisconnection();
            }
            else if (current != UnityEngine.NetworkReachability.NotReachable && !CacheData.Inst.IsInternet)
            {
                NetworkConnection();
            }
        }

        void Log(string msg)
        {

        }

        /// <summary>
        /// Uses realtimeSinceStartup, so time scale does not affect it; 0 when no attempt is in
        /// flight.
        /// </summary>
        float AttemptElapsed
        {
            get { return _reconnectAttemptInFlight ? UnityEngine.Time.realtimeSinceStartup - _reconnectAttemptStartedAt : 0f; }
        }

        /// <summary>
        /// Resets all reconnect state. StopCountDown must run before _isCountDown is set true,
        /// because it only stops a countdown while the flag is false.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            Log("Reconnect-Hide");
            ClearReconnectAttempt("HideCanvas");
            StopCountDown();
            _isCountDown = true;
            _failCount = 0;
            _retryPending = false;
            CancelOfflineGrace();
            CloseRetryPrompt();
        }

        public void OnEventTrigger(QuicklyLoginResponseEvent events)
        {
            // The subscription is made per attempt in OnReconnect, so any response ends it; a
            // response arriving after the attempt was cleared, for example by a timeout, is
            // ignored.
            EventMGR.UnSubscribe<QuicklyLoginResponseEvent>(this);

            if (!_reconnectAttemptInFlight) return;

            switch (events.Type)
            {
                case QuicklyLoginResponseEventType.OnQuicklyLoginComplete:
                    Log("Network - OnQuicklyLoginComplete");

                    // A missing payload or nonzero e is treated as a rejected token and logs out
                    // rather than retrying.
                    if (events.QuicklyLoginResponseData == null || events.QuicklyLoginResponseData.e != 0)
                    {
                        ClearReconnectAttempt("QuicklyLogin e != 0");
                        LogOut();
                        return;
                    }

                    CacheData.Inst.WebSocketToken = events.QuicklyLoginResponseData.WsToken;
                    LocalConfig.Inst.SetToken(events.QuicklyLoginResponseData.QuicklyToken);

                    // Captured so the failure callback can tell whether a newer attempt has
                    // started since.
                    int attemptId = _reconnectAttemptId;
                    // On open, the attempt is cleared and the canvas hidden before lobby, mall and
                    // achievement screens are told to resync.
                    WebSocketService.Inst.ConnectWebsocket(CacheData.Inst.WebSocketToken, () =>
                    {
                        ClearReconnectAttempt("ws open");
                        HideCanvas();
                        global::Lobby.SocietiesRoom.OnReconnected();
                        global::MallRoom.OnReconnected();
                        global::Lobby.CanvasAchievement.OnReconnected();
                        BaseService.LobbyState.ResyncAfterReconnect();
                    }, () =>
                    {
                        if (attemptId != _reconnectAttemptId || !_reconnectAttemptInFlight) return;
                        ClearReconnectAttempt("ws handshake failed");
                        OnReconnectAttemptFailed("ws handshake failed");
                    });
                    break;
                case QuicklyLoginResponseEventType.OnQuicklyLoginFailed:
                    Log("API Fail");
                    ClearReconnectAttempt("QuicklyLogin failed");
                    OnReconnectAttemptFailed("QuicklyLogin transport failed");
                    break;
            }
        }

        public void OnEventTrigger(NetworkEvent events)
        {
            switch (events.Type)
            {
                case NetworkEventType.Connect:
                    // Outside Login the gate is reopened so a countdown and attempt can start; in
                    // Login it keeps its current value.
                    if (!_reconnectAttemptInFlight)
                    {
                        global::Lobby.SocietiesDispatchTimer.Stop();
                        if (CacheData.Inst.NowState != BaseServiceState.Login) _isCountDown = true;
                        StartCountDown();
                    }
                    break;
                case NetworkEventType.ForceDisconnect:
                    WebSocketService.Inst.ReconnectDeadConnection("ForceLogout");
                    break;
            }
        }

        public void NetworkDisconnection()
        {
            Log("Network - NetworkDisconnection");
            // IsInternet is cleared before the socket closes, so StartCountDown takes the offline
            // branch while reachability stays NotReachable.
            PingEvent.Trigger(PingEventType.PingEnd);
            CacheData.Inst.IsInternet = false;

            WebSocketService.Inst.CloseWebsocket();
            ShowCanvas();
        }

        public void NetworkConnection()
        {
            Log(string.Format("Network - NetworkConnection NowState:{0}", CacheData.Inst.NowState));
            CancelOfflineGrace();
            Log(string.Format("Network - NetworkConnection IsConnectWs:{0}  GetWebSocketState:{1}", WebSocketService.Inst.IsConnectWs, WebSocketService.Inst.GetWebSocketState()));
            // Brings the IsConnectWs flag in line with the real socket state before it is used
            // below.
            if (WebSocketService.Inst.GetWebSocketState() != NativeWebSocket.WebSocketState.Open && WebSocketService.Inst.GetWebSocketState() != NativeWebSocket.WebSocketState.Connecting)
            {
                WebSocketService.Inst.SetIsConnectWs(false);
            }
            CacheData.Inst.IsInternet = true;
            // In the Login state the canvas is simply hidden; elsewhere a reconnect is started
            // after a short delay.
            if (CacheData.Inst.NowState == BaseServiceState.Login && !WebSocketService.Inst.IsConnectWs) HideCanvas();
            if (CacheData.Inst.NowState != BaseServiceState.Login && !WebSocketService.Inst.IsConnectWs) WaitConnection();

            var ws = WebSocketService.Inst.websocket;
        }

        async void WaitConnection()
        {

            // After the 300 ms wait, the object may have been destroyed or an attempt may already
            // be running, so both are checked.
            await UniTask.Delay(300, false, PlayerLoopTiming.Update);
            if (this == null) return;
            if (_reconnectAttemptInFlight) return;
            _isCountDown = true;
            StartCountDown();
        }

        public void SetCallBack()
        {
            WebSocketService.Inst.SetTimeOutCallBack(TimeOutCallback);

            // 連線意外被關閉時，若當下不在連線中則自動切倒數畫面嘗試重連。
            WebSocketService.Inst.SetCloseCallBack(WebsocketClose);
        }

        /// <summary>
        /// Caches the Character under "CountDown" whose CharacterCountDown module all countdown
        /// methods use.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _countDown = Utilities.Select(RootTransformCache, transform, "CountDown").GetComponent<Character>();
            _countDown.Initialization();

            Utilities.Select(RootTransformCache, transform, "Layout").GetComponent<WattingWordMGR>().Init();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            Log("OnReconnect - RegisterEvent");
            EventMGR.Subscribe<NetworkEvent>(this);
            // Every countdown end is routed to OnCountdownComplete; UnregisterEvent removes all
            // listeners on that event.
            _countDown.FindModule<CharacterCountDown>().CountdownCompleteEvent.AddListener(OnCountdownComplete);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            Log("OnReconnect - UnregisterEvent");
            EventMGR.UnSubscribe<NetworkEvent>(this);
            _countDown.FindModule<CharacterCountDown>().CountdownCompleteEvent.RemoveAllListeners();
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            _isCountDown = true;
            _failCount = 0;
            _retryPending = false;
        }

        /// <summary>
        /// Does nothing after logout. An empty token starts a config load that is not awaited, then
        /// the token is read again: if it is still empty, the user is logged out; otherwise a
        /// quick-login request is sent and the attempt is marked in flight.
        /// </summary>
        void OnReconnect()
        {
            Log("OnReconnect - OnClose-ChangeLanguage" + CacheData.Inst.IsChangeLanguage);
            if (CacheData.Inst.IsLogOut) return;

            ShowCanvas();

            Log("Network - OnReconnect token:" + LocalConfig.Inst.GetData().Token);

            if (LocalConfig.Inst.GetData().Token == "")
            {
                LocalConfig.Inst.LoadConfigAsync().Forget();
            }

            if (_reconnectAttemptInFlight) return;

            if (LocalConfig.Inst.GetData().Token != "")
            {
                Log("Do Reconnect");
                _reconnectAttemptInFlight = true;
                _reconnectAttemptStartedAt = UnityEngine.Time.realtimeSinceStartup;
                _reconnectAttemptId++;
                EventMGR.Subscribe<QuicklyLoginResponseEvent>(this);
                var quicklyLoginRequestData = new QuicklyLoginRequestData();
                quicklyLoginRequestData.QuicklyLoginMode = LocalConfig.Inst.GetQuicklyLoginMode();
                quicklyLoginRequestData.LoginModeToken = LocalConfig.Inst.GetQuicklyLoginModeToken();
                quicklyLoginRequestData.QuicklyToken = LocalConfig.Inst.GetData().Token;
                quicklyLoginRequestData.OsDevice = StaticData.Inst.OsDevice();
                quicklyLoginRequestData.OsVersion = StaticData.Inst.OsVersion();

                QuicklyLoginRequestEvent.Trigger(QuicklyLoginRequestEventType.DoQuicklyLoginAPI, quicklyLoginRequestData);
            }
            else
            {
                LogOut();
            }
        }

        /// <summary>
        /// Three cases in order: a finished backoff wait starts a new attempt; a countdown during
        /// an attempt restarts until 30 s have passed, then aborts and counts a failure; otherwise
        /// a plain countdown that ends online but unconnected also counts as a failure.
        /// </summary>
        void OnCountdownComplete()
        {

            if (_retryPending)
            {
                _retryPending = false;
                _isCountDown = true;
                StartCountDown();
                return;
            }

            if (_reconnectAttemptInFlight)
            {
                if (AttemptElapsed < RECONNECT_ATTEMPT_TIMEOUT_SEC)
                {

                    RestartCountdownOnly();
                    return;
                }

                ClearReconnectAttempt("attempt timeout");
                WebSocketService.Inst.AbortConnecting();
                OnReconnectAttemptFailed("attempt timeout");
                return;
            }

            if (!WebSocketService.Inst.IsConnectWs && CacheData.Inst.IsInternet)
            {
                OnReconnectAttemptFailed("countdown complete, not connected");
            }
        }

        /// <summary>
        /// Restarts only the visible countdown; keeping _isCountDown false stops StartCountDown
        /// from launching a second attempt.
        /// </summary>
        void RestartCountdownOnly()
        {
            var module = _countDown != null ? _countDown.FindModule<CharacterCountDown>() : null;
            if (module == null) return;
            _isCountDown = false;
            module.CountdownFrom = Time;
            module.ResetCountdown();
            module.StartCountdown();
        }

        /// <summary>
        /// Example: the second failure waits 5 s with no prompt, the third waits 10 s and opens the
        /// retry prompt. If still offline, StartCountDown is used instead and goes to the offline
        /// grace path.
        /// </summary>
        void OnReconnectAttemptFailed(string reason)
        {
            _failCount++;
            RefreshInternetFlag();

            if (!CacheData.Inst.IsInternet)
            {
                _isCountDown = true;
                StartCountDown();
                return;
            }

            int delay = RETRY_DELAYS_SEC[Mathf.Min(_failCount - 1, RETRY_DELAYS_SEC.Length - 1)];
            ScheduleRetry(delay);

            if (_failCount >= RETRY_PROMPT_AFTER_FAILS)
            {
                ShowRetryPrompt().Forget();
            }
        }

        /// <summary>
        /// Without a countdown module there is no way to wait, so the attempt starts at once.
        /// </summary>
        void ScheduleRetry(int delaySec)
        {
            var module = _countDown != null ? _countDown.FindModule<CharacterCountDown>() : null;
            if (module == null)
            {
                _isCountDown = true;
                StartCountDown();
                return;
            }

            ShowCanvas();
            _retryPending = true;
            _isCountDown = false;
            module.CountdownFrom = delaySec;
            module.ResetCountdown();
            module.StartCountdown();
        }

        /// <summary>
        /// Skips the remaining backoff wait; StopCountDown works here because _isCountDown is false
        /// during the wait.
        /// </summary>
        void RetryNow()
        {
            if (CacheData.Inst.IsLogOut || !IsCanvasShown) return;

            if (_reconnectAttemptInFlight) return;

            StopCountDown();
            _retryPending = false;
            _isCountDown = true;
            StartCountDown();
        }

        async UniTaskVoid ShowRetryPrompt()
        {

            // Returns when a prompt is already open or the message-box canvas is not ready.
            if (_retryBox != null || !CanvasMessageBox.GetInitialize()) return;

            CanvasMessageBox messageBox;
            if (!BaseServiceLocator.Inst.TryGetService<CanvasMessageBox>(out messageBox) || messageBox == null) return;

            var box = messageBox.BuildMessageBox("", TxtRetryBody, "", TxtRetryButton,
                true, true, false);

            if (box == null) return;
            _retryBox = box;
            var reply = await box.GetReplyAsync().SuppressCancellationThrow();

            // If CloseRetryPrompt cleared or replaced the field while awaiting, this prompt is
            // stale and its reply is dropped.
            if (_retryBox != box) return;
            _retryBox = null;
            if (reply.IsCanceled) return;

            messageBox.Close(box);

            if (this == null) return;
            if (reply.Result == MessageBox.BoxResult.Confirm) RetryNow();
        }

        void CloseRetryPrompt()
        {
            // The field is cleared before closing, so a pending ShowRetryPrompt sees the mismatch;
            // an inactive box is left alone.
            var box = _retryBox;
            if (box == null) return;
            _retryBox = null;

            CanvasMessageBox messageBox;
            if (((UnityEngine.Component)box).gameObject.activeSelf
                && BaseServiceLocator.Inst.TryGetService<CanvasMessageBox>(out messageBox)
                && messageBox != null)
            {
                messageBox.Close(box);
            }
        }

        /// <summary>
        /// Only lowers the flag; the attempt id is unchanged, so stale websocket callbacks still
        /// rely on the flag check.
        /// </summary>
        void ClearReconnectAttempt(string reason)
        {
            if (!_reconnectAttemptInFlight) return;
            _reconnectAttemptInFlight = false;
        }

        void TimeOutCallback()
        {
            Log("TimeOutCallback");

            // Does not reopen _isCountDown, so a new attempt starts only if the gate is already
            // open; when offline this still reaches the offline branch.
            if (_reconnectAttemptInFlight) return;
            StartCountDown();
        }

        void WebsocketClose()
        {
            // Reconnects only outside Login, when not logged out and when no attempt is already
            // handling the drop.
            if (CacheData.Inst.NowState != BaseServiceState.Login && !CacheData.Inst.IsLogOut && !_reconnectAttemptInFlight)
            {
                _isCountDown = true;
                StartCountDown();
            }
        }

        void StartCountDown()
        {
            // HideCanvas resets the state, including setting _isCountDown true, before the checks
            // below.
            if (CacheData.Inst.IsChangeLanguage)
            {
                HideCanvas();
            }
            RefreshInternetFlag();
            Log($"StartCountDown:{_isCountDown}  IsInternet:{CacheData.Inst.IsInternet} _failCount:{_failCount}");
            Log(string.Format("IsConnectWs:{0}  GetWebSocketState:{1}", WebSocketService.Inst.IsConnectWs, WebSocketService.Inst.GetWebSocketState()));
            if (WebSocketService.Inst.GetWebSocketState() != NativeWebSocket.WebSocketState.Open && WebSocketService.Inst.GetWebSocketState() != NativeWebSocket.WebSocketState.Connecting)
            {
                WebSocketService.Inst.SetIsConnectWs(false);
            }
            // Starts an attempt only when the countdown exists, the gate is open, the socket is
            // not connected and the device is online; online with the gate closed or already
            // connected does nothing.
            if (_countDown != null && _countDown.FindModule<CharacterCountDown>() != null
                && _isCountDown && !WebSocketService.Inst.IsConnectWs && CacheData.Inst.IsInternet)
            {
                CancelOfflineGrace();
                _retryPending = false;
                _isCountDown = false;
                _countDown.FindModule<CharacterCountDown>().CountdownFrom = Time;
                _countDown.FindModule<CharacterCountDown>().ResetCountdown();
                _countDown.FindModule<CharacterCountDown>().StartCountdown();


                OnReconnect();
            }
            else if (!CacheData.Inst.IsInternet)
            {
                // Offline on the Login screen logs out with a message; elsewhere the canvas stays
                // up and waits in the grace loop.
                if (CacheData.Inst.NowState == BaseServiceState.Login) OfflineLogOut();
                else
                {
                    StopCountDown();
                    _isCountDown = true;
                    _retryPending = false;
                    ShowCanvas();

                    StartOfflineGrace();
                }
            }
        }

        /// <summary>
        /// Only ever promotes offline to online, never the reverse, and cancels any grace loop when
        /// it does.
        /// </summary>
        void RefreshInternetFlag()
        {
            if (CacheData.Inst.IsInternet) return;

            var reachability = UnityEngine.Application.internetReachability;
            if (reachability == UnityEngine.NetworkReachability.NotReachable) return;

            _lastReachability = reachability;
            CacheData.Inst.IsInternet = true;
            CancelOfflineGrace();
        }

        /// <summary>
        /// Runs at most one loop at a time. It checks every 10 s of real time, with the first check
        /// after the first wait. It exits silently if superseded, stops if logged out or the canvas
        /// is hidden, and starts an attempt once online.
        /// </summary>
        async void StartOfflineGrace()
        {

            if (_offlineGraceActive) return;
            _offlineGraceActive = true;
            int id = ++_offlineGraceId;

            do
            {
                await UniTask.Delay(OFFLINE_RECHECK_MS, DelayType.Realtime, PlayerLoopTiming.Update);
                if (this == null || id != _offlineGraceId) return;
                if (CacheData.Inst.IsLogOut || !IsCanvasShown) { _offlineGraceActive = false; return; }
                RefreshInternetFlag();
            }
            while (!CacheData.Inst.IsInternet);

            _offlineGraceActive = false;
            if (_reconnectAttemptInFlight) return;
            _isCountDown = true;
            StartCountDown();
        }

        /// <summary>
        /// Reopens the loop for a new start; the superseded loop returns without touching
        /// _offlineGraceActive.
        /// </summary>
        void CancelOfflineGrace()
        {
            _offlineGraceId++;
            _offlineGraceActive = false;
        }

        void OfflineLogOut()
        {
            LogOut();
            ShowMessageTip();
            StopCountDown();
        }

        void StopCountDown()
        {
            // Stops only a countdown this class started, which is the case when _isCountDown is
            // false.
            if (_countDown != null && _countDown.FindModule<CharacterCountDown>() != null && !_isCountDown)
            {
                _countDown.FindModule<CharacterCountDown>().StopCountdown();
                _countDown.FindModule<CharacterCountDown>().ResetCountdown();
            }
        }

        void LogOut()
        {
            ClearReconnectAttempt("LogOut");
            // Only Lobby and GameNormal trigger the logout and kick-out events; in other states
            // only the attempt is cleared.
            switch (CacheData.Inst.NowState)
            {
                case BaseServiceState.Lobby:
                case BaseServiceState.GameNormal:
                    BaseServiceEvent.Trigger(BaseServiceEventType.TriggerLogOut);
                    LobbyEvent.Trigger(LobbyEventType.KickOut);
                    HideCanvas();
                    break;
            }
        }

        async void ShowMessageTip()
        {
            // The message text is looked up by a numeric key formatted as a string.
            string msg = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", 98));

            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg, false);
        }
    }
}
