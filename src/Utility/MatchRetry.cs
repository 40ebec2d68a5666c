/*
 * Tracks one outstanding matchmaking or room-entry send in static state and decides, when an error
 * code comes back, whether to resend, keep waiting or hand over to the normal error flow.
 * SendAndTrack stores the send closure and starts a round. Handlers pass each error to TryRetry:
 * RetryCodes schedule ResendLater one second later, WaitCodes mark the send as still awaiting a
 * reply, and any other code triggers Clear. A Watchdog, started once per round, acts at the
 * 30-second mark. _version increments on every SendAndTrack or Clear, so delayed tasks from an
 * earlier round exit without acting.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 配對/進房的「暫時性錯誤自動重送」機制。
    ///
    /// 伺服器把「面板鎖制、此刻不能出戰/開打」回成錯誤碼（例如 310 爬塔點未跑版、
    /// 213 對戰倒數/對戰中不能打 PVE），玩家按下一秒就解開了（看到「對戰已經先開始」）。
    /// 這類錯誤短則幾秒、長則幾十秒，由客戶端隱藏重送，玩家只會看到「連線中」。
    ///
    /// 逾時門檻為 30 秒；時間到 → 馬上報失敗：停轉圈、解還原按鈕，並改顯示錯誤訊息。
    /// 可重送錯誤（310）每秒重送一次。
    ///
    /// 用法（各 Handler 的錯誤分派）：
    ///   if (!Utility.MatchRetry.TryRetry(e, () => Global.Instance.HideProgress())) Error(e);
    /// 用法（送出端）：
    ///   Utility.MatchRetry.SendAndTrack(() => { Global.Instance.ShowProgress(false); TowerRequester.Inst.MainTowerBoardTurn(...); });
    /// </summary>
    public static class MatchRetry
    {
        /// <summary>逾時沒放行 → 隱藏而繼續，讓配對/進房錯誤正常走完（提示＋解按鈕）。</summary>
        public const int ErrorCodeGiveUp = -1;
        public const int ErrorCodeFlagExistRetry = 333;
        private const int RetryDelayMs = 1000;   // 重送間隔（每秒一次）
        private const float LimitSec = 30f;      // 逾時放行門檻

        /// <summary>可重送的配對/進房錯誤碼（會持續送不同對手，遲早會過）。逾時後放行出短提示＋解除還原。</summary>
        private static readonly HashSet<int> RetryCodes = new HashSet<int>
        {
            310,     // 爬塔標記跑版期間（3520±5/±10 的過渡）
            213,     // 對戰中/出戰網路鎖制中
            400103,  // 編隊不完整／學員未學會技能（通常第二次才過）
            400202,  // 對戰暫停中（ChangeBattleStatus 狀態機的過渡鎖）
        };

        /// <summary>
        /// 預訂名額的錯誤碼（自動模擬戰面 3520±50 警戒區外 / 爬塔銜接未完成，都回 311）。
        /// 這類錯誤是「合法但沒訂到」，不是通訊逾時——收到時不重送也不報錯，只標記為等待回應。
        /// </summary>
        private static readonly HashSet<int> WaitCodes = new HashSet<int>
        {
            311,     // 爬塔標記 3520±50 警戒區外（含爬塔銜接點）
            420819,  // 爬塔手動戰斗異常（不是「訂不到」，而是系統那一下答錯——實測稍後就會過）
        };

        // ===== 單例狀態 =====
        private static Action _resend;          // 重送閉包（null = 目前沒有待追蹤的送出）
        private static Action _giveUp;          // 逾時要執行的清場（隱藏轉圈、還原按鈕）
        private static float _startAt;          // 本次送出時間（Time.realtimeSinceStartup）
        private static bool _watchdogRunning;   // 逾時報錯看門狗是否已啟動（本次追蹤只開一次）
        private static bool _awaitingReply;     // true = 最近一次送出還沒回應；false = 重送後已收到回應
        private static bool _swallowLate;       // 報錯後吞掉遲到的同一錯誤碼，不再重送/再報錯
        /// <summary>
        /// For example, a ResendLater started under version 4 returns without resending once Clear
        /// moves _version to 5.
        /// </summary>
        private static int _version;            // 每次 Clear/追蹤重置遞增，過期的延遲任務自我失效

        /// <summary>
        /// 送出進房封包並開始追蹤。<paramref name="send"/> 一併當重送閉包存起來。
        /// 送出端與重送共用這個閉包，確保兩者一致（參數與省略規則、高等級備援、紀錄都一起走）。
        /// </summary>
        public static void SendAndTrack(Action send)
        {
            // Incrementing here also retires resend and watchdog tasks left over from the previous
            // round.
            _version++;
            _resend = send;
            _giveUp = null;
            _startAt = Time.realtimeSinceStartup;
            // Reset so this round starts its own watchdog on its first retry error.
            _watchdogRunning = false;
            _swallowLate = false;
            _awaitingReply = true;
            // State is set before send runs, so a TryRetry call made during send already sees this
            // round.
            send();
        }

        /// <summary>模式切換（新一輪）或成功結果出來 → 重置。</summary>
        public static void Clear()
        {
            // Clear leaves _startAt and _watchdogRunning unchanged; SendAndTrack resets both.
            _version++;
            _resend = null;
            _giveUp = null;
            _swallowLate = false;
            _awaitingReply = false;
        }

        /// <summary>
        /// 玩家取消了「配對／進入對戰」（顯示開始而已）→ 扔掉追蹤＋把暫態旗標歸零。
        ///
        /// 與 <see cref="Clear"/> 的差別在於多了「吞掉遲到回應」：取消時可能還有
        /// 封包在飛行途中，不能讓它的失敗碼在取消後才被帶回、觸發重送→畫面又開回轉圈。
        ///
        /// 也順便收掉「失敗後還原按鈕卻忘了 Clear」留下的殘留 _resend：下次進房會重新訂。
        /// </summary>
        public static void Cancel()
        {
            Clear();
            _swallowLate = true; // 扔掉取消後才回來的失敗包
        }

        /// <summary>
        /// 進房封包失敗時由各 Handler 呼叫。
        /// 回 <c>true</c> = 已接管（重送中或已放行）；回 <c>false</c> = 非暫時性錯誤，走原本錯誤流程。
        /// <paramref name="giveUp"/>：放行時執行（隱藏轉圈 + 解除還原按鈕，不換畫面）。
        /// </summary>
        public static bool TryRetry(int e, Action giveUp)
        {
            // giveUpNow is true for RetryCodes, the codes that get resent.
            var giveUpNow = RetryCodes.Contains(e);
            var isWait = WaitCodes.Contains(e);
            // The code check comes before the _resend check, so even after Cancel or GiveUp a code
            // outside both sets returns false and the handler takes its own error path.
            if (!giveUpNow && !isWait)
            {
                Clear(); // 落到失敗區（錯誤訊息畫面）：本輪追蹤結束
                return false;
            }
            // With no tracked send, the result depends on how the round ended: true after Cancel
            // or GiveUp, so the late error is dropped; false after Clear or before any send, so
            // the handler reports it.
            if (_resend == null)
                return _swallowLate;
            // The most recent giveUp replaces any earlier one for this round.
            _giveUp = giveUp;

            // WaitCodes（名額搶不到）：不重送、不報錯，只標記為仍在等待回應。
            if (!giveUpNow)
            {
                // After a WaitCodes reply, the watchdog stops silently at 30 seconds instead of
                // ending the round with an error.
                _awaitingReply = true; // 還沒收到回應
                return true;
            }

            _awaitingReply = false; // 又收到一個錯誤碼 →「對戰已經先開始」型的沉默流程現在確知沒接上

            // 30 秒後仍是可重送錯誤 → 馬上報失敗（不再重送）。
            if (Time.realtimeSinceStartup - _startAt >= LimitSec)
            {
                GiveUp();
                return true;
            }

            // Each retry error schedules exactly one resend, so resends are paced at one per error
            // reply.
            ResendLater(_version).Forget();
            if (!_watchdogRunning)
            {
                _watchdogRunning = true;
                Watchdog(_version).Forget();
            }
            return true;
        }

        /// <summary>30 秒時間到 → 放行清場，並改顯示錯誤訊息。</summary>
        private static void GiveUp()
        {
            Debug.LogWarning($"[MatchRetry] 超過 {LimitSec} 秒仍未配到，停止");
            // Read before Clear because Clear sets _giveUp to null.
            var giveUp = _giveUp;
            Clear();           // 先歸零再跑清場（清場不會遞迴回來，但這樣顯示錯誤時本輪已徹底結束）
            _swallowLate = true; // 放行之後，同一輪遲到的錯誤碼一律吞掉，不再重送/再報錯
            giveUp?.Invoke();
        }

        /// <summary>錯誤碼回來後延遲固定秒數再重送（當下對手可能已換）。可重送錯誤每秒重送。</summary>
        private static async UniTaskVoid ResendLater(int version)
        {
            // Passing true ignores time scale, so the delay runs in real time, like
            // Time.realtimeSinceStartup.
            await UniTask.Delay(RetryDelayMs, true);
            if (version != _version || _resend == null)
                return;               // 延遲期間已放行/收到成功回應
            Debug.Log("[MatchRetry] 暫時性錯誤，重送進房封包");
            // Marked as awaiting before resending, so if no error follows, the watchdog treats the
            // send as accepted.
            _awaitingReply = true;
            _resend();
        }

        /// <summary>看門狗：門檻時間一到就放行（不必等下一個錯誤碼回來）。</summary>
        private static async UniTaskVoid Watchdog(int version)
        {
            // Measured from the round's first send, so a watchdog started by an error at 2 seconds
            // waits 28 seconds; if the limit has already passed, it checks at once.
            var remain = LimitSec - (Time.realtimeSinceStartup - _startAt);
            if (remain > 0)
                await UniTask.Delay((int)(remain * 1000f), true);
            if (version != _version || _resend == null)
                return;               // 已放行或拿到結果

            _watchdogRunning = false; // 30 秒到了仍沒配到
            // 最近一次送出後沒再收到錯誤碼（_awaitingReply 仍為 true）→ 視為已入列，靜默停止；
            // 否則放行顯示錯誤。
            if (_awaitingReply)
            {
                Debug.Log("[MatchRetry] 重送後未再收到錯誤，視為已入列，停止逾時檢查");
                return;
            }
            // The last reply was a retry error, so the round ends with giveUp and the error
            // display.
            GiveUp();
        }
    }
}
