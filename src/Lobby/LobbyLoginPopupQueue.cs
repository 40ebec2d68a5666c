/*
 * Coordinates the order of lobby-entry popups through static state shared by three sources. The
 * win report and the sign-in popup each move through their own stage enum, and short-lived stages
 * expire on deadlines measured in realtimeSinceStartup. Keyed actions from RunWhenIdle wait in a
 * list. One DrainAsync loop replays them one at a time, and only when neither source is busy and
 * the loading mask is gone or 16 seconds have passed. Reset bumps _version, which makes every
 * async wait already running drop out instead of acting on stale state.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 大廳進場 / 登入提示的總佇列。
    ///
    /// 三種來源共用同一組狀態（共同的 IsBusy / IsMaskShown）：
    /// - 簽到：以階段與逾時判斷是否還佔著；
    /// - 動態內容（通知圓點）：只等空，期間同一來源最新一次請求勝出；
    /// - 勝場報喜：等遮罩走了才開，收掉之前其他提示循序等待。
    /// </summary>
    public static class LobbyLoginPopupQueue
    {
        enum WinStage { Idle, Pending, Showing }
        /// <summary>
        /// Idle, then Pending from BeginLobbyEnter, then Showing from ShowWin, and back to Idle
        /// through WinNone, the timeout or an award close.
        /// </summary>
        static WinStage _win = WinStage.Idle;
        static float _winDeadline;
        /// <summary>
        /// Set only after the open action has been invoked, so an award close that arrives before
        /// the popup opens cannot release Showing.
        /// </summary>
        static bool _winOpened;
        const float WinReplySeconds = 5f;

        enum SignStage { Idle, Expected, Requested, Waiting, Showing }
        /// <summary>
        /// Only Expected and Requested have deadlines. Waiting and Showing stay busy until a later
        /// call moves them on.
        /// </summary>
        static SignStage _sign = SignStage.Idle;
        static float _signDeadline;
        const float SignExpectSeconds = 8f;
        const float SignReplySeconds = 12f;

        /// <summary>
        /// Ensures only one drain loop runs for the current version.
        /// </summary>
        static bool _draining;
        /// <summary>
        /// A generation counter. Async work captures it at start and stops once Reset has changed
        /// it.
        /// </summary>
        static int _version;

        /// <summary>進場期間來的事件入列，佇列空後依序重放。</summary>
        static readonly List<KeyValuePair<string, Action>> Pending = new List<KeyValuePair<string, Action>>();

        static AwardClosedListener _listener;

        const float MaskWaitSeconds = 16f;

        /// <summary>有任何一類還沒結束。</summary>
        public static bool IsBusy => IsWinBusy || IsSignBusy;

        public static bool IsWinBusy
        {
            get
            {
                // The timeout is applied lazily, only when this property is read. DrainAsync polls
                // it every frame while it waits, so a stale Pending stage is cleared about five
                // seconds after BeginLobbyEnter.
                if (_win == WinStage.Pending && Time.realtimeSinceStartup > _winDeadline)
                {
                    Debug.LogWarning("[LobbyLoginPopupQueue] 勝場回包逾時，放行");
                    _win = WinStage.Idle;
                }

                // Showing has no deadline and ends only through OnAwardClosed or Reset.
                return _win != WinStage.Idle;
            }
        }

        static bool IsSignBusy
        {
            get
            {
                // The getter clears expired stages itself. For example, Requested at t=10 has a
                // deadline of 22, so the first read after t=22 logs a warning and returns false.
                if ((_sign == SignStage.Expected || _sign == SignStage.Requested)
                    && Time.realtimeSinceStartup > _signDeadline)
                {
                    Debug.LogWarning($"[LobbyLoginPopupQueue] 簽到 {_sign} 逾時，放行");
                    _sign = SignStage.Idle;
                }

                return _sign != SignStage.Idle;
            }
        }

        /// <summary>遮罩（進場 / 切島 / 大廳切場景）是否還蓋著。</summary>
        public static bool IsMaskShown
        {
            get
            {
                // When CanvasWatting is not registered, the mask counts as hidden, so waiting on
                // it ends at once.
                if (!MonoSingleton<BaseServiceLocator>.Inst.TryGetService(out CanvasWatting watting))
                {
                    return false;
                }

                return watting != null && watting.IsCanvasShown;
            }
        }

        /// <summary>大廳進場開始：登入提示是否一定會來，由呼叫端判定後傳入。</summary>
        /// <remarks>
        /// 不來的話就不把它算進忙碌，否則其他提示會一直等到逾時。
        /// </remarks>
        public static void BeginLobbyEnter(bool expectSign)
        {
            EnsureListener();

            // The win stage is always put back to Pending with a new five-second deadline,
            // whatever stage it was in.
            _win = WinStage.Pending;
            _winDeadline = Time.realtimeSinceStartup + WinReplySeconds;

            // 已經請求 / 正在顯示就不覆蓋：進場途中本來就可能有人提早要了一次。
            if (expectSign && _sign == SignStage.Idle)
            {
                _sign = SignStage.Expected;
                _signDeadline = Time.realtimeSinceStartup + SignExpectSeconds;
            }
        }

        /// <summary>勝場報喜判定「沒東西可報」。</summary>
        public static void WinNone()
        {
            // Only a pending win is released. If the win is already Showing, this call leaves it
            // alone.
            if (_win == WinStage.Pending)
            {
                _win = WinStage.Idle;
            }
        }

        /// <summary>勝場報喜拿到要報的東西，等遮罩走了才開。</summary>
        public static void ShowWin(Action open)
        {
            EnsureListener();
            _win = WinStage.Showing;
            _winOpened = false;
            // The captured version lets a Reset during the mask wait cancel the open.
            ShowWinAsync(open, _version).Forget();
        }

        /// <summary>簽到彈窗請求伺服器中，這段期間仍須佔住。</summary>
        public static void SignRequested()
        {
            // Requested never replaces a later stage. That way a late request reply cannot restart
            // the deadline on a popup that is already coming or already shown.
            if (_sign == SignStage.Showing || _sign == SignStage.Waiting)
            {
                return;
            }

            _sign = SignStage.Requested;
            _signDeadline = Time.realtimeSinceStartup + SignReplySeconds;
        }

        /// <summary>伺服器說要出簽到彈窗；遮罩可以走了等它開來。</summary>
        public static void SignWaiting()
        {
            // Once the popup is showing, only SignClosed (or Reset) can end the sign-in stage.
            if (_sign == SignStage.Showing)
            {
                return;
            }

            _sign = SignStage.Waiting;
        }

        public static void SignShowing()
        {
            _sign = SignStage.Showing;
        }

        public static void SignDone()
        {
            // SignDone does not end Showing. Only SignClosed does, so the queue stays busy until
            // the popup is actually closed.
            if (_sign == SignStage.Showing)
            {
                return;
            }

            _sign = SignStage.Idle;
        }

        /// <summary>簽到彈窗收掉了；之後才出的事件要能重放。</summary>
        public static void SignClosed()
        {
            _sign = SignStage.Idle;
        }

        /// <summary>等大廳空下來才顯示（通知圓點等動態內容）；以 key 標記避免同一來源重複排隊。</summary>
        public static void RunWhenIdle(string key, Action action)
        {
            if (action == null)
            {
                return;
            }

            // A key can hold only one entry. A repeated key replaces the action in place and keeps
            // its queue position. For example, queuing "mail" twice leaves one "mail" entry that
            // runs the second action.
            var index = Pending.FindIndex(p => p.Key == key);
            if (index >= 0)
            {
                Pending[index] = new KeyValuePair<string, Action>(key, action);
            }
            else
            {
                Pending.Add(new KeyValuePair<string, Action>(key, action));
            }

            // An already running drain will pick the new entry up, so a second loop is never
            // started.
            if (!_draining)
            {
                DrainAsync(_version).Forget();
            }
        }

        /// <summary>這個來源有沒有一筆在等空。</summary>
        public static bool IsQueued(string key)
        {
            return Pending.FindIndex(p => p.Key == key) >= 0;
        }

        /// <summary>登出：清掉所有狀態。</summary>
        public static void Reset()
        {
            // Incrementing _version stops the pending ShowWinAsync and DrainAsync calls at their
            // next version check.
            _version++;
            _win = WinStage.Idle;
            _sign = SignStage.Idle;
            Pending.Clear();
            // Cleared here so that the next RunWhenIdle starts a new drain under the new version.
            _draining = false;
        }

        static async UniTask WaitMaskHiddenAsync()
        {
            var deadline = Time.realtimeSinceStartup + MaskWaitSeconds;
            // The 16-second cap keeps a mask that never hides from blocking popups forever.
            await UniTask.WaitUntil(() => !IsMaskShown || Time.realtimeSinceStartup > deadline);
        }

        static async UniTaskVoid ShowWinAsync(Action open, int version)
        {
            await WaitMaskHiddenAsync();
            if (version != _version)
            {
                return;
            }

            // Set before open is invoked, so a Closed award event raised while opening still
            // releases the win stage.
            _winOpened = true;
            open?.Invoke();
        }

        static async UniTaskVoid DrainAsync(int version)
        {
            _draining = true;

            while (version == _version && Pending.Count > 0)
            {
                // Yielding one frame first lets the caller finish its current state changes, such
                // as BeginLobbyEnter, before busy is checked.
                await UniTask.Yield();
                await UniTask.WaitUntil(() => version != _version || !IsBusy);
                await WaitMaskHiddenAsync();
                if (version != _version)
                {
                    return;
                }

                // Busy is checked again because a new stage can begin during the mask wait. In
                // that case the loop goes back to waiting instead of running the action.
                if (IsBusy || Pending.Count == 0)
                {
                    continue;
                }

                var action = Pending[0].Value;
                // The entry is removed before it runs, so an action that calls RunWhenIdle with
                // its own key adds a fresh entry.
                Pending.RemoveAt(0);
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception is logged and the loop goes on, so one failing action does not
                    // block the rest of the queue.
                    Debug.LogException(e);
                }
            }

            // After a Reset, a newer drain may already own _draining, so only a loop still on the
            // current version clears the flag.
            if (version == _version)
            {
                _draining = false;
            }
        }

        static void EnsureListener()
        {
            // Subscribes once. Reset does not unsubscribe, so the listener stays in place for
            // later lobby entries.
            if (_listener != null)
            {
                return;
            }

            _listener = new AwardClosedListener();
            EventMGR.Subscribe(_listener);
        }

        static void OnAwardClosed()
        {
            // 只有報喜確實開過之後被收掉才放行。
            if (_win == WinStage.Showing && _winOpened)
            {
                _win = WinStage.Idle;
            }
        }

        class AwardClosedListener : IEventListener<AwardEvent>
        {
            public void OnEventTrigger(AwardEvent events)
            {
                if (events.Type == AwardEventType.Closed)
                {
                    OnAwardClosed();
                }
            }
        }
    }
}
