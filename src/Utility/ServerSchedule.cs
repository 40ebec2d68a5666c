/*
 * Keeps an estimate of server time and watches a maintenance start and a closed-test end,
 * disconnecting the player when either passes. The estimate is re-anchored on each sync and then
 * advanced with Unity's realtime clock. The first sync or SetMaintain starts one background loop
 * that checks both deadlines every second. Only one maintenance notice is held at a time, keyed by
 * its marquee ID.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 伺服器時間/系統時段排程。
    /// - ServerNow：由每次 SystemInfo 收包校正的權威伺服器時間（毫秒）
    /// - 維護公告：按公告 startTime/endTime 觸發維護斷線
    /// - CBT 閉測：按 cbtStart/cbtEnd 觸發閉測結束斷線
    /// </summary>
    public class ServerSchedule : Singleton.Singleton<ServerSchedule>
    {
        /// <summary>
        /// The closed-test kick fires only when the local login mode equals this value.
        /// </summary>
        public const int LoginModeCbt = 5;
        const int WatchIntervalMs = 1000;
        const long MillisecondsPerSecond = 1000;

        long _serverTimeAtSync;
        float _realtimeAtSync;
        bool _hasServerTime;

        long _cbtStart;
        long _cbtEnd;

        int _maintainMarqueeId;
        long _maintainStartTime;
        long _maintainEndTime;
        bool _isWatching;

        public long ServerNow
        {
            get
            {
                if (!_hasServerTime) return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Before any sync the device UTC clock is used. After a sync, for example
                // 1,000,000 ms taken at realtime 10.0 s, the value read at 12.5 s is 1,002,500.
                return _serverTimeAtSync + (long)((Time.realtimeSinceStartup - _realtimeAtSync) * MillisecondsPerSecond);
            }
        }

        /// <summary>
        /// An end time of 0 or less means there is no closed-test period.
        /// </summary>
        public bool IsCbtPeriod => _cbtEnd > 0 && _cbtStart <= ServerNow && ServerNow < _cbtEnd;

        public long MaintainEndTime => _maintainEndTime;

        /// <summary>
        /// SystemInfo 收包：校正伺服器時間並同步 CBT 時程。
        /// </summary>
        public void SyncSystemInfo(long serverTime, long cbtStart, long cbtEnd)
        {
            SyncServerTime(serverTime);
            _cbtStart = cbtStart;
            _cbtEnd = cbtEnd;
            EnsureWatching();
        }

        public void SyncServerTime(long serverTime)
        {
            // Times of zero or less are ignored, and the previous anchor stays in place.
            if (serverTime <= 0) return;
            _serverTimeAtSync = serverTime;
            _realtimeAtSync = Time.realtimeSinceStartup;
            _hasServerTime = true;
        }

        public void SetMaintain(int marqueeId, long startTime, long endTime)
        {
            // A new notice replaces any earlier one, whatever its ID.
            _maintainMarqueeId = marqueeId;
            _maintainStartTime = startTime;
            _maintainEndTime = endTime;
            EnsureWatching();
        }

        public void CancelMaintain(int marqueeId)
        {
            // Only the notice currently held can be cancelled; older IDs are ignored.
            if (marqueeId != _maintainMarqueeId) return;
            _maintainMarqueeId = 0;
            _maintainStartTime = 0;
            _maintainEndTime = 0;
        }

        /// <summary>登入時重置，避免上一個 session 的排程狀態殘留。</summary>
        public void ClearMaintain()
        {
            _maintainMarqueeId = 0;
            _maintainStartTime = 0;
            _maintainEndTime = 0;
            BaseService.MarqueeMaintainBroadcastEvent.Trigger(
                BaseService.MarqueeMaintainBroadcastEventType.CancelMarqueeMaintainBroadcast, null, 0, 0);
        }

        /// <summary>距離維護開始的剩餘秒數；無新公告時為 -1。</summary>
        public long MaintainRemainSeconds()
        {
            // This also returns -1 once the watcher has reached the start and cleared it.
            if (_maintainStartTime <= 0) return -1;
            // Rounds up to whole seconds: 1,500 ms left gives (1500 + 999) / 1000 = 2, and a start
            // already passed gives 0.
            long millisecondsRemain = _maintainStartTime - ServerNow;
            //（取天花板)秒數
            return millisecondsRemain > 0 ? (millisecondsRemain + MillisecondsPerSecond - 1) / MillisecondsPerSecond : 0;
        }

        void EnsureWatching()
        {
            // The flag is never reset, so at most one loop ever runs.
            if (_isWatching) return;
            _isWatching = true;
            WatchAsync().Forget();
        }

        async UniTaskVoid WatchAsync()
        {
            while (true)
            {
                await UniTask.Delay(WatchIntervalMs);

                WebSocketService ws = WebSocketService.Inst;
                bool connected = ws != null && ws.IsOpen;

                if (_maintainStartTime > 0 && ServerNow >= _maintainStartTime)
                {
                    // The start is cleared before the kick so maintenance fires only once. If the
                    // player is disconnected at that moment, no kick happens later.
                    _maintainStartTime = 0;
                    if (connected) KickCustomerComment.Kick("Maintain");
                    // The closed-test check is skipped for this tick.
                    continue;
                }

                // Nothing here clears _cbtEnd, so while connected in closed-test mode after the
                // end, the kick repeats every second.
                if (connected && _cbtEnd > 0 && ServerNow >= _cbtEnd
                    && Singleton.Singleton<LocalConfig>.Inst.GetData()?.LoginMode == LoginModeCbt)
                {
                    KickCustomerComment.Kick("CbtEnd");
                }
            }
        }
    }
}
