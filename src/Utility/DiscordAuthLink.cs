/*
 * Static bridge for the Discord OAuth round trip through a deep link. RequestState asks the
 * backend for a state through a request event and waits for one response event; while an earlier
 * request is still in flight it does not send again, unless the timeout has passed. Begin stores
 * the expected state and the callback, listens for deep links and focus changes, and opens the
 * authorize URL. The callback fires once: either with the state from a matching deep link, or, if
 * the app leaves and regains focus and no link arrives within the fallback delay, with the stored
 * state. Cancel and Complete unhook the listeners, clear the pending data and bump the session id
 * so that stale fallbacks do nothing.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Discord OAuth deep link 往返橋接器
    /// </summary>
    public static class DiscordAuthLink
    {
        #region Const Field

        /// <summary>
        /// 控管台設定的遊戲專屬 scheme（必須與後台 deeplink 一致）
        /// </summary>
        private const string Scheme = "espgame";

        /// <summary>
        /// TryParseState accepts a link only if its scheme and this host both match, ignoring case.
        /// </summary>
        private const string Host = "discord";
        private const string StateQueryKey = "state";

        /// <summary>
        /// 從前景離開後回到前景，若仍未收到 deep link，再等此時間一次性判定（防呆）
        /// </summary>
        private const int FocusFallbackDelayMs = 1500;

        /// <summary>
        /// InFlight 卡死保險：距送出若超過此時間仍無回應，不再擋下一次請求
        /// </summary>
        private const float StateInFlightTimeoutSec = 30f;
        
        #endregion
        
        #region Static Field
        
        /// <summary>
        /// Non-empty only while a flow started by Begin is waiting; IsPending is based on it.
        /// </summary>
        private static string _pendingState;
        
        private static Action<string> _onReturn;
        
        /// <summary>
        /// Set when focus is lost during a pending flow. The fallback runs only on a later regain,
        /// so a focus gain before leaving the app ends nothing.
        /// </summary>
        private static bool _hasLeftApp;
        
        /// <summary>
        /// 每次授權流程 +1；timeout 協程用來判斷「自己是不是最後一次授權」
        /// </summary>
        private static int _sessionId;
        
        /// <summary>
        /// OnStateResponse takes it and clears it, so each callback runs at most once.
        /// </summary>
        private static Action<DiscordStateResponseData> _onStateResponse;
        
        /// <summary>
        /// 還有一個 State 請求在路上（送出後到收到回應之間為 true）
        /// </summary>
        private static bool _isStateInFlight;
        
        /// <summary>
        /// 送出 DoDiscordStateAPI 的時間，供 InFlight 超時保險判斷
        /// </summary>
        private static float _stateSentTime;

        /// <summary>
        /// DiscordStateResponseEvent 監聽者
        /// </summary>
        private static readonly StateResponseListener s_stateListener = new StateResponseListener();

        private sealed class StateResponseListener : IEventListener<DiscordStateResponseEvent>
        {
            public void OnEventTrigger(DiscordStateResponseEvent events)
            {
                OnStateResponse(events);
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// 向後台要求 Discord 授權用的 State
        /// </summary>
        public static void RequestState(Action<DiscordStateResponseData> onResponse)
        {
            // Cancel clears any running authorization and any earlier callback; a request that is
            // held back still gets this new callback, so the response already on its way goes to
            // the latest caller.
            Cancel();
            
            _onStateResponse = onResponse;
            // Subscribed even when the send is skipped, so the pending response still reaches the
            // new callback. Example: after a send at 10 s, a call at 20 s is held back because 10
            // < 30, while a call at 45 s sends again.
            EventMGR.Subscribe<DiscordStateResponseEvent>(s_stateListener);
            
            /// 上一個請求還在 → 擋重送；超過保險時長才強制放行
            if (_isStateInFlight && Time.realtimeSinceStartup - _stateSentTime < StateInFlightTimeoutSec)
            {
                return;
            }

            _isStateInFlight = true;
            _stateSentTime = Time.realtimeSinceStartup;

            DiscordStateRequestEvent.Trigger(
                DiscordStateRequestEventType.DoDiscordStateAPI,
                new DiscordStateRequestData
                {
                    OsDevice  = Singleton<StaticData>.Inst.OsDevice(),
                    OsVersion = Singleton<StaticData>.Inst.OsVersion()
                });
        }

        /// <summary>
        /// 開啟 Discord 授權頁，並在玩家授權完成後透過 deep link 把 State 喚回來
        /// </summary>
        public static void Begin(string state, string authorizeUrl, Action<string> onReturn)
        {
            Cancel();

            if (string.IsNullOrEmpty(state) || string.IsNullOrEmpty(authorizeUrl))
            {
                Debug.LogWarning("[DiscordAuthLink] State 或 AuthorizeURL 為空，略過");
                // Invalid input reports null, the same value an aborted flow gives.
                onReturn?.Invoke(null);
                return;
            }

            _pendingState  = state;
            _onReturn      = onReturn;
            _hasLeftApp    = false;
            // Bumped so that a fallback task from an earlier flow sees a different id and exits.
            _sessionId++;

            // Both handlers are removed in Cancel, which Complete also calls.
            Application.deepLinkActivated += OnDeepLinkActivated;
            Application.focusChanged      += OnFocusChanged;

            Application.OpenURL(authorizeUrl);
        }

        /// <summary>
        /// 放棄這次授權（玩家直接關掉 App 或流程中止）
        /// </summary>
        public static void Cancel()
        {
            _onStateResponse = null;
            Application.deepLinkActivated -= OnDeepLinkActivated;
            Application.focusChanged      -= OnFocusChanged;
            
            _pendingState = null;
            _onReturn     = null;
            _hasLeftApp   = false;
            _sessionId++;
        }

        /// <summary>
        /// 是否還在等授權回來
        /// </summary>
        public static bool IsPending => !string.IsNullOrEmpty(_pendingState);
        #endregion

        #region Private
        
        private static void OnDeepLinkActivated(string url)
        {
            if (!IsPending || !TryParseState(url, out var state)) return;

            // A mismatched state is only logged; the flow stays pending, waiting for a matching
            // link or the focus fallback.
            if (state != _pendingState)
            {
                Debug.LogWarning("[DiscordAuthLink] 喚回的 State 與本次授權不符，忽略");
                return;
            }

            Complete(state);
        }

        private static void OnFocusChanged(bool hasFocus)
        {
            if (!IsPending) return;

            if (!hasFocus)
            {
                _hasLeftApp = true;
                return;
            }

            if (_hasLeftApp)
            {
                // Each regain after leaving starts a fallback, but only the first to finish
                // completes the flow; the later ones find the session id changed.
                FocusFallbackAsync(_sessionId).Forget();
            }
        }

        /// <summary>
        /// 回到前景後給 deep link 一小段時間到達，若仍沒收到就當成「玩家可能直接關掉 App」
        /// </summary>
        private static async UniTaskVoid FocusFallbackAsync(int sessionId)
        {
            // The true argument makes the delay ignore the time scale, so it still counts down
            // while the game's time scale is zero.
            await UniTask.Delay(FocusFallbackDelayMs, true);
            if (sessionId != _sessionId || !IsPending) return;
            // Completes with the stored state rather than null, so the caller goes on to
            // verification.
            Complete(_pendingState);
        }

        /// <summary>
        /// 交由呼叫端回到案例點：state 不為 null 代表要去驗證，為 null 代表流程中止
        /// </summary>
        private static void Complete(string state)
        {
            // The callback is copied before Cancel clears it and invoked afterwards, so it can
            // start a new flow without that flow being wiped.
            var onReturn = _onReturn;
            Cancel();
            onReturn?.Invoke(state);
        }

        /// <summary>
        /// 收到 State 回應：成功時交回回應資料，失敗時交回 null
        /// </summary>
        private static void OnStateResponse(DiscordStateResponseEvent events)
        {
            _isStateInFlight = false;
            EventMGR.UnSubscribe<DiscordStateResponseEvent>(s_stateListener);
            
            var callback = _onStateResponse;
            _onStateResponse = null;
            
            if(callback == null) return;
            
            // Any response type other than the complete type counts as a failure and gives null.
            var success = events.Type == DiscordStateResponseEventType.OnDiscordStateComplete;
            callback(success ? events.DiscordStateResponseData : null);
        }

        private static bool TryParseState(string url, out string state)
        {
            state = null;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Example: the query ?a=1&state=x%20y gives the state "x y". Pairs like "=v" or a bare
            // "state" are skipped. The first key equal to state, compared case-sensitively,
            // decides the result, so "state=" returns false.
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                var separatorIndex = pair.IndexOf('=');
                if (separatorIndex <= 0)      continue;
                if (pair.Substring(0, separatorIndex) != StateQueryKey) continue;
                state = Uri.UnescapeDataString(pair.Substring(separatorIndex + 1));
                return !string.IsNullOrEmpty(state);
            }

            return false;
        }
        #endregion
    }
}
