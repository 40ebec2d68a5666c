/*
 * Tracks share state per round in static fields. At most one round can be pending at a time, and
 * each shared round gets its own cooldown deadline on the realtime clock. Send marks a round
 * pending, raises OnChanged, sends the request and starts a timeout. ConfirmShared shows a tip and
 * calls StartCooldown, which clears pending and records the deadline. Two background tasks undo
 * state: one releases a pending round still unanswered after the timeout, and one removes the
 * cooldown entry and raises OnChanged when it expires. Listeners re-query IsPending and
 * IsCoolingDown on each OnChanged.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 戰報分享狀態（全前端判斷）：
    /// 送出 → 進入送出中 → 收到分享成功通知 → 冷卻計時。
    /// 分享按鈕顯示 / 可點與否綁定單場戰報（roundID 各自冷卻，逐筆分享不鎖整個清單）；
    /// 成功提示走 TipEvent.Fade（「已分享至社團戰報」）。
    /// </summary>
    public static class SocietiesReportShareState
    {
        /// <summary>按鈕可見性開關（固定開啟）</summary>
        private const bool ShareVisible = true;

        /// <summary>分享送出開關（固定開啟）</summary>
        private const bool ShareSendEnabled = true;

        private static readonly System.TimeSpan ShareCooldown = System.TimeSpan.FromSeconds(5);   // 分享成功後的冷卻秒數
        /// <summary>
        /// Entries are removed only by RefreshOnCooldownEndAsync or Clear.
        /// </summary>
        private static readonly Dictionary<int, float> CooldownUntil = new Dictionary<int, float>();   // key = 戰報單號

        private static int _pending;        // 送出請求中的戰報單號（timeout 或收到通知時釋放）
        /// <summary>
        /// Incremented on every send. The timeout task captures it, so a timeout left over from an
        /// earlier send cannot release a newer send of the same round.
        /// </summary>
        private static int _pendingSerial;  // 送出請求的代次（timeout 對應送出 / 晚到的通知不誤釋放）
        private static readonly System.TimeSpan PendingTimeout = System.TimeSpan.FromSeconds(10);  // 送出請求的回應釋放時限

        private static string TxtShareSuccess => SocietiesReviewDefine.Localized("31958", "已分享至社團戰報");  // 分享成功提示

        /// <summary>分享狀態改變（送出中 / 通知收到 / 冷卻結束 / 清除）：通知清單刷新按鈕顯示</summary>
        public static event System.Action OnChanged;

        /// <summary>社團戰報分享按鈕是否可見（已加入社團時）</summary>
        public static bool Visible => ShareVisible && SocietiesDefine.MyClubID > 0;

        /// <summary>這場戰報是否為送出中：按鈕不可點</summary>
        public static bool IsPending(int roundID) => roundID > 0 && _pending == roundID;

        /// <summary>這場戰報是否正在冷卻：按鈕不可點</summary>
        public static bool IsCoolingDown(int roundID)
        {
            // An entry whose deadline has passed counts as not cooling, even before the waiter
            // removes it.
            return roundID > 0 && CooldownUntil.TryGetValue(roundID, out float until)
                   && UnityEngine.Time.realtimeSinceStartup < until;
        }

        /// <summary>
        /// 送出分享請求。
        /// 送出時進入送出中（淡化、不可點）；10 秒無回應則釋放並刷新。
        /// </summary>
        public static void Send(int roundID)
        {
            if (!Visible || roundID <= 0) return;   // 按鈕不可見時不送出
            // A pending send on any round blocks sends for every round, not just the same one.
            if (_pending > 0 || IsCoolingDown(roundID)) return;
            _pending = roundID;    // 送出當下進入送出中
            _pendingSerial++;
            // Raised before the network call, so the button fades as soon as it is clicked.
            OnChanged?.Invoke();
            Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ClubReportShare(roundID);
            ReleasePendingOnTimeoutAsync(roundID, _pendingSerial).Forget();
        }

        /// <summary>送出後逾時無回應：釋放送出中狀態，避免永久卡住</summary>
        private static async UniTaskVoid ReleasePendingOnTimeoutAsync(int roundID, int serial)
        {
            // Passing true ignores time scale, so the wait runs in real time even while the game
            // is paused by timeScale.
            await UniTask.Delay(PendingTimeout, true, PlayerLoopTiming.Update);
            // Example: round 5 is sent with serial 1, a cooldown clears pending, and round 5 is
            // sent again with serial 2. The first timeout then sees 1 != 2 and leaves the new send
            // alone.
            if (_pendingSerial != serial || _pending != roundID) return;    // 已有通知或新送出取代：不動作
            ReleasePending(roundID);
        }

        /// <summary>
        /// 收到社團分享成功通知：顯示提示 + 啟動冷卻。
        /// </summary>
        public static void ConfirmShared(int roundID)
        {
            Utility.TipEvent.Trigger(Utility.TipEventType.Fade, TxtShareSuccess);
            StartCooldown(roundID);
        }

        /// <summary>啟動這場戰報的冷卻：按鈕不可點，結束後恢復</summary>
        public static void StartCooldown(int roundID)
        {
            // A non-positive roundID falls back to the pending round, so a notice without an id
            // still cools the round that was sent. If nothing is pending, no cooldown is recorded,
            // but OnChanged still fires.
            int round = roundID > 0 ? roundID : _pending;
            // Pending is cleared only for a matching id or an unspecified one; a notice for a
            // different round leaves the current send pending.
            if (IsPendingRound(roundID)) _pending = 0;
            if (round > 0)
            {
                // The deadline is now plus 5 s. Restarting overwrites it, and an earlier waiter
                // re-reads the value in its loop and keeps waiting, so the entry is not removed
                // early.
                CooldownUntil[round] = UnityEngine.Time.realtimeSinceStartup + (float)ShareCooldown.TotalSeconds;
                RefreshOnCooldownEndAsync(round).Forget();
            }
            OnChanged?.Invoke();
        }

        /// <summary>冷卻結束當下補一次刷新讓按鈕恢復</summary>
        private static async UniTaskVoid RefreshOnCooldownEndAsync(int roundID)
        {
            while (CooldownUntil.TryGetValue(roundID, out float until) && UnityEngine.Time.realtimeSinceStartup < until)
            {
                // Waits for the time remaining on the deadline read this pass, in real time. The
                // loop re-checks in case the deadline moved during the wait.
                await UniTask.Delay(System.TimeSpan.FromSeconds(until - UnityEngine.Time.realtimeSinceStartup), true, PlayerLoopTiming.Update);
            }
            // Remove returns false when Clear or another waiter has already removed the entry, so
            // each expiry raises OnChanged only once.
            if (!CooldownUntil.Remove(roundID)) return;
            OnChanged?.Invoke();
        }

        /// <summary>釋放送出中狀態：指定單號時僅釋放該場送出請求</summary>
        public static void ReleasePending(int roundID = 0)
        {
            // With the default 0, any pending round is released. With an id, only that round is
            // released.
            if (_pending == 0 || !IsPendingRound(roundID)) return;
            _pending = 0;
            OnChanged?.Invoke();
        }

        private static bool IsPendingRound(int roundID) => roundID <= 0 || roundID == _pending;

        /// <summary>清除全部分享狀態</summary>
        public static void Clear()
        {
            // When there is nothing to clear, OnChanged is not raised. Running cooldown waiters
            // find their entry gone and exit quietly.
            if (CooldownUntil.Count == 0 && _pending == 0) return;
            CooldownUntil.Clear();
            _pending = 0;
            OnChanged?.Invoke();
        }
    }
}
