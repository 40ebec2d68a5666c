/*
 * Watches memory use in the lobby and frees cloned lobby canvases when memory gets tight. Unity
 * calls Initialize after the first scene load. It hooks the OS low-memory callback and starts a
 * loop that checks the reserved memory ratio every 30 seconds. Both paths end in TryRelease, which
 * asks LobbyCreate for releasable canvas keys and releases all of them or about half. The static
 * _lastReleaseTime spaces releases at least 60 seconds apart. Cleanup on quit cancels the loop and
 * clears the flags.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Lobby;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Lobby 記憶體監控（手機 / 平板通用策略）
    /// - 手機（< 7 吋）：門檻 ratio compliant 數值較保守
    /// - 平板（≥ 7 吋）：門檻上調 3%，給較大 RAM 一點 headroom
    ///
    /// 兩層觸發（閾值集中在 MonitorLoop）：
    /// 1. iOS/Android low memory callback（最高優先，OS 實際抓到的瞬間）
    /// 2. Profiler.GetTotalReservedMemoryLong 主動檢查：
    ///    - ≥ hard threshold：全部 teardown
    ///    - ≥ soft threshold：teardown 一半
    /// </summary>
    public static class LobbyMemoryManager
    {
        // 連續兩次釋放之間的最短間隔（秒）
        const float MIN_RELEASE_GAP_SEC = 60f;

        /// <summary>
        /// The delay comes before the check in each round, so the first check runs 30 seconds after
        /// Initialize.
        /// </summary>
        const float CHECK_INTERVAL_SEC = 30f;

        // ===== 閾值 =====
        const float PHONE_SOFT_RATIO = 0.30f;
        const float PHONE_HARD_RATIO = 0.40f;
        /// <summary>
        /// On tablets this is added to both ratios, giving a soft threshold of 0.33 and a hard
        /// threshold of 0.43.
        /// </summary>
        const float TABLET_RATIO_BONUS = 0.03f;

        static CancellationTokenSource _cts;
        static bool _initialized;
        /// <summary>
        /// The value starts at minus the gap, so a release is allowed at once: at
        /// realtimeSinceStartup 0, 0 − (−60) = 60, which is not below 60.
        /// </summary>
        static float _lastReleaseTime = -MIN_RELEASE_GAP_SEC;

        /// <summary>
        /// 啟動監控（場景載入後自動呼叫一次）。
        /// 會自動處理重複呼叫（直接 return）。
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Initialize()
        {
            // Repeat calls do nothing. Cleanup sets the flag back to false, so a later Initialize
            // would hook the events again.
            if (_initialized) return;
            _initialized = true;

            UnityEngine.Application.lowMemory += OnLowMemoryWarning;
            UnityEngine.Application.quitting += Cleanup;

            _cts = new CancellationTokenSource();
            // The loop runs fire-and-forget and stops only through the token held in _cts.
            MonitorLoop(_cts.Token).Forget();
        }

        static void Cleanup()
        {
            UnityEngine.Application.lowMemory -= OnLowMemoryWarning;
            // Cancelling makes the pending Delay throw OperationCanceledException, which
            // MonitorLoop catches and then exits. Only after that is the source disposed and
            // cleared.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _initialized = false;
        }

        // ============================================================
        // 觸發點 1：原生低記憶體警告 → 直接強制釋放
        // ============================================================

        static void OnLowMemoryWarning()
        {
            // force skips the check for playing tweens but not the 60-second gap, so a warning
            // that arrives soon after a release does nothing.
            TryRelease(force: true, halfOnly: false);
        }

        // ============================================================
        // 觸發點 2：定期檢查 reserved memory ratio（手機 / 平板門檻不同）
        // ============================================================

        static async UniTaskVoid MonitorLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(CHECK_INTERVAL_SEC),
                        cancellationToken: token);

                    float ratio = GetMemoryRatio();

                    // Example: on a phone with 4096 MB, the soft threshold of 0.30 is reached at
                    // about 1229 MB reserved; on a tablet, 0.33 is reached at about 1352 MB.
                    float softTh = PHONE_SOFT_RATIO + (IsTablet() ? TABLET_RATIO_BONUS : 0);
                    float hardTh = PHONE_HARD_RATIO + (IsTablet() ? TABLET_RATIO_BONUS : 0);

                    // The hard threshold is higher, so it is tested first; a ratio above both
                    // causes a full release, not half.
                    if (ratio >= hardTh)
                    {
                        TryRelease(force: false, halfOnly: false);
                    }
                    else if (ratio >= softTh)
                    {
                        TryRelease(force: false, halfOnly: true);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        // ============================================================
        // Teardown 核心：雙層保護
        // ============================================================

        static void TryRelease(bool force, bool halfOnly)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;

            // 保護 1：最小間隔
            if (now - _lastReleaseTime < MIN_RELEASE_GAP_SEC)
            {
                // The gap applies to every caller, the forced low-memory path included.
                return;
            }

            // 保護 2：動畫進行中時跳過（除非 lowMemory 強制觸發）
            if (!force && DG.Tweening.DOTween.TotalPlayingTweens() > 0)
            {
                return;
            }

            if (Singleton<LobbyCreate>.Inst == null)
            {
                return;
            }

            // Entries are released in list order, so the order LobbyCreate returns decides which
            // canvases go first in a half release.
            var releasableCanvases = Singleton<LobbyCreate>.Inst.GetReleasableClonedFlagKeys();
            if (releasableCanvases.Count == 0) return;

            // A half release is the count divided by 2, rounded down, with a minimum of 1: 5 keys
            // release 2, 1 key releases 1.
            int releaseCount = halfOnly
                ? UnityEngine.Mathf.Max(1, releasableCanvases.Count / 2)
                : releasableCanvases.Count;

            int successCount = 0;
            for (int i = 0; i < releaseCount; i++)
            {
                if (Singleton<LobbyCreate>.Inst.ReleaseCanvas(releasableCanvases[i]))
                    successCount++;
            }

            // The timer moves only when at least one ReleaseCanvas succeeds. A round where every
            // release fails leaves the next check free to try again at once.
            if (successCount > 0)
            {
                _lastReleaseTime = now;
            }
        }

        // ============================================================
        // 記憶體檢查工具
        //
        // GetTotalReservedMemoryLong = 進程已向 OS 申請的 heap 總量
        // ============================================================

        static float GetMemoryRatio()
        {
            long reserved = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong();
            // systemMemorySize is in megabytes. The cast to long comes before the multiplications,
            // so the conversion to bytes cannot overflow int.
            long systemRam = (long)UnityEngine.SystemInfo.systemMemorySize * 1024L * 1024L;
            // If the RAM size is unknown (zero or less), the ratio is 0, which never reaches
            // either threshold.
            if (systemRam <= 0) return 0f;
            return (float)reserved / systemRam;
        }

        /// <summary>
        /// < 7 吋 = 手機；≥ 7 吋 = 平板。
        /// </summary>
        static bool IsTablet()
        {
            float dpi = UnityEngine.Screen.dpi;
            if (dpi <= 0) return false; // 無法取得 dpi 的平台保守歸手機

            // The sizes are multiplied as floats. Example: 1080×2340 at 400 dpi gives about 2577
            // px on the diagonal, 6.44 inches, so the device counts as a phone.
            float diagonalPx = UnityEngine.Mathf.Sqrt(
                (UnityEngine.Screen.width * (float)UnityEngine.Screen.width) +
                (UnityEngine.Screen.height * (float)UnityEngine.Screen.height));
            float diagonalInch = diagonalPx / dpi;
            return diagonalInch >= 7f;
        }
    }
}
