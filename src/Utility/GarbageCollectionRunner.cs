/*
 * Merges bursts of MemoryCleanup events into single Resources.UnloadUnusedAssets passes.
 * OnEventTrigger starts RunAsync, which waits a short unscaled delay, unloads, and repeats while
 * another event arrived during the unload. A static counter of scene unloads in progress, combined
 * with the running flag, forms IsBusy; WaitIdleAsync lets other resource I/O wait on IsBusy with a
 * timeout. Initialize creates the single instance and subscribes it to EventMGR; repeated calls do
 * nothing.
 */
using Cysharp.Threading.Tasks;
using Utility.Event;
using UnityEngine;

namespace Utility {
public sealed class GarbageCollectionRunner : IEventListener<GarbageCollectionEvent> {
    private const string TAG = "[GarbageCollection]";
    private const int DELAY_MS = 300;

    /// <summary>場景卸載與 UnloadUnusedAssets 最多併行等待上限（毫秒）</summary>
    public const int DEFAULT_WAIT_TIMEOUT_MS = 3000;

    private static GarbageCollectionRunner s_inst;

    /// <summary>場景卸載可能在 RequestFinish 之前就發射 GC 事件（見 <see cref="BaseSceneLoader.UnloadSceneAsync"/>）</summary>
    private static int s_sceneUnloading;

    /// <summary>
    /// _running covers the whole RunAsync loop, _waiting covers only the delay before each unload,
    /// and _pending records an event that arrived during an unload.
    /// </summary>
    private bool _running, _waiting, _pending;

    private GarbageCollectionRunner() { }

    public static void Initialize() {
        if (s_inst != null) {
            return;
        }

        s_inst = new GarbageCollectionRunner();
        EventMGR.Subscribe(s_inst);
    }

    public static bool IsBusy => s_sceneUnloading > 0 || (s_inst != null && s_inst._running);

    /// <summary>
    /// Each call must be paired with EndSceneUnload. The counter allows overlapping unloads: two
    /// begins and one end still leave IsBusy true.
    /// </summary>
    public static void BeginSceneUnload() {
        s_sceneUnloading++;
    }

    /// <summary>
    /// The decrement sits in finally so a throwing trigger cannot leave IsBusy stuck. It is clamped
    /// at zero, so an unmatched end does no harm.
    /// </summary>
    public static void EndSceneUnload(bool succeeded) {
        try {
            if (succeeded) {
                GarbageCollectionEvent.Trigger(GarbageCollectionEventType.MemoryCleanup);
            }
        }
        finally {
            if (s_sceneUnloading > 0) {
                s_sceneUnloading--;
            }
        }
    }

    /// <summary>場景卸載期間需暫停其他資源 I/O，直到 GC/UnloadUnusedAssets 完成或逾時</summary>
    public static async UniTask WaitIdleAsync(int timeoutMs = DEFAULT_WAIT_TIMEOUT_MS) {
        // Returns as soon as the runner is idle or timeoutMs has passed, whichever comes first.
        // The delay ignores time scale, so a paused game still times out.
        if (!IsBusy) {
            return;
        }

        await UniTask.WhenAny(
            UniTask.WaitUntil(() => !IsBusy),
            UniTask.Delay(timeoutMs, true)
        );
    }

    public void OnEventTrigger(GarbageCollectionEvent events) {
        if (events.Type != GarbageCollectionEventType.MemoryCleanup) {
            return;
        }

        // An event that arrives during the delay needs no new pass, because the upcoming unload
        // covers it. Only events during the unload itself set _pending.
        if (_running) {
            if (!_waiting) {
                _pending = true;
            }

            return;
        }

        RunAsync().Forget();
    }

    private async UniTaskVoid RunAsync() {
        _running = true;
        try {
            do {
                // Cleared at the start of each pass, so any number of events during this pass's
                // unload cause exactly one more pass.
                _pending = false;
                try {
                    _waiting = true;
                    try {
                        await UniTask.Delay(DELAY_MS, true);
                    }
                    finally {
                        _waiting = false;
                    }

                    var diagLog = AtlasBindingDiagnostics.IsDiagLogEnabled;
                    var start = Time.realtimeSinceStartup;
                    if (diagLog) {
                        Debug.Log($"{TAG} UnloadUnusedAssets begin");
                    }

                    await Resources.UnloadUnusedAssets().ToUniTask();

                    if (diagLog) {
                        Debug.Log(
                            $"{TAG} UnloadUnusedAssets end ({(Time.realtimeSinceStartup - start) * 1000:F0}ms)");
                    }
                }
                catch (System.Exception ex) {
                    // The failure is logged rather than rethrown, so the loop condition is still
                    // checked and the finally still resets _running.
                    Debug.LogWarning($"{TAG} UnloadUnusedAssets 失敗：{ex}");
                }
            } while (_pending);
        }
        finally {
            _running = false;
        }
    }
}
}
