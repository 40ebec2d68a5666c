/*
 * Keeps one realtime countdown to the end of the running dispatch, so the Lobby red dot is
 * refreshed when it expires. Server time is estimated by adding the realtime elapsed since the
 * last SyncServerNow to the synced value, falling back to SocietiesBossDefine.ServerNowMs before
 * any sync. Restart reads the slot from SocietiesCache, cancels any earlier wait through the
 * shared CancellationTokenSource and starts a new one. Counting, focus refresh and expiry all
 * check CanCount, which needs a club, a session that is not logged out and the Lobby state.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 派遣中的到期計時：依 cache 的 slot.EndTime 與伺服器時間設一次計時器，
    /// 到期後刷新 Lobby 紅點。伺服器時間以 SyncServerNow 校正，未校正時用 SocietiesBossDefine.ServerNowMs()。
    /// </summary>
    public static class SocietiesDispatchTimer
    {
        private static CancellationTokenSource _cts;
        private static long _serverNowAtSync;
        private static double _realtimeAtSync;

        /// <summary>記錄伺服器時間與當下本機時間；非正值略過。</summary>
        public static void SyncServerNow(long serverNow)
        {
            if (serverNow <= 0)
            {
                return;
            }
            _serverNowAtSync = serverNow;
            _realtimeAtSync = UnityEngine.Time.realtimeSinceStartupAsDouble;
        }

        public static long ServerNowMs()
        {
            if (_serverNowAtSync > 0)
            {
                // Example: synced at 1,000,000 ms when realtime was 10.0 s; at realtime 12.5 s
                // this returns 1,002,500.
                return _serverNowAtSync + (long)((UnityEngine.Time.realtimeSinceStartupAsDouble - _realtimeAtSync) * 1000d);
            }
            return SocietiesBossDefine.ServerNowMs();
        }

        /// <summary>slot 是否派遣中且已到期。</summary>
        public static bool IsExpired(SocietiesDispatchSlot slot)
        {
            if (slot == null || !slot.IsRunning || slot.EndTime <= 0)
            {
                return false;
            }
            long now = ServerNowMs();
            // A non-positive clock reading counts as not expired.
            return now > 0 && now >= slot.EndTime;
        }

        /// <summary>依 cache 的 slot 重設到期計時器；先停掉舊的計時器。</summary>
        public static void Restart()
        {
            // Stopping first leaves at most one pending wait, so a restart cannot make an earlier
            // wait fire the red dot as well.
            Stop();
            if (!CanCount())
            {
                return;
            }

            var slot = SocietiesCache.Dispatch?.Slot;
            if (slot == null || !slot.IsRunning || slot.EndTime <= 0)
            {
                return;
            }

            long now = ServerNowMs();
            if (now <= 0)
            {
                return;
            }
            long remain = slot.EndTime - now;
            if (remain <= 0)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            WaitAsync(remain, _cts.Token).Forget();
        }

        public static void Stop()
        {
            if (_cts == null)
            {
                return;
            }
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }

        /// <summary>App 回到前景時，若連線中且派遣進行中，重新取得派遣資訊。</summary>
        public static void OnAppFocus(bool hasFocus)
        {
            if (!hasFocus || !CanCount())
            {
                return;
            }
            var socket = MonoSingleton<global::WebSocketService>.Inst;
            if (socket == null || !socket.IsOpen)
            {
                return;
            }
            // Only a running slot triggers a refresh request; idle or done slots stay as cached.
            if (SocietiesCache.Dispatch?.Slot is { } slot && slot.IsRunning)
            {
                SocietiesRefresh.DispatchInfo("LobbyCache");
            }
        }

        private static bool CanCount()
        {
            if (SocietiesDefine.MyClubID <= 0)
            {
                return false;
            }
            var cache = Singleton<Utility.CacheData>.Inst;
            return cache != null && !cache.IsLogOut && cache.NowState == BaseService.BaseServiceState.Lobby;
        }

        private static async UniTaskVoid WaitAsync(long remainMs, CancellationToken token)
        {
            // A realtime delay keeps counting regardless of Time.timeScale;
            // SuppressCancellationThrow turns cancellation into a true result instead of an
            // exception.
            bool canceled = await UniTask
                .Delay(System.TimeSpan.FromMilliseconds(remainMs), DelayType.Realtime,
                    PlayerLoopTiming.Update, token)
                .SuppressCancellationThrow();
            // Conditions are checked again because the player may have left the Lobby or logged
            // out during the wait.
            if (canceled || !CanCount())
            {
                return;
            }
            // 到期後刷新 Lobby 紅點。
            SocietiesRoom.RefreshLobbyRedDot();
        }
    }
}
